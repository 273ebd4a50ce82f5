/*
 * Builds an object graph from a parsed SCML document in two phases. A private worker first walks
 * the element tree recursively. It resolves tags, attributes and property elements through an
 * ITypeResolver, records errors and warnings, and appends actions to one ordered list. Only if no
 * error (as opposed to a warning) was recorded does BuildObject run those actions in sequence,
 * stopping at the first exception. The whole run takes place inside a culture scope, so value
 * conversion during the build uses the chosen culture.
 */
#region Imports

using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Obrivan.Data.ScmlParser;
using Obrivan.Data.ScmlParser.Resolvers.Object;
using Obrivan.Data.ScmlParser.Scml;
using Obrivan.Utils;

#endregion

namespace Obrivan.Data.ScmlParser
{
    public class ScmlObjectBuilder
    {
        /// <summary>
        /// This scoped value carries the culture for one build. The handlers registered in the
        /// constructor copy it into the thread culture at the start and end of each scope.
        /// </summary>
        private readonly ScopedValue<CultureInfo> cultureInfoScope;

        public ScmlObjectBuilder(ITypeResolver resolver)
        {
            Resolver = resolver;
            cultureInfoScope = new ScopedValue<CultureInfo>(
                System.Threading.Thread.CurrentThread.CurrentCulture);
            // Both CurrentCulture and CurrentUICulture get the scope's value, so converters and
            // messages both see the same culture.
            cultureInfoScope.OnScopeEnd += (s, v) => System.Threading.Thread.CurrentThread.CurrentUICulture =
                System.Threading.Thread.CurrentThread.CurrentCulture = v.Scope.Value;
            cultureInfoScope.OnScopeBegin += (s, v) => System.Threading.Thread.CurrentThread.CurrentUICulture =
                System.Threading.Thread.CurrentThread.CurrentCulture = v.Scope.Value;
        } 

        public ITypeResolver Resolver { get; private set; }

        public ScmlObjectBuilderResult BuildObject(ScmlDocument rootElement)
        {
            rootElement = rootElement.AssertParameterNotNull("rootElement");
            // When BuilderCulture is null, the thread's current culture is used. The scope then
            // applies that same culture.
            using (cultureInfoScope.BeginValueScope(
                BuilderCulture ?? System.Threading.Thread.CurrentThread.CurrentCulture))
            {
                var worker = new ScmlBuilderWorker {Resolver = Resolver};
                // Only the document's first child is treated as the root object. The worker is new
                // on each call, so actions and errors never carry over between builds.
                var ctor = worker.ResolveObject(rootElement.Children.First(), Resolver);
                // Warnings such as unknown property names leave HasErrors false, so they do not
                // block building.
                if (!worker.HasErrors)
                {
                    foreach (var item in worker.actions)
                    {
                        try
                        {
                            // Actions run in list order. For an element with one attribute and one
                            // child this is: parent ctor, set attribute, child ctor, child close,
                            // add content, add all, parent close.
                            item.Build();
                        }
                        catch (ScmlBuilderException ex)
                        {
                            // The element is chosen in order: the one the exception names, then
                            // the failing action's own element, then the document.
                            worker.AddError(
                                ex.Element
                                ?? item.Element
                                ?? rootElement,
                                ex.Message);
                            // Building stops at the first failure because later actions read
                            // objects made by earlier ones.
                            break;
                        }
                        catch (Exception ex)
                        {
                            worker.AddError(item.Element, ex.Message);
                            break;
                        }
                    }
                }
                return new ScmlObjectBuilderResult
                {
                    Object = worker.HasErrors ? null : ctor.Object,
                    Errors = worker.errors
                };
            }
        }

        public CultureInfo BuilderCulture { get; set; }

        #region Nested type: ScmlBuilderWorker

        private class ScmlBuilderWorker
        {
            /// <summary>
            /// Actions are kept in execution order. The resolve methods append each object's
            /// constructor before the actions that use that object.
            /// </summary>
            public readonly List<ScmlObjectBuilderAction>
                actions = new List<ScmlObjectBuilderAction>();

            public readonly List<ScmlObjectBuilderError>
                errors = new List<ScmlObjectBuilderError>();

            public ITypeResolver Resolver { get; set; }

            public bool HasErrors { get; private set; }

            public void AddError(ScmlObject scmlObject, string errorCode, bool isWarning = false)
            {
                // Once set, HasErrors stays true. A warning is recorded but never sets it.
                HasErrors = HasErrors || !isWarning;

                errors.Add(new ScmlObjectBuilderError
                {
                    ErrorTarget = scmlObject,
                    ErrorCode = errorCode,
                    IsWarning = isWarning
                });
            }

            #region

