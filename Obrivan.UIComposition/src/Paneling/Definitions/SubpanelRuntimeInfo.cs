using Unity;

namespace Obrivan.UIComposition.Paneling.Definitions
{
}
