/*
 * Holds definitions and nested definition collections in insertion order and applies them to a
 * service in one pass. Enumeration flattens nested collections depth-first. RegisterAll merges the
 * collection's Metadata into each definition before handing it to the subclass's Register or
 * OverrideMetadata. For a nested collection, it pushes that Metadata down before recursing, so
 * outer metadata reaches every definition at any depth.
 */
using System.Collections;
using System.Collections.Generic;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Common
{
    public abstract class DefinitionCollection<TDefinition, TService> : IEnumerable<TDefinition>
        where TDefinition : IDefinition
    {
        private MetadataCollection metadata;

        protected abstract void Register(TService service, TDefinition definition);
        protected abstract void OverrideMetadata(TService service, TDefinition definition);

        /// <summary>
        /// Entries are either TDefinition or DefinitionCollection&lt;TDefinition, TService&gt;,
        /// which is why the list is typed object. The two Add overloads are the only way in.
        /// </summary>
        private readonly List<object> definitions = new List<object>();

        protected DefinitionCollection(MetadataCollection Metadata = null)
        {
            this.Metadata = Metadata;
        }

        public void Add(TDefinition definition)
        {
            definitions.Add(definition);
        }
        public void Add(DefinitionCollection<TDefinition, TService> subCollection)
        {
            definitions.Add(subCollection);
        }

        public IEnumerator<TDefinition> GetEnumerator()
        {
            foreach (var obj in definitions)
            {
                if (obj is TDefinition)
                {
                    yield return (TDefinition) obj;
                    continue;
                }
                // Anything that is not a definition came through the sub-collection overload, so
                // this cast holds.
                var tmpCollection = (DefinitionCollection<TDefinition, TService>) obj;
                foreach (var item in tmpCollection)
                    yield return item;
            }
        }

        public void RegisterAll(TService definitionManager)
        {
            foreach (var obj in definitions)
            {
                if (obj is TDefinition)
                {
                    var definition = (TDefinition)obj;
                    // Merging comes before registration, so the service sees the collection
                    // metadata already applied.
                    MergeWithDefinition(definition);
                    if (!definition.MetadataOnly)
                        Register(definitionManager, definition);
                    else
                        OverrideMetadata(definitionManager, definition);
                    continue;
                }
                var collection = (DefinitionCollection<TDefinition, TService>) obj;
                MergeWithSubCollection(collection);
                collection.RegisterAll(definitionManager);
            }
        }

        public virtual void MergeWithDefinition(TDefinition definition)
        {
            if (Metadata != null) 
                definition.Metadata.Merge(Metadata);
        }
        public virtual void MergeWithSubCollection(DefinitionCollection<TDefinition, TService> definition)
        {
            definition = definition.AssertParameterNotNull("definition");
            if (Metadata != null)
            {
                // A child with no metadata gets a clone, so later merges inside the child leave
                // this collection's Metadata unchanged.
                if (definition.Metadata == null)
                    definition.Metadata = (MetadataCollection) Metadata.Clone();
                else
                    definition.Metadata.Merge(Metadata);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public MetadataCollection Metadata 
        {
            get { return metadata; }
            set { this.metadata = value; }
        }
    }
}
