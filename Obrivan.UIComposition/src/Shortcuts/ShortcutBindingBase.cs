/*
 * Abstract base for shortcut bindings: subclasses build an InputBinding for a command and decide
 * whether another binding matches. It stores a preview-events flag and a display name, and
 * supplies helpers that wrap a managed command with the parameter adapters and inhibitors that the
 * owner's CommandAdapter reports. CanCreateBinding and AdaptCommand both query
 * GetParameterAdapters, so overriding it changes both.
 */
using System;
using System.Windows.Input;
using System.Collections.Generic;
using Obrivan.UIComposition.ContextMenus;
using Obrivan.Utils;
using System.Linq;
using Obrivan.UIComposition.Commanding;

namespace Obrivan.UIComposition.Shortcuts
{
    [Serializable]
    public abstract class ShortcutBindingBase : IShortcutBinding
    {
        #region Members

        private bool _usePreviewEvents;
        private string _displayName;

        #endregion

        #region Methods

        public abstract InputBinding CreateBinding(ICommand command, ICommandAdapterOwner cmdAdapterOwner);

        public abstract bool Matches(IShortcutBinding binding);
        #endregion

        #region Properties

        public bool UsePreviewEvents
        {
            get { return _usePreviewEvents; }
            set { _usePreviewEvents = value; }
        }

        #region protected methods

        /// <summary>
        /// With no owner, or a command that is not an IManagedCommand, the command comes back
        /// unchanged; with both present but no parameter adapters the result is null, so callers
        /// must expect null.
        /// </summary>
        protected virtual ICommand AdaptCommand(ICommand command, ICommandAdapterOwner cmdAdapterOwner)
        {
            var managedCommand = command as IManagedCommand;

            if (cmdAdapterOwner != null && managedCommand != null)
            {
                var parameterAdapters = GetParameterAdapters(command, cmdAdapterOwner);

                if (!parameterAdapters.Any())
                {
                    return null;
                }

                var inhibitors = GetInhibitors(command, cmdAdapterOwner);

                return MultiAdaptedCommand.CreateMultiAdaptedCommand(managedCommand, parameterAdapters, inhibitors);
            }
            return command;
        }

        private static IEnumerable<ICommandInhibitor> GetInhibitors(ICommand command,
                                                                                ICommandAdapterOwner cmdAdapterOwner)
        {
            // Reached only from AdaptCommand after its IManagedCommand check, so the cast holds
            // there.
            return cmdAdapterOwner.CommandAdapter.GetInhibitors((IManagedCommand)command);
        }

        #endregion

        public string DisplayName
        {
            get 
            {
                return _displayName; 
            }

            set { _displayName = value; }
        }

        public virtual string CreateDefaultDisplayName()
        {
            return "";
        }

        #endregion

        #region non-public methods

        protected virtual IEnumerable<IParameterAdapter> GetParameterAdapters(ICommand command, ICommandAdapterOwner cmdAdapterOwner)
        {
            command.AssertParameterNotNull("command");
            cmdAdapterOwner.AssertParameterNotNull("cmdAdapterOwner");
            // The cast throws InvalidCastException for a command that is not an IManagedCommand.
            return cmdAdapterOwner.CommandAdapter.GetParameterAdapters((IManagedCommand)command);
        }

        public virtual bool CanCreateBinding(ICommand command, ICommandAdapterOwner cmdAdapterOwner)
        {
            // Without an owner a binding can always be created; with one, at least one parameter
            // adapter is needed, matching the case where AdaptCommand would otherwise return null.
            return cmdAdapterOwner == null || GetParameterAdapters(command, cmdAdapterOwner).Any();
        }
        #endregion
    }
}
