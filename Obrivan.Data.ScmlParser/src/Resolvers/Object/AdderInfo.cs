using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Obrivan.Metadata.ScmlParser;
using Obrivan.Utils;
using Obrivan.Data.Resources;

namespace Obrivan.Data.ScmlParser.Resolvers.Object
{
	/// <summary>
	/// Builds delegates for one collection member of an object: add, insert, remove, read all
	/// items, and replace all items. A member that is not a collection only sets
	/// IsCollectionProperty to false and leaves every delegate null.
	/// </summary>
	public class AdderInfo
	{
		protected ObjectTypeResolver Resolver { get; private set; }

		protected AdderInfo(ObjectTypeResolver resolver)
		{
			Resolver = resolver;
		}

		/// <summary>
		/// Creates an new instance of an <see cref="AdderInfo"/> class for a specified member.
		/// </summary>
		/// <param name="info">A member info object which is a member of the <see cref="AdderInfo"/> class.</param>
		/// <param name="resolver">The object resolver used to obtain information about classes.</param>
		/// <returns>An instance of <see cref="AdderInfo"/>.</returns>
		/// <exception cref="ArgumentNullException">Thrown if either arguments are null.</exception>
		/// <remarks>
		/// The specified member is a memeber of a class transitivly <see cref="IEnumerable"/>.
		/// </remarks>
		public static AdderInfo Create(MemberInfo info, ObjectTypeResolver resolver)
		{
			var result = new AdderInfo(resolver);
			result.Initialize(info);
			return result;
		}

		/// <summary>
		/// Initializes this instance of an <see cref="AdderInfo"/> class.
		/// </summary>
		/// <param name="info">A member info object which is a member of the <see cref="AdderInfo"/> class.</param>
		/// <exception cref="ArgumentNullException">Thrown if info is null.</exception>
		/// <seealso cref="Create"/>
		/// <seealso cref="AdderInfo(ObjectTypeResolver)"/>
		protected virtual void Initialize(MemberInfo info)
		{
			info.AssertParameterNotNull("info");

			// A null path means the member is not a collection, so the element type is never
			// computed and all delegates stay null.
			var collectionProp = GetCollectionPath(info);

			if (collectionProp == null)
			{
				IsCollectionProperty = false;
				return;
			}

			// calculate element type
			ElementType = GetElementType(GetMemberType(collectionProp.Last()));
			if (ElementType == null)
			{
				// not a collection property
				IsCollectionProperty = false;
				return;
			}

			// Each builder below may return null when the collection type lacks the matching
			// method, so callers must check every delegate before use.
			IsCollectionProperty = true;
			Adder = BuildAdder(info.ReflectedType, collectionProp);
			ArraySetter = BuildArraySetter(info.ReflectedType, collectionProp);
			AllValuesGetter = BuildAllValueGetter(info.ReflectedType, collectionProp);
			// The setter closes over this instance and reads AllValuesGetter, ArraySetter and
			// Adder when it runs, so those must be assigned before it is called.
			AllValuesSetter = BuildAllValueSetter(info.ReflectedType, collectionProp);
			Inserter = BuildInserter(info.ReflectedType, collectionProp);
			Remover = BuildRemover(info.ReflectedType, collectionProp);
		}

		/// <summary>
		/// Given a member, returns a type; regards an applied <see cref="ScmlPropertyInfoAttribute"/>.
		/// </summary>
		/// <param name="member">The member to get the type for.</param>
		/// <returns>Returns the type of member; regards an applied <see cref="ScmlPropertyInfoAttribute"/>.</returns>
		/// <seealso cref="ReflectionUtils.GetMemberType"/>
		/// <seealso cref="ScmlPropertyInfoAttribute.ConcreteType"/>
		protected virtual Type GetMemberType(MemberInfo member)
		{
			// A concrete type given by the attribute takes priority over the declared type, which
			// may be an interface or abstract type that has no Add method.
			return member.GetAttributeValue<Type, ScmlPropertyInfoAttribute>(a => a.ConcreteType, null, true) ?? member.GetMemberType();
		}

