/*
 * Converts an object graph into an SCML tree whose elements and attributes each carry the text
 * tokens that spell them out. An ITypeResolver maps runtime types to tag names, properties and
 * value converters. Every public entry point on the outer builder creates a fresh
 * ScmlReverseBuilderWorker, so no stack or token state carries over between calls; only Resolver
 * and BuilderCulture are shared. Inside the worker, DecomposeObject picks a simple or complex
 * path, and the complex path recurses through attributes, property elements, content items and
 * collections. Each node is pushed onto a stack before its tokens are added and popped afterwards,
 * so tokens land on the innermost open node.
 */
using System;
using Obrivan.Utils;
using System.Collections.Generic;

namespace Obrivan.Data.ScmlParser.Scml
{
    /// <summary>
    /// Handles object serialization.
    /// </summary>
    public class ScmlReverseObjectBuilder
    {
        /// <summary>
        /// Gets the resolver.
        /// </summary>
        public ITypeResolver Resolver { get; private set; }

        /// <summary>
        ///   Get or sets the culture for the builder.
        /// </summary>
        public System.Globalization.CultureInfo BuilderCulture { get; set; }


        /// <summary>
        /// Initializes a new instance of the <see cref="ScmlReverseObjectBuilder"/> class.
        /// </summary>
        /// <param name="resolver">
        /// The type resolver.
        /// </param>
        public ScmlReverseObjectBuilder(ITypeResolver resolver)
        {
            // The resolver is fixed for the builder's lifetime and is handed to every worker it
            // creates.
            this.Resolver = resolver;
            // The culture is captured once here, so later changes to the thread's culture do not
            // reach this builder unless BuilderCulture is set again; workers read it each time
            // they open a culture scope.
            this.BuilderCulture = System.Globalization.CultureInfo.CurrentCulture;
        }


        /// <summary>
        /// Decomposes the root object.
        /// </summary>
        /// <param name="target"> The target. </param>
        /// <returns> The document. </returns>
        public ScmlDocument DecomposeRootObject(object target)
        {
            // A null root produces no document at all rather than an empty one.
            if (target == null)
            {
                return null;
            }

            // A new document per call, so repeated calls never share nodes.
            var doc = new ScmlDocument();

            // The header goes into ProcessingInstructions, kept apart from Children, which only
            // receives the root element below.
            AddXmlHeader(doc);

            // The worker gets the document so that every element it creates has its Document set
            // to it.
            var worker = new ScmlReverseBuilderWorker(Resolver, this, doc);
            var child = worker.DecomposeObject(target);
            doc.Children.Add(child);

            // Formatting runs once, after the whole tree is attached, so it sees every node of the
            // finished document.
            doc.Formatter.UpdateFormat(doc, null, true, false);

            return doc;
        }

