using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using Obrivan.Core.Resources;

using System.Text;
using System.IO;
using System.Collections;
using Obrivan.Utils;
namespace Obrivan.Utils
{
    /// <summary>
    /// Provides several utilities for working with reflection
    /// </summary>
    public static class ReflectionUtils
    {
        private static readonly Dictionary<Type, Func<object>> CachedConstructors =
            new Dictionary<Type, Func<object>>();

        private static readonly Dictionary<PropertyInfo, Func<object, object>> CachedGetters =
            new Dictionary<PropertyInfo, Func<object, object>>();

        private static readonly Dictionary<PropertyInfo, Action<object, object>> CachedSetters =
            new Dictionary<PropertyInfo, Action<object, object>>();

        #region Type Info Members

        /// <summary>
        /// Checks if the given type is assignable from T
        /// </summary>
        /// <typeparam name="T">The type of which to check type inheritance</typeparam>
        /// <param name="type">The target type to check</param>
        /// <returns>True if the target type is assignable from the T, false otherwise</returns>
        public static bool IsSubtypeOf<T>(this Type type)
        {
            type = type.AssertParameterNotNull("type");
            return (typeof (T).IsAssignableFrom(type));
        }

        public static bool IsCollection(this Type type)
        {
            type = type.AssertParameterNotNull("type");
            // String implements IEnumerable of char but is excluded, so text is treated as a
            // scalar.
            return (type != typeof (string) && type.IsSubtypeOf<IEnumerable>());
        }

        public static bool IsCollectionOf<T>(this Type type)
        {
            type = type.AssertParameterNotNull("type");
            // The type needs exactly one generic argument, and that argument must be assignable to
            // T. For example, List<int> is a collection of int, while Dictionary<K,V> and
            // non-generic arrays are rejected.
            if (type.IsCollection() &&
                type.IsGenericType &&
                type.GetGenericArguments().Length == 1)
            {
                var ga = type.GetGenericArguments()[0];
                return ga.IsSubtypeOf<T>();
            }
            return false;
        }

        /// <summary>
        /// Gets the name of the specified property using an expression
        /// </summary>
        /// <typeparam name="TResult">The type of the property</typeparam>
        /// <param name="propertyExpression">An expression of form () => obj.Property</param>
        /// <exception cref="ArgumentException">If the specified expression is not of the form () => obj.Prop</exception>
        /// <returns>The name of the property</returns>
        public static string GetPropertyName<TResult>(Expression<Func<TResult>> propertyExpression)
        {
            propertyExpression = propertyExpression.AssertParameterNotNull("propertyExpression");
            // Only a direct member access body such as x => x.Prop is accepted. A body wrapped in
            // a Convert, as happens with value-type properties boxed to object, is rejected with
            // LambdaMustBePropertyAccess.
            var exp = propertyExpression.Body.SafeCast<MemberExpression>(ErrorMessages.LambdaMustBePropertyAccess);
            // A field access is also a MemberExpression, so this second cast is what rejects
            // fields.
            var pi = exp.Member.SafeCast<PropertyInfo>(ErrorMessages.LambdaMustBePropertyAccess);
            return pi.Name;
        }

        /// <summary>
        /// Gets the name of the specified property using an expression
        /// </summary>
        /// <typeparam name="T">The type of the enclosing type</typeparam>
        /// <typeparam name="TResult">The type of the property</typeparam>
        /// <param name="propertyExpression">An expression of form () => obj.Property</param>
        /// <returns>The name of the property</returns>
        /// <exception cref="ArgumentException">If the specified expression is not of the form () => obj.Prop</exception>
        public static string GetPropertyName<T, TResult>(this Expression<Func<T, TResult>> propertyExpression)
        {
            propertyExpression = propertyExpression.AssertParameterNotNull("propertyExpression");
            var exp = propertyExpression.Body.SafeCast<MemberExpression>(ErrorMessages.LambdaMustBePropertyAccess);
            var pi = exp.Member.SafeCast<PropertyInfo>(ErrorMessages.LambdaMustBePropertyAccess);
            return pi.Name;
        }

