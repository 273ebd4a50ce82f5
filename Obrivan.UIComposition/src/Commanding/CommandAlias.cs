/*
 * Attaches to a managed command as metadata and, once that command is registered, derives a second
 * "alias" command from it and registers the alias with the UICommandManager resolved from the
 * container. When the metadata is overridden, the alias is unregistered again. Subclasses decide
 * how the alias is built: each wraps the owner through CreateCommandWrapper with a parameter
 * adapter and an optional extra can-execute check. Each also copies the owner's inheritable
 * metadata and adds unique and friendly names derived from the owner's names and the alias
 * settings.
 */
using Unity;
using System;
using System.Linq;

namespace Obrivan.UIComposition.Commanding
{
    using System.Linq;
    using System.Linq.Expressions;

    using Obrivan.Utils;

    public abstract class CommandAliasBase : IDefinitionMetadata, ICloneable
    {
        /// <summary>
        /// Built by the first OwnerRegistered call and reused afterwards, so a later registration
        /// registers the same alias instance, and Overridden unregisters that instance.
        /// </summary>
        private IManagedCommand registeredCommandAlias;
        #region DEFINITION METADATA IMPLEMENTATION
        public bool SupportsMultiple
        {
            get { return true; }
        }

        public MetadataCollection Metadata { get; set; }

        public void OwnerRegistered(
              Unity.IUnityContainer container, object newOwner)
        {
            container = container.AssertParameterNotNull("container");
            newOwner = newOwner.AssertParameterNotNull("newOwner");

            // The cast throws InvalidCastException when the owner is not an IManagedCommand, which
            // is the condition IsContainerSupported checks.
            IManagedCommand refCommand = (IManagedCommand)newOwner;
            this.registeredCommandAlias = this.registeredCommandAlias ?? this.CreateCommand(refCommand);
            container.Resolve<UICommandManager>().RegisterCommandAlias(this.registeredCommandAlias);

        }

        public void Overridden(Unity.IUnityContainer container, object oldOwner)
        {
            container = container.AssertParameterNotNull("container");

            UICommandManager manager = container.Resolve<UICommandManager>();
            manager.UnregisterCommand(this.registeredCommandAlias);

        }

        public bool IsContainerSupported(object container)
        {
            return container is IManagedCommand;
        }
        #endregion
        
        /// <summary>
        /// Called from OwnerRegistered only while no alias is cached, with the owning command.
        /// </summary>
        protected abstract IManagedCommand CreateCommand(IManagedCommand cmd);

        protected CommandAliasBase()
        {
            this.Metadata = new MetadataCollection();
        }

        /// <summary>
        /// Prefixed to the names that GenericCommandAlias builds for its alias.
        /// </summary>
        public string ExtraName { get; set; }
        public abstract object Clone();
    }


    public class GenericCommandAlias<TSourceParameter, TDestinationParameter> : CommandAliasBase where TSourceParameter : class where TDestinationParameter : class
    {
        public Expression<Func<TSourceParameter, TDestinationParameter>> CommandParameter { get; set; }

        public Expression<Func<TSourceParameter, bool>> CanExecuteExtraHandler { get; set; }

        /// <summary>
        /// Returns null when no parameter expression is set; otherwise the expression is compiled
        /// once and the returned lambda forwards to it.
        /// </summary>
        protected virtual Func<TSourceParameter, TDestinationParameter> CreateParameterAdapter()
        {
            Func<TSourceParameter, TDestinationParameter> uiHandler = null;

            if ( CommandParameter != null)
            {
                var wrappedCommand = CommandParameter.Compile();
                uiHandler = (o => wrappedCommand(o));
            }

            return uiHandler;
        }

        protected virtual Func<TSourceParameter, bool> CreateCanExecuteExtraHandler()
        {
            return this.CanExecuteExtraHandler != null ? this.CanExecuteExtraHandler.Compile() : null;
        }
        protected override IManagedCommand CreateCommand(IManagedCommand cmd)
        {
            cmd = cmd.AssertParameterNotNull("cmd");

            // The owner must take TDestinationParameter, or this cast throws; the adapter converts
            // the alias's TSourceParameter into that type.
            IManagedCommand<TDestinationParameter> managedCmd = (IManagedCommand<TDestinationParameter>)cmd;

            var newMngCmd = managedCmd.CreateCommandWrapper(
                   this.CreateParameterAdapter(), this.CreateCanExecuteExtraHandler());

            // Only inheritable metadata is carried over, and each item is cloned so that the alias
            // shares no instances with the owner.
            cmd.Metadata.OfType<IInheritableDefinitionMetadata>().
                Select(a => (IDefinitionMetadata)a.Clone()).ForEach(newMngCmd.Metadata.Add);

            newMngCmd.Metadata.Add((MetadataCollection)this.Metadata.Clone());

            newMngCmd.Metadata.Add(this.GetName<UniqueName>(cmd));
            newMngCmd.Metadata.Add(this.GetName<FriendlyName>(cmd));

            return newMngCmd;
        }

