/*
 * Reads how a type is shown and rebuilt in the property grid from its TypeDisplayInfoAttribute
 * settings. CreateCustomConstructors parses the attribute's constructor list and calls CreateCtor
 * once per listed property. Each resulting delegate builds a new instance with that one property
 * changed, so a type whose properties cannot be set can still be edited.
 */
using System;
using System.Linq;
using Obrivan.Utils;
using System.Reflection;
using Obrivan.Metadata.PropertyGrid;
using System.Collections.Generic;
using System.Reflection.Emit;

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses {

	public class ObjectTypeInfo {
		public Type Type { get; private set; }

		public ObjectTypeInfo(Type type) {
			this.Type = type;
		}

		public bool CloneOnSet {
			get { return Type.GetAttributeValue<bool, TypeDisplayInfoAttribute>((a) => a.CloneOnSet, false, true); }
		}

		public bool HasValue {
			get { return Type.GetAttributeValue<bool, TypeDisplayInfoAttribute>((a) => a.HasValue, true, true); }
		}

		public bool IsComplex {
			get { return Type.GetAttributeValue<bool, TypeDisplayInfoAttribute>((a) => a.IsComplex, false, true); }
		}

		public string StyleKey {
			get { return Type.GetAttributeValue<string, TypeDisplayInfoAttribute>((a) => a.StyleKey, null, true); }
		}

		public string TemplateKey {
			get { return Type.GetAttributeValue<string, TypeDisplayInfoAttribute>((a) => a.TemplateKey, null, true); }
		}

		public string Format {
			get { return Type.GetAttributeValue<string, TypeDisplayInfoAttribute>((a) => a.Format, null, true); }
		}

		public bool IsDynamicComplex {
			get { return Type.IsInterface && IsComplex; }
		}

		public string DisplayName {
			get {
				// Falls back to the bare type name, without namespace, when the attribute gives no
				// display name.
				return Type.GetAttributeValue<string, TypeDisplayInfoAttribute>(a => a.DisplayName, null, true) ?? Type.Name;
			}
		}

		/// <summary>
		/// Each ';'-separated entry has its first and last characters dropped before splitting on
		/// commas, so "(X,Y)" yields properties X and Y. Key "X" then maps to a delegate doing new
		/// T(newX, old.Y). An empty list gives an empty dictionary, and a property named in several
		/// entries keeps the last entry's delegate.
		/// </summary>
		public Dictionary<string, Func<object, object, object>> CreateCustomConstructors() {
			var ctorListStr = Type.GetAttributeValue<string, TypeDisplayInfoAttribute>(a => a.ConstructorProperties, null, true) ?? "";
			var customConstructors = ctorListStr.Split(';').Where(ci => !String.IsNullOrEmpty(ci));
			var dict = new Dictionary<string, Func<object, object, object>>();
			foreach (var ctor in customConstructors) {
				string s = ctor.Substring(1, ctor.Length - 2);
				string[] parameters = s.Split(',');
				var props = parameters.Select(p => Type.GetProperty(p)).ToArray();
				var propTypes = props.Select(p => p.PropertyType).ToArray();
				var ctors = Type.GetConstructors().Select(c => new { ParameterTypes = c.GetParameters().Select(p => p.ParameterType).ToArray(), CtorInfo = c });

				// The property types must match a constructor's parameter types exactly and in the
				// listed order, or ArgumentException is thrown.
				var d = ctors.FirstOrDefault(c => c.ParameterTypes.SequenceEqual(propTypes));
				if (d == null) {
					throw new ArgumentException();
				}
				foreach (var prop in props) {
					dict[prop.Name] = CreateCtor(d.CtorInfo, props, prop);
				}
			}

			return dict;
		}

		/// <summary>
		/// Emits a method taking (existing instance, new value) that pushes one constructor
		/// argument per property in order. It passes the new value for propertyToReplace, matched
		/// by reference, and the instance's current getter result for each other property.
		/// </summary>
		public Func<object, object, object> CreateCtor(ConstructorInfo ctorInfo, IEnumerable<PropertyInfo> properties, PropertyInfo propertyToReplace) {

			ctorInfo.AssertParameterNotNull("ctorInfo");
			properties.AssertParameterNotNull("properties");
			propertyToReplace.AssertParameterNotNull("propertyToReplace");

			var dynMethod = new DynamicMethod("x", typeof(object), new Type[] { typeof(object), typeof(object) });
			ILGenerator gen = dynMethod.GetILGenerator();
			foreach (var prop in properties) {
				if (prop == propertyToReplace) {
					gen.Emit(OpCodes.Ldarg_1);
					gen.Emit(OpCodes.Unbox_Any, prop.PropertyType);
				}
				else {
					gen.Emit(OpCodes.Ldarg_0);
					if (ctorInfo.ReflectedType.IsValueType) {
						// Unbox gives a pointer into the boxed struct, which the getter call takes
						// as its this argument.
						gen.Emit(OpCodes.Unbox, ctorInfo.ReflectedType);
					}
					else {
						gen.Emit(OpCodes.Castclass, ctorInfo.ReflectedType);
					}
					gen.Emit(OpCodes.Call, prop.GetGetMethod());
				}
			}

			gen.Emit(OpCodes.Newobj, ctorInfo);
			// Structs are boxed so the delegate can return object.
			if (ctorInfo.ReflectedType.IsValueType) {
				gen.Emit(OpCodes.Box, ctorInfo.ReflectedType);
			}

			gen.Emit(OpCodes.Ret);

			return (Func<object, object, object>)dynMethod.CreateDelegate(typeof(Func<object, object, object>));
		}
	}

	public class CustomPropertyFormatInfo {
		public string Format { get; set; }
		public string StyleKey { get; set; }
		public string TemplateKey { get; set; }
	}

}