		private Func<object, IEnumerable, object> BuildArraySetter(Type type, IEnumerable<MemberInfo> memberPath)
		{
			var lastMember = memberPath.Last();
			var memberType = GetMemberType(lastMember);
			// Only array members get this setter, because an array cannot grow, so the whole array
			// is replaced.
			if (!memberType.IsArray || (lastMember is PropertyInfo && ((PropertyInfo)lastMember).GetSetMethod(true) == null))
				return null;
			var method = new DynamicMethod("adder", typeof(object), new[] { typeof(object), typeof(IEnumerable) }, true);
			var il = method.GetILGenerator();

			// The member path without its last member is loaded, so the owner object is on the
			// stack ready for the store.
			BuildMemberAccessor(il, type, memberPath.Reverse().Skip(1).Reverse());
			il.Emit(OpCodes.Ldarg_1);

			// OfType drops items that are not of the element type, and ToArray builds the new
			// array that replaces the old one.
			il.Emit(OpCodes.Call, typeof(Enumerable).GetMethod("OfType").MakeGenericMethod(ElementType));
			il.Emit(OpCodes.Call, typeof(Enumerable).GetMethod("ToArray").MakeGenericMethod(ElementType));

			lastMember.CaseType<MemberInfo, FieldInfo>(a =>
			{
				il.Emit(OpCodes.Stfld, a);
				// After storing, the owner is loaded again and the new array is read back, so the
				// delegate returns the stored array.
				BuildMemberAccessor(il, type, memberPath.Reverse().Skip(1).Reverse());
				il.Emit(OpCodes.Ldfld, a);
			}).CaseType<PropertyInfo>(a =>
			{
				il.Emit(OpCodes.Call, a.GetSetMethod(true));
				BuildMemberAccessor(il, type, memberPath.Reverse().Skip(1).Reverse());
				il.Emit(OpCodes.Call, a.GetGetMethod(true));
			}).DefaultThrow(ErrorMessages.MustBeFiledOrProperty);
			il.Emit(OpCodes.Ret);

			return GeneralUtils.CreateDelegate<Func<object, IEnumerable, object>>(method);
		}

		/// <summary>
		/// Array and pointer types give their element type directly. Otherwise the type and its
		/// base types are searched for IEnumerable&lt;T&gt;. For example, List&lt;int&gt; gives
		/// int. The result is null when no generic IEnumerable is found.
		/// </summary>
		private static Type GetEnumType(Type type)
		{
			if (type.HasElementType)
				return type.GetElementType();

			Type ienumerable = null;
			// Interfaces declared on base types are found by walking up the hierarchy, and the
			// walk stops at object.
			for (var currentType = type; currentType != null && currentType != typeof(object) && ienumerable == null; currentType = currentType.BaseType)
			{
				ienumerable = currentType.GetInterfaces()
					.FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
			}
			if (ienumerable != null)
			{
				return ienumerable.GetGenericArguments().First();
			}
			return null;
		}

		/// <summary>
		/// Get the element type of the collection represented by <paramref name="type"/>.
		/// </summary>
		/// <param name="type">The type of the collection to get the element type of.</param>
		/// <returns>The element type.</returns>
		/// <exception cref="ArgumentNullException">Thrown if parameter <paramref name="type"/> is null.</exception>
		/// <remarks>
		/// If the type has an element type or is generic, the first generic argument is selected.
		/// If neither is the case, the parameter type of the 'Add' method is returned.
		/// </remarks>
		protected virtual Type GetElementType(Type type)
		{
			type.AssertParameterNotNull("type");

			var enumType = GetEnumType(type);
			if (enumType != null)
				return enumType;

			var addMethod = GetAdderMethod(type);
			if (addMethod != null)
			{
				// This is the fallback for non-generic collections: the first parameter type of
				// Add is used as the element type.
				return addMethod.GetParameters().First().ParameterType;
			}
			return null;
		}