        /// <summary>
        /// Adds the XML header.
        /// </summary>
        /// <param name="document"> The document. </param>
        private static void AddXmlHeader(ScmlDocument document)
        {
            // Tokens are added in reading order; together with the two attributes' own tokens they
            // spell the declaration <?xml version="1.0" encoding="utf-8"?>.
            var pi = new ScmlProcessInstruction("xml");
            pi.AddTextToken(new ScmlTextToken(ScmlTextTokenType.OpenProcessInstructionMark, "<?"));
            pi.AddTextToken(new ScmlTextToken(ScmlTextTokenType.ProcessInstructionTarget, "xml"));

            // Name and Value hold the attribute's data, while the tokens below hold its exact
            // text, including the equals sign and both quotes.
            var ver = new ScmlAttribute { Name = "version", Value = "1.0" };
            ver.AddTextToken(new ScmlTextToken(ScmlTextTokenType.AttributeName, "version"));
            ver.AddTextToken(new ScmlTextToken(ScmlTextTokenType.AttributeValueMark, "="));
            ver.AddTextToken(new ScmlTextToken(ScmlTextTokenType.AttributeValueDelimiter, "\""));
            ver.AddTextToken(new ScmlTextToken(ScmlTextTokenType.AttributeValue, "1.0"));
            ver.AddTextToken(new ScmlTextToken(ScmlTextTokenType.AttributeValueDelimiter, "\""));
            pi.Attributes.Add(ver);

            var enc = new ScmlAttribute { Name = "encoding", Value = "utf-8" };
            enc.AddTextToken(new ScmlTextToken(ScmlTextTokenType.AttributeName, "encoding"));
            enc.AddTextToken(new ScmlTextToken(ScmlTextTokenType.AttributeValueMark, "="));
            enc.AddTextToken(new ScmlTextToken(ScmlTextTokenType.AttributeValueDelimiter, "\""));
            enc.AddTextToken(new ScmlTextToken(ScmlTextTokenType.AttributeValue, "utf-8"));
            enc.AddTextToken(new ScmlTextToken(ScmlTextTokenType.AttributeValueDelimiter, "\""));
            pi.Attributes.Add(enc);

            // The closing mark is added after both attributes are attached to the instruction.
            pi.AddTextToken(new ScmlTextToken(ScmlTextTokenType.EndProcessInstructionMark, "?>"));
            document.ProcessingInstructions.Add(pi);
        }


        /// <summary>
        /// Decompose the specified object.
        /// </summary>
        /// <param name="target">
        /// The target; null yields null.
        /// </param>
        /// <param name="doc">
        /// Document.
        /// </param>
        /// <returns>
        /// The element.
        /// </returns>
        /// <remarks>
        /// When converting an complex property it should be enclosed in an inner node.
        /// <code>
        /// <![CDATA[ <username unique="true">
        ///              <assessment>
        ///                   <unique>true</unique>
        ///              </assessment>
        ///            </username>
        ///            ]]>
        /// </code>
        /// </remarks>
        public ScmlElement DecomposeObject(object target, ScmlDocument doc)
        {
            // Elements built here point at doc but are not added to it; the caller decides where
            // the returned element goes.
            if (target == null)
            {
                return null;
            }

            // A new worker per call means its stack starts empty, so the returned element is the
            // outermost node of its own decomposition.
            var worker = new ScmlReverseBuilderWorker(Resolver, this, doc);
            return worker.DecomposeObject(target);
        }


        /// <summary>
        /// Decomposes an attribute from an object.
        /// </summary>
        /// <param name="target">
        /// The object target.
        /// </param>
        /// <param name="doc">
        /// The document.
        /// </param>
        /// <param name="property">
        /// The property.
        /// </param>
        /// <returns>
        /// The <see cref="ScmlAttribute"/>.
        /// </returns>
        public ScmlAttribute DecomposeAttribute(object target, ScmlDocument doc, IObjectProperty property)
        {
            // A null target returns null before the property is looked at; a null property is only
            // rejected inside the worker.
            if (target == null)
            {
                return null;
            }

            var worker = new ScmlReverseBuilderWorker(Resolver, this, doc);
            // Returns null when the property holds its default value, so callers must handle a
            // missing attribute.
            return worker.DecomposeAttribute(property, target);
        }

        /// <summary>
        /// Decomposes a complex property.
        /// </summary>
        /// <param name="target">
        /// The target; null yields null.
        /// </param>
        /// <param name="property">
        /// The property, cannot be null.
        /// </param>
        /// <param name="doc">
        /// The document, cannot be null.
        /// </param>
        /// <returns>
        /// The <see cref="ScmlElement"/>.
        /// </returns>
        /// <exception cref="ArgumentNullException">Property cannot be null.</exception>
        public ScmlElement DecomposeComplexProperty(object target, IObjectProperty property, ScmlDocument doc)
        {
            // The property is checked before the target, so a null property fails even when the
            // target is null.
            property = property.AssertParameterNotNull("property");

            if (target == null)
            {
                return null;
            }

            var worker = new ScmlReverseBuilderWorker(Resolver, this, doc);

            // The prefix comes from the type that declares the property, so the element is named
            // OwnerTag.Property, for example Window.Title when the owner maps to Window and the
            // attribute name is Title.
            var tagName = Resolver.TypeToTagName(property.OwnerType);
            return worker.DecomposeComplexAttribute(tagName, property, target);
        }


