/*
 * Adds a string to the list only when it is absent; each check scans the whole list.
 */
using System.Collections.Generic;

namespace BrilaLix.Common
{
    public static class ListExtensions
    {
        public static void AddIfNotContain(this List<string> list, string item)
        {
            if (!list.Contains(item))
            {
                list.Add(item);
            }
        }
    }
}
