/*
 * Hands out one item adapter per descriptor per ObjectAdapter. GetItemAdapter first looks for an
 * adapter already registered for this descriptor, and otherwise builds one through the subclass
 * factory and registers it, so repeated calls reuse the same adapter.
 */
using System;
using Obrivan.Utils;

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    public abstract class ObjectDescriptorBase : IItemDescriptor
    {
        protected abstract ObjectItemAdapterBase CreateItemAdapter(ObjectAdapter objectAdapter);

        public virtual IItemAdapter GetItemAdapter(IObjectAdapter objectAdapter)
        {
            ObjectAdapter ObjectAdapter = objectAdapter.SafeCast<ObjectAdapter>("Descriptor only supported for ObjectAdapter");
            // The lookup is keyed by this descriptor; if the cached entry is not an
            // ObjectItemAdapterBase, the as-cast yields null and a new adapter is created.
            ObjectItemAdapterBase objectItemAdapterBase =ObjectAdapter.GetPropertyAdapter(this) as ObjectItemAdapterBase;
            if (objectItemAdapterBase == null)
            {
                objectItemAdapterBase = CreateItemAdapter(ObjectAdapter);

                // Registering the new adapter lets the next call for this descriptor find it
                // instead of creating another.
                ObjectAdapter.RegisterPropertyAdapter(objectItemAdapterBase);
            }
            return objectItemAdapterBase;
        }

        public virtual string Name { get; set; }
        public object TemplateKey { get; set; }
        public virtual object StyleKey { get; set; }

        public string DisplayMode { get; set; }

        public override string ToString() => "Descriptor: " + Name + " Type:" + GetType().Name;
    }
}