		/// <summary>
		/// Generates an object member accessor.
		/// </summary>
		/// <returns>
		/// Returns the type of the last <paramref name="members">member in the chain</paramref>.
		/// </returns>
		/// <exception cref="ArgumentNullException">Thrown if <paramref name="members"/> is null.</exception>
		protected virtual Type BuildMemberAccessor(ILGenerator il, Type objType, IEnumerable<MemberInfo> members)
		{
			il.AssertParameterNotNull("il");
			members.AssertParameterNotNull("members");
			objType.AssertParameterNotNull("objType");

			il.Emit(OpCodes.Ldarg_0);
			// The first argument is typed object, so it is cast before any member is read.
			il.Emit(OpCodes.Castclass, objType);

			var result = objType;

			foreach (var member in members)
			{
				var prop = member as PropertyInfo;
				if (prop != null)
				{
					il.Emit(OpCodes.Callvirt, prop.GetGetMethod(true));
				}
				else
				{
					var field = (FieldInfo)member;
					il.Emit(OpCodes.Ldfld, field);
				}
				result = GetMemberType(member);
				// Each step is cast to the type that may be overridden by the attribute, so the
				// next getter or Add call binds to that concrete type.
				il.Emit(OpCodes.Castclass, result);
			}
			return result;
		}

		protected virtual Action<object, object> BuildAdder(Type objType, IList<MemberInfo> members)
		{
			var method = new DynamicMethod("adder", typeof(void), new[] { typeof(object), typeof(object) }, true);
			var il = method.GetILGenerator();

			BuildMemberAccessor(il, objType, members);

			var collType = GetMemberType(members.Last());
			var adder = GetAdderMethod(collType);

			if (adder == null)
				return null;

			il.Emit(OpCodes.Ldarg_1);
			// Value-type items arrive boxed and must be unboxed. Reference types only need a cast,
			// and a wrong type throws InvalidCastException.
			if (ElementType.IsValueType)
			{
				il.Emit(OpCodes.Unbox_Any, ElementType);
			}
			else
			{
				il.Emit(OpCodes.Castclass, ElementType);
			}
			il.Emit(OpCodes.Callvirt, adder);
			il.Emit(OpCodes.Ret);

			return GeneralUtils.CreateDelegate<Action<object, object>>(method);
		}



		protected virtual Action<object, int, object> BuildInserter(Type objType, IList<MemberInfo> members)
		{
			var method = new DynamicMethod("inserter", typeof(void), new[] { typeof(object), typeof(int), typeof(object) }, true);
			var il = method.GetILGenerator();

			// Insert is looked up on the type returned by the accessor, which may differ from the
			// declared member type.
			var collType = BuildMemberAccessor(il, objType, members);

			var inserter = GetInserterMethod(collType);

			if (inserter == null)
				return null;

			il.Emit(OpCodes.Ldarg_1);
			il.Emit(OpCodes.Ldarg_2);
			if (ElementType.IsValueType)
			{
				il.Emit(OpCodes.Unbox_Any, ElementType);
			}
			else
			{
				il.Emit(OpCodes.Castclass, ElementType);
			}

			il.Emit(OpCodes.Callvirt, inserter);
			il.Emit(OpCodes.Ret);

			return GeneralUtils.CreateDelegate<Action<object, int, object>>(method);
		}

		protected virtual Action<object, int> BuildRemover(Type objType, IList<MemberInfo> members)
		{
			var method = new DynamicMethod("remover", typeof(void), new[] { typeof(object), typeof(int) }, true);
			var il = method.GetILGenerator();

			var collType = BuildMemberAccessor(il, objType, members);

			var remover = GetRemoverMethod(collType);

			if (remover == null)
				return null;

			il.Emit(OpCodes.Ldarg_1);

			il.Emit(OpCodes.Callvirt, remover);
			il.Emit(OpCodes.Ret);

			return GeneralUtils.CreateDelegate<Action<object, int>>(method);
		}

