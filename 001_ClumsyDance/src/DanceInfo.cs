/*
 * Exposes a static CompileInfo string, "?" as written, tagged with a weaver attribute.
 */
using CalvanexWeaver.MagicAttributes;

namespace ClumsyDance
{
    public class DanceInfo
    {
        [ReplaceWithCompileInfoAttribute]
        public static string CompileInfo => "?";
    }
}
