/*
 * A HashSet that raises CollectionChanged after its own Add, Remove and Clear, and once when built
 * from items, so that an owner can drop its caches. The event fires even when Add finds the item
 * already present or Remove finds nothing.
 */
using System;
using System.Collections.Generic;

namespace Obrinex.Chemometrics.CID.ModelStructure
{
    public class ObservableHashSet <T> : HashSet <T>
    {
        public event EventHandler CollectionChanged;

        /// <summary>
        /// The cast selects the handler overload and avoids an ambiguous call.
        /// </summary>
        public ObservableHashSet ()
            : this ((EventHandler) null)
        { }

        public ObservableHashSet (EventHandler handler = null)
            : base ()
        {
            if (handler != null)
                CollectionChanged += handler;
        }

        public ObservableHashSet (IEnumerable <T> items, EventHandler handler = null)
            : base (items)
        {
            if (handler != null)
                CollectionChanged += handler;

            // Fires once here, so a handler passed in sees the initial contents as a change.
            CollectionChanged?.Invoke (this, EventArgs .Empty);
        }

        public void Add (T item)
        {
            base .Add (item);

            CollectionChanged?.Invoke (this, EventArgs .Empty);
        }

        public void Remove (T item)
        {
            base .Remove (item);

            CollectionChanged?.Invoke (this, EventArgs .Empty);
        }

        public void Clear ()
        {
            base .Clear ();

            CollectionChanged?.Invoke (this, EventArgs .Empty);
        }
    }
}
