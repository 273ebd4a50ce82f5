/*
 * Pairs a fixed value from the alias's expression with the runtime command parameter.
 */
namespace Obrivan.UIComposition.Commanding
{
    public class CommandAliasParameter<TStaticParameter, TParameter>
    {
        public TStaticParameter StaticParameter { get; set; }
        public TParameter Parameter { get; set; }
    }
}
