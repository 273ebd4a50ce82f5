/*
 * Holds an ordered list of definition metadata entries and keeps them in step with a Unity
 * container. An entry that does not allow multiples replaces an earlier entry of the exact same
 * type in place, and other entries are appended. After Register, each addition, replacement and
 * removal is reported to the affected entry through OwnerRegistered or Overridden, together with
 * the container and owner. OverrideAll reports every entry as overridden and ends registration.
 * The owner can be set once, every entry must support it, and later additions are checked against
 * it.
 */
using Obrivan.Utils;
using Unity;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Obrivan.UIComposition
{
	#region Metadata Container

	public class MetadataCollection :
		IEnumerable<IDefinitionMetadata>,
		System.Collections.IEnumerable,
		System.ICloneable
	{
		/// <summary>
		/// Order matters here: enumeration, GetValue and in-place replacement all work by position
		/// in this list.
		/// </summary>
		private readonly List<IDefinitionMetadata> internalMetadataCollection = new List<IDefinitionMetadata>();
		private bool isRegistered;
		/// <summary>
		/// Set by Register and kept after OverrideAll, but it is only passed to entries while
		/// isRegistered is true.
		/// </summary>
		private IUnityContainer registeredTo;
		private object owner;

		/// <summary>
		/// Each access creates a fresh collection, so callers can change it without affecting
		/// anyone else.
		/// </summary>
		public static MetadataCollection Empty => new MetadataCollection();

		public object Owner
		{
			get
			{
				return owner;
			}

			set
			{
				if (owner != null)
				{
					throw new MetadataCollectionException("Owner can only be set once!");
				}

				// Every existing entry must accept the new owner before it is stored, and the
				// first entry that rejects it is named in the exception.
				var firstUnsupported = this.FirstOrDefault(a => a.IsContainerSupported(value) == false);
				if (firstUnsupported != null)
				{
					throw new MetadataCollectionException("An metadata of type {0} in the metadata collection does not support the specified newOwner".FormatStr(firstUnsupported.GetType()));
				}

				owner = value;
			}
		}

		public IEnumerator<IDefinitionMetadata> GetEnumerator()
		{
			for (int i = 0; i < internalMetadataCollection.Count; i++)
			{
				yield return internalMetadataCollection[i];
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public void Add(IDefinitionMetadata metadata)
		{
			AddInternal(metadata);
		}

		/// <summary>
		/// Same as Merge(mergeWith);
		/// </summary>
		/// <param name="mergeWith"></param>
		public void Add(MetadataCollection mergeWith)
		{
			Merge(mergeWith);
		}

		public void Remove(IDefinitionMetadata metadata)
		{
			metadata.AssertParameterNotNull("metadata");
			// Removal uses the entry's equality, and no notification is sent if nothing was
			// removed.
			var wasRemoved = internalMetadataCollection.Remove(metadata);

			if (wasRemoved && isRegistered)
			{
				metadata.Overridden(registeredTo, owner);
			}
		}

		protected void AddInternal(IDefinitionMetadata metadata)
		{
			if (Owner != null && metadata.IsContainerSupported(Owner) == false)
			{
				throw new MetadataCollectionException("Container does not support the specified metadata");
			}

			// Replace all metadata if the metadata does not support multiple metadatas of the same type
			if (metadata.SupportsMultiple == false)
			{
				// Matching is by exact runtime type, so an entry whose type is a subclass of an
				// existing entry's type is appended rather than replacing it.
				var index = internalMetadataCollection.FindIndex(a => a.GetType() == metadata.GetType());
				if (index == -1)
				{
					internalMetadataCollection.Add(metadata);
				}
				else
				{
					// The replaced entry is announced only while this collection is
					// registered.
					if (isRegistered)
					{
						internalMetadataCollection[index].Overridden(registeredTo, owner);
					}

					// The new entry takes the old entry's position, so the order of the list is
					// kept.
					internalMetadataCollection[index] = metadata;
				}
			}
			else
			{
				internalMetadataCollection.Add(metadata);
			}

			if (isRegistered)
			{
				metadata.OwnerRegistered(registeredTo, owner);
			}
		}

		/// <summary>
		/// Works like and extended LINQ's UnionWith except that 
		/// definitions whith SupportsMultiple = false will override other definitions
		/// </summary>
		/// <param name="mergeWith"></param>
		public void Merge(MetadataCollection mergeWith)
		{
			if (mergeWith == null)
				return;

			foreach (var metadata in mergeWith)
			{
				if (Owner != null && metadata.IsContainerSupported(Owner) == false)
				{
					throw new MetadataCollectionException("Cannot merge the metadata collections. One of the attributes of type {0} in the source collection does not support the destination collection's newOwner".FormatStr(metadata.GetType()));
				}

				// Entries are cloned, so the source keeps its own instances. If an entry is
				// rejected, the entries merged before it stay in this collection.
				AddInternal((IDefinitionMetadata)metadata.Clone());
			}
		}

		public void Register(IUnityContainer container)
		{
			isRegistered = true;
			registeredTo = container;

			// Every current entry is told about the container and the current owner. Entries added
			// later are announced by AddInternal.
			foreach (var metadata in this)
			{
				metadata.OwnerRegistered(container, owner);
			}
		}

		public void OverrideAll()
		{
			if (isRegistered)
			{
				foreach (var metadata in this)
				{
					metadata.Overridden(registeredTo, owner);
				}

				// The reset means a second call sends no further notifications.
				isRegistered = false;
			}
		}

		public TValue GetValue<TAttribute, TValue>(Func<TAttribute, TValue> getter, TValue defaultValue = default(TValue))
			where TAttribute : class
		{
			getter.AssertParameterNotNull("getter");

			// Uses the first entry assignable to TAttribute. If there is none, defaultValue is
			// returned and the getter is not called.
			var attr = (TAttribute)(object)this.FirstOrDefault(a => a is TAttribute);
			return attr == null
						? defaultValue
						: getter(attr);
		}

		public object Clone()
		{
			var result = new MetadataCollection();

			foreach (var a in this)
			{
				// The copy gets cloned entries through Add, but it has no owner and is not
				// registered.
				result.Add((IDefinitionMetadata)a.Clone());
			}

			return result;
		}
	}

	[Serializable]
	public class MetadataCollectionException : Exception
	{
		public MetadataCollectionException() { }
		public MetadataCollectionException(string message) : base(message) { }

		public MetadataCollectionException(string message, Exception innerException)
			: base(message, innerException) { }

		protected MetadataCollectionException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}
	}

	#endregion
}
