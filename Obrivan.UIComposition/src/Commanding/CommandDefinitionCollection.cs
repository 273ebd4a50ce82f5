/*
 * Groups command definitions so they can be applied in one pass. CommandDefinitionCollection turns
 * typed Add calls into CommandDefinition objects and routes each one to that definition's own
 * Register or OverrideMetadata. The container-typed subclass fixes the container type, so callers
 * supply only the command type. CommandDefinitionsFromClass fills itself by reflection from a
 * command container class, adding a definition for each interface property that passes its
 * filters. The attributes at the end mark individual container properties.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Obrivan.UIComposition.Common;
using Obrivan.Utils;
using Unity;

namespace Obrivan.UIComposition.Commanding
{
    /// <summary>
    /// The collection-level Metadata passed here is merged into each definition when RegisterAll
    /// runs.
    /// </summary>
    public class CommandDefinitionCollection : DefinitionCollection<CommandDefinition, UICommandManager>
    {
        public CommandDefinitionCollection(MetadataCollection Metadata = null) : base(Metadata)
        {}

        public void Add<TCommandContainer, TCommand>(
            Expression<Func<TCommandContainer, TCommand>> name, TCommand command, bool metadataOnly = false)
            where TCommandContainer : ICommandContainer
            where TCommand : IManagedCommand
        {
            Add(new CommandDefinition<TCommandContainer, TCommand>
            {
                Command = command,
                Name = name,
                MetadataOnly = metadataOnly
            });
        }

        /// <summary>
        /// Delegates to the definition itself. That definition calls RegisterCommand or
        /// RegisterSubcommand according to its concrete type.
        /// </summary>
        protected override void Register(UICommandManager service, CommandDefinition definition)
        {
            definition = definition.AssertParameterNotNull("definition");
            definition.Register(service);
        }

        protected override void OverrideMetadata(UICommandManager service, CommandDefinition definition)
        {
            definition = definition.AssertParameterNotNull("definition");
            definition.OverrideMetadata(service);
        }
    }

    /// <summary>
    /// Fixing TCommandContainer lets callers pass just the selector and the command, with only
    /// TCommand left to infer.
    /// </summary>
    public class CommandDefinitionCollection<TCommandContainer> : CommandDefinitionCollection
        where TCommandContainer : ICommandContainer
    {
        public void Add<TCommand>(
            Expression<Func<TCommandContainer, TCommand>> name, TCommand command, bool metadataOnly = false)
            where TCommand : IManagedCommand
        {
            Add<TCommandContainer, TCommand>(name, command, metadataOnly);
        }

        /// <summary>
        /// Subcommand overload: TDerived must derive from TParam, the complex command's parameter
        /// type.
        /// </summary>
        public void Add<TParam, TDerived>(
            Expression<Func<TCommandContainer, IManagedComplexCommand<TParam>>> name, IManagedSubcommand<TDerived> command, bool metadataOnly = false)
            where TParam : class
            where TDerived : class, TParam
        {
            Add(new SubcommandDefinition<TCommandContainer, TParam, TDerived>
            {
                Subcommand = command,
                Name = name,
                MetadataOnly = metadataOnly
            });
        }
    }

    /// <summary>
    /// TCommandContainer is the concrete class whose property values become the commands.
    /// TICommandContainer is the interface whose properties name them.
    /// </summary>
    public class CommandDefinitionsFromClass<TCommandContainer, TICommandContainer> : CommandDefinitionCollection<TICommandContainer>
        where TCommandContainer : class, ICommandContainer, new()
        where TICommandContainer : ICommandContainer
    {
        public CommandDefinitionsFromClass(IUnityContainer unityContainer)
        {
            // The container instance comes from a delegate built for TCommandContainer and called
            // with the Unity container. Its property values are read below.
            var typedContainer = (TCommandContainer)CommandContainerOverrideClassCreator.CreateCommandContainerType(typeof(TCommandContainer)).Invoke(unityContainer);

            // Pairs each interface property with the class property of the same name. It drops
            // those the class marks through IgnoreCommandAttribute and keeps only those whose
            // interface type is assignable to IManagedCommand.
            var signatures = from p
                                 in typeof (TICommandContainer).GetProperties()
                             select
                                 new
                                     {
                                         p,
                                         typeProp = typeof (TCommandContainer).GetProperty(p.Name)
                                     } into a
                             where !a.typeProp.GetAttributeValue<bool, IgnoreCommandAttribute>(b => b.Ignore, false,true)
                             where typeof (IManagedCommand).IsAssignableFrom(a.p.PropertyType)
                             select new {InterfaceProperty= a.p, TypeProperty = a.typeProp};

            // Of the Add overloads here, only Add<TCommand> has exactly one type parameter, so
            // every property is routed to it.
            var adderMethod = GetType().GetMethods()
                .Where(a => a.IsGenericMethodDefinition)
                .Where(a => a.GetGenericArguments().Count() == 1)
                .FirstOrDefault().AssertNotNull(ErrorMessages.MissingAdderMethodOnType,GetType().Name);

            foreach (var s in signatures)
            {
                var name = s.InterfaceProperty;


                // Reads the command from the created instance through the interface property.
                var command = name.GetValue(typedContainer, null);
                
                // Builds p => p.Property with the property's real type, so the result fits the
                // Expression<Func<TICommandContainer, TCommand>> parameter of Add<TCommand>.
                var pe = Expression.Parameter(typeof (TICommandContainer), "p");

                var ma = Expression.MakeMemberAccess(pe, name);
                var nameExp = Expression.Lambda(ma, pe);

                // The property type is known only at run time. So a lambda (this, cmdName,
                // command) => this.Add<PropertyType>((Expression<Func<...>>)cmdName,
                // (PropertyType)command, metadataOnly) is built and compiled, which makes the
                // generic call with the right static types.
                var me = Expression.Parameter(typeof(CommandDefinitionsFromClass<TCommandContainer, TICommandContainer>), "this");
                var ce = Expression.Parameter(typeof(Expression), "cmdName");
                var cme = Expression.Parameter(typeof(IManagedCommand), "command");
                // A MetadataOnly attribute on the class property makes this definition override
                // metadata instead of registering.
                var metadataOnly = s.TypeProperty.IsDefined<MetadataOnlyAttribute>(true);

                var typeDefinition = typeof(Expression<>)
                    .MakeGenericType(typeof(Func<,>).MakeGenericType(typeof(TICommandContainer), name.PropertyType));

                var expEpr = Expression.Lambda<Action<CommandDefinitionsFromClass<TCommandContainer, TICommandContainer>, Expression, IManagedCommand>>(
                    Expression.Call(me, adderMethod.MakeGenericMethod(name.PropertyType), Expression.Convert(ce, typeDefinition), Expression.Convert(cme, name.PropertyType), Expression.Constant(metadataOnly)),
                    me, ce, cme);

                // A delegate is compiled and invoked once per property. A container with three
                // surviving command properties compiles three delegates and adds three
                // definitions.
                expEpr.Compile()(this, nameExp, (IManagedCommand)command);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class MetadataOnlyAttribute : Attribute
    {
        public MetadataOnlyAttribute()
        {}
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class IgnoreCommandAttribute : Attribute
    {
        /// <summary>
        /// A bare IgnoreCommand sets Ignore to true, while IgnoreCommand(false) keeps the property.
        /// </summary>
        public IgnoreCommandAttribute() : this (true)
        {}

        public IgnoreCommandAttribute(bool ignore)
        {
            Ignore = ignore;
        }

        public bool Ignore { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SingleInstanceCommandAttribute : Attribute
    {
        public SingleInstanceCommandAttribute()
        {}
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class LazyInitServiceAttribute : Attribute
    {
        public LazyInitServiceAttribute()
        {}
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class LazyInitSelectionAttribute : Attribute
    {
        public LazyInitSelectionAttribute()
        {}
    }
    
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class LazyInitCommandAttribute : Attribute
    {
        public Type CommandInterface { get; set; }
        public string CommandName { get; set; }

        public LazyInitCommandAttribute()
        {}
    }
}
