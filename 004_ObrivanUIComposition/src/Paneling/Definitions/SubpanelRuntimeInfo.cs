using Obrivan.Contracts;
using Unity;

namespace Obrivan.UIComposition.Paneling.Definitions
{
}
