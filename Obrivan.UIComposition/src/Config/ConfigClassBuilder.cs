/*
 * Generates at run time a class that implements TInterface and IConfigLoaderOwner, and builds
 * helpers around it. The constructor walks the interface properties once. Each property gets a
 * private backing field, an optional default set in the constructor from DefaultValueAttribute, a
 * getter, a change-publishing setter and a resetter delegate. The version property is handled
 * separately and left out of that walk, so it is neither reset nor copied. Only after every member
 * is emitted is the type created; the XmlSerializer and copy delegate are then built against it,
 * so all four public results are ready when the constructor returns.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Xml.Serialization;
using Obrivan.Utils;

#endregion Using directives

namespace Obrivan.UIComposition.Config
{
  internal class ConfigClassBuilder<TInterface>
    where TInterface : class, IConfiguration
  {
    /// <summary>
    /// Wrapper holding the generated run-time type in its configType field.
    /// </summary>
    public ConfigType<TInterface> Type { get; private set; }

    public XmlSerializer Serializer { get; private set; }

    /// <summary>
    /// Keyed by interface property name; each delegate casts its object argument to TInterface and
    /// writes the default through the generated setter, so a reset notifies the loader like any
    /// other change.
    /// </summary>
    public Dictionary<string, Action<object>> Resetters { get; private set; }

    public Action<TInterface, TInterface> CopyTo { get; private set; }

    public ConfigClassBuilder()
    {
      Resetters = new Dictionary<string, Action<object>>();
      var assemblyName = new AssemblyName { Name = "Config" };
      // Run-only dynamic assembly; every builder instance emits its own, so each generated type
      // lives in a separate assembly.
      var assembly = AssemblyBuilder.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Run);
      var module = assembly.DefineDynamicModule("ConfigModule");
      // Named after the interface plus "Impl", e.g. an interface IFoo gives IFooImpl; it derives
      // from object and declares TInterface.
      var typeBuilder = module.DefineType(typeof(TInterface).Name + "Impl", TypeAttributes.Public, typeof(object), new[] { typeof(TInterface) });
      var configLoaderFld = ImplementIConfigOwner(typeBuilder);
      // Parameterless constructor whose IL is extended by CreateVersionProperty and
      // SetDefaultValue before the closing Ret emitted after the property loop.
      var ctor = typeBuilder.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, new Type[0]);
      var il = ctor.GetILGenerator();

      var versionProp = ReflectionUtils.GetPropertyInfo<IConfiguration, string>(_ => _.ConfigurationVersion);
      CreateVersionProperty(il, typeBuilder, versionProp);

      // ConfigurationVersion is excluded because CreateVersionProperty already defines it; this
      // filtered list is also what BuildCopyMethod copies.
      var properties = typeof(TInterface).GetProperties().Where(a=>a.Name != versionProp.Name).ToList();
      foreach (var prop in properties)
      {
        var fb = typeBuilder.DefineField("_" + prop.Name, prop.PropertyType, FieldAttributes.Private);
        var defaultValue = ReflectionUtils.GetCustomAttribute<DefaultValueAttribute>(prop);
        // Without the attribute nothing is emitted, so the field keeps the run-time default (0,
        // false or null).
        if (defaultValue != null)
        {
          SetDefaultValue(il, fb, defaultValue);
        }

        var pb = typeBuilder.DefineProperty(prop.Name, PropertyAttributes.None, prop.PropertyType, new Type[0]);

        BuildGetter(typeBuilder, pb, fb, prop);
        BuildSetter(typeBuilder, pb, fb, configLoaderFld, prop);
        // Dictionary.Add throws on a repeated name. The resetter is built even without a
        // DefaultValue, so the property type must still be one EmmitDefaultValue handles, or
        // construction throws.
        Resetters.Add(prop.Name, BuildReSetter(prop, defaultValue));
      }
      il.Emit(OpCodes.Ret);
      // CreateType must come after every field, property and method is defined; the serializer and
      // copy delegate below need the finished type.
      Type = new ConfigType<TInterface>()
      {
        configType = typeBuilder.CreateType()
      };
      Serializer = new XmlSerializer(Type.configType);
      CopyTo = BuildCopyMethod(properties);
    }

    /// <summary>
    /// Converts the attribute value with Convert.ChangeType, e.g. DefaultValue(5) for a double
    /// yields 5.0; a missing attribute yields default(T).
    /// </summary>
    private static T GetValueOrDefault<T>(DefaultValueAttribute dAttr) { return dAttr != null ? (T)Convert.ChangeType(dAttr.Value, typeof(T)) : default(T); }

    private static void CreateVersionProperty(ILGenerator ctorIl, TypeBuilder typeBuilder, PropertyInfo versionProp)
    {
      var fieldInfo = typeBuilder.DefineField("$configVersion$", typeof (string), FieldAttributes.Private);
      
      var version = ReflectionUtils.GetAttributeValue<string, ConfigVersionAttribute>(typeof (TInterface),
        a => a.Version, "1.0.0.0", true);
      ctorIl.Emit(OpCodes.Ldarg_0);
      ctorIl.Emit(OpCodes.Ldstr, version);
      ctorIl.Emit(OpCodes.Stfld, fieldInfo);

      var pb = typeBuilder.DefineProperty("ConfigurationVersion", PropertyAttributes.None, typeof(string), new Type[0]);
      var getProp = typeBuilder.DefineMethod("get_ConfigurationVersion",
        MethodAttributes.Public | MethodAttributes.Virtual, typeof(string), new Type[0]);
      var il = getProp.GetILGenerator();
      il.Emit(OpCodes.Ldarg_0);
      il.Emit(OpCodes.Ldfld, fieldInfo);
      il.Emit(OpCodes.Ret);
      pb.SetGetMethod(getProp);
      // DefineMethodOverride binds these accessors to IConfiguration.ConfigurationVersion, making
      // them its implementation.
      typeBuilder.DefineMethodOverride(getProp, versionProp.GetGetMethod());

      var setProp = typeBuilder.DefineMethod("set_ConfigurationVersion",
        MethodAttributes.Public | MethodAttributes.Virtual, typeof(void), new[] { typeof(string) });
      il = setProp.GetILGenerator();
      il.Emit(OpCodes.Ldarg_0);
      il.Emit(OpCodes.Ldarg_1);
      il.Emit(OpCodes.Stfld, fieldInfo);
      il.Emit(OpCodes.Ret);
      pb.SetSetMethod(setProp);
      typeBuilder.DefineMethodOverride(setProp, versionProp.GetSetMethod());
    }

    private static void EmmitDefaultValue(ILGenerator ilGen, DefaultValueAttribute defaultValue, Type fieldType)
    {
      // bool and enum defaults are loaded as 32-bit integers, e.g. DefaultValue(true) becomes
      // Ldc_I4 1.
      if (fieldType == typeof(int) || fieldType == typeof(bool) || fieldType.IsEnum)
        ilGen.Emit(OpCodes.Ldc_I4, GetValueOrDefault<int>(defaultValue));
      else if (fieldType == typeof(float))
        ilGen.Emit(OpCodes.Ldc_R4, GetValueOrDefault<float>(defaultValue));
      else if (fieldType == typeof(double))
        ilGen.Emit(OpCodes.Ldc_R8, GetValueOrDefault<double>(defaultValue));
      else if (fieldType == typeof(byte))
        ilGen.Emit(OpCodes.Ldc_I4_S, GetValueOrDefault<byte>(defaultValue));
      else if (fieldType == typeof(string))
      {
        var val = GetValueOrDefault<string>(defaultValue);
        if (val == null)
          ilGen.Emit(OpCodes.Ldnull);
        else
          ilGen.Emit(OpCodes.Ldstr, GetValueOrDefault<string>(defaultValue));
      }
      else if (fieldType == typeof(uint))
        ilGen.Emit(OpCodes.Ldc_I4, unchecked((int)GetValueOrDefault<uint>(defaultValue)));
      else if (fieldType.IsClass)
        ilGen.Emit(OpCodes.Ldnull);
      else
        throw new NotImplementedException();
    }

    /// <summary>
    /// Emits this.field = default into the constructor body, one assignment per attributed
    /// property.
    /// </summary>
    private static void SetDefaultValue(ILGenerator ctorIL, FieldInfo fb, DefaultValueAttribute defaultValue)
    {
      ctorIL.Emit(OpCodes.Ldarg_0);
      EmmitDefaultValue(ctorIL, defaultValue, fb.FieldType);
      ctorIL.Emit(OpCodes.Stfld, fb);
    }

    /// <summary>
    /// Implements IConfigLoaderOwner.Loader with a field-backed getter and setter; the returned
    /// field is what generated setters read to decide whether to publish a change.
    /// </summary>
    private static FieldBuilder ImplementIConfigOwner(TypeBuilder typeBuilder)
    {
      Type iface = typeof(IConfigLoaderOwner);
      typeBuilder.AddInterfaceImplementation(iface);
      PropertyInfo propInfo = iface.GetProperty("Loader");
      var fb = typeBuilder.DefineField("_typeLoader", propInfo.PropertyType, FieldAttributes.Private);
      typeBuilder.DefineProperty(propInfo.Name, PropertyAttributes.None, propInfo.PropertyType, new Type[0]);
      var getMethodBuilder = typeBuilder.DefineMethod("get_" + propInfo.Name, MethodAttributes.Public | MethodAttributes.Virtual, propInfo.PropertyType, new Type[0]);
      var il = getMethodBuilder.GetILGenerator();
      il.Emit(OpCodes.Ldarg_0);
      il.Emit(OpCodes.Ldfld, fb);
      il.Emit(OpCodes.Ret);
      typeBuilder.DefineMethodOverride(getMethodBuilder, propInfo.GetGetMethod());
      var setMethodBuilder = typeBuilder.DefineMethod("set_" + propInfo.Name, MethodAttributes.Public | MethodAttributes.Virtual, typeof(void), new Type[] { propInfo.PropertyType });
      il = setMethodBuilder.GetILGenerator();
      il.Emit(OpCodes.Ldarg_0);
      il.Emit(OpCodes.Ldarg_1);
      il.Emit(OpCodes.Stfld, fb);
      il.Emit(OpCodes.Ret);
      typeBuilder.DefineMethodOverride(setMethodBuilder, propInfo.GetSetMethod());
      return fb;
    }

    private static void BuildGetter(TypeBuilder typeBuilder, PropertyBuilder pb, FieldInfo fb, PropertyInfo prop)
    {
      var getMethodBuilder = typeBuilder.DefineMethod("get_" + prop.Name, MethodAttributes.Public | MethodAttributes.Virtual, prop.PropertyType, new Type[0]);
      var il = getMethodBuilder.GetILGenerator();
      il.Emit(OpCodes.Ldarg_0);
      il.Emit(OpCodes.Ldfld, fb);
      il.Emit(OpCodes.Ret);
      typeBuilder.DefineMethodOverride(getMethodBuilder, prop.GetGetMethod());
      pb.SetGetMethod(getMethodBuilder);
    }

    private static void BuildSetter(TypeBuilder typeBuilder, PropertyBuilder pb, FieldInfo fb, FieldInfo configLoaderFld,
      PropertyInfo prop)
    {
      var setMethodBuilder = typeBuilder.DefineMethod("set_" + prop.Name, MethodAttributes.Public | MethodAttributes.Virtual, typeof(void), new[] { prop.PropertyType });
      var il = setMethodBuilder.GetILGenerator();
      var retLambel = il.DefineLabel();

      var oldDataPar = il.DeclareLocal(prop.PropertyType);
      // Despite its name this flag is true for value types, which must be boxed before being
      // passed as object to PublishEvent.
      var typeIsByRef = prop.PropertyType.IsValueType;

      // Check for the equality
      il.Emit(OpCodes.Ldarg_0);
      // Ceq compares primitives by value and references by identity, so assigning an equal number
      // or the same reference returns without storing or publishing.
      il.Emit(OpCodes.Ldfld, fb);
      il.Emit(OpCodes.Ldarg_1);
      il.Emit(OpCodes.Ceq);
      il.Emit(OpCodes.Brtrue, retLambel);
      
      // Save the old value
      il.Emit(OpCodes.Ldarg_0);
      il.Emit(OpCodes.Ldfld, fb);
      // The previous value is kept in a local because the field is overwritten next and the event
      // needs both values.
      il.Emit(OpCodes.Stloc, oldDataPar);
      
      // Set the new value
      il.Emit(OpCodes.Ldarg_0);
      il.Emit(OpCodes.Ldarg_1);
      il.Emit(OpCodes.Stfld, fb);

      // If not initializing then publish the parameter changed event
      il.Emit(OpCodes.Ldarg_0);
      // With no loader assigned the new value is stored without notification.
      il.Emit(OpCodes.Ldfld, configLoaderFld);
      il.Emit(OpCodes.Ldnull);
      il.Emit(OpCodes.Ceq);
      il.Emit(OpCodes.Brtrue, retLambel);
      il.Emit(OpCodes.Ldarg_0);
      il.Emit(OpCodes.Ldfld, configLoaderFld);
      // PublishEvent receives the property name, the old value and the new value, in that order.
      il.Emit(OpCodes.Ldstr, prop.Name);
      il.Emit(OpCodes.Ldloc, oldDataPar);
      if (typeIsByRef)
        il.Emit(OpCodes.Box, prop.PropertyType);
      il.Emit(OpCodes.Ldarg_1);
      if (typeIsByRef)
        il.Emit(OpCodes.Box, prop.PropertyType);
      // Resolved through IConfigLoaderPublisher, so the object in the loader field must implement
      // that interface at run time.
      il.Emit(OpCodes.Callvirt, typeof(IConfigLoaderPublisher).GetMethod("PublishEvent"));

      il.MarkLabel(retLambel);
      il.Emit(OpCodes.Ret);
      typeBuilder.DefineMethodOverride(setMethodBuilder, prop.GetSetMethod());
      pb.SetSetMethod(setMethodBuilder);
    }

    /// <summary>
    /// Builds a DynamicMethod that sets the property back to its DefaultValue, or to the type's
    /// default when none is given, through the interface setter.
    /// </summary>
    public static Action<object> BuildReSetter(PropertyInfo prop, DefaultValueAttribute defaultValue)
    {
      var method = new DynamicMethod("reset_" + prop.Name, typeof(void), new[] { typeof(object) });
      var il = method.GetILGenerator();

      il.Emit(OpCodes.Ldarg_0);
      // Castclass throws InvalidCastException if the object does not implement TInterface.
      il.Emit(OpCodes.Castclass, typeof(TInterface));
      EmmitDefaultValue(il, defaultValue, prop.PropertyType);
      il.Emit(OpCodes.Callvirt, prop.GetSetMethod());
      il.Emit(OpCodes.Ret);
      return method.CreateDelegate<Action<object>>();
    }

    /// <summary>
    /// The generated delegate takes the source first and the destination second, as
    /// ConfigLoader.LoadFrom calls it, despite the local names.
    /// </summary>
    public static Action<TInterface, TInterface> BuildCopyMethod(IEnumerable<PropertyInfo> interfaceProps)
    {
      var method = new DynamicMethod("CopyTo", typeof(void), new[] { typeof (TInterface), typeof (TInterface) });
      var il = method.GetILGenerator();
      
      var destLocVar = il.DeclareLocal(typeof(TInterface));
      il.Emit(OpCodes.Ldarg_0);
      il.Emit(OpCodes.Stloc, destLocVar);
      var srcLocVar = il.DeclareLocal(typeof(TInterface));
      il.Emit(OpCodes.Ldarg_1);
      il.Emit(OpCodes.Stloc, srcLocVar);
      foreach (var prop in interfaceProps)
      {
        // The second argument is pushed first and stays below the getter result, so it is the
        // target when the setter consumes both.
        il.Emit(OpCodes.Ldloc, srcLocVar);
        il.Emit(OpCodes.Ldloc, destLocVar);
        // The getter is called on the first argument and the setter on the second, so values flow
        // from the first argument into the second.
        il.Emit(OpCodes.Callvirt, prop.GetGetMethod());
        il.Emit(OpCodes.Callvirt, prop.GetSetMethod());
      }
      il.Emit(OpCodes.Ret);
      return method.CreateDelegate<Action<TInterface, TInterface>>();
    }
  }
}
