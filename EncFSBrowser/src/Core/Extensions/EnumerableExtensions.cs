/*
 * Small LINQ-style helpers that turn a single value or a sequence into other collection forms and
 * run an action over every element. Each method except Yield rejects a null source with
 * ArgumentNullException before reading it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace EncFSBrowser.Core.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Produces a one-element sequence holding the item, even when the item is null; as an
        /// iterator, it runs only when the sequence is enumerated.
        /// </summary>
        public static IEnumerable<T> Yield<T>(this T item)
        {
            yield return item;
        }

        public static HashSet<T> ToHashSet<T>(this IEnumerable<T> items)
        {
            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }

            // Duplicates collapse under the default equality comparer, so {1, 1, 2} gives a set of
            // two.
            return new HashSet<T>(items);
        }

        public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> items)
        {
            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }

            return new ObservableCollection<T>(items);
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }

            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            // Runs eagerly and in the sequence's order; an exception from the action stops the
            // loop at that element.
            foreach (T item in items)
            {
                action(item);
            }
        }
    }
}
