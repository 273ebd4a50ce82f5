/*
 * Describes one command registration as data. The abstract CommandDefinition sets the contract
 * that a definition collection drives. Its two generic subclasses each pair a container-property
 * expression with either a command or a subcommand. Register hands that pair to UICommandManager,
 * and OverrideMetadata sends metadata to a command already named by the same expression. Metadata
 * reads and writes go straight through to the wrapped command or subcommand, so Command or
 * Subcommand must be set before Metadata is touched.
 */
using System;
using System.Linq.Expressions;
using Obrivan.UIComposition.Common;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Commanding
{
    /// <summary>
    /// DefinitionCollection reads Metadata and MetadataOnly through this base type, and then calls
    /// Register or OverrideMetadata on it without knowing the concrete subclass.
    /// </summary>
    public abstract class CommandDefinition : IDefinition, IMetadataOwner
    {
        /// <summary>
        /// When true, the collection's RegisterAll calls OverrideMetadata instead of Register for
        /// this definition. It is false unless set.
        /// </summary>
        private bool metadataOnly = false;

        public abstract MetadataCollection Metadata { get; set; }

        public abstract void Register(UICommandManager cmdManager);

        public abstract void OverrideMetadata(UICommandManager cmdManager);

        public bool MetadataOnly
        {
            get { return metadataOnly; }
            set { metadataOnly = value; }
        }

        protected CommandDefinition() { }
    }
    /// <summary>
    /// Name is a property-selector lambda over the container type, so a command is identified by
    /// the container member it selects rather than by a string.
    /// </summary>
    public class CommandDefinition<TCommandContainer, TCommand> : CommandDefinition
        where TCommandContainer : ICommandContainer
        where TCommand : IManagedCommand
    {
        private Expression<Func<TCommandContainer, TCommand>> name;
        private TCommand command;

        public Expression<Func<TCommandContainer, TCommand>> Name
        {
            get { return name; }
            set { name = value; }
        }
        public TCommand Command
        {
            get { return command; }
            set { command = value; }
        }
        public override MetadataCollection Metadata
        {
            get { return Command.Metadata; }
            set
            {
                var cmd = Command;
                cmd.Metadata = value;
            }
        }

        public override void Register(UICommandManager cmdManager)
        {
            cmdManager = cmdManager.AssertParameterNotNull("cmdManager");
            cmdManager.RegisterCommand<TCommandContainer, TCommand>(Name, Command);
        }

        public override void OverrideMetadata(UICommandManager cmdManager)
        {
            // Each entry of the wrapped command's own metadata is passed to the manager one at a
            // time under the same Name. An empty collection therefore sends nothing.
            Metadata.ForEach(m => cmdManager.OverrideMetadata<TCommandContainer, TCommand>(Name, m));
        }
    }
    /// <summary>
    /// Attaches a subcommand typed for TDerived to a complex command whose parameter is the wider
    /// TParam. The constraint TDerived : TParam means every TDerived argument is also a valid
    /// TParam.
    /// </summary>
    public class SubcommandDefinition<TCmdContainer, TParam, TDerived>
        : CommandDefinition
        where TCmdContainer : ICommandContainer
        where TParam : class
        where TDerived : class, TParam
    {
        private Expression<Func<TCmdContainer, IManagedComplexCommand<TParam>>> name;
        private IManagedSubcommand<TDerived> subcommand;

        public Expression<Func<TCmdContainer, IManagedComplexCommand<TParam>>> Name 
        {
            get { return name; }
            set { name = value; }
        }
        public IManagedSubcommand<TDerived> Subcommand 
        { 
            get { return subcommand; }
            set { subcommand = value; }
        }

        public override MetadataCollection Metadata
        {
            get { return Subcommand.Metadata; }
            set { Subcommand.Metadata = value; }
        }

        public override void Register(UICommandManager cmdManager)
        {
            cmdManager = cmdManager.AssertParameterNotNull("cmdManager");
            cmdManager.RegisterSubcommand(Name, Subcommand);
        }

        public override void OverrideMetadata(UICommandManager cmdManager)
        {
            // Subcommand definitions can only be registered. One flagged MetadataOnly that reaches
            // the collection's override path throws here.
            throw new NotSupportedException();
        }
    }
}
