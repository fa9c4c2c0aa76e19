// Stand-in for the maker's weaver libraries (CalvanexWeaverUtilities, CalvanexWeaver.MagicAttributes),
// which are not to be had here. The weaver itself does not run: ReplaceWithCompileInfo only marks.
using System;
using System.IO;
using System.Reflection;

namespace CalvanexWeaverUtilities.Utilities
{
    public static class Enssentials
    {
        /// <summary>
        /// Lets the assemblies that the given one depends on be found in its own folder.
        /// </summary>
        public static void Load(Assembly assembly)
        {
            var dir = Path.GetDirectoryName(assembly.Location);
            if (string.IsNullOrEmpty(dir)) return;
            AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
            {
                var file = Path.Combine(dir, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            };
        }
    }

    public static class I18N
    {
        /// <summary>
        /// Names a type for display.
        /// </summary>
        public class DocumentAttribute : Attribute
        {
            public string Name { get; set; }
        }

        public static DocumentAttribute GetDocument(this Type type) =>
            type.GetCustomAttribute<DocumentAttribute>(true) ?? new DocumentAttribute { Name = type.Name };
    }
}

namespace CalvanexWeaver.MagicAttributes
{
    /// <summary>
    /// Marks a property whose body the weaver would replace with the build's information.
    /// </summary>
    public class ReplaceWithCompileInfoAttribute : Attribute
    {
    }
}
