using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Obrivan.UIComposition.Common;

namespace Obrivan.UIComposition.Commanding
{
    [DebuggerDisplay("{DisplayName}")]
    public class ManagedCommand : IManagedCommand, IInvalidateableObject
    {
        public ManagedCommand()
        {
            Metadata = new MetadataCollection();
        }

        public Func<object, bool> CanExecuteHandler { get; set; }

        public Action<object> ExecuteHandler { get; set; }

        #region Implementation of IManagedCommand

        public virtual bool CanExecute(object parameter)
        {
            // Without a handler the command is always enabled.
            if (CanExecuteHandler == null)
                return true;
            return CanExecuteHandler(parameter);
        }

        public virtual event EventHandler CanExecuteChanged;

        public virtual void Execute(object parameter)
        {
            // ExecuteHandler must be set before Execute is called.
            ExecuteHandler(parameter);
        }

        private MetadataCollection metadata;
        public MetadataCollection Metadata
        {
            get
            {
                return metadata;
            }
            set
            {
                // Null assignments are ignored, so Metadata is never null once constructed, and
                // each assigned collection gets this command as Owner.
                if (value != null)
                {
                    metadata = value;
                    metadata.Owner = this;
                }
            }
        }
        #endregion

        public override string ToString()
        {
            if (Metadata != null)
            {
                // The name falls back from DisplayName to UniqueName to FriendlyName metadata,
                // then to the type name.
                var pvalue =
                    (Metadata.GetValue<DisplayName, string>(a => a.Name, null)
                    ?? Metadata.GetValue<UniqueName, string>(a => a.Name, null)
                    ?? Metadata.GetValue<FriendlyName, string>(a => a.Name, null)
                    ?? base.ToString());
                return pvalue;
            }
            return base.ToString();
        }

        public virtual string DisplayName
        {
            get
            {
                // Reads FriendlyName metadata, not DisplayName, and gives an empty string when
                // none is set.
                return Metadata.GetValue<FriendlyName, string>(a => a.Name, "");
            }
        }

        protected UICommandManager CommandManager { get; private set; }

        /// <summary>
        /// Replaces any manager registered earlier; subclasses read it through CommandManager.
        /// </summary>
        public void Register(UICommandManager commandManager)
        {
            CommandManager = commandManager;
        }

        public virtual void RaiseCanExecuteChanged()
        {
            if (CanExecuteChanged != null)
            {
                CanExecuteChanged(this, EventArgs.Empty);
            }
        }

        public virtual IManagedCommand CreateCommandWrapper(Func<object, object> parameterSelector,
            Func<object, bool> canExecuteExtraHandler = null)
        {
            return new ManagedCommandWrapper(this, parameterSelector, canExecuteExtraHandler);
        }
        /// <summary>
        /// Used To Create a Wrapper of THe Command With an Optional ParameterType conversion, 
        /// And an Optomal CanExecuteChanged Extra Hook
        /// 
        /// For Example, using this, you could extend the visibility of a command 
        /// based on a model being checked out or not.
        /// </summary>
        /// <typeparam name="TDestination">The type which the returned command needs... it will try to convert to this, but will fail if it cant.</typeparam>
        /// <param name="paramSelector"></param>
        /// <param name="canExecuteExtraHandler"></param>
        /// <returns></returns>
        public virtual IManagedCommand CreateCommandWrapper<TDestination>(Func<object, TDestination> paramSelector,
          Func<TDestination, bool> canExecuteExtraHandler = null)
        {
            // The extra check receives the source parameter and runs it through paramSelector
            // to get a TDestination; a null handler stays null so no extra check is added.
            return new ManagedCommandWrapper(this, o => paramSelector(o),
                canExecuteExtraHandler == null ? null : (Func<object, bool>)(o => canExecuteExtraHandler(paramSelector(o))));
        }

        public void Invalidate()
        {
            RaiseCanExecuteChanged();
        }

        public int DebugId { get; set; }
    }
}
