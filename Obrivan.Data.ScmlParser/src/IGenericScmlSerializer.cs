using System.IO;

namespace Obrivan.Data.ScmlParser
{
    /// <summary>
    /// <see cref="GenericScmlSerializer{T}" /> without its type argument.
    /// </summary>
    public interface IGenericScmlSerializer
    {
        void Serialize(object root, TextWriter destination);

        object Deserialize(TextReader source);
    }
}
