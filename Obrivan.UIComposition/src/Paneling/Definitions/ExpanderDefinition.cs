using Obrivan.UIComposition.Paneling.Definitions;
using System.Windows;
using System.Windows.Controls;
using Obrivan.UIComposition.Paneling;
using Obrivan.UIComposition.Extenders;

namespace Obrivan.UIComposition.Paneling.Definitions
{
}
