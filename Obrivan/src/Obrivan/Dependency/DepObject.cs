/*
 * Holds dependency property values in the entry storage provided by the base class and resolves
 * reads according to the kind of request. A read returns the stored entry when it is present and
 * non-null. Otherwise a raw read falls back to the type's default, a serializable read falls back
 * to null, and a fully resolved read tries the template object and then the property's dynamic
 * default. Writes go through SetValue, which skips values equal to the stored one. Unsetting
 * writes the DepProperty.UnsetValue marker through the same path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrivan.Utils;

namespace Obrivan.Dependency
{
    public class DepObject : DepObjectBase
    {
        protected virtual DepObject TemplateObject
        {
            get { return null; }
        }

        protected string[] ValuesDebug
        {
            get
            {
                return Properties.Select(dp => dp.Name + "=" + GetSerializableValue(dp)).ToArray();
            }
        }

        protected IEnumerable<DepProperty> Properties
        {
            get 
            {
                // Walks only the stored entries, skipping any whose index does not map back to a
                // registered property.
                for(int index = 0; index < _valuesCount; ++index)
                {
                    DepProperty prop = DepProperty.GetProperty(_values[index].PropertyIndex);
                    if(prop != null)
                        yield return prop;
                }
            }
        }

        public virtual bool IsValueSet(DepProperty dp)
        {
            var entry = LookupEntry(dp.GlobalIndex);
            return entry.Found;
        }

        public virtual object GetValue(DepProperty dp)
        {
            var entry = LookupEntry(dp.GlobalIndex);
            var result = GetValueEntry(entry, dp, RequestType.FullyResolved);
            
            return result.Value;
        }

        public object GetRawValue(DepProperty dp)
        {
            var entry = LookupEntry(dp.GlobalIndex);
            return GetValueEntry(entry, dp, RequestType.Raw).Value;
        }

        public object GetSerializableValue(DepProperty dp)
        {
            var entry = LookupEntry(dp.GlobalIndex);
            return GetValueEntry(entry, dp, RequestType.Serializable).Value;
        }

        private enum RequestType
        {
            FullyResolved,
            Serializable,
            Raw
        }

        private ValueEntry GetValueEntry(EntryIndex entryIndex, DepProperty dp, RequestType requestType)
        {
            // A stored null is treated like a missing entry, so reads fall through to the
            // fallbacks below.
            if (entryIndex.Found && _values[entryIndex.Index].Value != null)
            {
                return _values[entryIndex.Index];
            }

            switch (requestType)
            {
                case RequestType.Raw:
                    // Raw requests give the CLR default, for example 0 for an int property, and
                    // not the property's dynamic default.
                    return new ValueEntry(dp.GlobalIndex, dp.PropertyType.IsValueType ? Activator.CreateInstance(dp.PropertyType) : null);
                case RequestType.Serializable:
                    // Serializable requests give null, so unset values are not written out as
                    // defaults.
                    return new ValueEntry(dp.GlobalIndex, null);
                case RequestType.FullyResolved:
                    if (dp.UsesTemplate)
                    {
                        DepObject templateObject = TemplateObject;
                        // The check against this stops an object that is its own template from
                        // calling GetValue on itself without end.
                        if (templateObject != null && templateObject != this)
                            return new ValueEntry(dp.GlobalIndex, templateObject.GetValue(dp));
                    }
                    break;
            }

            // Only fully resolved requests reach this line, when no template value applied.
            return new ValueEntry(dp.GlobalIndex, dp.GetDynamicDefaultValue(this));
        }

        public object UnsetValueInternal(DepProperty dp)
        {
            // Returns whatever the base SetValue returns for the marker write.
            return SetValueInternal(dp, DepProperty.UnsetValue);
        }

        public virtual object SetValueInternal(DepProperty dp, object value)
        {
            var entry = LookupEntry(dp.GlobalIndex);
            return SetValueImpl(entry, dp, value);
        }

        public void UnsetValue(DepProperty dp)
        {
            SetValue(dp, DepProperty.UnsetValue);
        }

        public virtual void SetValue(DepProperty dp, object value)
        {
            var entry = LookupEntry(dp.GlobalIndex);
            if (entry.Found)
            {
                var oldValue = _values[entry.Index].Value;
                // The check only runs when an entry exists, so the first write always goes
                // through. Values that are the same reference or Equals each other return early,
                // and a null never matches a non-null value.
                if (value == oldValue || (value != null && oldValue != null && value.Equals(oldValue)))
                    return;
            }
            SetValueImpl(entry, dp, value);
        }

        private object SetValueImpl(EntryIndex entryIndex, DepProperty dp, object value)
        {
            return SetValue(entryIndex, dp.GlobalIndex, value);
        }
    }
}