        /// <summary>
        /// Decomposes a collection property.
        /// </summary>
        /// <param name="target">
        /// The target; null yields null.
        /// </param>
        /// <param name="property">
        /// The property, cannot be null.
        /// </param>
        /// <param name="doc">
        /// The document, cannot be null.
        /// </param>
        /// <returns>
        /// The <see cref="ScmlElement"/>.
        /// </returns>
        /// <exception cref="ArgumentNullException">Property cannot be null.</exception>
        public ScmlElement DecomposeCollectionProperty(object target, IObjectCollectionProperty property, ScmlDocument doc)
        {
            // Same ordering as above: the property check happens before the null-target shortcut.
            property = property.AssertParameterNotNull("property");

            if (target == null)
            {
                return null;
            }

            var worker = new ScmlReverseBuilderWorker(Resolver, this, doc);
            // As with complex properties, the owner type names the prefix; the worker returns null
            // when the collection is default or yields no items.
            var tagName = Resolver.TypeToTagName(property.OwnerType);
            return worker.DecomposeCollection(tagName, property, target);
        }


        /// <summary>
        /// Class ScmlReverseBuilderWorker.
        /// </summary>
        protected class ScmlReverseBuilderWorker
        {
            /// <summary>
            /// The resolver.
            /// </summary>
            private readonly ITypeResolver resolver;

            /// <summary>
            /// The reverse object builder.
            /// </summary>
            private readonly ScmlReverseObjectBuilder reverseObjectBuilder;

            /// <summary>
            /// The current object.
            /// </summary>
            private ScmlObject currentObject;

            /// <summary>
            /// The document.
            /// </summary>
            private readonly ScmlDocument document;

            /// <summary>
            /// Its handlers copy the scope's value into the thread's current culture both when a
            /// scope begins and when it ends, so converters called inside each Decompose method run
            /// while BuilderCulture is in force.
            /// </summary>
            private readonly ScopedValue<System.Globalization.CultureInfo> cultureInfoScope;

            /// <summary>
            /// Pushes the specified object.
            /// </summary>
            /// <param name="obj">The object.</param>
            protected void Push(ScmlObject obj)
            {
                // The stack and currentObject move together; AddTextToken writes only to
                // currentObject.
                this.objects.Push(obj);
                this.currentObject = obj;
            }

            /// <summary>
            /// Pop resets this to 0, so a value set before a node's closing tokens lasts only until
            /// that node is popped.
            /// </summary>
            private int depthOffset = 0;

            protected int DepthOffset
            {
                get { return this.depthOffset; }

                set { this.depthOffset = value; }
            }


            /// <summary>
            /// Pops this instance.
            /// </summary>
            protected void Pop()
            {
                // The offset is cleared first, so a value set for one node's close does not carry
                // over to its parent.
                this.DepthOffset = 0;
                this.objects.Pop();

                // After the outermost node is popped nothing is current, and AddTextToken needs a
                // node to write to, so tokens may only be added between a Push and its matching
                // Pop.
                if (this.objects.Count > 0)
                {
                    this.currentObject = this.objects.Peek();
                }
                else
                {
                    this.currentObject = null;
                }
            }

            /// <summary>
            /// Adds the text token.
            /// </summary>
            /// <param name="type">The type.</param>
            /// <param name="text">The text.</param>
            /// <exception cref="System.ArgumentNullException">text</exception>
            public void AddTextToken(ScmlTextTokenType type, [System.ComponentModel.Localizable(false)] string text)
            {
                // Per the documented exception, null text is rejected, while an empty string is
                // silently dropped below.
                text = text.AssertParameterNotNull("text");

                // Skipping empty text means an empty converted value produces no Text or
                // AttributeValue token; an attribute then reads name="" with only its two
                // delimiters.
                if (!text.IsNullOrEmpty())
                {
                    this.currentObject.AddTextToken(type, text);
                }
            }

