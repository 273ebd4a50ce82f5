/*
 * Holds settings for a paneled element: a name, a placement string, an order index, and flags for
 * closing and default visibility. It is a cloneable UiElementDefinitionMetadata subclass whose
 * values are filled through plain setters with no checks.
 */
using System.Windows.Controls;
using Obrivan.Utils;
using System.Windows;

namespace Obrivan.UIComposition.Paneling
{
    public class AvalonMetadata : UiElementDefinitionMetadata
    {
        private string m_Name;
        private string m_Placement;
        private bool m_CanClose;
        private int m_OrderIndex;
        private bool m_IsVisibleByDefault;

        /// <summary>
        /// Both flags start true, so an element is closable and shown unless the metadata says
        /// otherwise. Name and Placement stay null and OrderIndex stays 0 until they are set.
        /// </summary>
        public AvalonMetadata()
        {
            CanClose = true;
            IsVisibleByDefault = true;
        }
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
        public bool CanClose
        {
            get { return m_CanClose; }
            set { m_CanClose = value; }
        }
        public int OrderIndex
        {
            get { return m_OrderIndex; }
            set { m_OrderIndex = value; }
        }
        public bool IsVisibleByDefault
        {
            get { return m_IsVisibleByDefault; }
            set { m_IsVisibleByDefault = value; }
        }

        public override bool SupportsMultiple
        {
            get { return false; }
        }

        public override object Clone()
        {
            return ReflectionUtils.CloneByProperties<AvalonMetadata>(this);
        }
    }
}
