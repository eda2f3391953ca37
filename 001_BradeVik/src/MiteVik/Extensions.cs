using System.Collections.Generic;

namespace MiteVik
{
    public static class StringExtensions
    {
        public static bool IsNullOrWhitespace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }
    }

    public static class ListExtensions
    {
        /// <summary>
        /// Adds the item unless the list already holds it.
        /// </summary>
        public static void AddUnique<T>(this List<T> list, T item)
        {
            if (!list.Contains(item))
            {
                list.Add(item);
            }
        }

        /// <summary>
        /// Removes the item if the list holds it; a null list or a missing item is ignored.
        /// </summary>
        public static void RemoveSafe<T>(this List<T> list, T item)
        {
            if (list != null)
            {
                list.Remove(item);
            }
        }

        public static bool IsNullOrEmpty<T>(this List<T> list)
        {
            return list == null || list.Count == 0;
        }
    }
}