            /// <summary>
            /// Holds the chain of open nodes, outermost at the bottom; each Decompose method pushes
            /// its node and pops it before returning, so the stack is back to its earlier depth
            /// when a call ends.
            /// </summary>
            private readonly Stack<ScmlObject> objects = new Stack<ScmlObject>();

            /// <summary>
            /// Initializes a new instance of the <see cref="ScmlReverseBuilderWorker"/> class.
            /// </summary>
            /// <param name="resolver">The resolver.</param>
            /// <param name="reverseObjectBuilder">The reverse object builder.</param>
            /// <param name="document">The document.</param>
            public ScmlReverseBuilderWorker(ITypeResolver resolver, ScmlReverseObjectBuilder reverseObjectBuilder, ScmlDocument document = null)
            {
                // The document may be omitted, in which case created elements get a null Document.
                this.resolver = resolver;
                this.reverseObjectBuilder = reverseObjectBuilder;
                this.document = document;

                // The scope starts from the thread culture at the moment the worker is built.
                this.cultureInfoScope = new ScopedValue<System.Globalization.CultureInfo>(System.Threading.Thread.CurrentThread.CurrentCulture);
                this.cultureInfoScope.OnScopeEnd += (s, v) => System.Threading.Thread.CurrentThread.CurrentCulture = v.Scope.Value;
                this.cultureInfoScope.OnScopeBegin += (s, v) => System.Threading.Thread.CurrentThread.CurrentCulture = v.Scope.Value;
            }

            /// <summary>
            /// Decomposes the object.
            /// </summary>
            /// <param name="source">The source.</param>
            /// <returns>ScmlElement.</returns>
            /// <exception cref="System.ArgumentNullException">source</exception>
            public ScmlElement DecomposeObject(object source)
            {
                // The path taken depends on the resolved type's default converter: a type with no
                // text converter becomes an element with attributes and children, any other type a
                // single element with inner text.
                source = source.AssertParameterNotNull("source");

                using (this.cultureInfoScope.BeginValueScope(this.reverseObjectBuilder.BuilderCulture))
                {
                    var sourceType = source.GetType();
                    var objectType = this.resolver.ResolveType(sourceType);

                    // Identity comparison with the shared EmptyValueConverter.Instance decides
                    // which path is taken.
                    if (objectType.DefaultConverter == Resolvers.Object.EmptyValueConverter.Instance)
                    {
                        return this.DecomposeComplexObject(objectType, source);
                    }

                    // Types with a real converter become <Tag>text</Tag> with no attributes or
                    // children.
                    return this.DecomposeSimpleObject(objectType, source);
                }
            }

            /// <summary>
            /// Decompose a simple object.
            /// </summary>
            /// <param name="objectType">Object type.</param>
            /// <param name="source">The object to decompose.</param>
            /// <returns>ScmlElement.</returns>
            /// <exception cref="System.ArgumentNullException">objectType</exception>
            public ScmlElement DecomposeSimpleObject(IObjectType objectType, object source)
            {
                objectType = objectType.AssertParameterNotNull("objectType");

                using (this.cultureInfoScope.BeginValueScope(this.reverseObjectBuilder.BuilderCulture))
                {
                    var tagName = this.resolver.TypeToTagName(objectType);

                    var element = new ScmlElement(tagName) { Document = this.document };

                    // OpenObject is called before the element is pushed or given any tokens.
                    objectType.OpenObject(source, element);

                    this.Push(element);

                    // The element's own tokens spell the whole node; for tag Number and converted
                    // text 42 they read <Number>42</Number>.
                    this.AddTextToken(ScmlTextTokenType.OpenTagMark, "<");

                    this.AddTextToken(ScmlTextTokenType.TagName, tagName);

                    this.AddTextToken(ScmlTextTokenType.EndTagMark, ">");

                    // Now get the inner text out of the object
                    // if there is inner text
                    // ie the converter is not the empty value converter
                    this.AddTextToken(ScmlTextTokenType.Text, objectType.DefaultConverter.ConvertBack(source, source));

                    this.AddTextToken(ScmlTextTokenType.OpenTagMark, "<");

                    this.AddTextToken(ScmlTextTokenType.CloseTagMark, "/");

                    this.AddTextToken(ScmlTextTokenType.TagName, tagName);

                    this.AddTextToken(ScmlTextTokenType.EndTagMark, ">");

                    // Popping restores the caller's node as current so its later tokens land
                    // there.
                    this.Pop();

                    return element;
                }
            }