        public static PropertyChangedEventArgs GetPropertyChangedEventArgs<T, TResult>(
            this Expression<Func<T, TResult>> propExpression)
        {
            propExpression = propExpression.AssertParameterNotNull("propExpression");

                var exp = propExpression.Body.SafeCast<MemberExpression>(ErrorMessages.LambdaMustBePropertyAccess);
                PropertyInfo pi = exp.Member.SafeCast<PropertyInfo>(ErrorMessages.LambdaMustBePropertyAccess);
                return new PropertyChangedEventArgs(pi.Name);
            
        }

        public static PropertyInfo GetPropertyInfo<T, TResult>(this Expression<Func<T, TResult>> propExpression)
        {
            propExpression = propExpression.AssertParameterNotNull("propExpression");
            var exp = propExpression.Body.SafeCast<MemberExpression>(ErrorMessages.LambdaMustBePropertyAccess);
            return (PropertyInfo)exp.Member.SafeCast<PropertyInfo>(ErrorMessages.LambdaMustBePropertyAccess);
        }
        public static PropertyInfo GetPropertyInfo<TResult>(this Expression<Func<TResult>> propExpression)
        {
            propExpression = propExpression.AssertParameterNotNull("propExpression");
            var exp = propExpression.Body.SafeCast<MemberExpression>(ErrorMessages.LambdaMustBePropertyAccess);
            return (PropertyInfo)exp.Member.SafeCast<PropertyInfo>(ErrorMessages.LambdaMustBePropertyAccess);
        }

        /// <summary>
        /// Gets the custom attribute of the specified member
        /// </summary>
        /// <typeparam name="T">The attribute type</typeparam>
        /// <param name="mi">The target member</param>
        /// <returns>The value of the attribute</returns>
        public static T GetCustomAttribute<T>(this MemberInfo mi)
            where T : Attribute
        {
            // Inherited attributes are searched by default, and the first match is returned, or
            // null when there is none.
            return mi.GetCustomAttribute<T>(true);
        }


        public static bool IsDefined<T>(this MemberInfo mi, bool inherit = true)
            where T : Attribute
        {
            return Attribute.IsDefined(mi, typeof (T), inherit);
        }

        /// <summary>
        /// Gets the custom attribute of the specified member with the option to select if the attribute value will be inherited
        /// </summary>
        /// <typeparam name="T">The attribute type</typeparam>
        /// <param name="mi">The target member</param>
        /// <param name="inherit">True to get the custom attribute from the inherited members of the type, false otherwise</param>
        /// <returns>The value of the attribute</returns>
        public static T GetCustomAttribute<T>(this MemberInfo mi, bool inherit)
            where T : Attribute
        {
            return mi.GetCustomAttributes<T>(inherit).FirstOrDefault();
        }


        public static IEnumerable<T> GetCustomAttributes<T>(this MemberInfo mi)
            where T : Attribute
        {
            return mi.GetCustomAttributes<T>(true);
        }

        public static IEnumerable<T> GetCustomAttributes<T>(this MemberInfo mi, bool inherit)
            where T : Attribute
        {
            // Attribute.GetCustomAttributes is used rather than MemberInfo's method so that
            // inherit is honoured for properties and events too.
            return Attribute.GetCustomAttributes(mi, typeof (T), inherit).OfType<T>();
        }

        /// <summary>
        /// Gets the value of the attribute.
        /// </summary>
        /// <typeparam name="TValue">Type of the property value</typeparam>
        /// <typeparam name="TAttribute">The attribute type</typeparam>
        /// <param name="mi">The <see cref="MemberInfo"/> from which to get the attribute</param>
        /// <param name="getter">The function to get the value from the attribute</param>
        /// <param name="defaultValue">The default value to return when the attribute is not found</param>
        /// <param name="inherit">True to search the attribute up the inheritance tree, false to just get the attribute for the specific member</param>
        /// <returns></returns>
        public static TValue GetAttributeValue<TValue, TAttribute>(
            this MemberInfo mi,
            Func<TAttribute, TValue> getter,
            TValue defaultValue = default(TValue),
            bool inherit = true)
            where TAttribute : Attribute
        {
            mi = mi.AssertParameterNotNull("mi");
            getter = getter.AssertParameterNotNull("getter");
            var res = mi.GetCustomAttribute<TAttribute>(inherit);
            // The getter is called only when the attribute exists; otherwise defaultValue is
            // returned unchanged.
            return res == null ? defaultValue : getter(res);
        }

