/*
 * Holds a display name, a tooltip, a set of perspective types and a delegate for a command
 * parameter, all settable with no checks, so any may be null.
 */
using System;
using System.Collections.Generic;
namespace Obrivan.UIComposition.Menus
{
    public class MultiCommandAlias
    {
        private Func<object> commandParameter;
        private string displayName;
        private IEnumerable<Type> perspectives;
        private string tooltip;
        /// <summary>
        /// The delegate is only stored here; the parameter object is produced each time a caller
        /// invokes it, not when it is assigned.
        /// </summary>
        public Func<object> CommandParameter
        {
            get
            {
                return this.commandParameter;
            }
            set
            {
                this.commandParameter = value;
            }
        }
        public string DisplayName
        {
            get
            {
                return this.displayName;
            }
            set
            {
                this.displayName = value;
            }
        }
        /// <summary>
        /// The setter keeps the sequence it is given as is, so a lazy sequence is enumerated only
        /// when it is read.
        /// </summary>
        public IEnumerable<Type> Perspectives
        {
            get
            {
                return this.perspectives;
            }
            set
            {
                this.perspectives = value;
            }
        }
        public string Tooltip
        {
            get
            {
                return this.tooltip;
            }
            set
            {
                this.tooltip = value;
            }
        }
    }
}