            /// <summary>
            /// Decompose the complex object.
            /// </summary>
            /// <param name="objectType">Object type.</param>
            /// <param name="source">The object container.</param>
            /// <returns>ScmlElement.</returns>
            /// <exception cref="System.ArgumentNullException">objectType</exception>
            public ScmlElement DecomposeComplexObject(IObjectType objectType, object source)
            {
                objectType = objectType.AssertParameterNotNull("objectType");

                using (this.cultureInfoScope.BeginValueScope(this.reverseObjectBuilder.BuilderCulture))
                {
                    // The tag name comes from the resolved type, so every instance of one type
                    // shares one tag.
                    var tagName = this.resolver.TypeToTagName(objectType);

                    var element = new ScmlElement(tagName) { Document = this.document };

                    // OpenObject runs before any property is read and CloseObject after every
                    // child is built, so the type brackets the whole decomposition.
                    objectType.OpenObject(source, element);

                    this.Push(element);

                    this.currentObject = element;

                    // Only the opening mark and tag name go on the element now; the closing ">"
                    // waits until the attribute objects exist, and each attribute keeps its own
                    // tokens.
                    this.AddTextToken(ScmlTextTokenType.OpenTagMark, "<");

                    this.AddTextToken(ScmlTextTokenType.TagName, tagName);

                    var simpleProperties = objectType.GetSimpleProperties(source);

                    foreach (var property in simpleProperties)
                    {
                        // Properties holding their default values come back null and are left out.
                        var attr = this.DecomposeAttribute(property, source);

                        if (attr == null)
                        {
                            continue;
                        }

                        element.Attributes.Add(attr);
                    }

                    // Each attribute has been popped by now, so this mark lands on the element
                    // again.
                    this.AddTextToken(ScmlTextTokenType.EndTagMark, ">");

                    // Children are added in a fixed order: complex property elements, then content
                    // items, then the remaining collection property elements; reordering these
                    // blocks changes the output order.
                    var complexProperties = objectType.GetComplexProperties(source);

                    foreach (var property in complexProperties)
                    {
                        var attr = this.DecomposeComplexAttribute(tagName, property, source);

                        if (attr == null)
                        {
                            continue;
                        }

                        element.Children.Add(attr);
                    }

                    if (objectType.ContentProperty != null)
                    {
                        // Content items become direct children with no Tag.Property wrapper, each
                        // decomposed by the simple or complex rule.
                        var collection = objectType.ContentProperty.GetValues(source);

                        foreach (var col in collection)
                        {
                            element.Children.Add(this.DecomposeObject(col));
                        }
                    }

                    // Collections that decompose to null, being default or empty, add no child.
                    var complexCollProperties = objectType.GetComplexCollectionProperties(source);

                    foreach (var prop in complexCollProperties)
                    {
                        // this prop was a collection we have already dealt with this
                        if (prop == objectType.ContentProperty)
                        {
                            continue;
                        }

                        var attr = this.DecomposeCollection(tagName, prop, source);

                        if (attr == null)
                        {
                            continue;
                        }

                        element.Children.Add(attr);
                    }

                    // Set just before the closing tokens; Pop below clears it again.
                    this.DepthOffset = 1;

                    this.AddTextToken(ScmlTextTokenType.OpenTagMark, "<");

                    this.AddTextToken(ScmlTextTokenType.CloseTagMark, "/");

                    this.AddTextToken(ScmlTextTokenType.TagName, tagName);

                    this.AddTextToken(ScmlTextTokenType.EndTagMark, ">");

                    // CloseObject runs after the closing tokens and before the pop, while the
                    // element is still current.
                    objectType.CloseObject(source, element);

                    this.Pop();

                    return element;
                }
            }