        /// <summary>
        /// Gets the Type of the member
        /// </summary>
        /// <param name="this">The member info</param>
        /// <returns>The type of the member info</returns>
        public static Type GetMemberType(this MemberInfo @this)
        {
            @this = @this.AssertParameterNotNull("@this");
            switch (@this.MemberType)
            {
                case MemberTypes.Constructor:
                    // A constructor has no return type, so the type it builds is reported instead.
                    return @this.DeclaringType;
                case MemberTypes.Event:
                    return ((EventInfo) @this).EventHandlerType;
                case MemberTypes.Field:
                    return ((FieldInfo) @this).FieldType;
                case MemberTypes.Method:
                    return ((MethodInfo) @this).ReturnType;
                case MemberTypes.Property:
                    return ((PropertyInfo) @this).PropertyType;
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Gets the default value of a type. For a value type, this will be an instance of it constructed with the default 
        /// constructor, anything else will be just a null value. 
        /// </summary>
        /// <param name="type">The type for which to get the default value</param>
        /// <returns></returns>
        public static object GetDefaultValue(this Type type)
        {
            type = type.AssertParameterNotNull("type");
            // For example, int gives a boxed 0 and a reference type gives null.
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        /// <summary>
        /// Gets the simple assembly qualified name of a type. The simple assembly qualified name
        /// is a concatenated string of the type's <see cref="Type.FullName">full name</see> and 
        /// its assembly's <see cref="AssemblyName.Name">simple name</see> seperated by a comma.
        /// The return value of this function can be passed to the <see cref="GetTypeFromSimpleAssemblyName"/>
        /// function to ressurect the original type.
        /// </summary>
        /// <param name="this"></param>
        /// <returns></returns>
        public static string GetSimpleAssemblyQualifiedName(this Type @this)
        {
            // This gives a result such as "System.String, mscorlib", without version, culture or
            // key, which is the form GetTypeFromSimpleAssemblyName parses.
            return "{0}, {1}".FormatStr(@this.FullName, @this.Assembly.GetName().Name);
        }

        /// <summary>
        /// Gets a value indicating whether the member is defined as static, for property's
        /// the get method is used as an approximation
        /// </summary>
        /// <param name="this">The member to test whether is static</param>
        /// <returns>True if the <see cref="MemberInfo"/> represents a static member, false otherwise</returns>
        public static bool IsStatic(this MemberInfo @this)
        {
            @this = @this.AssertParameterNotNull("@this");
            switch (@this.MemberType)
            {
                case MemberTypes.Event:
                    // Only the public add accessor is used to decide whether the event is static.
                    return ((EventInfo) @this).GetAddMethod().IsStatic;
                case MemberTypes.Field:
                    return ((FieldInfo) @this).IsStatic;
                case MemberTypes.Method:
                    return ((MethodInfo) @this).IsStatic;
                case MemberTypes.Property:
                    // Only the public getter is inspected. A property without a public getter
                    // makes GetGetMethod return null, and reading IsStatic then throws.
                    return ((PropertyInfo) @this).GetGetMethod(false).IsStatic;
                default:
                    throw new NotSupportedException();
            }
        }

        public static IEnumerable<PropertyInfo> GetProperties(Type type)
        {
            type = type.AssertParameterNotNull("type");
            // Type.GetProperties on an interface does not include properties inherited from its
            // base interfaces, so those are concatenated here. Classes already expose inherited
            // interface members through their own properties.
            return (type.IsInterface)
                       ? type.GetProperties().Concat(type.GetInterfaces().SelectMany(i => i.GetProperties()))
                       : type.GetProperties();
        }

        public static PropertyInfo GetPropertyFromInterface(Type type, string name)
        {
            type = type.AssertParameterNotNull("type");
            name = name.AssertParameterNotNull("name");
            var res = type.AssertParameterNotNull("type").GetProperty(name);
            if (res == null)
            {
                // The interfaces are used only when the type itself has no such property. First
                // throws InvalidOperationException when none of them declares the name either.
                return type.GetInterfaces().SelectMany(i => i.GetProperties()).First(p => p.Name == name);
            }
            else return res;
        }

        /// <summary>
        /// Builds a lambda expression that represents a default constructor of the given type.
        /// </summary>
        /// <param name="type">The <see cref="Type"/> for which to create the default constructor lambda.</param>
        /// <returns>A lambda that represents the creation of an instance of type.
        /// Can be null if the type does not have a default constructor or if the type is an abstract type</returns>
        public static Func<object> BuildConstructor(Type type)
        {
            type = type.AssertParameterNotNull("type");
            Func<object> res;
            // The result is cached even when it is null. An abstract type, or one with no
            // parameterless constructor, is looked up once and then always returns null.
            if (!CachedConstructors.TryGetValue(type, out res))
            {
                if (!type.IsAbstract)
                {
                    // Non-public constructors are included as well. A struct with no declared
                    // parameterless constructor yields no ConstructorInfo, so value types usually
                    // get null here.
                    var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                                                   null, new Type[0], new ParameterModifier[0]);
                    if (ctor != null)
                    {
                        // The last argument makes the dynamic method skip visibility checks. This
                        // is what allows Newobj to call a private or internal constructor.
                        var method = new DynamicMethod("ctor", typeof (object), new Type[0], true);
                        var gen = method.GetILGenerator();
                        gen.Emit(OpCodes.Newobj, ctor);
                        gen.Emit(OpCodes.Ret);
                        res = (Func<object>)method.CreateDelegate(typeof(Func<object>));
                    }
                }
                CachedConstructors[type] = res;
            }
            return res;
        }


        /// <summary>
        /// Builds a lambda expression that represents the given propert's getter.
        /// </summary>
        /// <param name="pi">The target property</param>
        /// <returns>A lambda expression of form getter(target) where target is an instance of the the containing class
        /// of the property referenced by <paramref name="pi">the property info</paramref></returns>
        public static Func<object, object> BuildGetter(this PropertyInfo pi)
        {
            pi = pi.AssertParameterNotNull("pi");
            Func<object, object> res;
            if (!CachedGetters.TryGetValue(pi, out res))
            {
                // A getter cannot be compiled against an open generic type, so those properties go
                // through GenericPropertyGetter instead.
                if (!pi.ReflectedType.IsGenericTypeDefinition)
                {
                    // The target arrives as object and is cast to the reflected type. The outer
                    // Convert boxes value-type results, so an int property comes back as a boxed
                    // int.
                    var param = Expression.Parameter(typeof (object), "target");
                    var lambda =
                        Expression.Lambda<Func<object, object>>(
                            Expression.Convert(
                                Expression.MakeMemberAccess(Expression.Convert(param, pi.ReflectedType), pi), typeof(object)), param);
                    res = lambda.Compile();
                }
                else
                {
                    res = new GenericPropertyGetter(pi).GetValue;
                }
                // The cache is keyed by PropertyInfo, so each distinct reflected property is
                // compiled once and reused.
                CachedGetters[pi] = res;
            }
            return res;
        }

        /// <summary>
        /// Builds a dynamic method that represents the given property's setter.
        /// </summary>
        /// <param name="pi">The target property</param>
        /// <param name="nonPublic">True to generate a function to set the property value regardless of getter/setter accessibility, false to use
        /// the standard accessibility checks</param>
        /// <returns>A dynamic method in form setter(target, value) where target is an instance of the the containing class
        /// of the property referenced by <paramref name="pi">the property info</paramref> and value is the value to set to the property</returns>
        public static Action<object, object> BuildSetter(this PropertyInfo pi, bool nonPublic = false)
        {
            pi = pi.AssertParameterNotNull("pi");
            Action<object, object> res;
            if (!CachedSetters.TryGetValue(pi, out res) || (res == null && nonPublic))
            {
                // When the property has no setter under the requested accessibility, res stays
                // null and that null is cached.
                if (pi.GetSetMethod(nonPublic) != null)
                {
                    // Open generic types cannot be cast to or called through emitted IL, so they
                    // are rejected rather than cached.
                    if (!pi.ReflectedType.IsGenericTypeDefinition)
                    {
                        // skipVisibility is true so that a non-public setter, chosen when
                        // nonPublic is true, can be called from the emitted code.
                        DynamicMethod setter = new DynamicMethod(
                            string.Empty, typeof (void), new[] {typeof (object), typeof (object)}, true);

                        var il = setter.GetILGenerator();

                        // Argument 0 is the target as object. It is cast to the reflected type so
                        // that Callvirt gets a correctly typed instance, and a wrong type throws
                        // InvalidCastException.
                        il.Emit(OpCodes.Ldarg_0);
                        il.Emit(OpCodes.Castclass, pi.ReflectedType);
                        il.Emit(OpCodes.Ldarg_1);

                        // Value types must be unboxed, because Castclass works only on references.
                        // Unboxing a null value throws, while Castclass lets null through to a
                        // reference-type property.
                        if (pi.PropertyType.IsValueType)
                        {
                            il.Emit(OpCodes.Unbox_Any, pi.PropertyType);
                        }
                        else
                        {
                            il.Emit(OpCodes.Castclass, pi.PropertyType);
                        }

                        // Call the property setter from the IL
                        il.Emit(OpCodes.Callvirt, pi.GetSetMethod(nonPublic));
                        il.Emit(OpCodes.Ret);

                        res = (Action<object, object>) setter.CreateDelegate(typeof (Action<object, object>));
                    }
                    else
                    {
                        throw new NotSupportedException();
                    }
                }
                // The cache is keyed only by PropertyInfo. A cached null is rebuilt when a later
                // call passes nonPublic; otherwise the cached delegate is reused.
                CachedSetters[pi] = res;
            }
            return res;
        }

        /// <summary>
        /// Gets the given type and all of its base types in the inheritance hierarchy
        /// </summary>
        /// <param name="type">The target type</param>
        /// <param name="includeGenerics">Any generic base classes will be treated as generic type definitions if true, otherwise they'll be treated as-is.</param>
        /// <returns>An enumerable sequence of base types</returns>
        public static IEnumerable<Type> GetBaseTypes(this Type type, bool includeGenerics)
        {
            // The sequence starts with the type itself and ends at object. Passing null yields
            // nothing.
            while (type != null)
            {
                yield return type;
                // For a closed generic such as List<int>, List<> and its own bases are yielded
                // right after it, before the loop moves on to List<int>.BaseType.
                if (includeGenerics && type.IsGenericType && !(type.IsGenericTypeDefinition))
                {
                    foreach (var t in GetBaseTypes(type.GetGenericTypeDefinition(), true))
                    {
                        yield return t;
                    }
                }
                type = type.BaseType;
            }
        }

        #endregion

        #region PropertyChanged event args

        /// <summary>
        /// Checks if the property that the <see cref="PropertyChangedEventArgs"/> instance relates to is 
        /// a given property expressed in a lambda expression
        /// </summary>
        /// <typeparam name="T">The target property container type</typeparam>
        /// <typeparam name="TResult">The property type</typeparam>
        /// <param name="this">The <see cref="PropertyChangedEventArgs"/> instance</param>
        /// <param name="prop">The expression that identifies the target property. Must be in form of () => Object.Property</param>
        /// <returns>True if the argument relates to the given property, false otherwise</returns>
        public static bool Is<T, TResult>(this PropertyChangedEventArgs @this, Expression<Func<T, TResult>> prop)
        {
            @this = @this.AssertParameterNotNull("@this");
            prop = prop.AssertParameterNotNull("prop");
            // The lambda must be a plain property access, otherwise GetPropertyName throws rather
            // than returning false.
            return @this.PropertyName == GetPropertyName(prop);
        }

        #endregion
        
        #region MethodInfo

        /// <summary>
        /// Gets a <see cref="MethodInfo"/> instance from a lamdba that calls the given method.
        /// </summary>
        /// <typeparam name="TResult">The type of the result</typeparam>
        /// <param name="func">The lambda expression to get the method name from</param>
        /// <returns>The <see cref="MethodInfo"/> instance that reflects the method</returns>
        public static MethodInfo GetMethodInfo<TResult>(Expression<Func<TResult>> func)
        {
            return GetMethodInfoInternal(func);
        }

        /// <summary>
        /// Gets a <see cref="MethodInfo"/> instance from a lamdba that calls the given method.
        /// </summary>
        /// <typeparam name="T">The first parameter type</typeparam>
        /// <typeparam name="TResult">The type of the result</typeparam>
        /// <param name="func">The lambda expression to get the method name from</param>
        /// <returns>The <see cref="MethodInfo"/> instance that reflects the method</returns>
        public static MethodInfo GetMethodInfo<T, TResult>(this Expression<Func<T, TResult>> func)
        {
            return GetMethodInfoInternal(func);
        }

        /// <summary>
        /// Gets a <see cref="MethodInfo"/> instance from a lamdba that calls the given method.
        /// </summary>
        /// <typeparam name="T1">The first parameter type</typeparam>
        /// <typeparam name="T2">The second parameter type</typeparam>
        /// <typeparam name="TResult">The type of the result</typeparam>
        /// <param name="func">The lambda expression to get the method name from</param>
        /// <returns>The <see cref="MethodInfo"/> instance that reflects the method</returns>
        public static MethodInfo GetMethodInfo<T1, T2, TResult>(this Expression<Func<T1, T2, TResult>> func)
        {
            return GetMethodInfoInternal(func);
        }

        /// <summary>
        /// Gets a <see cref="MethodInfo"/> instance from a lamdba that calls the given method.
        /// </summary>
        /// <typeparam name="T1">The first parameter type</typeparam>
        /// <typeparam name="T2">The second parameter type</typeparam>
        /// <typeparam name="T3">The third parameter type</typeparam>
        /// <typeparam name="TResult">The type of the result</typeparam>
        /// <param name="func">The lambda expression to get the method name from</param>
        /// <returns>The <see cref="MethodInfo"/> instance that reflects the method</returns>
        public static MethodInfo GetMethodInfo<T1, T2, T3, TResult>(Expression<Func<T1, T2, T3, TResult>> func)
        {
            return GetMethodInfoInternal(func);
        }

        /// <summary>
        /// Gets a <see cref="MethodInfo"/> instance from a lamdba that calls the given method.
        /// </summary>
        /// <typeparam name="T1">The first parameter type</typeparam>
        /// <typeparam name="T2">The second parameter type</typeparam>
        /// <typeparam name="T3">The third parameter type</typeparam>
        /// <typeparam name="T4">The fourth parameter type</typeparam>
        /// <typeparam name="TResult">The type of the result</typeparam>
        /// <param name="func">The lambda expression to get the method name from</param>
        /// <returns>The <see cref="MethodInfo"/> instance that reflects the method</returns>
        public static MethodInfo GetMethodInfo<T1, T2, T3, T4, TResult>(Expression<Func<T1, T2, T3, T4, TResult>> func)
        {
            return GetMethodInfoInternal(func);
        }

        /// <summary>
        /// Gets a <see cref="MethodInfo"/> instance from a lamdba that calls the given method.
        /// </summary>
        /// <param name="func">The lambda expression to get the method name from</param>
        /// <returns>The <see cref="MethodInfo"/> instance that reflects the method</returns>
        public static MethodInfo GetMethodInfo(Expression<Action> func)
        {
            return GetMethodInfoInternal(func);
        }

        /// <summary>
        /// Gets a <see cref="MethodInfo"/> instance from a lamdba that calls the given method.
        /// </summary>
        /// <typeparam name="T">The type of the first parameter</typeparam>
        /// <param name="func">The lambda expression to get the method name from</param>
        /// <returns>The <see cref="MethodInfo"/> instance that reflects the method</returns>
        public static MethodInfo GetMethodInfo<T>(Expression<Action<T>> func)
        {
            return GetMethodInfoInternal(func);
        }

        /// <summary>
        /// Gets a <see cref="MethodInfo"/> instance from a lamdba that calls the given method.
        /// </summary>
        /// <typeparam name="T1">The type of the first parameter</typeparam>
        /// <typeparam name="T2">The type of the second parameter</typeparam>
        /// <param name="func">The lambda expression to get the method name from</param>
        /// <returns>The <see cref="MethodInfo"/> instance that reflects the method</returns>
        public static MethodInfo GetMethodInfo<T1, T2>(Expression<Action<T1, T2>> func)
        {
            return GetMethodInfoInternal(func);
        }

        /// <summary>
        /// Gets a <see cref="MethodInfo"/> instance from a lamdba that calls the given method.
        /// </summary>
        /// <typeparam name="T1">The type of the first parameter</typeparam>
        /// <typeparam name="T2">The type of the second parameter</typeparam>
        /// <typeparam name="T3">The type of the third parameter</typeparam>
        /// <param name="func">The lambda expression to get the method name from</param>
        /// <returns>The <see cref="MethodInfo"/> instance that reflects the method</returns>
        public static MethodInfo GetMethodInfo<T1, T2, T3>(Expression<Action<T1, T2, T3>> func)
        {
            return GetMethodInfoInternal(func);
        }

        /// <summary>
        /// Gets a <see cref="MethodInfo"/> instance from a lamdba that calls the given method.
        /// </summary>
        /// <typeparam name="T1">The type of the first parameter</typeparam>
        /// <typeparam name="T2">The type of the second parameter</typeparam>
        /// <typeparam name="T3">The type of the third parameter</typeparam>
        /// <typeparam name="T4">The type of the fourth parameter</typeparam>
        /// <param name="func">The lambda expression to get the method name from</param>
        /// <returns>The <see cref="MethodInfo"/> instance that reflects the method</returns>
        public static MethodInfo GetMethodInfo<T1, T2, T3, T4>(Expression<Action<T1, T2, T3, T4>> func)
        {
            return GetMethodInfoInternal(func);
        }

        /// <summary>
        /// Gets the <see cref="MethodInfo"/> given an expression that represents a method call
        /// </summary>
        /// <param name="exp">The <see cref="LambdaExpression"/> that wraps a <see cref="MethodCallExpression"/></param>
        /// <returns>The <see cref="MethodInfo"/> reflecting the method invoked as a part of the expression</returns>
        private static MethodInfo GetMethodInfoInternal(LambdaExpression exp)
        {
            exp = exp.AssertParameterNotNull("exp");
            // Only a method call at the top of the lambda body is accepted, such as () =>
            // obj.Method(). Property accesses and operators are rejected with
            // LambdaMustBeAMethodCall.
            var mce = exp.Body.SafeCast<MethodCallExpression>(ErrorMessages.LambdaMustBeAMethodCall);
            return mce.Method;
        }

        #endregion

        #region Cloning

        /// <summary>
        /// Clones an object by its properties
        /// </summary>
        /// <typeparam name="T">The type of the cloned object</typeparam>
        /// <param name="this">The object to clone</param>
        /// <param name="propertyFilter">A function to filter the cloned properties by. Set to null to copy all the
        /// properties, the default behaviour.</param>
        /// <param name="bindingAttributes">The <see cref="BindingFlags"/> to get the structure of the object to clone from.
        /// Defaults to <see cref="BindingFlags.Instance"/> and <see cref="BindingFlags.Public"/>.</param>
        /// <returns>An object that equals <paramref name="this"/> by its properties.</returns>
        public static T CloneByProperties<T>(
            this T @this, 
            Func<PropertyInfo, bool> propertyFilter = null, 
            BindingFlags bindingAttributes = BindingFlags.Instance | BindingFlags.Public)
            where T : ICloneable, new()
        {
            // The runtime type is used, not T, so properties declared on a derived type are copied
            // too.
            var t = @this.GetType();
            // Only properties with both a public getter and a usable setter are copied.
            // CloneByPropertiesAttribute.IgnoreSetterAccessibility on a property lets its
            // non-public setter count.
            var props = t
                .GetProperties(bindingAttributes)
                .Select(pi => new { pi, nonPublicSetter = pi.GetAttributeValue((CloneByPropertiesAttribute a) => a.IgnoreSetterAccessibility) })
                .Where(a => a.pi.GetGetMethod() != null && a.pi.GetSetMethod(a.nonPublicSetter) != null)
                .Select(a => a.pi);
            // The caller's filter narrows the candidate set. It is applied after the getter and
            // setter check, so it never sees read-only properties.
            if(propertyFilter != null)
                props = props.Where(propertyFilter);
            // The clone is built on the runtime type's public parameterless constructor. A derived
            // type without one fails here with an error even though T has one.
            var ctor = t.GetConstructor(new Type[0])
                .AssertNotNull(ErrorMessages.TypeMustHaveDefaultConstructor, t);
            var @object = ctor.Invoke(new object[0]);
            // Values are copied as they are, so reference-typed properties end up shared between
            // the original and the clone. Setters run in the order GetProperties returns the
            // properties.
            foreach (var pi in props)
            {
                var getter = BuildGetter(pi);
                // true is passed so that setters admitted by the attribute filter above can
                // actually be called.
                var setter = BuildSetter(pi, true);
                setter(@object, getter(@this));
            }
            return (T) @object;
        }

        #endregion
        #region Interfaces

        public static IEnumerable<Type> GetAllInterfaces(Type panelViewModel)
        {
            // The argument itself is always yielded first, even when it is null; only after that
            // does a null argument end the sequence.
            yield return panelViewModel;
            if (panelViewModel == null)
                yield break;

            // A closed generic type also contributes its open definition and that definition's
            // interfaces, so callers can match against open interface types.
            if (panelViewModel.IsGenericType && !panelViewModel.IsGenericTypeDefinition)
            {
                foreach (var i in GetAllInterfaces(panelViewModel.GetGenericTypeDefinition()))
                {
                    yield return (Type)i;
                }
            }

            // Each generic interface is preceded by its open definition and that definition's
            // interfaces, so duplicates are possible in the result.
            foreach (var i in panelViewModel.GetInterfaces())
            {
                if(i.IsGenericType)
                    foreach(var i_ in GetAllInterfaces(i.GetGenericTypeDefinition())) {
                        yield return (Type)i_;
                    }
                yield return i;
            }
        }

        #endregion
        #region Assemblies and resources

        public static Stream GetManifestResourceStreamOrException(this Assembly @this, string name)
        {
            @this = @this.AssertParameterNotNull("@this");
            name = name.AssertParameterNotNull("name");
            var resStream = @this.GetManifestResourceStream(name);
            // GetManifestResourceStream returns null for an unknown name, so it is turned into an
            // exception that names both the resource and the assembly.
            if (resStream == null)
            {
                throw new ResourceNotFoundException("The resource {0} was not found in assembly {1}".FormatStr(name, @this.FullName));
            }
            return resStream;
        }
        #endregion
        #region Type from assembly

        private static Dictionary<string, Assembly> cachedAssemblies = new Dictionary<string, Assembly>();
        public static Type GetTypeFromSimpleAssemblyName(this string simpleName)
        {
            simpleName.AssertParameterNotNull("simpleName");
            // The input must be exactly "FullName, AssemblyName". Any other comma, such as one in
            // a generic argument list or a version part, makes the length check fail.
            var tokens = simpleName.Split(',');
            if (tokens.Length != 2)
                throw new ArgumentException(ErrorMessages.TypeNotFound, simpleName);

            // Only assemblies already loaded in the current AppDomain are searched; nothing is
            // loaded here. The lookup is cached by trimmed simple name.
            var el = cachedAssemblies.GetValueOrCreate(tokens[1].Trim(),
                                                       (_) =>
                                                       AppDomain.CurrentDomain.
                                                       GetAssemblies().FirstOrDefault(a => a.GetName().Name == _ ));
            el.AssertNotNull(ErrorMessages.AssemblyNotFound, tokens[1]);
            // The type name is looked up only in that one assembly, for example "System.String,
            // mscorlib" finds String in mscorlib.
            var ty = el.GetType(tokens[0].Trim());
            return ty.AssertNotNull(ErrorMessages.TypeNotFound, tokens[1]);
        }

        #endregion
    }
}