        public TBaseNameMetadata GetName<TBaseNameMetadata>(IManagedCommand cmd)
            where TBaseNameMetadata :
            class, INameCommandMetadata, new()
        {
            cmd = cmd.AssertParameterNotNull("cmd");

            // Example: ExtraName "Copy", Document->Selection and owner name "Edit" give "Copy
            // Document->Selection ! Edit ! h ! p", where h and p are the expressions' text, or
            // empty when null; different settings therefore give different names.
            string nameText = this.ExtraName + " " + typeof(TSourceParameter).Name + "->"
                + typeof(TDestinationParameter).Name + " ! " +
                cmd.Metadata.GetValue<TBaseNameMetadata, string>(u => u.Name) + " ! " +
                this.CanExecuteExtraHandler + " ! " + this.CommandParameter;
            TBaseNameMetadata newName = new TBaseNameMetadata();
            newName.Name = nameText;
            return newName;
        }
        public override object Clone()
        {
            return this.CloneByProperties();
        }

    }

    public class CommandAlias<TStaticParameter, TParameter> : GenericCommandAlias<TParameter, CommandAliasParameter<TStaticParameter, TParameter>>
        where TStaticParameter : class where TParameter : class
    {
        public Expression<Func<TStaticParameter>> CommandParameter { get; set; }
        /// <summary>
        /// CommandParameter must be set, since it is compiled without a null check. The static
        /// factory is compiled once but invoked on every call, pairing a fresh result with the
        /// runtime parameter.
        /// </summary>
        protected override Func<TParameter, CommandAliasParameter<TStaticParameter, TParameter>> CreateParameterAdapter()
        {
            var cmdParam = this.CommandParameter.Compile();
            return (o) => new CommandAliasParameter<TStaticParameter, TParameter>()
            {
                Parameter = o, 
                StaticParameter = cmdParam()
            };
        }

        public override object Clone()
        {
            return this.CloneByProperties();
        }
    }

    /// <summary>
    /// Works on the untyped command: the alias either replaces the runtime parameter with a fixed
    /// expression's value or passes it through unchanged.
    /// </summary>
    public class CommandAlias<TParameter> : CommandAliasBase
    {
        public Expression<Func<TParameter>> CommandParameter { get; set; }

        public Expression<Func<object, bool>> CanExecuteExtraHandler { get; set; }

        protected override IManagedCommand CreateCommand(IManagedCommand cmd)
        {
            cmd = cmd.AssertParameterNotNull("cmd");

            Func<object, object> uiCommand;

            if (this.CommandParameter != null)
            {
                var compiled = this.CommandParameter.Compile();
                // The runtime argument is ignored, and every execution re-evaluates the compiled
                // expression.
                uiCommand = o => compiled();
            }
            else
            {
                uiCommand = o => o;
            }

            var uiConstraint = this.CanExecuteExtraHandler != null ? this.CanExecuteExtraHandler.Compile() : null;


            var newMngCmd = cmd.CreateCommandWrapper(
                uiCommand, uiConstraint);
            // Replaces the wrapper's metadata, so the inheritable items and names added below go
            // into the alias's own cloned collection.
            newMngCmd.Metadata = (MetadataCollection)this.Metadata.Clone();
            


            cmd.Metadata.OfType<IInheritableDefinitionMetadata>().Select(a => (IDefinitionMetadata)a.Clone()).ForEach(newMngCmd.Metadata.Add);


            newMngCmd.Metadata.Add(this.GetCommandName<UniqueName>(cmd));
            newMngCmd.Metadata.Add(this.GetCommandName<FriendlyName>(cmd));

            return newMngCmd;
        }

        private TNameAttr GetCommandName<TNameAttr>(IManagedCommand cmd) where TNameAttr : class, INameCommandMetadata, new()
        {
            // Unlike GetName, this adds no ExtraName or type names: owner name "Edit" with no
            // expressions gives "Edit !  ! ".
            string nameText = cmd.Metadata.GetValue<TNameAttr, string>(u => u.Name) + " ! " +
                this.CanExecuteExtraHandler + " ! " + this.CommandParameter;
            TNameAttr newName = new TNameAttr();
            newName.Name = nameText;
            return newName;
        }

        public override object Clone()
        {
            return this.CloneByProperties();
        }
    }
}
