using System;

namespace Obrivan.Core {
    /// <summary>
    /// Automatically calls Invalidate or InvalidateViewModel when the pro
    /// </summary>
    [AttributeUsage( AttributeTargets.Property )]
    public sealed class AutoInvalidateAttribute : Attribute {
        /// <summary>
        /// Stored through the private setter, so the flag is fixed once the attribute is
        /// constructed.
        /// </summary>
        bool _invalidate;
        public AutoInvalidateAttribute(bool invalidate) {
            Invalidate = invalidate;
        }

        /// <summary>
        /// Inticates the Invalidate method is called when a property changes with this attribute
        /// </summary>
        public bool Invalidate {
            get {
                return _invalidate;
            }
            private set {
                _invalidate = value;
            }
        }
    }
}
