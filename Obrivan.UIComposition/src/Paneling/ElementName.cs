/*
 * Attaches a single name to a UI element definition as cloneable metadata that reports no support
 * for multiple instances.
 */
using Obrivan.Utils;

namespace Obrivan.UIComposition.Paneling
{
    public class ElementName : UiElementDefinitionMetadata
    {
        private string m_Name;

        /// <summary>
        /// Leaves Name null, while the string constructor stores its argument without checking it.
        /// </summary>
        public ElementName()
        {
        }

        public ElementName(string name)
        {
            Name = name;
        }

        public override bool SupportsMultiple
        {
            get { return false; }
        }

        public override object Clone()
        {
            return ReflectionUtils.CloneByProperties<ElementName>(this); 
        }

        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }
    }
}
