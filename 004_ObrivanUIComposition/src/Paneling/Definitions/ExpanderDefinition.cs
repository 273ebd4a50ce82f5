using Obrivan.UIComposition.Paneling.Definitions;
using Obrivan.Contracts;
using System.Windows;
using System.Windows.Controls;
using Obrivan.UIComposition.Exceptions;
using Obrivan.UIComposition.Paneling;
using Obrivan.UIComposition.Extenders;

namespace Obrivan.UIComposition.Paneling.Definitions
{
}
