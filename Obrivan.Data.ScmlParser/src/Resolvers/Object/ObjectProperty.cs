/*
 * Describes one member of an object type through delegates: Getter and Setter read and write the
 * value on an owner. DefaultValueGetter, IsSpecified and PropertyType decide whether a value
 * counts as default. GetValue and SetValue only invoke the delegates, so both must be assigned
 * before use. Converter holds the string conversion, and a converter equal to
 * EmptyValueConverter.Instance makes the property complex.
 */
using System;
using System.Reflection;
using System.ComponentModel;

namespace Obrivan.Data.ScmlParser.Resolvers.Object
{
	public class ObjectProperty : IObjectProperty 
	{
        private Func<object, object> defaultValueGetter;
        public Func<object, object> DefaultValueGetter
        {
            get { return defaultValueGetter; }
            set { defaultValueGetter = value; }
        }

        private Func<object, object> getter;
        public Func<object, object> Getter
        {
            get { return getter; }
            set { getter = value; }
        }

        private Action<object, object> setter;
        public Action<object, object> Setter
        {
            get { return setter; }
            set { setter = value; }
        }

        private Func<object, bool> isSpecified;
        public Func<object, bool> IsSpecified
        {
            get { return isSpecified; }
            set { isSpecified = value; }
        }

        private string attributeName;
        public string AttributeName
        {
            get { return attributeName; }
            set { attributeName = value; }
        }

        private MemberInfo member;
        public MemberInfo Member
        {
            get { return member; }
            set { member = value; }
        }

        private IObjectType propertyType;
        public IObjectType PropertyType
        {
            get { return propertyType; }
            set { propertyType = value; }
        }

        private IObjectType ownerType;
        public IObjectType OwnerType
        {
            get { return ownerType; }
            set { ownerType = value; }
        }

        private IValueConverter converter;
        public IValueConverter Converter
        {
            get { return converter; }
            set { converter = value; }
        }

        public bool SerializeAsContent(object source)
        {
            return false;
        }

        public virtual void SetValue(object destination, object value)
        {
            Setter(destination, value);
        }

        public virtual object GetValue(object source)
        {
            return Getter(source);
        }

        public virtual bool IsDefaultValue(object source, object propertyValue)
        {
            // A null value is always treated as default, even when the declared default isn't
            // null.
            if (propertyValue == null)
                return true;
            // Next, a source whose IsSpecified delegate returns false counts as default. This
            // check is skipped for a null source or when IsSpecified is unassigned.
            if (source != null && IsSpecified != null && !IsSpecified(source))
                return true;
            
            object defaultValue;
            // A per-source default takes precedence over the type-wide PropertyType.DefaultValue.
            if (DefaultValueGetter != null)
                defaultValue = DefaultValueGetter(source);
            else
                defaultValue = PropertyType.DefaultValue;

            // The reference check covers identical objects, and Equals covers boxed values. For
            // example, a boxed 0 and a default boxed 0 are different references, but Equals
            // returns true, so the value counts as default.
            if (defaultValue == propertyValue || (defaultValue != null && defaultValue.Equals(propertyValue)))
                return true;
            return false;
        }

        public virtual bool IsComplexProperty(object source)
        {
            // Compares by reference with the shared singleton. Any other converter, including
            // null, makes the property simple.
            return Converter == EmptyValueConverter.Instance;
        }

        public TypeResolverResult CanSetValue(object target, object value)
        {
            return TypeResolverResult.NoError;
        }

        public TypeResolverResult IsTypeCompatible(IObjectType type)
        {
            return PropertyType.IsCompatible(type);
        }

        public override string ToString()
        {
            // Returns the attribute name, which may be null if AttributeName was never set.
            return AttributeName;
        }
    }
}