            [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "int")]
            public CtorAction ResolveObject(ScmlElement element, ITypeResolver typeResolver)
            {
                // For an unknown tag an error is recorded and a CtorAction with a null TargetType
                // is returned without being queued. Callers test TargetType for null to skip such
                // children.
                var objectType = typeResolver.ResolveTagName(element.TagName);

                if (objectType == null)
                {
                    AddError(element, ScmlObjectBuilderErrorCodes.TypeNotFound);
                    return new CtorAction { Element = element };
                }

                // An element is complex when its type has no text form (the EmptyValueConverter)
                // or when its inner text is rejected by the converter. Otherwise, as with text the
                // converter accepts, it is built from that text.
                if (objectType.DefaultConverter == EmptyValueConverter.Instance
                    || objectType.DefaultConverter.CanConvert(element.InnerScml)
                    != TypeResolverResult.NoError)
                    return ResolveComplexObject(objectType, element);
                return ResolveSimpleObject(objectType,  element);
            }

            private CtorAction ResolveSimpleObject([JetBrains.Annotations.CanBeNull]IObjectType type,
                [NotNull]ScmlElement element)
            {

                var target = element.InnerScml;
                if (type.DefaultConverter.CanConvert(target) != TypeResolverResult.NoError)
                {
                    AddError(element, ScmlObjectBuilderErrorCodes.PropertyCannotBeAssignedFromValue);
                }
                var ctor =
                    new SimpleCtorAction
                    {
                        Element = element,
                        TargetType = type
                    };
                // A simple object is closed right after construction. Its attributes and children
                // are not resolved.
                actions.Add(ctor);
                actions.Add(new CloseObjectAction
                {
                    Ctor = ctor,
                    Element = element
                });
                return ctor;
            }

            private CtorAction ResolveComplexObject([JetBrains.Annotations.CanBeNull]IObjectType type, [NotNull]ScmlElement element)
            {
                // One set holds both attribute names and property-element names, so a name used in
                // both places counts as a duplicate. The duplicate is still resolved after the
                // error is recorded.
                var foundAttrs = new HashSet<string>();
                var ctor = new CtorAction
                {
                    Element = element
                };

                // The constructor is queued before any property or content action so that they
                // find Ctor.Object set.
                actions.Add(ctor);
                if (type == null)
                {
                    AddError(element, ScmlObjectBuilderErrorCodes.TypeNotFound);
                }
                ctor.TargetType = type;

                if (type != null)
                    foreach (ScmlAttribute attr in element.Attributes)
                    {
                        if (!foundAttrs.Add(attr.Name))
                        {
                            AddError(attr, ScmlObjectBuilderErrorCodes.FoundDuplicateProperty);
                        }
                        ResolveProperty(ctor, attr, type);
                    }
                {
                    // This block runs for every element. If the type is unknown, Property stays
                    // null, but the recorded error prevents Build from ever running.
                    var addAllContent = new AddAllContent
                    {
                        Ctor = ctor,
                        Property = ctor.TargetType != null ? ctor.TargetType.ContentProperty : null
                    };
                    var hasChildren = false;

                    foreach (var child in element.Children)
                    {
                        if (!child.IsPropertyElement)
                        {
                            hasChildren = true;
                            // Content children are resolved with the worker's Resolver, not with
                            // the typeResolver that resolved this element.
                            var childCtor = ResolveObject(child, Resolver);

                            // A child is rejected when the type has no ContentProperty or the
                            // child's type is not compatible with it. Children of unknown type are
                            // skipped here because they were already reported.
                            if (type != null
                                && childCtor.TargetType != null
                                && (type.ContentProperty == null || type.ContentProperty.IsElementTypeCompatible(childCtor.TargetType)
                                    != TypeResolverResult.NoError)
                                )
                            {
                                AddError(child, ScmlObjectBuilderErrorCodes.ObjectTypeIncompatibleWithContentType);
                            }

                            // The item action is queued even after a compatibility error. That is
                            // harmless, because any error stops the build loop.
                            actions.Add(new AddContentAction
                            {
                                ChildCtor = childCtor,
                                ItemType = type,
                                AddAllContent = addAllContent
                            });
                        }
                        else
                        {
                            // Property elements of an unknown type are skipped; the type error
                            // covers them.
                            if (type == null)
                                continue;

                            if (!foundAttrs.Add(child.PropertyName))
                            {
                                AddError(child, ScmlObjectBuilderErrorCodes.FoundDuplicateProperty);
                            }

                            var prop = ResolvePropertyName(child, child.PropertyName, type);

                            if (prop == null) continue;

                            var collection = prop as IObjectCollectionProperty;

                            // A collection property takes its children as items or as a whole
                            // collection. Any other property takes exactly one child value.
                            if (collection != null)
                                ResolveCollectionProperty(ctor, child, collection);
                            else
                                ResolveComplexProperty(ctor, child, prop);
                        }
                    }

                    // The add-all action is queued only when there was content, and after every
                    // item action, so its Items list is complete when it runs.
                    if (hasChildren)
                        actions.Add(addAllContent);
                }

                // The close action comes last, after every attribute, property and content action
                // for this element.
                actions.Add(new CloseObjectAction
                                {
                                    Ctor = ctor,
                                    Element = element
                                });
                return ctor;
            }

