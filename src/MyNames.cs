/*
 * Keeps a process-wide set of port names that are in use. Adding a name twice or removing an
 * absent one changes nothing.
 */
using System.Collections.Generic;

namespace Config
{
    public static class MyNames // port names held by reader objects
    {
        private static readonly HashSet<string> names = new HashSet<string>();

        public static void add(string name)
        {
            names.Add(name);
        }

        public static void del(string name)
        {
            names.Remove(name);
        }

        /// <summary>
        /// A null name always counts as free.
        /// </summary>
        public static bool beFree(string name)
        {
            return name == null || !names.Contains(name);
        }
    }
}