		protected virtual Func<object, IEnumerable> BuildAllValueGetter(Type objType, IList<MemberInfo> members)
		{
			var method = new DynamicMethod("allValueGetter", typeof(IEnumerable), new[] { typeof(object) }, true);
			var il = method.GetILGenerator();

			BuildMemberAccessor(il, objType, members);

			il.Emit(OpCodes.Castclass, typeof(IEnumerable));
			il.Emit(OpCodes.Ret);

			return GeneralUtils.CreateDelegate<Func<object, IEnumerable>>(method);
		}

		protected virtual Func<object, IEnumerable, ObjectCollectionProperty, object> BuildAllValueSetter(Type objType, IList<MemberInfo> members)
		{
			return (o, values, collectionProp) =>
			{
				var currentValues = AllValuesGetter(o);
				// Arrays are always replaced as a whole. For other collections that are currently
				// null, a new one is constructed and assigned first, and then the values are
				// appended.
				if (currentValues == null || ArraySetter != null)
				{
					if (ArraySetter != null)
					{
						return ArraySetter(o, values);
					}
					else
					{
						currentValues = (IEnumerable)collectionProp.PropertyType.Constructor();
						collectionProp.SetValue(o, currentValues);
					}
				}
				// The values are appended to any existing items, which are not cleared. If Adder
				// is null, this throws.
				foreach (var value in values)
				{
					Adder(o, value);
				}
				return currentValues;
			};

		}

		protected virtual bool IsCollectionType(Type type)
		{
			// A type counts as a collection only if it is IEnumerable and either has a suitable
			// Add or AddChild method or is an array.
			if (!typeof(IEnumerable).IsAssignableFrom(type))
				return false;

			var adder = GetAdderMethod(type);
			if (adder != null)
				return true;

			if (typeof(Array).IsAssignableFrom(type))
				return true;

			return false;
		}

		protected virtual MethodInfo GetAdderMethod(Type type)
		{
			type.AssertParameterNotNull("type");
			// If the type has no generic IEnumerable, the element type is null, so only a method
			// with a single candidate can match.
			var elementType = GetEnumType(type);

			Func<string, MethodInfo> result = mName =>
				{
					// get method, by possible candidates
					var candidates = type.GetMethods().Where(mi => mi.Name == mName).ToList();
					// only 1 is obviously the one we are looking for
					if (candidates.Count == 1)
						return candidates[0];
					// find appropriate add method, cannot use Type.GetMethod as this will match on (object value)
					return candidates.FirstOrDefault(a => a.GetParameters().FirstOrDefault(p => p.ParameterType == elementType) != null);
				};
			// AddChild is tried only when no method named Add is chosen.
			return result("Add") ?? result("AddChild");
		}

		protected virtual MethodInfo GetRemoverMethod(Type type)
		{
			type.AssertParameterNotNull("type");

			return type.GetMethod("RemoveAt");
		}

		protected virtual MethodInfo GetInserterMethod(Type type)
		{
			type.AssertParameterNotNull("type");

			return type.GetMethod("Insert");
		}

		protected virtual IList<MemberInfo> GetCollectionPath(MemberInfo mi)
		{
			var collectionParams = new List<MemberInfo>{ mi};
			var type = GetMemberType(mi);
			// If the member type is not a collection, the method returns immediately, so the loop
			// below never runs and the path always holds just the starting member.
			if (!IsCollectionType(type))
				return null;
			while (!IsCollectionType(type))
			{
				mi = Resolver.GetContentProperty(type);
				if (mi == null)
					return null;
				type = GetMemberType(mi);
			}
			return collectionParams;
		}

		/// <summary>
		/// Returns whether the property this instance refers to is a collection property.
		/// </summary>
		public bool IsCollectionProperty { get; set; }

		/// <summary>
		/// Returns the type of an individual item in the collection.
		/// </summary>
		public Type ElementType { get; private set; }

		public Action<object, object> Adder { get; private set; }

		public Func<object, IEnumerable, object> ArraySetter { get; private set; }
		
		public Action<object, int, object> Inserter { get; private set; }

		public Action<object, int> Remover { get; private set; }

		public Func<object, IEnumerable, ObjectCollectionProperty, object> AllValuesSetter { get; private set; }

		public Func<object, IEnumerable> AllValuesGetter { get; private set; }
	}
}
