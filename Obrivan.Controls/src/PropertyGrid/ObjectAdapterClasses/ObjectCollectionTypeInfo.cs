/*
 * Describes a collection type and supplies untyped delegates to count its items and to read or
 * write the item at an index. The element type comes from an array, from IEnumerable<T> or
 * IList<T> itself, or from an implemented IList<T>, and otherwise is object; indexed access goes
 * through the public Item property. Each delegate is built on first access, either by emitting a
 * dynamic method that casts the object to the collection type and uses the array instruction or
 * the indexer, or by enumerating the collection, and is then kept in a field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Obrivan.Utils;
using System.Collections;
using System.Reflection.Emit;
using Obrivan.Metadata.PropertyGrid;

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    public class ObjectCollectionTypeInfo : ObjectTypeInfo
    {
        PropertyInfo itemProperty;
        Func<object, int> countGetter;
        Func<object, int, object> atIndexGetter;
        /// <summary>
        /// Backs AtIndexSetter; a non-null value assigned here is returned instead of an emitted
        /// setter.
        /// </summary>
        public Action<object, int, object> atIndexSetter;

        public ObjectCollectionTypeInfo(Type type) : base(type) { }
        
        public ObjectTypeInfo ListItemTypeInfo
        {
            // A new ObjectTypeInfo is built on every read.
            get { return new ObjectTypeInfo(ListItemType); }
        }
        public virtual Type ListItemType
        {
            get
            {
                if (Type.IsArray)
                {
                    return Type.GetElementType();
                }
                else
                {
                    if (Type.IsGenericType)
                    {
                        var gType = Type.GetGenericTypeDefinition();

                        if (gType == typeof(IEnumerable<>) || gType == typeof(IList<>))
                        {
                            // A type that is itself IEnumerable<T> or IList<T> yields T; other
                            // types are checked for an implemented IList<T> below.
                            return Type.GetGenericArguments().First();
                        }
                    }
                    // List<int> is not itself IList<>, so its interfaces are searched and
                    // IList<int> gives int; a non-generic collection with no IList<T> gives
                    // object.
                    var listInterface = Type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IList<>));
                    if (listInterface != null)
                    {
                        return listInterface.GetGenericArguments().First();
                    }
                    return typeof(Object);
                }
            }
        }
        public virtual PropertyInfo ItemProperty
        {
            get
            {
                // A null lookup result is not cached, so a type without Item repeats the lookup on
                // later reads.
                return itemProperty ?? (itemProperty = Type.GetProperty("Item"));
            }
        }
        public virtual PropertyInfo CountProperty
        {
            get
            {
                // Null here makes CountGetter enumerate; a derived type that returns a property
                // gets the emitted getter call instead.
                return null;
            }
        }
        public virtual Func<object, int> CountGetter
        {
            get
            {
                if (countGetter == null)
                {
                    var countProp = CountProperty;
                    if (countProp == null)
                    {
                        // Enumerates the whole collection on each call, so counting 1000 items
                        // walks all 1000.
                        countGetter = o => ((IEnumerable)o).Cast<object>().Count();
                    }
                    else
                    {
                        // The emitted method casts the argument to the collection type and calls
                        // the count property's getter directly, returning its int.
                        var dInfo = new DynamicMethod("countGetter", typeof(int), new[] { typeof(object) });
                        var il = dInfo.GetILGenerator();
                        il.Emit(OpCodes.Ldarg_0);
                        il.Emit(OpCodes.Castclass, Type);
                        il.Emit(OpCodes.Callvirt, countProp.GetGetMethod());
                        il.Emit(OpCodes.Ret);
                        countGetter = GeneralUtils.CreateDelegate<Func<object, int>>(dInfo);
                    }
                }
                return countGetter;
            }
        }
        public virtual Func<object, int, object> AtIndexGetter
        {
            get
            {
                if (atIndexGetter == null)
                {
                    var dInfo = new DynamicMethod("atIndexGetter", typeof(object), new[] { typeof(object), typeof(int) });
                    var il = dInfo.GetILGenerator();
                    if (Type.IsArray)
                    {
                        il.Emit(OpCodes.Ldarg_0);
                        il.Emit(OpCodes.Castclass, Type);
                        il.Emit(OpCodes.Ldarg_1);
                        // Ldelem reads the slot using the element type; for int[] the int is then
                        // boxed so the delegate can return object.
                        il.Emit(OpCodes.Ldelem, ListItemType);
                        if (ListItemType.IsValueType)
                        {
                            il.Emit(OpCodes.Box, ListItemType);
                        }
                        il.Emit(OpCodes.Ret);
                    }
                    else
                    {
                        if (ItemProperty != null)
                        {
                            var getter = ItemProperty.GetGetMethod();
                            il.Emit(OpCodes.Ldarg_0);
                            il.Emit(OpCodes.Castclass, Type);
                            il.Emit(OpCodes.Ldarg_1);
                            il.Emit(OpCodes.Callvirt, getter);
                            // Boxing follows ListItemType, so a value type returned by the
                            // indexer is boxed here.
                            if (ListItemType.IsValueType)
                            {
                                il.Emit(OpCodes.Box, ListItemType);
                            }
                            il.Emit(OpCodes.Ret);
                        }
                        else
                        {
                            // Items are reached by enumerating up to the index, and the early
                            // return keeps the empty dynamic method from being turned into a
                            // delegate.
                            atIndexGetter = (e, index) => ((IEnumerable)e).Cast<object>().ElementAt(index);
                            return atIndexGetter;
                        }
                    }
                    
                    atIndexGetter = GeneralUtils.CreateDelegate<Func<object, int, object>>(dInfo);

                }
                return atIndexGetter;
            }
        }
        public virtual Action<object, int, object> AtIndexSetter
        {
            get
            {
                if (atIndexSetter == null)
                {
                    // Arguments are target, index and value, pushed in the order that both stelem
                    // and an indexer setter expect.
                    var dInfo = new DynamicMethod("atIndexSetter", typeof(void), new[] { typeof(object), typeof(int), typeof(object) });
                    var il = dInfo.GetILGenerator();
                    if (Type.IsArray)
                    {
                        il.Emit(OpCodes.Ldarg_0);
                        il.Emit(OpCodes.Castclass, Type);
                        il.Emit(OpCodes.Ldarg_1);
                        il.Emit(OpCodes.Ldarg_2);
                        if (ListItemType.IsValueType)
                        {
                            // For int[], setting (object)5 unboxes it to int before stelem; a
                            // boxed value of another type makes the unbox or the cast throw.
                            il.Emit(OpCodes.Unbox_Any, ListItemType);
                        }
                        else
                        {
                            il.Emit(OpCodes.Castclass, ListItemType);
                        }
                        il.Emit(OpCodes.Stelem, ListItemType);
                        il.Emit(OpCodes.Ret);
                    }
                    else
                    {
                        // Non-array types are written only through the Item property's public
                        // setter.
                        var setter = ItemProperty.GetSetMethod();
                        il.Emit(OpCodes.Ldarg_0);
                        il.Emit(OpCodes.Castclass, Type);
                        il.Emit(OpCodes.Ldarg_1);
                        il.Emit(OpCodes.Ldarg_2);
                        if (ListItemType.IsValueType)
                        {
                            il.Emit(OpCodes.Unbox_Any, ListItemType);
                        }
                        else
                        {
                            il.Emit(OpCodes.Castclass, ListItemType);
                        }
                        il.Emit(OpCodes.Callvirt, setter);
                        il.Emit(OpCodes.Ret);
                    }
                    atIndexSetter = GeneralUtils.CreateDelegate<Action<object, int, object>>(dInfo);

                }
                return atIndexSetter;
            }
        }
        public bool DisplayRootCollection
        {
            get
            {
                // Read from the type's TypeDisplayInfoAttribute on every access; unlike the
                // delegates, the result is not cached.
                return this.Type.GetAttributeValue<bool, TypeDisplayInfoAttribute>(a => a.DisplayRootCollection, false, true);
            }
        }
    }
}
