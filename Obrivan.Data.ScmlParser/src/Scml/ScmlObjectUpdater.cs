/*
 * Brings an existing SCML element tree back in line with a live object graph, keeping unchanged
 * elements and attributes and rebuilding only the parts that differ. The public ScmlObjectUpdater
 * chooses a starting element: a document root, a given element, or the nearest owner that still
 * has an element. It then hands the work to a private worker created for that one call. The worker
 * walks object and element together, matching simple properties to attributes and complex,
 * collection and content properties to child elements. Anything missing or of a different tag is
 * rebuilt through the ScmlReverseObjectBuilder, and each new or replaced node is passed to the
 * document's formatter.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Obrivan.Data.ScmlParser.Resolvers.Object;
using Obrivan.Utils;
using Obrivan.Data.ScmlParser.Resolvers;

namespace Obrivan.Data.ScmlParser.Scml
{
    /// <summary>
    /// Updates the given ScmlElement so that it represents the given object.
    /// </summary>
    public class ScmlObjectUpdater
    {
        /// <summary>
        /// The builder is kept and handed to every worker, so later changes to UnBuilder affect
        /// only calls made afterwards.
        /// </summary>
        public ScmlObjectUpdater(ScmlReverseObjectBuilder unBuilder)
        {
            UnBuilder = unBuilder;
        }

        /// <summary>
        /// Return the Owner (of ExpressionBase or ScmlElement) of the parent of tghe current tagret.
        /// </summary>
        public Func<IScmlElementOwner,IScmlElementOwner> ParentGetter { get; set; }

        #region Update Document
        /// <summary>
        /// Given a root object with IScmlDocumentOwner update its IScmlDocumentOwner.ScmlDocument and it's
        /// IScmlElementOwner.ScmlElement and that of all it's child objects (ie properties) also with those interfaces.
        /// </summary>
        public void UpdateDocument(IScmlDocumentOwner rootObject)
        {
            // The root's own ScmlDocument is passed on, so a root with no document goes down the
            // path that builds a new one.
            rootObject = rootObject.AssertParameterNotNull("target");
            UpdateDocument(rootObject.ScmlDocument, rootObject, false);
        }

        /// <param name="scmlDoc">ScmlDocmument can be null, in which case a new document is given.</param>
        /// <param name="target">This is the target object (eg an ExpressionBase), it's IScmlDocumentOwner.ScmlDocument is updated
        /// with the document passed in as a parameter</param>
        /// <param name="isReconnect">Whether the target is being reconnected to the existing elements of the document.</param>
        public void UpdateDocument(ScmlDocument scmlDoc, object target, bool isReconnect)
        {
            // With no document, nothing can be matched, so the whole object tree is decomposed
            // into a new document and only its first child is formatted.
            if (scmlDoc == null)
            {
                scmlDoc = UnBuilder.DecomposeRootObject(target);
                scmlDoc.Formatter.UpdateElementFormat(scmlDoc.Children.First(), true, false);
            }
            else
            {
                // The format depth is taken from the document itself; a document with no parent
                // gives a starting depth of -1, which the first Push raises to 0 for the root
                // element.
                var pl = new ScmlObjectUpdaterWorker(scmlDoc, UnBuilder, GetFormatInfo(scmlDoc), isReconnect);
                var curRoot = scmlDoc.Children.FirstOrDefault();
                // The target is bound to the document before its elements are updated, so it is
                // already attached even when its root element is rebuilt.
                target.IfIs<IScmlDocumentOwner, ScmlDocument>(obj => obj.ScmlDocument = scmlDoc);
                // curRoot may be null for an empty document; the worker then either reuses the
                // element the target already owns or decomposes a new one.
                var newRoot = pl.UpdateObject(target, curRoot);
                // UpdateElement swaps the old root for the returned one in the document's
                // children; the new root is reformatted only when the instance actually changed.
                scmlDoc.Children.UpdateElement(curRoot, newRoot);
                if (curRoot != newRoot)
                {
                    scmlDoc.Formatter.UpdateElementFormat(newRoot, true, false);
                }
            }
        }

        /// <summary>
        /// Given an object are ScmlElement update it's corresponding ScmlElement in place, by walking down through the tree of object properties.
        /// For every property appropiately update its corresponding ScmlElement or ScmlAttribute in place.
        /// This method will also format elements and attributes as it goes along. This is the main external API call of the ScmlObjectUpdater.
        /// </summary>
        public ScmlElement UpdateObject(ScmlElement scmlElement, object target)
        {
            // Reconnecting applies when the target owns an element other than the one passed in;
            // the worker then falls back to the given element for objects that own none.
            bool isReconnect = target.IfIs<IScmlElementOwner, bool>(a => a.ScmlElement != scmlElement);
            var pl = new ScmlObjectUpdaterWorker(scmlElement.Document, UnBuilder, GetFormatInfo(scmlElement), isReconnect);
            return pl.UpdateObject(target, scmlElement);
        }

        /// <summary>
        /// Finds the closest owner that holds an element, starting at this owner and moving up
        /// through ParentGetter. It updates that element and stores the result back on the owner.
        /// It returns null when no owner up the chain has an element. ParentGetter must be set
        /// whenever the first owner's element is null.
        /// </summary>
        public ScmlElement UpdateObject(IScmlElementOwner scmlElementOwner)
        {
            scmlElementOwner = scmlElementOwner.AssertParameterNotNull("scmlElementOwner");
            var current = scmlElementOwner.ScmlElement;
            // Each step moves up one level, so current ends as the element of the first owner in
            // the chain that has one.
            while (current == null)
            {
                scmlElementOwner = ParentGetter(scmlElementOwner);
                if (scmlElementOwner == null)
                    return null;
                current = scmlElementOwner.ScmlElement;
            }
            // The update can return a different element when the tag no longer matches the
            // object's type, so the result is used from here on rather than current.
            var scmlElement = UpdateObject(scmlElementOwner.ScmlElement, scmlElementOwner);
            // current must have a ParentElement, because the returned element replaces it in that
            // parent's children.
            current.ParentElement.Children.UpdateElement(current, scmlElement);
            scmlElementOwner.ScmlElement = scmlElement;
            return scmlElement;
        }

        /// <summary>
        /// Counts the element and its ancestors and subtracts two. For example, an element whose
        /// parent is a document with no parent gives 2 - 2 = 0, and a lone document gives -1.
        /// </summary>
        private static ScmlFormatInfo GetFormatInfo(ScmlElement element)
        {
            var i = -2;
            while (element != null)
            {
                i++;
                element = element.ParentElement;
            }
            return new ScmlFormatInfo { Depth = i, InsertNewLineAfterEndTag = true };
        }
        #endregion

        #region Job
        /// <summary>
        /// The builder used to create fresh elements and attributes whenever an existing one cannot
        /// be reused.
        /// </summary>
        public ScmlReverseObjectBuilder UnBuilder { get; set; }

        /// <summary>
        /// An instance of a worker, that's used to do a single unit of work. This class holds
        /// all the unit of work's state eg it's stack of ScmlElements, the current format info and
        /// the reference to the main worker class.
        /// </summary>
        private class ScmlObjectUpdaterWorker
        {
            #region Constructors
            /// <summary>
            /// Create a new instance of a worker, the public API (UpdateObject)can then be called repeatedly 
            /// </summary>
            public ScmlObjectUpdaterWorker(ScmlDocument scmlDoc, ScmlReverseObjectBuilder unBuilder, ScmlFormatInfo formatInfo, bool isReconnect)
            {
                Document = scmlDoc;
                UnBuilder = unBuilder;
                resolver = unBuilder.Resolver;
                currentFormatInfo = formatInfo;
                this.isReconnect = isReconnect;
            }

            #endregion

            #region State

            /// <summary>
            /// Push and Pop are always called in pairs around the work on one element, so the stack
            /// and the depth follow the nesting of the current walk.
            /// </summary>
            private readonly Stack<ScmlElement> elementStack = new Stack<ScmlElement>();
            /// <summary>
            /// The depth in this shared format info goes up by one on each Push and down by one on
            /// each Pop.
            /// </summary>
            private readonly ScmlFormatInfo currentFormatInfo;
            private ScmlDocument document;
            private readonly ITypeResolver resolver;
            private readonly bool isReconnect;

            /// <summary>
            /// A null element is still pushed, so the depth also rises for property and collection
            /// elements that are about to be created.
            /// </summary>
            private void Push(ScmlElement element)
            {
                currentFormatInfo.Depth += 1;
                elementStack.Push(element);
            }

            private void Pop()
            {
                currentFormatInfo.Depth -= 1;
                elementStack.Pop();
            }
            #endregion

            #region Update Object

            /// <summary>
            /// Returns an element for obj: either the matched element, updated in place, or a newly
            /// decomposed one that the caller must put into the tree.
            /// </summary>
            public ScmlElement UpdateObject(object obj, ScmlElement scmlElement)
            {
                // The object's own element takes priority; the element passed in is used only when
                // reconnecting, so outside that mode an object that owns no element is rebuilt.
                scmlElement = obj.IfIs<IScmlElementOwner, ScmlElement>(a => a.ScmlElement) ?? (isReconnect ? scmlElement : null);

                var objectType = resolver.ResolveType(obj.GetType());
                var tagName = resolver.TypeToTagName(objectType);
                // A tag mismatch means the object's type no longer fits the markup, so the element
                // is rebuilt from obj instead of being patched.
                if (scmlElement == null || scmlElement.TagName != tagName)
                {
                    return UnBuilder.DecomposeObject(obj, Document);
                }
                else
                {
                    // The reused element is bound back to its owner before recursion, so nested
                    // owners see a consistent tree.
                    obj.IfIs<IScmlElementOwner, ScmlElement>(a => a.ScmlElement = scmlElement);
                    Push(scmlElement);
                    //First of all update simple properties of the object, either conter, or attributes,
                    //and find the set of complex properties, who whom no ScmlAttribute correponds.
                    var existingComplexAttributes = scmlElement.Children.Where(c => c.IsPropertyElement).ToDictionary(c => c.PropertyName);
                    List<IObjectProperty> unexpectedComplexProperties;
                    // Simple properties go first, because they collect the property names that
                    // exist only as property elements; those names are then handled with the
                    // complex properties.
                    UpdateSimpleProperties(obj, objectType, scmlElement, existingComplexAttributes, out unexpectedComplexProperties);
                    UpdateComplexProperties(obj, scmlElement, objectType, unexpectedComplexProperties, existingComplexAttributes);
                    UpdateContentProperty(obj, scmlElement, objectType);
                    Pop();
                    return scmlElement;
                }
            }

            /// <summary>
            /// Non-property children are matched to the content values by position. A child is kept
            /// when the update returns the same instance, replaced when it returns a different one,
            /// and leftover children are removed.
            /// </summary>
            private void UpdateContentProperty(object obj, ScmlElement scmlElement, IObjectType objectType)
            {
                if (objectType.ContentProperty != null)
                {
                    // Property elements are filtered out, so content values are never matched
                    // against property syntax.
                    var enumerator = scmlElement.Children.Where(c => !c.IsPropertyElement).GetEnumerator();
                    //if this is the default value then just remove all existing ScmlElements.
                    if (!objectType.ContentProperty.IsDefaultValue(obj, objectType.ContentProperty.GetValue(obj)))
                    {
                        foreach (var newValue in objectType.ContentProperty.GetValues(obj))
                        {
                            // The enumerator is advanced once per value, so the first three values
                            // pair with the first three content children, and a fourth value with
                            // no partner is appended.
                            var exists = enumerator.MoveNext();
                            var newElement = UpdateObject(newValue, enumerator.Current);
                            if (exists)
                            {
                                // The same instance means it was updated in place and needs
                                // neither replacing nor reformatting.
                                if (enumerator.Current == newElement) continue;
                                scmlElement.Children.Replace(enumerator.Current, newElement);
                                scmlElement.Document.Formatter.UpdateElementFormat(newElement, true, false);
                            }
                            else
                            {
                                scmlElement.Children.Append(newElement);
                                scmlElement.Document.Formatter.UpdateElementFormat(newElement, true, false);
                            }
                        }
                    }
                    //remove any unused content elements eg when the end of the content value list is reached.
                    while (enumerator.MoveNext()) scmlElement.Children.Remove(enumerator.Current);
                }
            }

            /// <summary>
            /// Handles complex and collection properties, plus the simple ones found earlier as
            /// property elements, through one path, so each one ends up with a property element, an
            /// unchanged element, or none.
            /// </summary>
            private void UpdateComplexProperties(object obj, ScmlElement scmlElement, IObjectType objectType,
                                                        IEnumerable<IObjectProperty> unexpectedComplexProperties,
                                                        Dictionary<string, ScmlElement> existingComplexAttributes)
            {
                // Union drops a property that appears in both lists, so it is not processed twice.
                var complexProperties = objectType.GetComplexProperties(obj).Union(objectType.GetComplexCollectionProperties(obj));
                foreach (var prop in complexProperties.Concat(unexpectedComplexProperties))
                {
                    ScmlElement existingComplexElement;
                    // A missing key leaves existingComplexElement null, and the update methods
                    // then decompose a new property element.
                    existingComplexAttributes.TryGetValue(prop.AttributeName, out existingComplexElement);
                    var newElement =
                        prop.CaseType<IObjectProperty, IObjectCollectionProperty, ScmlElement>(
                            colProp => UpdateCollection(existingComplexElement, obj, colProp))
                            .Default(objProp => UpdateComplexProperty(existingComplexElement, obj, objProp)).Result;
                    // The new element may be null when the value became default; UpdateElement is
                    // given both the old and new element and applies the outcome to the children.
                    scmlElement.Children.UpdateElement(existingComplexElement, newElement, true);
                    if (newElement != null && existingComplexElement != newElement)
                    {
                        scmlElement.Document.Formatter.UpdateElementFormat(newElement, true, false);
                    }
                }
            }

            /// <summary>
            /// Matches each simple property to the attribute of the same name. An attribute is kept
            /// when its value is unchanged, replaced when it differs, appended when new and removed
            /// when the builder gives none. Duplicate attribute names would make ToDictionary
            /// throw.
            /// </summary>
            private void UpdateSimpleProperties(object obj, IObjectType objectType, ScmlElement scmlElement, Dictionary<string, ScmlElement> existingComplexAttributes, out List<IObjectProperty> unexpectedComplexProperties)
            {
                // The dictionary is built once before the loop, so attributes appended during the
                // loop are not looked up again.
                var existingAttributes = scmlElement.Attributes.ToDictionary(a => a.Name);
                var simpleProperties = objectType.GetSimpleProperties(obj);
                unexpectedComplexProperties = new List<IObjectProperty>();
                foreach (var prop in simpleProperties)
                {
                    ScmlAttribute existingAttribute;
                    existingAttributes.TryGetValue(prop.AttributeName, out existingAttribute);
                    //if we can't find a matching named attribute, but there is a complex element
                    //that maps to the property then don't add the atttribute.
                    if (existingAttribute == null && existingComplexAttributes.ContainsKey(prop.AttributeName))
                    {
                        // Such a property has no attribute and is already written as a property
                        // element, so it is handed to UpdateComplexProperties instead of gaining a
                        // duplicate attribute.
                        unexpectedComplexProperties.Add(prop);
                        continue;
                    }
                    var newAttribute = UpdateAttribute(existingAttribute, obj, prop);
                    // This covers both an unchanged value and the case where there was no
                    // attribute and none is produced, so nothing is touched.
                    if (existingAttribute == newAttribute) continue;
                    if (newAttribute == null)
                    {
                        scmlElement.Attributes.Remove(existingAttribute);
                    }
                    else if (existingAttribute == null)
                    {
                        scmlElement.Attributes.Append(newAttribute);
                        // Attribute formatting goes through the parent's document, so the element
                        // must have a ParentElement here.
                        scmlElement.ParentElement.Document.Formatter.UpdateAttributeFormat(newAttribute);
                    }
                    else
                    {
                        scmlElement.Attributes.Replace(existingAttribute, newAttribute);
                        scmlElement.ParentElement.Document.Formatter.UpdateAttributeFormat(newAttribute);
                    }
                }
            }

            /// <summary>
            /// Returns the property element for a single complex value. It keeps and patches its
            /// first child when possible, builds a new one when none exists, and returns null when
            /// the value is default so the caller drops the element.
            /// </summary>
            private ScmlElement UpdateComplexProperty(ScmlElement exitingProperty, object obj, IObjectProperty prop)
            {
                Push(exitingProperty);
                // With no existing property element the whole property is decomposed from obj,
                // even when its value is default.
                if (exitingProperty == null)
                {
                    exitingProperty = UnBuilder.DecomposeComplexProperty(obj, prop, Document);
                }
                else
                {
                    // Only the first child is matched; a complex property is treated as holding
                    // one object.
                    var exitingPropertyChild = exitingProperty.Children.FirstOrDefault();
                    var val = prop.GetValue(obj);
                    // A default value skips the recursion entirely and marks the child as absent.
                    var newChild = prop.IsDefaultValue(obj, val) ? null : UpdateObject(val, exitingPropertyChild);
                    if (exitingPropertyChild == null && newChild != null)
                    {
                        exitingProperty.Children.Append(newChild);
                        exitingProperty.ParentElement.Document.Formatter.UpdateElementFormat(newChild, true, false);
                    }
                    else if (newChild != exitingPropertyChild || newChild == null)
                    {
                        // A null child, whether because the value is default or because the
                        // element was already empty, removes the whole property element instead of
                        // leaving it empty.
                        if (newChild == null)
                        {
                            exitingProperty = null;
                        }
                        else
                        {
                            exitingProperty.Children.Replace(exitingPropertyChild, newChild);
                            exitingProperty.ParentElement.Document.Formatter.UpdateElementFormat(newChild, true, false);
                        }
                    }
                }
                Pop();
                return exitingProperty;
            }

            /// <summary>
            /// The attribute is always rebuilt from the property, and the old instance is returned
            /// only when both exist and their values compare equal; that shared instance is what
            /// the caller treats as unchanged.
            /// </summary>
            private ScmlAttribute UpdateAttribute(ScmlAttribute attribute, object obj, IObjectProperty prop)
            {
                var newAttribute = UnBuilder.DecomposeAttribute(obj, Document, prop);
                if (attribute != null && newAttribute != null && newAttribute.Value == attribute.Value)
                {
                    return attribute;
                }
                return newAttribute;
            }

            /// <summary>
            /// Works like the content update but for a named collection property. It returns a new
            /// element when none exists and null when the collection value is default. Otherwise it
            /// patches items by position and removes any surplus children.
            /// </summary>
            private ScmlElement UpdateCollection(ScmlElement exitingCollection, object obj, IObjectCollectionProperty collectionProp)
            {
                Push(exitingCollection);
                if (exitingCollection == null)
                {
                    exitingCollection = UnBuilder.DecomposeCollectionProperty(obj, collectionProp, Document);
                }
                else
                {
                    // A default collection drops the whole property element instead of leaving an
                    // empty one.
                    if (collectionProp.IsDefaultValue(obj, collectionProp.GetValue(obj)))
                    {
                        exitingCollection = null;
                    }
                    else
                    {
                        var existingChildrenEnumerator = exitingCollection.Children.Where(c => !c.IsPropertyElement).GetEnumerator();
                        foreach (var p in collectionProp.GetValues(obj))
                        {
                            ScmlElement newChild;
                            if (existingChildrenEnumerator.MoveNext())
                            {
                                newChild = UpdateObject(p, existingChildrenEnumerator.Current);
                                // An item updated in place skips both the replace and the
                                // formatting below.
                                if (existingChildrenEnumerator.Current == newChild) continue;
                                exitingCollection.Children.Replace(existingChildrenEnumerator.Current, newChild);
                            }
                            else
                            {
                                newChild = UpdateObject(p, null);
                                exitingCollection.Children.Append(newChild);
                            }
                            // This runs only for replaced or appended items, and it needs the
                            // collection element to have a parent.
                            exitingCollection.ParentElement.Document.Formatter.UpdateElementFormat(newChild, true, false);
                        }
                        while (existingChildrenEnumerator.MoveNext()) exitingCollection.Children.Remove(existingChildrenEnumerator.Current);
                    }
                }
                // The Pop matches the Push at the start of the method, including when the element
                // was null or rebuilt.
                Pop();
                return exitingCollection;
            }
            #endregion

            #region Properties
            private ScmlDocument Document
            {
                get { return document; }
                set { document = value; }
            }
            private ScmlReverseObjectBuilder UnBuilder { get; set; }
            #endregion
        }
        #endregion
    }
}