            private IObjectProperty ResolvePropertyName(ScmlObject scmlElement, string name, IObjectType type)
            {
                var prop = type.ResolveProperty(name);

                if (prop == null)
                {
                    // An unknown property name is only a warning. The member is dropped and
                    // building can still succeed.
                    AddError(scmlElement, ScmlObjectBuilderErrorCodes.PropertyNotFound, true);
                }
                return prop;
            }

            private void ResolveProperty(CtorAction ctor, ScmlAttribute attr, IObjectType type)
            {
                var typeInfo = ResolvePropertyName(attr, attr.Name, type);
                if (typeInfo == null)
                    return;

                // This only checks that the value can be converted. The conversion itself runs in
                // SetAttributeAction.Build.
                var canConvert = typeInfo.Converter.CanConvert(attr.Value);

                if (canConvert != TypeResolverResult.NoError)
                {
                    AddError(attr, canConvert.ErrorCode);
                }

                // The set action is queued even when conversion was rejected, since the recorded
                // error blocks building. Its Element is the owning element, so a runtime failure
                // is reported there and not on the attribute.
                actions.Add(
                    new SetAttributeAction
                        {
                            Property = typeInfo,
                            Ctor = ctor,
                            Value = attr.Value,
                            Element = attr.ParentElement
                        }
                    );
            }

            private void ResolveCollectionProperty(CtorAction ctor, ScmlElement element,
                                                   IObjectCollectionProperty prop)
            {
                if (element.Attributes.HasElements)
                {
                    AddError(element, ScmlObjectBuilderErrorCodes.PropertyElementMustNotHaveAttributes, false);
                }
                var first = true;
                var wasSetterCalled = false;
                var @as = new AddAllContent { Ctor = ctor, Property = prop, CollectionElement = element };
                foreach (var child in element.Children)
                {
                    // A collection may supply its own resolver for child tags. Without one, the
                    // worker's Resolver is used.
                    var childCtor = ResolveObject(child, prop.ChildTypeResolver ?? Resolver);

                    // Children with unknown tags are skipped and do not count as the first child.
                    if (childCtor.TargetType == null)
                        continue;

                    // Only the first resolved child may replace the whole collection, and only
                    // when its type fits the property. For example, a list element followed by an
                    // item element assigns the list and reports an error on the item, while two
                    // item elements are both added.
                    if (first && prop.IsTypeCompatible(childCtor.TargetType) == TypeResolverResult.NoError)
                    {
                        actions.Add(
                            new SetComplexAttributeAction
                                {
                                    Property = prop,
                                    ValueCtor = childCtor,
                                    Ctor = ctor,
                                    Element = child
                                });
                        wasSetterCalled = true;
                        first = false;
                    }
                    else
                    {
                        // Once the collection itself has been assigned, any further child is an
                        // error.
                        if (wasSetterCalled)
                        {
                            AddError(child, ScmlObjectBuilderErrorCodes.CollectionPropertyHasBeenSet);
                        }
                        else
                        {
                            actions.Add(
                   new AddContentAction
                   {
                       ChildCtor = childCtor,
                       AddAllContent = @as
                   }
                   );
                        }
                        first = false;
                    }
                }

                // The add-all action is queued whenever the element has children, including after
                // an assignment. In that case it adds no items but still opens and closes the
                // collection value.
                if (element.Children.HasElements)
                {
                    actions.Add(@as);
                }
            }

            private void ResolveComplexProperty(CtorAction ctor, ScmlElement element, IObjectProperty prop)
            {
                // A non-collection property element must have exactly one child. Zero and several
                // children each get their own error.
                if (element.Children.HasMoreTheOneElement)
                {
                    AddError(element, ScmlObjectBuilderErrorCodes.PropertyElementCanHaveOnlyOneChild);
                }
                else if (!element.Children.HasElements)
                {
                    AddError(element, ScmlObjectBuilderErrorCodes.PropertyElementMustHaveAtLeasOneChild);
                }

                if (element.Attributes.HasElements)
                {
                    AddError(element, ScmlObjectBuilderErrorCodes.PropertyElementMustNotHaveAttributes);
                }
                CtorAction childCtor = null;
                foreach (var child in element.Children)
                {
                    // Every child is resolved so that errors inside each one are reported. Only
                    // the last child is kept as the value.
                    childCtor = ResolveObject(child, Resolver);
                }

                // The compatibility check is skipped when no child was found or its tag was
                // unknown, since both cases are already reported.
                if (childCtor != null && childCtor.TargetType != null)
                {
                    var isCompat = prop.IsTypeCompatible(childCtor.TargetType);
                    if (isCompat != TypeResolverResult.NoError)
                    {
                        AddError(element.Children.Last(),ScmlObjectBuilderErrorCodes.PropertyCannotBeAssignedFromValue);
                    }
                }

                // This is queued after the child's own actions, so ValueCtor.Object is complete at
                // assignment. With no child, ValueCtor stays null, but the recorded error keeps
                // Build from running.
                actions.Add(
                    new SetComplexAttributeAction
                        {
                            Property = prop,
                            ValueCtor = childCtor,
                            Ctor = ctor,
                            Element = element
                        });
            }

            #endregion
        }

        #endregion
    }
}
