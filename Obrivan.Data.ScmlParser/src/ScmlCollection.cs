/*
 * Keeps an ordered doubly linked list of SCML objects, threaded through each item's PreviousObject
 * and NextObject, with Head and Tail held here. Every insert, remove and replace is mirrored into
 * the parent element's text tokens. An item belongs to at most one collection at a time, so adding
 * or replacing with an item owned elsewhere first removes it there. Enumeration, Contains and the
 * index searches all walk from Head along NextObject.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Obrivan.Utils;
using System.Diagnostics;

namespace Obrivan.Data.ScmlParser
{
    [DebuggerDisplay("Count = {Count}")]
    [DebuggerTypeProxy(typeof(CollectionDebugView<>))]
    public abstract class ScmlCollection<T> : IEnumerable<T> where T : ScmlObject
    {
        #region Fields

        /// <summary>
        /// This element's text tokens are kept in step with the list, and it becomes the
        /// ParentElement of each added item.
        /// </summary>
        private ScmlElement _parentScmlElement;
        private T _head;
        private T _tail;

        #endregion Fields

        #region Properties

        public bool HasElements
        {
            get
            {
                return this.Head != null;
            }
        }

        /// <summary>
        /// An empty list also gives false, because Head and Tail are both null.
        /// </summary>
        public bool HasMoreTheOneElement
        {
            get
            {
                return this.Head != this.Tail;
            }
        }

        protected ScmlElement ParentElement
        {
            get { return _parentScmlElement; }
            private set { _parentScmlElement = value; }
        }

        protected ScmlCollection(ScmlElement scmlElement)
        {
            this.ParentElement = scmlElement;
        }

        protected T Head
        {
            get { return _head; }
            set { _head = value; }
        }

        protected T Tail
        {
            get { return _tail; }
            set { _tail = value; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// The list links are updated first, then the parent's text tokens are placed relative to
        /// previousItem.
        /// </summary>
        public virtual void Insert(T previousItem, T item)
        {
            this.AddToList(previousItem, item);
            this.ParentElement.InsertTextTokenByElement(previousItem, item);
        }

        public virtual void Append(T item)
        {
            // Tail is read before the call, so the new item lands after the old last item.
            this.Insert(this.Tail, item);
        }

        /// <summary>
        /// On a non-empty list, a null previousItem appends at the tail, not at the front, so
        /// nothing can be inserted before Head.
        /// </summary>
        protected virtual void AddToList(T previousItem, T item)
        {
            // Detaching first clears the item from its current list and text tokens, including
            // when that list is this one, so a move re-links it cleanly. Remove needs
            // OwnerCollection to still name the old owner, so this runs before reassigning it.
            if (item.OwnerCollection != null)
            {
                ((ScmlCollection<T>)item.OwnerCollection).Remove(item);
            }

            item.OwnerCollection = this;
            item.ParentElement = this.ParentElement;

            if (this.Head == null)
            {
                this.Head = this.Tail = item;
                item.PreviousObject = item.NextObject = null;
            }
            else if (previousItem == null)
            {
                this.Tail.NextObject = item;
                item.PreviousObject = this.Tail;
                item.NextObject = null;
                this.Tail = item;
            }
            else
            {
                // Splices after previousItem: A<->B with previousItem A becomes A<->item<->B. Tail
                // moves only when previousItem was the last item.
                item.NextObject = previousItem.NextObject;
                if (item.NextObject != null) item.NextObject.PreviousObject = item;
                previousItem.NextObject = item;
                item.PreviousObject = previousItem;

                if (previousItem == this.Tail)
                {
                    this.Tail = item;
                }
            }
        }

        /// <summary>
        /// Unlike Append, this registers the text token through AddTextToken rather than by
        /// position relative to a previous item.
        /// </summary>
        public virtual void Add(T item)
        {
            this.AddToList(this.Tail, item);
            this.ParentElement.AddTextToken(item);
        }

        public virtual void Clear()
        {
            // Each Remove advances Head to the next item, so the loop ends once the list is empty.
            while (this.Head != null)
            {
                this.Remove(this.Head);
            }

            this.Tail = this.Head = null;
        }

        public virtual bool Contains(T item)
        {
            return Enumerable.Contains(this, item);
        }

        public virtual bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Returns false and changes nothing when the item belongs to another collection or to
        /// none.
        /// </summary>
        public virtual bool Remove(T item)
        {
            if (item.OwnerCollection == this)
            {
                // The text token is removed while the item is still linked. Head and Tail are then
                // moved using the item's own links, which are left unchanged on the removed item.
                this.ParentElement.RemoveTextTokenByElement(item);

                if (item.PreviousObject != null) item.PreviousObject.NextObject = item.NextObject;
                if (item.NextObject != null) item.NextObject.PreviousObject = item.PreviousObject;

                if (this.Head == item) this.Head = (T)this.Head.NextObject;
                if (this.Tail == item) this.Tail = (T)this.Tail.PreviousObject;

                item.OwnerCollection = null;
                return true;
            }

            return false;
        }

        public virtual IEnumerator<T> GetEnumerator()
        {
            for (T p = this.Head; p != null; p = (T)p.NextObject)
            {
                yield return p;
            }
        }

        /// <summary>
        /// Counting starts at 1: the head yields 1, the second item 2, and -1 means not found.
        /// </summary>
        public virtual int IndexOf(T item)
        {
            int result = 0;

            foreach (T t in this)
            {
                result++;

                if (t == item)
                {
                    return result;
                }
            }

            return -1;
        }

        /// <summary>
        /// Uses the same 1-based count as IndexOf, stopping at the first item the selector accepts.
        /// </summary>
        public virtual int IndexOfFirst(Func<T, bool> selector)
        {
            selector = selector.AssertParameterNotNull("selector");

            int result = 0;

            foreach (T t in this)
            {
                result++;

                if (selector(t))
                {
                    return result;
                }
            }

            return -1;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            for (T p = this.Head; p != null; p = (T)p.NextObject)
            {
                yield return p;
            }
        }

        /// <summary>
        /// Does nothing if the original is not in this collection; a null replacement just removes
        /// the original.
        /// </summary>
        public virtual void Replace(T originalScmlElement, T scmlElement)
        {
            if (originalScmlElement.OwnerCollection != this)
            {
                return;
            }

            if (scmlElement == null)
            {
                this.Remove(originalScmlElement);
                return;
            }

            if (scmlElement.OwnerCollection != null)
            {
                ((ScmlCollection<T>)scmlElement.OwnerCollection).Remove(scmlElement);
            }

            scmlElement.OwnerCollection = this;
            scmlElement.ParentElement = this.ParentElement;
            // The replacement takes over the original's neighbours and, below, its Head or Tail
            // slot. The text token swap comes last, once the list is consistent.
            scmlElement.PreviousObject = originalScmlElement.PreviousObject;
            scmlElement.NextObject = originalScmlElement.NextObject;

            if (scmlElement.PreviousObject != null)
            {
                scmlElement.PreviousObject.NextObject = scmlElement;
            }

            if (scmlElement.NextObject != null)
            {
                scmlElement.NextObject.PreviousObject = scmlElement;
            }

            if (this.Head == originalScmlElement)
            {
                this.Head = scmlElement;
            }

            if (this.Tail == originalScmlElement)
            {
                this.Tail = scmlElement;
            }

            originalScmlElement.OwnerCollection = null;

            this.ParentElement.ReplaceTextToken(originalScmlElement, scmlElement);
        }
        #endregion
    }
}
