/*
 * Holds one segment of a menu path, with equality based on kind and name and a compact text form.
 */
namespace Obrivan.UIComposition.Menus
{
    public class MenuPathToken
    {     
        public MenuPathTokenType TokenType { get; internal set; }

        public string Name { get; internal set; }

        public string DisplayName { get; internal set; }

        public int? Index { get; internal set; }

        /// <summary>
        /// Hashes the same two fields that Equals compares, so Name must be non-null here.
        /// </summary>
        public override int GetHashCode()
        {
            return TokenType.GetHashCode() * Name.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            var mpt = obj as MenuPathToken;
            if (mpt == null) return false;

            return mpt.Name == Name && mpt.TokenType == TokenType;
        }

        public override string ToString()
        {
            // A MenuGroup named "File" with Index 2 gives "{File~2}", any other kind gives
            // "File~2", and no Index gives "File".
            string index = Index == null ? "" : "~" + Index;
            if (TokenType == MenuPathTokenType.MenuGroup)
            {
                return "{" + Name + index + "}";
            }

            return Name + index;
        }
    }
}
