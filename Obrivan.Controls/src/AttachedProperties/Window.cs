/*
 * Declares an empty Window class with no members.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Obrivan.Utils;
using JetBrains.Annotations;

namespace Obrivan.Controls.AttachedProperties
{
	public class Window
	{

	}
}
