/*
 * Checks a first start with no options: typing "show" prints the main panel up to "[Choose Pilot
 * DLL]", and clumsyconsole.json is written with port 8008 and HideConsoleOnStart true.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Clumsy.Tests
{
    public class ClumsyLiteTests
    {
        [Fact]
        public void FirstStartWritesTheDefaultsAndShowsTheMainPanel()
        {
            using var program = new Program();
            program.WaitFor("WinUI: skipped");
            program.Type("show");
            var output = program.WaitFor("[Choose Pilot DLL]");

            Assert.Contains("== Clumsy (local) ==", output);
            Assert.Contains("menu: View > ", output);
            var conf = JObject.Parse(File.ReadAllText(Path.Combine(program.Folder, "clumsyconsole.json")));
            Assert.Equal(8008, (int)conf["port"]);
            Assert.True((bool)conf["HideConsoleOnStart"]);
        }
    }
}
