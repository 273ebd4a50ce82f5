/*
 * Closes the generic collection over elements, processing instructions and attributes. Each
 * collection is bound to the element or document whose text tokens it keeps in step.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Obrivan.Data.ScmlParser
{
    /// <summary>
    /// Define a type especializado de ScmlCollection
    /// </summary>
    public class ScmlElementCollection : ScmlCollection<ScmlElement>
    {
        public ScmlElementCollection(ScmlElement parent)
            : base(parent)
        {
        }

        /// <summary>
        /// Equal references, including both null, do nothing. A null child appends newChild. A null
        /// newChild removes child only when remove is true, and otherwise leaves it. In all other
        /// cases child is replaced in place by newChild.
        /// </summary>
        public void UpdateElement(ScmlElement child, ScmlElement newChild, bool remove = false)
        {
            if (child == newChild)
            {
                return;
            }

            if (child == null)
            {
                this.Append(newChild);
            }
            else if (newChild == null)
            {
                if (remove)
                {
                    this.Remove(child);
                }
            }
            else
            {
                this.Replace(child, newChild);
            }
        }
    }

    /// <summary>
    /// Define a type especializado de ScmlCollection
    /// </summary>
    public class ScmlProcessInstructionCollection : ScmlCollection<ScmlProcessInstruction>
    {
        public ScmlProcessInstructionCollection(ScmlDocument document)
            : base(document)
        {
        }
    }

    /// <summary>
    /// Define a type especializado de ScmlCollection
    /// </summary>
    public class ScmlAttributeCollection : ScmlCollection<ScmlAttribute>
    {
        public ScmlAttributeCollection(ScmlElement parent)
            : base(parent)
        {
        }
    }
}
