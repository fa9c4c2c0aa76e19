// Stand-in for Tenray.Topaz (a JavaScript engine for .NET), which is not served here:
// TopazEngine hands on to the served Jint engine.
using System;
using Jint;
using Jint.Runtime.Interop;

namespace Tenray.Topaz
{
    public class TopazEngine
    {
        readonly Engine engine = new Engine(o => o.AllowClr());

        public void AddType(Type type, string name) => engine.SetValue(name, TypeReference.CreateTypeReference(engine, type));

        public void SetValue(string name, object value) => engine.SetValue(name, value);

        public object ExecuteScript(string code) => engine.Evaluate(code).ToObject();
    }
}
