/*
 * Defines metadata objects that attach subcommands to their owning command once that command is
 * registered. CommandMetadata supplies the clone, container-check and owner hooks. Subcommand
 * copies its handlers into a ManagedSubcommand for a derived parameter type.
 * SubcommandForComponent wraps component-typed handlers so they run on whatever object
 * ParameterConverter extracts from the command parameter. TreeViewModelItemValueSubcommand applies
 * that to tree items through their Value.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Obrivan.Core;
using Obrivan.UIComposition.Common;
using Obrivan.Utils;
using Unity;

namespace Obrivan.UIComposition.Commanding
{
    public abstract class CommandMetadata : IDefinitionMetadata, ICloneable
    {
        private int debuggerId = 0;

        /// <summary>
        /// Both subcommand kinds below return true.
        /// </summary>
        public abstract bool SupportsMultiple { get; }

        public abstract object Clone();

        /// <summary>
        /// By default only ManagedCommand instances are accepted as owners. Subclasses can override
        /// the check.
        /// </summary>
        public virtual bool IsContainerSupported(object container)
        {   
            return container is ManagedCommand;
        }

        /// <summary>
        /// Both hooks do nothing here. The subcommand types use OwnerRegistered to act once the
        /// owner exists.
        /// </summary>
        public virtual void OwnerRegistered (IUnityContainer container, object newOwner)
        {}

        public virtual void Overridden (IUnityContainer container, object oldOwner)
        {}

        public int DebuggerId 
        {
            get { return debuggerId; }
            set { debuggerId = value; }
        }
    }


    public class Subcommand<TParam, TDerived> : CommandMetadata
    where TDerived : TParam
    {
        private Func<TDerived, bool> selector;
        private Func<TDerived, bool> canExecuteHandler;
        private Action<TDerived> executeHandler;
        private MetadataCollection metadata;

        public override bool SupportsMultiple 
        {
            get { return true; }
        }

        public override object Clone()
        {
            return this.CloneByProperties();
        }

        public Func<TDerived, bool> Selector
        {
            get { return selector; }
            set { selector = value; }
        }
        public Func<TDerived, bool> CanExecuteHandler
        {
            get { return canExecuteHandler; }
            set { canExecuteHandler = value; }
        }
        public Action<TDerived> ExecuteHandler
        {
            get { return executeHandler; }
            set { executeHandler = value; }
        }
        public MetadataCollection Metadata 
        {
            get { return metadata; }
            set { metadata = value; }
        }

        /// <summary>
        /// The delegates and Metadata are copied into the ManagedSubcommand at this point. Changing
        /// this object's properties later does not affect the registered subcommand.
        /// </summary>
        public override void OwnerRegistered(IUnityContainer container, object newOwner)
        {
            container = container.AssertParameterNotNull("container");
            newOwner = newOwner.AssertParameterNotNull("newOwner");


            // Only an owner that is an IManagedComplexCommand<TParam> receives the subcommand,
            // resolved through UICommandManager from the container. Any other owner type goes to
            // DefaultThrow with UnsupportedArgumentType.
            newOwner.CaseType<object, IManagedComplexCommand<TParam>>(a => container.Resolve<UICommandManager>().RegisterSubcommand(a, new ManagedSubcommand<TDerived>
                {
                    Selector = Selector,
                    ExecuteHandler = ExecuteHandler,
                    CanExecuteHandler = CanExecuteHandler,
                    Metadata = Metadata
                })).DefaultThrow(ErrorMessages.UnsupportedArgumentType, typeof(IManagedComplexCommand<TParam>).Name);
        }
    }

    public class SubcommandForComponent<TParam, TComponentType> : CommandMetadata
    {
        private Func<TParam, object> parameterConverter;
        private Func<TComponentType, bool> selector;
        private Func<TComponentType, bool> canExecuteHandler;
        private Action<TComponentType> componentExecuteHandler;
        private Action<TParam> executeHandler;
        private MetadataCollection metadata;

        public override bool SupportsMultiple 
        {
            get { return true; }
        }

        public override object Clone()
        {
            return this.CloneByProperties();
        }

        public Func<TParam, object> ParameterConverter 
        { 
            get { return parameterConverter; }
            set { parameterConverter = value; }
        }
        public Func<TComponentType, bool> Selector 
        { 
            get { return selector; }
            set { selector = value; }
        }
        public Func<TComponentType, bool> CanExecuteHandler 
        { 
            get { return canExecuteHandler; }
            set { canExecuteHandler = value; }
        }
        public Action<TComponentType> ComponentExecuteHandler 
        { 
            get { return componentExecuteHandler; }
            set { componentExecuteHandler = value; }
        }
        public Action<TParam> ExecuteHandler 
        { 
            get { return executeHandler; }
            set { executeHandler = value; }
        }

        public MetadataCollection Metadata 
        {
            get { return metadata; }
            set { metadata = value; }
        }

        /// <summary>
        /// Unlike Subcommand, the wrappers below read this object's properties each time they run.
        /// Later changes to the handlers are therefore seen by the registered subcommand.
        /// </summary>
        public override void OwnerRegistered(IUnityContainer container, object newOwner)
        {
            container = container.AssertParameterNotNull("container");

            // Each wrapper first converts the parameter. If the result is not a TComponentType,
            // selection and can-execute answer false and execute does nothing. A null Selector or
            // CanExecuteHandler counts as accept.
            Func<TParam, bool> subcommandSelector = a =>
            {
                var fromObj = ParameterConverter(a);
                if (!(fromObj is TComponentType)) return false;
                if (Selector != null)
                    return Selector((TComponentType)fromObj);
                return true;
            };
            Action<TParam> subcommandExecuteHandler = a =>
            {
                var fromObj = ParameterConverter(a);
                if (!(fromObj is TComponentType)) return;
                if (ComponentExecuteHandler != null)
                    ComponentExecuteHandler((TComponentType)fromObj);
                // For a matching parameter, the optional component handler runs first.
                // ExecuteHandler then always receives the original TParam.
                ExecuteHandler(a); 
            };
            Func<TParam, bool> subcommandCanExecuteHandler = a =>
            {
                var fromObj = ParameterConverter(a);
                if (!(fromObj is TComponentType)) return false;
                if (CanExecuteHandler != null)
                    return CanExecuteHandler((TComponentType)fromObj);
                return true;
            };

            container.Resolve<UICommandManager>().RegisterSubcommand(newOwner as IManagedComplexCommand<TParam>, new ManagedSubcommand<TParam>
            {
                Selector = subcommandSelector,
                ExecuteHandler = subcommandExecuteHandler,
                CanExecuteHandler = subcommandCanExecuteHandler,
                Metadata = Metadata
            }); 
        }
    }



    /// <summary>
    /// Matches tree items whose Value is a TValueType. Take an item with such a Value, children
    /// created, two child items and IsExpanded false: executing sets IsExpanded to true. With
    /// children not created or no items, IsExpanded is left alone.
    /// </summary>
    public class TreeViewModelItemValueSubcommand<TParam, TValueType> : SubcommandForComponent<TParam, TValueType>
        where TParam : TreeViewModelItem
    {
        static readonly Func<TParam, object> ParameterConv = a => a.Value;
        static readonly Action<TParam> ExecHandler = a => { if (a.AreChildrenCreated && a.Items.Any())a.IsExpanded = !a.IsExpanded; };

        public TreeViewModelItemValueSubcommand()
        {
            ParameterConverter = ParameterConv;
            ExecuteHandler = ExecHandler;
        }
    }
}
