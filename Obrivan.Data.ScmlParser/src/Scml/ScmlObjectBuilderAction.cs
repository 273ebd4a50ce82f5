/*
 * Defines the deferred steps that turn a parsed SCML element tree into objects. The builder first
 * records these actions in one flat list and then calls Build on each in list order, so an action
 * may read only objects made by actions earlier in that list. A CtorAction creates and opens an
 * object. Property, content and close actions then reach that object through their Ctor reference.
 * AddContentAction only gathers child objects into an AddAllContent, which later hands them to the
 * collection property in a single call.
 */
#region Imported namespaces

using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Text;
using Obrivan.Data.ScmlParser;

#endregion

namespace Obrivan.Data.ScmlParser.Scml
{
    public abstract class ScmlObjectBuilderAction
    {
        /// <summary>
        /// Implementations act on objects made by earlier actions. The builder stops at the first
        /// exception and records it against Element when the exception names none.
        /// </summary>
        public abstract void Build();

        public ScmlElement Element { get; set; }
    }

    public class CtorAction : ScmlObjectBuilderAction
    {
        public IObjectType TargetType { get; set; }

        public object Object { get; set; }

        public override void Build()
        {
            // The object is opened right after construction and before any attribute or content
            // action runs. The matching CloseObjectAction comes later in the list.
            Object = TargetType.Constructor();
            TargetType.OpenObject(Object, Element);
        }

        public override string ToString()
        {
            return "Ctor: " + TargetType.TypeResolver.TypeToTagName(TargetType);
        }
    }

    public class SimpleCtorAction : CtorAction
    {
        public override void Build()
        {
            // The value comes from converting the element's inner text, with no context passed,
            // instead of from the parameterless constructor. The builder queues this action only
            // after the converter's CanConvert check on that text has passed.
            Object = TargetType.DefaultConverter.Convert(null, Element.InnerScml);
            TargetType.OpenObject(Object, Element);
        }

        public override string ToString()
        {
            return "Simple Ctor: " + TargetType.TypeResolver.TypeToTagName(TargetType);
        }
    }

    public class CloseObjectAction : ScmlObjectBuilderAction
    {
        public CtorAction Ctor { get; set; }

        public override void Build()
        {
            // This closes the object made by the referenced CtorAction, so it must come after that
            // constructor and after every action that fills the object.
            Ctor.TargetType.CloseObject(Ctor.Object, Element);
        }

        public override string ToString()
        {
            return "Close Object: " + Ctor;
        }
    }

    public class SetAttributeAction : ScmlObjectBuilderAction
    {
        public IObjectProperty Property { get; set; }

        public CtorAction Ctor { get; set; }

        public string Value { get; set; }

        public override void Build()
        {
            // The raw attribute text is converted here with the owning CtorAction as context.
            // Conversion was only checked, not done, when the action was queued.
            var res = Property.Converter.Convert(Ctor, Value);
            Property.SetValue(Ctor.Object, res);
        }

        public override string ToString()
        {
            return "Set Simple Property: " + Ctor + "." + Property.AttributeName;
        }
    }

    public class SetComplexAttributeAction : ScmlObjectBuilderAction
    {
        public IObjectProperty Property { get; set; }

        public CtorAction ValueCtor { get; set; }

        public CtorAction Ctor { get; set; }

        public override void Build()
        {
            // This reads ValueCtor.Object, so the value's constructor and close actions must
            // already have run.
            Property.SetValue(Ctor.Object, ValueCtor.Object);
        }

        public override string ToString()
        {
            return "Set Complex Property: " + Ctor + "." + Property.AttributeName;
        }
    }

    public class AddAllContent : ScmlObjectBuilderAction
    {
        public AddAllContent()
        {
            Items = new List<object>();
        }

        public CtorAction Ctor { get; set; }

        public IList<object> Items { get; private set; }

        public IObjectCollectionProperty Property { get; set; }

        public override void Build()
        {
            // Items holds whatever AddContentAction calls have gathered up to now. The property's
            // current value is then opened and closed with the owner's TargetType. For an object's
            // direct content CollectionElement is left null.
            Property.AddAll(Ctor.Object, this.Items);
            Ctor.TargetType.OpenObject(Property.GetValue(Ctor.Object), CollectionElement);
            Ctor.TargetType.CloseObject(Property.GetValue(Ctor.Object), CollectionElement);
        }

        public ScmlElement CollectionElement { get; set; }
    }

    public class AddContentAction : ScmlObjectBuilderAction
    {
        public IObjectType ItemType { get; set; }

        public CtorAction ChildCtor { get; set; }

        public AddAllContent AddAllContent { get; set; }

        public override void Build()
        {
            // This only stores the child object. The actual add happens in AddAllContent.Build,
            // which is queued after every item action that refers to it.
            AddAllContent.Items.Add(ChildCtor.Object);
        }
    }
}
