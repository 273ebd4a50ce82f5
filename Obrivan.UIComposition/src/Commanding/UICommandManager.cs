namespace Obrivan.UIComposition.Commanding
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using System.Reflection.Emit;
    using System.Windows.Input;
    using Obrivan.UIComposition.Common;
    using Obrivan.Utils;
    using Unity;

    /// <summary>
    /// <para>The UI command manager controls the commands in the application.</para>
    /// <para>
    /// It allows registering new commands into it and receiving previously registered definitions.
    /// </para>
    /// </summary>
    /// <remarks>
    /// The caller code should create command handlers by calling <see cref="CreateCommandContainer{T}" /> and then register this command container. 
    /// </remarks>
    public class UICommandManager : IObservableDefinitionService
    {
        /// <summary>
        /// The module builder used for the dynamic type generation.
        /// </summary>
        private ModuleBuilder moduleBuilder;

        /// <summary>
        /// The unity container used for deployment.
        /// </summary>
        private IUnityContainer unityContainer;

        /// <summary>
        /// Initializes a new instance of the <see cref="UICommandManager" /> class.
        /// </summary>
        /// <param name="container">The unity container to use.</param>
        public UICommandManager(IUnityContainer container)
        {
            // Each manager defines its own run-only dynamic assembly, so container types generated
            // for one manager are never shared with another manager's containers.
            AssemblyName assemblyName = new AssemblyName { Name = "Commands" };
            AssemblyBuilder assemblyBuilder = AssemblyBuilder.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Run);
            this.ModuleBuilder = assemblyBuilder.DefineDynamicModule("Commands");
            this.UnityContainer = container;
            // Containers are cached per interface type, definitions are keyed by unique name, and
            // aliases are grouped under the base command they stand in for.
            this.CommandContainers = new Dictionary<Type, ICommandContainer>();
            this.CommandDefinitions = new Dictionary<string, ICommand>();
            this.CommandAliases = new Dictionary<IManagedCommand, List<IManagedCommand>>();
        }

        /// <summary>
        /// Registers a new command.
        /// </summary>
        /// <param name="commandName">Name of the command.</param>
        /// <param name="command">The command.</param>
        /// <typeparam name="TCmdContainer">The type of the container.</typeparam>
        /// <typeparam name="TCommand">The type of the command.</typeparam>
        public void RegisterCommand<TCmdContainer, TCommand>(Expression<Func<TCmdContainer, TCommand>> commandName, TCommand command) where TCmdContainer : ICommandContainer where TCommand : IManagedCommand
        {
            // An explicit UniqueName already in the metadata wins; only a command without one is
            // named from the container type and the selected property.
            string name = command.Metadata.GetValue<UniqueName, string>(m => m.Name);
            
            if (name == null)
            {
                PropertyInfo prop = commandName.GetPropertyInfo();
                // Example: property Save on container IFileCommands gives a unique name of the
                // form "(<simple assembly-qualified name of IFileCommands>).Save" and the friendly
                // name "IFileCommands.Save".
                command.Metadata.Add(new UniqueName(this.GetCommandName(typeof(TCmdContainer), prop)));
                command.Metadata.Add(new FriendlyName(this.GetCommandFriendlyName(typeof(TCmdContainer), prop)));
            }

            this.RegisterCommandInternal(command);
        }

        /// <summary>
        /// Registers the command alias.
        /// </summary>
        /// <param name="alias">The alias.</param>
        public void RegisterCommandAlias(IManagedCommand alias)
        {
            IManagedCommandAlias castAlias = alias as IManagedCommandAlias;
            if(castAlias != null)
            {
                // Only aliases that implement IManagedCommandAlias are indexed under their base
                // command; any other command given here is still registered, but GetCommandAlias
                // can never find it.
                List<IManagedCommand> aliasList = this.CommandAliases.GetValueOrCreate(
                    castAlias.BaseCommand,
                    _ => new List<IManagedCommand>());

                aliasList.Add(castAlias);
            }

            // Aliases go through the same registration path as plain commands, so they also land
            // in the definitions by their own unique name and raise the same events.
            this.RegisterCommandInternal(alias);
        }

        /// <summary>
        /// Gets the command alias.
        /// </summary>
        /// <param name="baseCommand">The base command.</param>
        /// <param name="sourceType">Type of the source.</param>
        /// <returns>The alias handling the source type, or <c>null</c> if there is none.</returns>
        public IManagedCommand GetCommandAlias(IManagedCommand baseCommand, Type sourceType)
        {
            // An unknown base command gets an empty list stored for it, so a lookup also grows the
            // alias map and then returns null.
            List<IManagedCommand> aliasList = this.CommandAliases.GetValueOrCreate(
                    baseCommand,
                    _ => new List<IManagedCommand>());
            
            Type genericType = typeof(IManagedCommand<>).MakeGenericType(sourceType);
            // The first registered alias that implements IManagedCommand of the exact source type
            // wins; the check is against that closed generic interface, not against the base types
            // of the source type.
            return aliasList.FirstOrDefault(genericType.IsInstanceOfType);
        }

        /// <summary>
        /// Registers the subcommand.
        /// </summary>
        /// <typeparam name="TCmdContainer">The type of the CMD container.</typeparam>
        /// <typeparam name="TParam">The type of the param.</typeparam>
        /// <typeparam name="TDerived">The type of the derived.</typeparam>
        /// <param name="commandName">Name of the parent command.</param>
        /// <param name="subcommand">The subcommand.</param>
        public void RegisterSubcommand<TCmdContainer, TParam, TDerived>(Expression<Func<TCmdContainer, IManagedComplexCommand<TParam>>> commandName, IManagedSubcommand<TDerived> subcommand)
            where TCmdContainer : ICommandContainer
            where TDerived : TParam
        {
            IManagedComplexCommand<TParam> cmd = this.GetCommand(commandName);
            this.RegisterSubcommand<TParam, TDerived>(cmd, subcommand);
        }

        /// <summary>
        /// Registers the subcommand.
        /// </summary>
        /// <typeparam name="TParam">The type of the command..</typeparam>
        /// <typeparam name="TDerived">The type of the derived.</typeparam>
        /// <param name="cmd">The command.</param>
        /// <param name="subcommand">The subcommand.</param>
        public void RegisterSubcommand<TParam, TDerived>(IManagedComplexCommand<TParam> cmd, IManagedSubcommand<TDerived> subcommand)
            where TDerived : TParam
        {
            // Validation happens before the subcommand is attached, so a null parent throws before
            // any metadata is processed.
            cmd = cmd.AssertParameterNotNull(nameof(cmd));
            cmd.RegisterSubcommand(subcommand);
            this.ProcessMetadata(subcommand);
        }

        /// <summary>
        /// Merges new meta-information into the existing.
        /// </summary>
        /// <typeparam name="TCommandContainer">The type of the command container.</typeparam>
        /// <typeparam name="TCommand">The type of the command.</typeparam>
        /// <param name="commandName">Name of the command.</param>
        /// <param name="metadata">The new metadata.</param>
        public void OverrideMetadata<TCommandContainer, TCommand>(Expression<Func<TCommandContainer, TCommand>> commandName, IDefinitionMetadata metadata)
            where TCommandContainer : ICommandContainer 
            where TCommand : ICommand
        {
            TCommand cmd = this.GetCommand(commandName);
            // The cast yields null for a command that is not a ManagedCommand, and the next line
            // then throws a NullReferenceException; only ManagedCommand instances can take
            // overrides here.
            ManagedCommand managedCmd = cmd as ManagedCommand;
            managedCmd.Metadata.Add(metadata);
        }

        /// <summary>
        /// Registers the command internal.
        /// </summary>
        /// <param name="command">The command.</param>
        protected virtual void RegisterCommandInternal(IManagedCommand command)
        {
            // A handler of DefinitionRegistering can cancel; in that case nothing is stored,
            // registered or announced.
            if(!this.DefinitionRegistering.RaiseCancelIfExits(this, new RegisteringEventArgs(command)))
            {
                string id = command.Metadata.GetValue<UniqueName, string>(m => m.Name);
                // The indexer overwrites, so registering a second command under an existing unique
                // name silently replaces the first.
                this.CommandDefinitions[id] = command;
                command.Register(this);
                // Metadata is pushed into the Unity container only after the command has
                // registered itself with this manager.
                this.ProcessMetadata(command);

                this.DefinitionRegistered.RaiseIfExits(this, new RegisteredEventArgs(command));
            }
        }

        /// <summary>
        /// Processes the metadata.
        /// </summary>
        /// <param name="command">The command.</param>
        protected virtual void ProcessMetadata(IManagedCommand command)
        {
            IMetadataOwner cmd = command as IMetadataOwner;
            if (cmd != null)
            {
                // Commands without metadata, or not owning any, are skipped without error.
                if (cmd.Metadata != null)
                {
                    cmd.Metadata.Register(this.UnityContainer);
                }
            }
        }

        /// <summary>
        /// Removes previously registered command.
        /// </summary>
        /// <typeparam name="TCmdContainer">Type of the container.</typeparam>
        /// <typeparam name="TCommand">Type of the command.</typeparam>
        /// <param name="commandName">Name of the command.</param>
        public void UnregisterCommand<TCmdContainer, TCommand>(Expression<Func<TCmdContainer, TCommand>> commandName) 
            where TCmdContainer : ICommandContainer 
            where TCommand : IManagedCommand
        {
            TCommand cmd = this.GetCommand(commandName);
            UnregisterCommand(cmd);
        }

        /// <summary>
        /// Removes previously registered command.
        /// </summary>
        /// <param name="command">Command to remove.</param>
        public void UnregisterCommand(IManagedCommand command)
        {
            if (!this.DefinitionUnregistering.RaiseCancelIfExits(this, new UnregisteringEventArgs(command)))
            {
                string id = command.Metadata.GetValue<UniqueName, string>(m => m.Name);
                // Removal is by unique name only; aliases pointing at this command stay in the
                // alias map.
                this.CommandDefinitions.Remove(id);

                command.Metadata.OverrideAll();

                this.DefinitionUnregistered.RaiseIfExits(this, new UnregisteredEventArgs(command));
            }
        }

        /// <summary>
        /// Gets the command.
        /// </summary>
        /// <typeparam name="T">Type of the command.</typeparam>
        /// <typeparam name="TResult">Type of the result.</typeparam>
        /// <param name="commandName">Name of the command.</param>
        /// <returns>
        /// command instance
        /// </returns>
        public TResult GetCommand<T, TResult>(Expression<Func<T, TResult>> commandName) 
            where T : ICommandContainer 
            where TResult : ICommand
        {
            return (TResult)this.GetCommandByName(this.GetCommandPath(commandName));
        }

        /// <summary>
        /// Gets the command by full-qualified name.
        /// </summary>
        /// <param name="commandNames">The name of the command.</param>
        /// <returns>Command according to the name, or <c>null</c> if the command is not defined.</returns>
        public ICommand GetCommandByName(IEnumerable<string> commandNames)
        {
            commandNames = commandNames.AssertParameterNotNull(nameof(commandNames));
            // Names are tried in order and the first defined one wins; an empty sequence or no
            // match gives null.
            foreach (var commandName in commandNames)
            {
                ICommand command;
                if (this.CommandDefinitions.TryGetValue(commandName, out command))
                {
                    return command;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the Command Name compatible with <c>CommandManager</c>
        /// </summary>
        /// <param name="containerType">The type of the container.</param>
        /// <param name="prop">The property.</param>
        /// <returns>The Name of the command.</returns>
        public virtual string GetCommandName(Type containerType, PropertyInfo prop)
        {
            containerType = containerType.AssertParameterNotNull(nameof(containerType));
            prop = prop.AssertParameterNotNull(nameof(prop));
            // This format must match the one RegisterCommand assigns, or lookups by expression
            // will miss.
            return "(" + containerType.GetSimpleAssemblyQualifiedName() + ")." + prop.Name;
        }

        /// <summary>
        /// Gets the command friendly name.
        /// </summary>
        /// <param name="containerType">Type of the container.</param>
        /// <param name="prop">The property.</param>
        /// <returns>
        /// The friendly name of the command.
        /// </returns>
        protected virtual string GetCommandFriendlyName(Type containerType, PropertyInfo prop)
        {
            containerType.AssertParameterNotNull(nameof(containerType));
            prop.AssertParameterNotNull(nameof(prop));
            return containerType.Name + "." + prop.Name;
        }

        /// <summary>
        /// Gets the command path i.e. parent ids.
        /// </summary>
        /// <typeparam name="TCmdContainer">Type of the command container.</typeparam>
        /// <typeparam name="TCommand">Type of the command.</typeparam>
        /// <param name="commandName">Name of the command.</param>
        /// <returns>Command parent ids, starting from the last one.</returns>
        public IEnumerable<string> GetCommandPath<TCmdContainer, TCommand>(Expression<Func<TCmdContainer, TCommand>> commandName)
            where TCmdContainer : ICommandContainer 
            where TCommand : ICommand
        {
            // The expression must be a plain property access such as c => c.Save; a method call or
            // a nested member throws an InvalidCastException here.
            PropertyInfo prop = (PropertyInfo)((MemberExpression)commandName.Body).Member;
            // A single name is yielded, so the path currently never holds parent ids.
            yield return this.GetCommandName(typeof(TCmdContainer), prop);
        }

        /// <summary>
        /// Gets the command container for this type.
        /// </summary>
        /// <typeparam name="T">Type to examine.</typeparam>
        /// <returns>
        /// command container instance
        /// </returns>
        public T GetCommandContainer<T>() where T : ICommandContainer
        {
            Type containerType = typeof(T);
            ICommandContainer container;

            if(!this.CommandContainers.TryGetValue(containerType, out container))
            {
                // The container is generated once per interface type and reused on every later
                // call.
                this.CommandContainers.Add(containerType, container = (ICommandContainer)this.CreateCommandContainer<T>());
            }

            return (T)container;
        }

        /// <summary>
        /// Creates the command container.
        /// </summary>
        /// <typeparam name="T">Definition type.</typeparam>
        /// <returns>
        /// container implementation
        /// </returns>
        /// <exception cref="System.ArgumentException">If the given container type is not an interface.</exception>
        protected virtual T CreateCommandContainer<T>() where T : ICommandContainer
        {
            Type containerType = typeof(T);
            // Only interfaces are accepted because the implementing type is emitted at runtime.
            if (!containerType.IsInterface)
            {
                throw new ArgumentException("Command container must be an interface! Type type will be constructed at runtime, no implementation is required");
            }

            CommandContainerCreator<T> creator = new CommandContainerCreator<T>(this.ModuleBuilder);
            return creator.CreateCommandContainer(this);
        }

        /// <summary>
        /// Occurs when definition is registering.
        /// </summary>
        public event EventHandler<RegistrationEventArgs> DefinitionRegistering;

        /// <summary>
        /// Occurs when definition is registered.
        /// </summary>
        public event EventHandler<RegistrationEventArgs> DefinitionRegistered;

        /// <summary>
        /// Occurs when definition is unregistering.
        /// </summary>
        public event EventHandler<RegistrationEventArgs> DefinitionUnregistering;

        /// <summary>
        /// Occurs when definition is unregistered.
        /// </summary>
        public event EventHandler<RegistrationEventArgs> DefinitionUnregistered;

        /// <summary>
        /// Gets the module builder.
        /// </summary>
        /// <value>
        /// The module builder.
        /// </value>
        protected ModuleBuilder ModuleBuilder
        {
            get { return this.moduleBuilder; }
            private set { this.moduleBuilder = value; }
        }

        /// <summary>
        /// Gets the unity container.
        /// </summary>
        /// <value>
        /// The unity container.
        /// </value>
        protected IUnityContainer UnityContainer
        {
            get { return this.unityContainer; }
            private set { this.unityContainer = value; }
        }

        /// <summary>
        /// Gets or sets the command definitions.
        /// </summary>
        /// <value>
        /// The command definitions.
        /// </value>
        protected Dictionary<string, ICommand> CommandDefinitions { get; private set; }

        /// <summary>
        /// Gets or sets the command container based on container type.
        /// </summary>
        /// <value>
        /// The command container.
        /// </value>
        protected Dictionary<Type, ICommandContainer> CommandContainers { get; private set; }

        /// <summary>
        /// Gets or sets the command alias.
        /// </summary>
        /// <value>
        /// The command alias.
        /// </value>
        protected Dictionary<IManagedCommand, List<IManagedCommand>> CommandAliases { get; private set; }

        /// <summary>
        /// Gets all commands.
        /// </summary>
        /// <value>
        /// All commands.
        /// </value>
        public IEnumerable<ICommand> AllCommands
        {
            get
            {
                // This is a live view of the dictionary values, not a snapshot.
                return this.CommandDefinitions.Values;
            }
        }
    }
}
