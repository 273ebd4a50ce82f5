/*
 * Generates, at runtime and inside the given module, a class that implements T and hands out
 * commands from its properties. CreateCommandContainer defines the type and has BuildCtor emit a
 * constructor that stores a UICommandManager. It then has BuildCommandProperty emit a lazily
 * caching getter for each property of T and of the interfaces T extends, and creates an instance
 * bound to the supplied manager. BuildCtor must run before BuildCommandProperty, because it sets
 * the cmdMgrField that each getter reads. On first access, each getter builds the expression o =>
 * o.Property through BuildCommandLambda and passes it to the manager's GetCommand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Windows.Input;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Commanding
{
    /// <summary>
    /// Uses emit to create a new type implementing a specified property interface,
    /// where each of those properties returns an ICommand that is obtained from
    /// the command manager on first access and cached in a field.
    /// </summary>
    public class CommandContainerCreator<T>
        where T : ICommandContainer
    {
        /// <summary>
        /// Module into which the generated container types are defined.
        /// </summary>
        private readonly ModuleBuilder moduleBuilder;
        /// <summary>
        /// Set by BuildCtor to the manager field of the type being built and read by
        /// BuildCommandProperty; each new type replaces it.
        /// </summary>
        private FieldBuilder cmdMgrField;

        public CommandContainerCreator(ModuleBuilder moduleBuilder)
        {
            this.moduleBuilder = moduleBuilder;
        }

        /// <summary>
        /// Type.GetProperties on an interface returns only the properties it declares, so those of
        /// every interface it extends are appended; for IB extending IA, the result is IB's
        /// properties followed by IA's.
        /// </summary>
        private static IEnumerable<PropertyInfo> GetAllProperties(Type t)
        {
            IEnumerable<PropertyInfo> result = t.GetProperties();
            foreach (var i in t.GetInterfaces())
                result = result.Concat(i.GetProperties());
            return result;
        }

        /// <summary>
        /// Creates a command container bound to the specified command manager.
        /// </summary>
        public T CreateCommandContainer(UICommandManager cmdManager)
        {
            // The type name is T's name plus "Impl" and a unique suffix, so calling this twice for
            // one T on the same module defines distinct names.
            var typeBuilder = moduleBuilder.DefineType(typeof(T).Name + "Impl" + Guid.NewGuid().ToString("N"),
                                                       TypeAttributes.Public,
                                                       typeof(object),
                                                       new[] { typeof(T) });

            BuildCtor(typeBuilder);

            var infos = GetAllProperties(typeof(T));
            foreach (var info in infos)
                BuildCommandProperty(typeBuilder, info);

            typeBuilder.CreateType();
            // Only the constructor from BuildCtor exists, because defining a constructor means no
            // default one is added; CreateType has to run first so the constructor can be fetched
            // and invoked.
            return (T)typeBuilder.GetConstructors().First().Invoke(new object[] { cmdManager });
        }

        /// <summary>
        /// Emits the constructor that initializes the command manager field.
        /// </summary>
        /// <param name="typeBuilder">The type builder to use to emit the type.</param>
        public void BuildCtor(TypeBuilder typeBuilder)
        {
            typeBuilder = typeBuilder.AssertParameterNotNull("typeBuilder");

            var ctor = typeBuilder.DefineConstructor(MethodAttributes.Public,
                                                     CallingConventions.Standard,
                                                     new[] { typeof(UICommandManager) });
            // The manager field is defined here, which is why this method must run before any
            // BuildCommandProperty call; otherwise the getter emission works with a null field and
            // fails.
            cmdMgrField = typeBuilder.DefineField("cmdMgr", typeof(UICommandManager), FieldAttributes.Private);
            var il = ctor.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Stfld, cmdMgrField);
            il.Emit(OpCodes.Ret);
        }

        /// <summary>
        /// Generates the code to create a new property with
        /// the specified info, using the specified type builder.
        /// </summary>
        /// <param name="typeBuilder">The type builder to use to create the new type.</param>
        /// <param name="info">The info used to create the new type.</param>
        public PropertyBuilder BuildCommandProperty(TypeBuilder typeBuilder,
                                                     PropertyInfo info)
        {
            typeBuilder = typeBuilder.AssertParameterNotNull("typeBuilder");
            info = info.AssertParameterNotNull("info");

            var propBuilder = typeBuilder.DefineProperty(info.Name,
                                                             PropertyAttributes.None,
                                                             info.PropertyType,
                                                             new Type[] { });
            // Cache for the command, typed ICommand; it stays null until the first get, and for a
            // property Save it is named _SaveCommand.
            var field = typeBuilder.DefineField("_" + info.Name + "Command",
                                              typeof(ICommand),
                                             FieldAttributes.Private);

            var getter = typeBuilder.DefineMethod("get_" + info.Name,
                                          MethodAttributes.Public |
                                          MethodAttributes.Family |
                                          MethodAttributes.Virtual,
                                          info.PropertyType,
                                          new Type[] { });

            propBuilder.SetGetMethod(getter);
            // Binds the emitted getter explicitly to the interface's get method, so it implements
            // the property of T or of whichever base interface declared it.
            typeBuilder.DefineMethodOverride(getter, info.GetGetMethod());
            var il = getter.GetILGenerator();
            var mbrOut = il.DefineLabel();
            // Ceq pushes 1 when the cached field is null, so Brfalse jumps straight to the return
            // when a command is already cached.
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, field);
            il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Ceq);
            il.Emit(OpCodes.Brfalse, mbrOut);
            var lambdaVar = BuildCommandLambda(il, info);
            // The stack holds this, then this twice after Dup; Ldfld replaces the copy with
            // cmdMgr, and the lambda is pushed on top. GetCommand<T, PropertyType> consumes cmdMgr
            // and the lambda, leaving this and the result for Stfld into the cache field.
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Dup);
            il.Emit(OpCodes.Ldfld, cmdMgrField);
            il.Emit(OpCodes.Ldloc, lambdaVar);
            il.Emit(OpCodes.Callvirt, cmdMgrField.FieldType.GetMethod("GetCommand").MakeGenericMethod(typeof(T), info.PropertyType));
            il.Emit(OpCodes.Stfld, field);
            il.MarkLabel(mbrOut);
            // Both paths end here and return the cached field, so later gets return the same
            // command until the field is cleared.
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, field);
            il.Emit(OpCodes.Ret);

            return propBuilder;
        }

        /// <summary>
        /// Emits IL that, when the getter runs, builds an Expression&lt;Func&lt;T,
        /// PropertyType&gt;&gt; of the form o =&gt; o.Property and leaves it in a new local; the
        /// local's builder is returned so the caller can load it.
        /// </summary>
        public LocalBuilder BuildCommandLambda(ILGenerator il, PropertyInfo property)
        {
            property = property.AssertParameterNotNull("property");
            il = il.AssertParameterNotNull("il");
            var lambdaType = typeof(Func<,>).MakeGenericType(typeof(T), property.PropertyType);
            var expressionType = typeof(Expression<>).MakeGenericType(lambdaType);
            var lambdaVar = il.DeclareLocal(expressionType);
            var parameterVar = il.DeclareLocal(typeof(ParameterExpression));
            // Build the parameter expression like "o => ..."
            il.Emit(OpCodes.Ldtoken, property.ReflectedType);
            // Each Call takes its arguments from the IL stack: the token becomes a Type, and that
            // Type plus the string "o" become the ParameterExpression stored in parameterVar.
            il.Emit(OpCodes.Call, ((Expression<Func<RuntimeTypeHandle, Type>>)(r => Type.GetTypeFromHandle(r))).GetMethodInfo());
            il.Emit(OpCodes.Ldstr, "o");
            il.Emit(OpCodes.Call, ((Expression<Func<Type, ParameterExpression>>)(t => Expression.Parameter(t, "o"))).GetMethodInfo());
            il.Emit(OpCodes.Stloc, parameterVar);

            // Build the property access expression like "o => o.Value" (ie: get_Value)
            il.Emit(OpCodes.Ldloc, parameterVar);
            // GetMethodFromHandle returns MethodBase, so Castclass is needed to match
            // Expression.Property(Expression, MethodInfo), which leaves the MemberExpression for
            // the lambda body on the stack.
            il.Emit(OpCodes.Ldtoken, property.GetGetMethod());
            il.Emit(OpCodes.Call, ((Expression<Func<RuntimeMethodHandle, MethodBase>>)(r => MethodBase.GetMethodFromHandle(r))).GetMethodInfo());
            il.Emit(OpCodes.Castclass, typeof(MethodInfo));
            il.Emit(OpCodes.Call, ((Expression<Func<Expression, MethodInfo, MemberExpression>>)((e, m) => Expression.Property(e, m))).GetMethodInfo());


            // Build the parameter array
            il.Emit(OpCodes.Ldc_I4_1);
            // A one-element ParameterExpression array holding parameterVar is built next to the
            // body; an array satisfies the IEnumerable<ParameterExpression> parameter of the
            // Lambda overload.
            il.Emit(OpCodes.Newarr, typeof(ParameterExpression));
            il.Emit(OpCodes.Dup);
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ldloc, parameterVar);
            il.Emit(OpCodes.Stelem_Ref);
            // Closing Lambda over Func<T, PropertyType> makes its result an Expression<Func<T,
            // PropertyType>>, matching lambdaVar's declared type.
            il.Emit(OpCodes.Call, GetLambdaMethodInfo().MakeGenericMethod(lambdaType));
            il.Emit(OpCodes.Stloc, lambdaVar);
            return lambdaVar;
        }

        /// <summary>
        /// Gets the MethodInfo for Expression.Lambda&lt;TDelegate&gt; (Expression, IEnumerable&lt;ParameterExpression&gt;).
        /// </summary>
        private static MethodInfo GetLambdaMethodInfo()
        {
            // Filters Expression's public methods down to a two-parameter Lambda taking exactly
            // Expression and IEnumerable<ParameterExpression>; First throws
            // InvalidOperationException if none match.
            return typeof(Expression)
                .GetMethods()
                .Where(mi => mi.Name == "Lambda")
                .Select(mi => new { mi, args = mi.GetParameters() })
                .Where(a => a.args.Length == 2)
                .Where(a => a.args[0].ParameterType == typeof(Expression))
                .Where(a => a.args[1].ParameterType == typeof(IEnumerable<ParameterExpression>))
                .Select(a => a.mi).First();
        }

        public MethodBuilder BuildInvalidateMethod(TypeBuilder typeBuilder,
                                                   PropertyInfo info,
                                                   FieldInfo cmdField)
        {
            typeBuilder = typeBuilder.AssertParameterNotNull("typeBuilder");
            info = info.AssertParameterNotNull("info");
            cmdField = cmdField.AssertParameterNotNull("cmdField");

            // Emits a private method named Invalidate plus the property name, which sets cmdField
            // on this to null; given a property's cache field, the next get asks the command
            // manager again.
            var invalidateMethod = typeBuilder.DefineMethod(
                "Invalidate" + info.Name,
                MethodAttributes.Private);
            var il = invalidateMethod.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Stfld, cmdField);
            il.Emit(OpCodes.Ret);
            return invalidateMethod;
        }
    }
}
