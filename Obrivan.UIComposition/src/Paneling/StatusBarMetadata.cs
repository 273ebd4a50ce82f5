/*
 * Describes where a status bar item goes (its name, placement string, order index and docking
 * side) as cloneable metadata that reports no support for multiple instances.
 */
using System.Windows;
using System.Windows.Controls;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Paneling
{
    public class StatusBarMetadata 
        : UiElementDefinitionMetadata
    {
        private string m_Name;
        private string m_Placement;
        private int m_OrderIndex;
        /// <summary>
        /// No constructor sets it, so Alignment starts at Dock.Left, the enum's zero value, and
        /// OrderIndex starts at 0.
        /// </summary>
        private Dock m_Alignment;

        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; } 
        }

        public string Placement
        {
            get { return m_Placement; }
            set { m_Placement = value; }
        }

        public int OrderIndex 
        {
            get { return m_OrderIndex; }
            set { m_OrderIndex = value; } 
        }

        public Dock Alignment 
        {
            get { return m_Alignment; }
            set { m_Alignment = value; } 
        }

        public override bool SupportsMultiple
        {
            get { return false; }
        }

        public override object Clone()
        {
            return ReflectionUtils.CloneByProperties<StatusBarMetadata>(this); 
        }
    }
}
