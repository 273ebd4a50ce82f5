/*
 * Generates, at run time, a subclass of a given type whose attribute-marked properties are filled
 * in on demand, and returns a factory that builds instances of it from a Unity container. The
 * generated constructor stores the container in a private field that the emitted getters read
 * later. Four passes over the base type's public properties each emit overriding accessors. One
 * caches the base getter's first non-null value, two resolve a missing value from the container
 * and write it back, and one fetches a command from a UICommandManager. Every pass must run before
 * CreateType.
 */
namespace Obrivan.UIComposition.Commanding
{
    using System;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using System.Reflection.Emit;
    using Microsoft.Practices.Composite.Events;
    using Unity;
    using Obrivan.Utils;

    /// <summary>
    /// All members are static, so the types generated by every call share one dynamic module and
    /// one name counter.
    /// </summary>
    internal class CommandContainerOverrideClassCreator
    {
        /// <summary>
        /// Created once, when the class is first used, with AssemblyBuilderAccess.Run, so the
        /// assembly lives only in memory and cannot be saved; every generated type goes into the
        /// single module defined next.
        /// </summary>
        private static readonly AssemblyBuilder assemblyBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName { Name = "Cmds" }, AssemblyBuilderAccess.Run);
        private static readonly ModuleBuilder moduleBuilder = assemblyBuilder.DefineDynamicModule("CmdsModule");

        /// <summary>
        /// Appended to each generated type name and incremented on every call, so deriving the same
        /// base twice gives distinct names, e.g. a base named EditorViewModel yields
        /// EditorViewModelImpl0 and then EditorViewModelImpl1.
        /// </summary>
        private static int UniqueId;
        /// <summary>
        /// Open Resolve helper from UnityResolver; each getter closes it over a concrete type with
        /// MakeGenericMethod and calls it statically with the container as its argument.
        /// </summary>
        private static MethodInfo resolveGenericMethod = typeof(UnityResolver).GetMethod("Resolve");
        /// <summary>
        /// Open GetEvent method of the event aggregator, closed per selection property whose type
        /// is not an interface.
        /// </summary>
        private static MethodInfo getEventMethod = typeof(IEventAggregator).GetMethod("GetEvent");
        /// <summary>
        /// Open GetCommand method, closed over the command interface and the property type by the
        /// lazy-command getter.
        /// </summary>
        private static MethodInfo getCommmandMethod = typeof(UICommandManager).GetMethod("GetCommand");

        /// <summary>
        /// Builds and bakes the derived type, then returns a delegate that creates one instance per
        /// call for the container it is given; the constructor lookup happens inside the delegate,
        /// so it is repeated on every call.
        /// </summary>
        public static Func<IUnityContainer, object> CreateCommandContainerType(Type typeToDerive)
        {
            var typeBuilder = moduleBuilder.DefineType(typeToDerive.Name + "Impl" + UniqueId++,
                                                       TypeAttributes.Public,
                                                       typeToDerive, new Type[] { });
            // Holds the container given to the generated constructor; the service, selection and
            // lazy-command getters load it to resolve values, while the registration pass does not
            // use it.
            var fb = typeBuilder.DefineField("_unityContainerGeneratedFiled", typeof(IUnityContainer),
                                             FieldAttributes.Private);

            BuildCtor(typeBuilder, typeToDerive, fb);
            // Registration properties get their own cache fields and need no container, which is
            // why only this builder is not handed fb.
            BuildCommandRegistrationProperties(typeBuilder, typeToDerive);
            BuildServiceProperties(typeBuilder, typeToDerive, fb);
            BuildSelectionProperties(typeBuilder, typeToDerive, fb);
            BuildLazyCommandProperties(typeBuilder, typeToDerive, fb);

            // Bakes the type; after this the TypeBuilder takes no further members, so every Build
            // call above must come first.
            var type = typeBuilder.CreateType();

            return u =>
                {
                    // Looks up the public constructor taking IUnityContainer that BuildCtor
                    // emitted, checked through AssertNotNull with the
                    // MissingConstructorWithUnityContainerParameter message.
                    var ctorInfo = type.GetConstructor(new Type[] { typeof(IUnityContainer) })
                        .AssertNotNull(ErrorMessages.MissingConstructorWithUnityContainerParameter, type.FullName);
                    return ctorInfo.Invoke(new object[] { u });
                };
        }

