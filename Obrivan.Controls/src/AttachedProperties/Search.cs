/*
 * Declares an empty public Search class in the attached-properties namespace.
 */
using System.Windows;
using System.Windows.Controls;

namespace Obrivan.Controls.AttachedProperties
{
    public class Search
    {
    }
}
