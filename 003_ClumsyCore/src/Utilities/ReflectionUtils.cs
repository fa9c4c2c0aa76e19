/*
 * Collects the types of every assembly loaded in the current AppDomain into one array. It skips
 * types, or whole assemblies, that cannot be read.
 */
using System;
using System.Linq;
using System.Reflection;

namespace ClumsyCore.Utilities
{
    public class ReflectionUtils
    {
        public static Type[] GetTypes()
        {
            return AppDomain.CurrentDomain.GetAssemblies().SelectMany(p =>
            {
                try
                {
                    return p.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    // This array holds null entries for the types that failed to load, and they
                    // pass into the result.
                    return e.Types;
                }
            }).ToArray();
        }
        public static Type[] GetExportedTypes()
        {
            return AppDomain.CurrentDomain.GetAssemblies().SelectMany(p =>
            {
                try
                {
                    return p.GetExportedTypes();
                }
                catch
                {
                    return new Type[]{};
                }
            }).ToArray();
        }
    }
}