        /// <summary>
        /// Emits a public constructor with one IUnityContainer parameter that stores it and then
        /// chains to the base parameterless constructor.
        /// </summary>
        private static void BuildCtor(TypeBuilder typeBuilder, Type baseType, FieldInfo unitycontainerFileld)
        {
            var ctorBuilder = typeBuilder.DefineConstructor(MethodAttributes.Public,
                                                            CallingConventions.Standard,
                                                            new[] { typeof(IUnityContainer) });
            var il = ctorBuilder.GetILGenerator();
            // The container is stored before the base constructor runs, so overridden getters
            // called from inside the base constructor already find it in the field.
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Stfld, unitycontainerFileld);

            il.Emit(OpCodes.Ldarg_0);
            // GetConstructor with an empty type array finds only a public parameterless instance
            // constructor; a missing one is reported through AssertNotNull with
            // MissingDefaultConstructor while the type is being generated, not when an instance is
            // created.
            il.Emit(OpCodes.Call, baseType.GetConstructor(new Type[] { })
                .AssertNotNull(ErrorMessages.MissingDefaultConstructor, baseType.FullName));
            il.Emit(OpCodes.Ret);
        }

        /// <summary>
        /// Emits a getter that reads the base property once and caches it. If the private field is
        /// null it calls the base getter and stores the result, then returns the field. E.g. a
        /// first read where the base returns command X stores X, and later reads return X without
        /// calling the base getter; a null from the base leaves the field null, so the next read
        /// asks again.
        /// </summary>
        private static void BuildCommandRegistrationGetter(TypeBuilder typeBuilder, PropertyBuilder pb, FieldBuilder fb, PropertyInfo prop)
        {
            // Family and FamANDAssem combine the access values 4 and 2 into 6, the value of
            // MethodAttributes.Public; Virtual allows DefineMethodOverride to bind it to the base
            // accessor.
            var getCmdBuilder = typeBuilder.DefineMethod("get_" + prop.Name, MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.Virtual, prop.PropertyType, new Type[] { });

            var il = getCmdBuilder.GetILGenerator();
            var nullLabel = il.DefineLabel();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, fb);
            // ceq pushes 1 when the field is null; brfalse jumps to the return when the result is
            // 0, that is when a value is already cached.
            il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Ceq);
            il.Emit(OpCodes.Brfalse, nullLabel);

            il.Emit(OpCodes.Ldarg_0);
            // Dup leaves a second reference to this on the stack, so after the base getter
            // consumes one, stfld stores its result into the field of the other.
            il.Emit(OpCodes.Dup);
            // A non-virtual call reaches the base implementation directly; a callvirt here would
            // dispatch back into this override and recurse.
            il.Emit(OpCodes.Call, prop.GetGetMethod());
            il.Emit(OpCodes.Stfld, fb);

            il.MarkLabel(nullLabel);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, fb);
            il.Emit(OpCodes.Ret);

            // Makes the emitted method the override of the base getter, so reads through a
            // base-typed reference also run it; the base getter must be virtual for the type to
            // load.
            typeBuilder.DefineMethodOverride(getCmdBuilder, prop.GetGetMethod());
            pb.SetGetMethod(getCmdBuilder);
        }

        /// <summary>
        /// Emits a setter that only forwards the value to the base setter with a non-virtual call;
        /// it does not write the private cache field that the getter reads.
        /// </summary>
        private static void BuildCommandRegistrationSetter(TypeBuilder typeBuilder, PropertyBuilder pb, PropertyInfo prop)
        {
            var setCmdBuilder = typeBuilder.DefineMethod("set_" + prop.Name, MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.Virtual, typeof(void), new Type[] { prop.PropertyType });

            var il = setCmdBuilder.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Call, prop.GetSetMethod());
            il.Emit(OpCodes.Ret);

            typeBuilder.DefineMethodOverride(setCmdBuilder, prop.GetSetMethod());
            pb.SetSetMethod(setCmdBuilder);
        }

        /// <summary>
        /// Handles properties marked with SingleInstanceCommandAttribute; GetProperties returns
        /// only public properties, so non-public ones are never overridden.
        /// </summary>
        private static void BuildCommandRegistrationProperties(TypeBuilder typeBuilder, Type typeToDerive)
        {
            var cmdRegProps = typeToDerive.GetProperties().Where(a => a.IsDefined<SingleInstanceCommandAttribute>(true));
            foreach (var prop in cmdRegProps)
            {
                // One private cache field per property, named with a leading underscore, e.g. a
                // property SaveCommand gets the field _SaveCommand.
                var fb = typeBuilder.DefineField("_" + prop.Name, prop.PropertyType, FieldAttributes.Private);
                var pb = typeBuilder.DefineProperty(prop.Name, PropertyAttributes.None, prop.PropertyType, new Type[] { });

                //Getter method builder
                BuildCommandRegistrationGetter(typeBuilder, pb, fb, prop);

                // A setter is emitted only when the base property has a public setter, while a
                // getter is always emitted, so the base getter must be public.
                if (prop.GetSetMethod() != null)
                {
                    //Setter method builder
                    BuildCommandRegistrationSetter(typeBuilder, pb, prop);
                }
            }
        }

        /// <summary>
        /// Handles LazyInitServiceAttribute properties; unlike the registration pass a setter is
        /// always built, so each marked property needs public get and set accessors on the base
        /// type.
        /// </summary>
        private static void BuildServiceProperties(TypeBuilder typeBuilder, Type typeToDerive, FieldInfo unitycontainerFileld)
        {
            var serviceProps = typeToDerive.GetProperties().Where(a => a.IsDefined<LazyInitServiceAttribute>(true));

            foreach (var prop in serviceProps)
            {
                var pb = typeBuilder.DefineProperty(prop.Name, PropertyAttributes.None, prop.PropertyType, new Type[] { });

                //Getter method builder
                BuildServiceGetter(typeBuilder, pb, prop, unitycontainerFileld);

                //Setter method builder
                BuildServiceSetter(typeBuilder, pb, prop);
            }
        }

        /// <summary>
        /// Emits a getter that returns the base value when it is non-null, and otherwise resolves
        /// one from the container, writes it through the base setter and returns it. E.g. on a
        /// first read with a null base value, Resolve for the property type runs and its result is
        /// stored, so a second read finds it non-null and skips the container.
        /// </summary>
        private static void BuildServiceGetter(TypeBuilder typeBuilder, PropertyBuilder pb, PropertyInfo srvProp, FieldInfo unityFiled)
        {
            var getCmdBuilder = typeBuilder.DefineMethod("get_" + srvProp.Name, MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.Virtual, srvProp.PropertyType, new Type[] { });

            var il = getCmdBuilder.GetILGenerator();
            var nullLabel = il.DefineLabel();
            // Holds the base value, which the resolved value replaces on the null path; both paths
            // return this local at nullLabel.
            var previousValue = il.DeclareLocal(srvProp.PropertyType);
            il.Emit(OpCodes.Ldarg_0);
            // Non-virtual call to the base getter, so reading the current value does not re-enter
            // this override.
            il.Emit(OpCodes.Call, srvProp.GetGetMethod());
            il.Emit(OpCodes.Stloc, previousValue);
            il.Emit(OpCodes.Ldloc, previousValue);
            il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Ceq);
            il.Emit(OpCodes.Brfalse, nullLabel);

            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, unityFiled);
            // Static call on the container loaded just above, with Resolve closed over the
            // property type.
            il.Emit(OpCodes.Call, resolveGenericMethod.MakeGenericMethod(srvProp.PropertyType));
            il.Emit(OpCodes.Stloc, previousValue);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldloc, previousValue);
            // Writing the resolved value back through the base setter makes later reads take the
            // non-null branch.
            il.Emit(OpCodes.Call, srvProp.GetSetMethod());

            il.MarkLabel(nullLabel);
            il.Emit(OpCodes.Ldloc, previousValue);
            il.Emit(OpCodes.Ret);

            typeBuilder.DefineMethodOverride(getCmdBuilder, srvProp.GetGetMethod());
            pb.SetGetMethod(getCmdBuilder);
        }

        private static void BuildServiceSetter(TypeBuilder typeBuilder, PropertyBuilder pb, PropertyInfo srvProp)
        {
            var setCmdBuilder = typeBuilder.DefineMethod("set_" + srvProp.Name, MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.Virtual, typeof(void), new Type[] { srvProp.PropertyType });

            var il = setCmdBuilder.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Call, srvProp.GetSetMethod());
            il.Emit(OpCodes.Ret);

            typeBuilder.DefineMethodOverride(setCmdBuilder, srvProp.GetSetMethod());
            pb.SetSetMethod(setCmdBuilder);
        }

        /// <summary>
        /// Applies the same lazy pattern to properties marked with LazyInitSelectionAttribute,
        /// building both accessors for each.
        /// </summary>
        private static void BuildSelectionProperties(TypeBuilder typeBuilder, Type typeToDerive, FieldInfo unitycontainerFileld)
        {
            var serviceProps = typeToDerive.GetProperties().Where(a => a.IsDefined<LazyInitSelectionAttribute>(true));

            foreach (var prop in serviceProps)
            {
                var pb = typeBuilder.DefineProperty(prop.Name, PropertyAttributes.None, prop.PropertyType, new Type[] { });

                //Getter method builder
                BuildSelectionGetter(typeBuilder, pb, prop, unitycontainerFileld);

                //Setter method builder
                BuildSelectionSetter(typeBuilder, pb, prop);
            }
        }

        /// <summary>
        /// Emits a lazy getter like the service getter, differing only in where a missing value
        /// comes from.
        /// </summary>
        private static void BuildSelectionGetter(TypeBuilder typeBuilder, PropertyBuilder pb, PropertyInfo selProp, FieldInfo unityFiled)
        {
            var getCmdBuilder = typeBuilder.DefineMethod("get_" + selProp.Name, MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.Virtual, selProp.PropertyType, new Type[] { });

            var il = getCmdBuilder.GetILGenerator();
            var nullLabel = il.DefineLabel();
            var previousValue = il.DeclareLocal(selProp.PropertyType);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, selProp.GetGetMethod());
            il.Emit(OpCodes.Stloc, previousValue);
            il.Emit(OpCodes.Ldloc, previousValue);
            il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Ceq);
            il.Emit(OpCodes.Brfalse, nullLabel);

            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, unityFiled);
            // Interface-typed properties are resolved from the container directly; any other type
            // is fetched with GetEvent of that type from the resolved IEventAggregator, using
            // callvirt because GetEvent is an interface method.
            if (selProp.PropertyType.IsInterface)
                il.Emit(OpCodes.Call, resolveGenericMethod.MakeGenericMethod(selProp.PropertyType));
            else
            {
                il.Emit(OpCodes.Call, resolveGenericMethod.MakeGenericMethod(typeof(IEventAggregator)));
                il.Emit(OpCodes.Callvirt, getEventMethod.MakeGenericMethod(selProp.PropertyType));
            }
            il.Emit(OpCodes.Stloc, previousValue);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldloc, previousValue);
            il.Emit(OpCodes.Call, selProp.GetSetMethod());

            il.MarkLabel(nullLabel);
            il.Emit(OpCodes.Ldloc, previousValue);
            il.Emit(OpCodes.Ret);

            typeBuilder.DefineMethodOverride(getCmdBuilder, selProp.GetGetMethod());
            pb.SetGetMethod(getCmdBuilder);
        }

        private static void BuildSelectionSetter(TypeBuilder typeBuilder, PropertyBuilder pb, PropertyInfo selProp)
        {
            var setCmdBuilder = typeBuilder.DefineMethod("set_" + selProp.Name, MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.Virtual, typeof(void), new Type[] { selProp.PropertyType });

            var il = setCmdBuilder.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Call, selProp.GetSetMethod());
            il.Emit(OpCodes.Ret);

            typeBuilder.DefineMethodOverride(setCmdBuilder, selProp.GetSetMethod());
            pb.SetSetMethod(setCmdBuilder);
        }

        /// <summary>
        /// Handles properties marked with LazyInitCommandAttribute, building an overriding getter
        /// and setter for each.
        /// </summary>
        private static void BuildLazyCommandProperties(TypeBuilder typeBuilder, Type typeToDerive, FieldInfo unitycontainerFileld)
        {
            var cmdProps = typeToDerive.GetProperties().Where(a => a.IsDefined<LazyInitCommandAttribute>(true));

            foreach (var prop in cmdProps)
            {
                var pb = typeBuilder.DefineProperty(prop.Name, PropertyAttributes.None, prop.PropertyType, new Type[] { });

                //Getter method builder
                BuildLazyCommandGetter(typeBuilder, pb, prop, unitycontainerFileld);

                //Setter method builder
                BuildLazyCommandSetter(typeBuilder, pb, prop);
            }
        }

        /// <summary>
        /// Emits a getter that, when the base value is null, gets a command from
        /// UICommandManager.GetCommand, closed over the command interface and the property type,
        /// and passes it an expression selecting the matching interface property. The result is
        /// returned but not written back through the base setter, so while the base value stays
        /// null every read calls GetCommand again.
        /// </summary>
        private static void BuildLazyCommandGetter(TypeBuilder typeBuilder, PropertyBuilder pb, PropertyInfo cmdProp, FieldInfo unityFiled)
        {
            var getCmdBuilder = typeBuilder.DefineMethod("get_" + cmdProp.Name, MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.Virtual, cmdProp.PropertyType, new Type[] { });

            Type cmdInterface = cmdProp.GetAttributeValue<Type, LazyInitCommandAttribute>(a => a.CommandInterface, null, true);
            // CommandName selects the interface property when it is set; otherwise the property's
            // own name is used, e.g. Save on the base type maps to Save on the interface.
            var propName = cmdProp.GetAttributeValue<string, LazyInitCommandAttribute>(a => a.CommandName, null, true) ?? cmdProp.Name;
            PropertyInfo cmdPropertyDefinition = cmdInterface.GetProperty(propName);

            var il = getCmdBuilder.GetILGenerator();
            var endLabel = il.DefineLabel();
            var previousValue = il.DeclareLocal(cmdProp.PropertyType);

            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, cmdProp.GetGetMethod());
            il.Emit(OpCodes.Stloc, previousValue);
            il.Emit(OpCodes.Ldloc, previousValue);
            il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Ceq);
            // A non-null base value jumps straight to the return.
            il.Emit(OpCodes.Brfalse, endLabel);

            // The expression-building code is emitted after the branch, so it runs only on the
            // null path.
            var lambdaLocalBuilder = BuildCommandLambda(il, cmdPropertyDefinition);

            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, unityFiled);
            // Resolves the command manager from the stored container; GetCommand then receives the
            // expression local as its argument.
            il.Emit(OpCodes.Call, resolveGenericMethod.MakeGenericMethod(typeof(UICommandManager)));
            il.Emit(OpCodes.Ldloc, lambdaLocalBuilder);
            il.Emit(OpCodes.Callvirt, getCommmandMethod.MakeGenericMethod(cmdInterface, cmdProp.PropertyType));
            il.Emit(OpCodes.Stloc, previousValue);

            il.MarkLabel(endLabel);
            il.Emit(OpCodes.Ldloc, previousValue);
            il.Emit(OpCodes.Ret);

            typeBuilder.DefineMethodOverride(getCmdBuilder, cmdProp.GetGetMethod());
            pb.SetGetMethod(getCmdBuilder);
        }

        //o => o.Property
        public static LocalBuilder BuildCommandLambda(ILGenerator il, PropertyInfo property)
        {
            //Func<reflectedType, propertyType>
            Type funcType = typeof(Func<,>).MakeGenericType(property.ReflectedType,
                                                            property.PropertyType);
            //Expression<Func<T1, T2>>
            Type expType = typeof(Expression<>).MakeGenericType(funcType);

            // Emits into the caller's IL the equivalent of Expression.Lambda<Func<T,
            // P>>(Expression.Property(p, getter), new[] { p }), where p is
            // Expression.Parameter(typeof(T), "o"), T is the property's ReflectedType and P its
            // type; the lambda is left in the returned local. Every call declares two new locals
            // on the given generator.
            LocalBuilder lambdaLocalBuilder = il.DeclareLocal(expType);
            LocalBuilder param1Local = il.DeclareLocal(typeof(ParameterExpression));

            //var param1 = Expression.Parameter(typeof(class), "o");
            il.Emit(OpCodes.Ldtoken, property.ReflectedType);
            // ldtoken followed by Type.GetTypeFromHandle is the IL form of typeof, leaving the
            // Type on the stack for Expression.Parameter.
            il.Emit(OpCodes.Call, ReflectionUtils.GetMethodInfo((RuntimeTypeHandle r) => Type.GetTypeFromHandle(r)));
            il.Emit(OpCodes.Ldstr, "o");
            // Consumes the Type and the string "o" pushed above.
            il.Emit(OpCodes.Call, ReflectionUtils.GetMethodInfo((Type t) => Expression.Parameter(t, "o")));
            il.Emit(OpCodes.Stloc, param1Local);

            //Expression.Property(param1, property)
            il.Emit(OpCodes.Ldloc, param1Local);
            // The getter's method handle is turned back into a MethodBase and cast to MethodInfo,
            // which the Expression.Property(Expression, MethodInfo) overload takes.
            il.Emit(OpCodes.Ldtoken, property.GetGetMethod());
            il.Emit(OpCodes.Call, ReflectionUtils.GetMethodInfo((RuntimeMethodHandle r) => MethodBase.GetMethodFromHandle(r)));
            il.Emit(OpCodes.Castclass, typeof(MethodInfo));
            il.Emit(OpCodes.Call, ReflectionUtils.GetMethodInfo((Expression e, MethodInfo m) => System.Linq.Expressions.Expression.Property(e, m)));

            // Builds a one-element array that holds the same ParameterExpression used in the
            // property access, so the lambda's parameter is the one its body refers to.
            il.Emit(OpCodes.Ldc_I4_1);
            il.Emit(OpCodes.Newarr, typeof(ParameterExpression));
            il.Emit(OpCodes.Dup);
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ldloc, param1Local);
            il.Emit(OpCodes.Stelem_Ref);
            // The array is passed as IEnumerable<ParameterExpression> to the Lambda overload,
            // closed over the Func type.
            il.Emit(OpCodes.Call, GetLambdaMethodInfo().MakeGenericMethod(funcType));
            il.Emit(OpCodes.Stloc, lambdaLocalBuilder);

            return lambdaLocalBuilder;
        }

        private static MethodInfo GetLambdaMethodInfo()
        {
            // Expression has many Lambda overloads, so the one taking (Expression,
            // IEnumerable<ParameterExpression>) is found by its parameter list, and First keeps
            // the first match in GetMethods order.
            return typeof(Expression)
                      .GetMethods()
                      .Where(mi => mi.Name == "Lambda")
                      .Select(mi => new { mi, args = mi.GetParameters() })
                      .Where(a => a.args.Length == 2)
                      .Where(a => a.args[0].ParameterType == typeof(Expression))
                      .Where(a => a.args[1].ParameterType == typeof(System.Collections.Generic.IEnumerable<ParameterExpression>))
                      .Select(a => a.mi)
                      .First();
        }

        /// <summary>
        /// Emits a setter that forwards the value to the base setter; it is built for every marked
        /// property, so each needs a public base setter.
        /// </summary>
        private static void BuildLazyCommandSetter(TypeBuilder typeBuilder, PropertyBuilder pb, PropertyInfo cmdProp)
        {
            var setCmdBuilder = typeBuilder.DefineMethod("set_" + cmdProp.Name, MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.Virtual, typeof(void), new Type[] { cmdProp.PropertyType });

            var il = setCmdBuilder.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Call, cmdProp.GetSetMethod());
            il.Emit(OpCodes.Ret);


            typeBuilder.DefineMethodOverride(setCmdBuilder, cmdProp.GetSetMethod());
            pb.SetSetMethod(setCmdBuilder);
        }
    }
}