            /// <summary>
            /// Serializes the complex attribute.
            /// </summary>
            /// <param name="tagName">Name of the tag.</param>
            /// <param name="prop">The property.</param>
            /// <param name="source">The source.</param>
            /// <returns>Element.</returns>
            /// <exception cref="System.ArgumentNullException">prop</exception>
            public ScmlElement DecomposeComplexAttribute(string tagName, IObjectProperty prop, object source)
            {
                prop = prop.AssertParameterNotNull("prop");

                using (this.cultureInfoScope.BeginValueScope(this.reverseObjectBuilder.BuilderCulture))
                {
                    // A default value yields no property element at all, so the calling loop skips
                    // it.
                    var value = prop.GetValue(source);

                    if (prop.IsDefaultValue(source, value))
                    {
                        return null;
                    }

                    // Property elements use dotted names; tag Window and attribute Margin give
                    // Window.Margin, while PropertyName keeps only Margin.
                    var propertyName = tagName + "." + prop.AttributeName;

                    var element = new ScmlElement(propertyName)
                    {
                        IsPropertyElement = true,
                        PropertyName = prop.AttributeName,
                        Document = this.document
                    };

                    // The property element is pushed before recursing, and the nested
                    // DecomposeObject pushes and pops its own node, so afterwards the closing
                    // tokens land back on the property element, giving <Owner.Prop> around the
                    // value's own element.
                    this.Push(element);

                    this.AddTextToken(ScmlTextTokenType.OpenTagMark, "<");

                    this.AddTextToken(ScmlTextTokenType.TagName, propertyName);

                    this.AddTextToken(ScmlTextTokenType.EndTagMark, ">");

                    var child = this.DecomposeObject(value);

                    element.Children.Add(child);

                    this.AddTextToken(ScmlTextTokenType.OpenTagMark, "<");

                    this.AddTextToken(ScmlTextTokenType.CloseTagMark, "/");

                    this.AddTextToken(ScmlTextTokenType.TagName, propertyName);

                    this.AddTextToken(ScmlTextTokenType.EndTagMark, ">");

                    this.Pop();

                    return element;
                }
            }


            /// <summary>
            /// Decomposes the attribute.
            /// </summary>
            /// <param name="prop">The prop.</param>
            /// <param name="source">The source.</param>
            /// <returns>ScmlAttribute.</returns>
            /// <exception cref="System.ArgumentNullException">prop</exception>
            public ScmlAttribute DecomposeAttribute(IObjectProperty prop, object source)
            {
                prop = prop.AssertParameterNotNull("prop");

                using (this.cultureInfoScope.BeginValueScope(this.reverseObjectBuilder.BuilderCulture))
                {
                    // Default values yield null so no attribute is written.
                    var value = prop.GetValue(source);

                    if (prop.IsDefaultValue(source, value))
                    {
                        return null;
                    }

                    // The type comes from the value's runtime type, not the property's declared
                    // type.
                    var type = value == null ? null : this.resolver.ResolveType(value.GetType());

                    // A property-specific converter wins; only when the property has the empty
                    // converter does the runtime type's default converter apply.
                    var converter = prop.Converter;

                    if (converter == Resolvers.Object.EmptyValueConverter.Instance)
                    {
                        converter = type.DefaultConverter;
                    }

                    // The converted string is stored as Value and is also the text written through
                    // the tokens.
                    var val = converter.ConvertBack(source, value);

                    var attr = new ScmlAttribute { Name = prop.AttributeName, Value = val };

                    // Pushing the attribute makes it the target of the tokens below, so they
                    // belong to the attribute rather than to the element being built.
                    this.Push(attr);

                    // The tokens spell Name="value"; for attribute name Width and converted text
                    // 10 they read Width="10".
                    this.AddTextToken(ScmlTextTokenType.AttributeName, prop.AttributeName);

                    this.AddTextToken(ScmlTextTokenType.AttributeValueMark, "=");

                    this.AddTextToken(ScmlTextTokenType.AttributeValueDelimiter, "\"");

                    this.AddTextToken(ScmlTextTokenType.AttributeValue, val);

                    this.AddTextToken(ScmlTextTokenType.AttributeValueDelimiter, "\"");

                    this.Pop();

                    return attr;
                }
            }


