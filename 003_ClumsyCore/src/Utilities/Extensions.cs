using System;

namespace ClumsyCore.Utilities
{
    public static class Extensions
    {
        /// <summary>
        /// Lets an array be deconstructed into its first element and the rest, e.g.
        /// var (a, (b, _)) = "1,2".Split(','); an array too short throws.
        /// </summary>
        public static void Deconstruct<T>(this T[] array, out T first, out T[] rest)
        {
            first = array[0];
            rest = array[1..];
        }

        /// <summary>
        /// True when type derives from the open generic type generic; found is the closed base.
        /// </summary>
        public static bool IsSubclassOfRawGeneric(this Type type, Type generic, out Type found)
        {
            for (found = type; found != null && found != typeof(object); found = found.BaseType)
                if (found.IsGenericType && found.GetGenericTypeDefinition() == generic)
                    return true;
            found = null;
            return false;
        }
    }
}
