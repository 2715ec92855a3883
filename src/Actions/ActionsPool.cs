/*
 * Keeps a free list of WarAction objects for each concrete type so that actions can be reused
 * instead of built again. Allocate takes the most recently returned instance of T, or constructs a
 * new one when the list is empty. Recycle pushes an action back onto the list for its runtime
 * type.
 */
using System;
using System.Collections.Generic;

namespace VALRORIO.Actions
{
    internal class ActionsPool
    {
        public T Allocate<T>() where T : WarAction, new()
        {
            Type type = typeof(T);
            actionsPool.TryGetValue(type, out List<WarAction> items);
            if (items == null)
            {
                items = actionsPool[type] = new List<WarAction>();
            }

            T item;
            if (items.Count > 0)
            {
                item = (T)items[items.Count - 1];
                items.RemoveAt(items.Count - 1);
            }
            else
            {
                item = new T();
            }

            return item;
        }

        public void Recycle<T>(T item) where T : WarAction
        {
            if (item == null)
                return;

            // The lookup uses the runtime type. Its list exists only after Allocate has run for
            // that type since the last Clear.
            var list = actionsPool[item.GetType()];
            list.Add(item);
        }

        public void Clear()
        {
            // Replacing the dictionary drops every pooled instance at once.
            actionsPool = new Dictionary<Type, List<WarAction>>();
        }

        Dictionary<Type, List<WarAction>> actionsPool = new Dictionary<Type, List<WarAction>>();
    }
}