            /// <summary>
            /// Decomposes the collection.
            /// </summary>
            /// <param name="tagName">Name of the tag.</param>
            /// <param name="prop">The prop.</param>
            /// <param name="source">The source.</param>
            /// <returns>Element.</returns>
            /// <exception cref="System.ArgumentNullException">prop</exception>
            public ScmlElement DecomposeCollection(string tagName, IObjectCollectionProperty prop, object source)
            {
                prop = prop.AssertParameterNotNull("prop");

                using (this.cultureInfoScope.BeginValueScope(this.reverseObjectBuilder.BuilderCulture))
                {
                    // hasValues stays false until the first item arrives, so an empty non-default
                    // collection still yields null.
                    var hasValues = false;

                    // Same dotted naming as complex property elements, for example Panel.Items.
                    var propertyName = tagName + "." + prop.AttributeName;

                    var element = new ScmlElement(propertyName)
                    {
                        IsPropertyElement = true,
                        PropertyName = prop.AttributeName,
                        Document = this.document
                    };

                    // The element is pushed even when it will be discarded, so the Pop at the end
                    // always has a matching Push.
                    this.Push(element);

                    // When the property's value counts as default, the loop is skipped and null is
                    // returned.
                    if (!prop.IsDefaultValue(source, prop.GetValue(source)))
                    {
                        foreach (var value in prop.GetValues(source))
                        {
                            // Opening tokens and OpenObject happen on the first item only, so
                            // nothing is written for a collection without items; for two items the
                            // result is <Tag.Prop>, each item's own element, then </Tag.Prop>.
                            if (!hasValues)
                            {
                                this.AddTextToken(ScmlTextTokenType.OpenTagMark, "<");

                                this.AddTextToken(ScmlTextTokenType.TagName, propertyName);

                                this.AddTextToken(ScmlTextTokenType.EndTagMark, ">");

                                hasValues = true;

                                // OpenObject receives the collection value itself, not the source
                                // object.
                                prop.PropertyType.OpenObject(prop.GetValue(source), element);
                            }

                            var child = this.DecomposeObject(value);

                            // Items that decompose to null are skipped, but hasValues is already
                            // true, so the element is still returned even if every item was
                            // skipped.
                            if (child == null)
                            {
                                continue;
                            }

                            element.Children.Add(child);
                        }

                        // Closing tokens and CloseObject run only when the opening ones did,
                        // keeping them paired.
                        if (hasValues)
                        {
                            this.AddTextToken(ScmlTextTokenType.OpenTagMark, "<");

                            this.AddTextToken(ScmlTextTokenType.CloseTagMark, "/");

                            this.AddTextToken(ScmlTextTokenType.TagName, propertyName);

                            this.AddTextToken(ScmlTextTokenType.EndTagMark, ">");

                            prop.PropertyType.CloseObject(prop.GetValue(source), element);
                        }
                    }

                    this.Pop();

                    // Returns null whenever no item was seen, whether the collection was default
                    // or simply empty.
                    return hasValues ? element : null;
                }
            }
        }
    }
}
