/*
 * Collection property whose add, insert, remove, enumerate and replace-all operations are
 * delegates assigned from outside, on top of ObjectProperty's getter and setter. AddObject creates
 * the collection through the property type's constructor when the member is null, then calls
 * Adder. GetValues returns nothing when the member or the enumerated values are null. The property
 * always counts as complex, reports no default collection by default and offers no child type
 * resolver.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Obrivan.Data.ScmlParser.Resolvers.Object
{
    public class ObjectCollectionProperty : ObjectProperty, IObjectCollectionProperty 
	{
		private Action<object, object> adder;
		public Action<object, object> Adder
		{
			get { return adder; }
			set { adder = value; }
		}

		private Func<object, IEnumerable> allValuesGetter;
		public Func<object, IEnumerable> AllValuesGetter
		{
			get { return allValuesGetter; }
			set { allValuesGetter = value; }
		}

		private IObjectType elementType;
		public IObjectType ElementType
		{
			get { return elementType; }
			set { elementType = value; }
		}

        public TypeResolverResult IsElementTypeCompatible(IObjectType type)
        {
            return ElementType.IsCompatible(type);
        }

        public TypeResolverResult CanAddObject(object target, object item)
        {
            // No check is made here, so every item is accepted.
            return TypeResolverResult.NoError;
        }

        public virtual bool HasDefaultCollection()
        {
            return false;
        }

        public void AddObject(object target, object item)
        {
            var collectionObj = GetValue(target);
            // Adder receives the owner, not the collection, so the new collection must already be
            // stored on the member when Adder runs.
            if (collectionObj == null)
                SetValue(target, PropertyType.Constructor());
            Adder(target, item);
        }

		public IEnumerable<object> GetValues(object source)
		{
			var value = GetValue(source);
            if (value == null)
                return Enumerable.Empty<object>();
            // The getter is called with the owner, not with the collection value just read.
            var items = AllValuesGetter(source);
            if (items == null)
                return Enumerable.Empty<object>();
			return items.Cast<object>();
		}

	    private Action<object, int, object> inserter;
	    public Action<object, int, object> Inserter
	    {
	        get { return inserter; }
	        set { inserter = value; }
	    }

        public void InsertObject(object target, int index, object item)
	    {
            // Requires Inserter to be assigned. The index is passed through without any range
            // check here.
            Inserter(target, index, item);
	    }

	    private Action<object, int> remover;
	    public Action<object, int> Remover
	    {
	        get { return remover; }
	        set { remover = value; }
	    }

        public void RemoveObject(object target, int index)
	    {
            // Requires Remover to be assigned. The index is passed through unchecked.
            Remover(target, index);
	    }

	    private Func<object, IEnumerable, ObjectCollectionProperty, object> allValueSetter;

	    public Func<object, IEnumerable, ObjectCollectionProperty, object> AllValueSetter
	    {
	        get { return allValueSetter; }
	        set { allValueSetter = value; }
	    }

	    public object AddAll(object target, IEnumerable<object> values)
	    {
	        Getter(target);
            // AllValueSetter receives the owner, the values and this property itself, and whatever
            // it returns becomes AddAll's result.
            return AllValueSetter(target, values, this);
	    }

        public override bool IsComplexProperty(object source)
        {
            return true;
        }

        public ITypeResolver ChildTypeResolver
        {
            get { return null; }
        }
    }
}
