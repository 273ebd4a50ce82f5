/*
 * Static helpers for walking the WPF visual tree up to an ancestor of a given type or down to a
 * TabPanel, and for copying an element by writing it to XAML and reading it back.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Obrivan.Controls.Logging
{
  class Helper
  {
		/// <summary>
		/// The search starts at the parent, so outerDepObj never matches itself; it returns null
		/// once the root is passed without a match.
		/// </summary>
		public static T FindParentControl<T>(DependencyObject outerDepObj)
		where T : DependencyObject
		{
			DependencyObject dObj = VisualTreeHelper.GetParent(outerDepObj);
			if (dObj == null) return null;

			if (dObj is T)
				return dObj as T;

			while ((dObj = VisualTreeHelper.GetParent(dObj)) != null)
			{
				if (dObj is T)
					return dObj as T;
			}

			return null;
		}

		/// <summary>
		/// Depth-first search in child order that returns the first TabPanel of any kind, or null.
		/// </summary>
		public static TabPanel FindVirtualizingTabPanel(Visual visual)
		{
			if (visual == null)
				return null;

			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(visual); ++i)
			{
				Visual child = VisualTreeHelper.GetChild(visual, i) as Visual;
				if (child != null)
				{
					if (child is TabPanel)
						return child as TabPanel;

					TabPanel childItem = FindVirtualizingTabPanel(child);
					if (childItem != null)
						return childItem;
				}
			}

			return null;
		}

    /// <summary>
    /// The copy is a new object graph holding only what XamlWriter.Save writes out.
    /// </summary>
    public static object CloneElement(object elementToClone)
    {
      string elementXAML = System.Windows.Markup.XamlWriter.Save(elementToClone);
      System.IO.StringReader stringReader = new System.IO.StringReader(elementXAML);
      System.Xml.XmlTextReader xmlReader = new System.Xml.XmlTextReader(stringReader);
      
      //Load the XamlReader
      return System.Windows.Markup.XamlReader.Load(xmlReader);	
    }
  }
}
