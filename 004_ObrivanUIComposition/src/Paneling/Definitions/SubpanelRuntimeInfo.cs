using Obrivan.Contracts;
using Microsoft.Practices.Unity;

namespace Obrivan.UIComposition.Paneling.Definitions
{
}
