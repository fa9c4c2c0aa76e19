/*
 * Exposes the program's public members over local HTTP GET routes. A command Subject.method(args)
 * or a path Subject.member is parsed, and the subject is resolved to a live object or a type.
 * Members are matched by reflection with case-insensitive names, and text arguments are converted
 * to the parameter types. Call and Set catch every exception and return it as JSON {error},
 * otherwise a success object. Register adds the routes once; later calls do nothing.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using FundamentalLib;
using Newtonsoft.Json;

namespace ClumsyCore.Interfaces
{
    /// <summary>
    /// Universal localhost API that delegates to existing public C# methods and properties.
    /// This is intentionally not a DSL: the caller provides a real Subject.method(args) expression.
    /// </summary>
    public static class UniversalCallApi
    {
        /// <summary>
        /// Guards Register so its handlers are added only once.
        /// </summary>
        private static bool registered;

        public static void Register()
        {
            if (registered) return;
            registered = true;

            // Both routes read cmd from the query string and run the same Call.
            PicoHttpServer.AddGetHandler("/call", new { cmd = "" }, q => Call(q.cmd));
            PicoHttpServer.AddGetHandler("/api/agent/call", new { cmd = "" }, q => Call(q.cmd));
            PicoHttpServer.AddGetHandler(
                "/api/agent/set",
                new { path = "", val = "" },
                q => Set(q.path, q.val));
            // This list is fixed text; it is not built from the handlers registered here.
            PicoHttpServer.AddGetHandler<string>(
                "/api/agent/routes",
                () => JsonConvert.SerializeObject(
                    new[]
                    {
                        new { route = "/call?cmd=Subject.method(arg1,arg2)", usage = "universal reflective method call" },
                        new { route = "/api/agent/call?cmd=Subject.method(arg1,arg2)", usage = "agent namespace alias" },
                        new { route = "/api/agent/set?path=Subject.member&val=value", usage = "universal public field/property setter" },
                        new { route = "/api/telvodor-track/status", usage = "branched 1D GroundTex track graph + live distance/bias" },
                        new { route = "/telvodor-track.html", usage = "magnetic-tape track editor" }
                    }, Formatting.Indented));
        }

        /// <summary>
        /// Splits at the first dot, so a subject can contain no dot. For example, pilot.Move(1,
        /// 'a,b') gives subject pilot, method Move and the arguments 1 and 'a,b'.
        /// </summary>
        public static string Call(string cmd)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(cmd))
                {
                    return Error("cmd is required");
                }

                int dot = cmd.IndexOf('.');
                if (dot <= 0)
                {
                    return Error("cmd must be Subject.method(arg1,arg2)");
                }

                string subject = cmd.Substring(0, dot).Trim();
                string call = cmd.Substring(dot + 1).Trim();
                int open = call.IndexOf('(');
                string methodName = open < 0 ? call : call.Substring(0, open).Trim();
                // With a closing ')' one extra character is dropped, so M(1) yields 1 and M(1 also
                // yields 1; without '(' there are no arguments.
                string[] rawArgs = open < 0 ? new string[0] : SplitArgs(call.Substring(open + 1, call.Length - open - (call.EndsWith(")") ? 2 : 1)));

                // target is null when the subject names a type rather than an object, so only
                // static methods can run.
                object target = FindSubject(subject, out Type type);
                if (type == null)
                {
                    return Error("subject '" + subject + "' not found");
                }

                // Overloads are matched by name and argument count only; parameter types are tried
                // below, one overload at a time.
                var methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public)
                    .Where(m => string.Equals(m.Name, methodName, StringComparison.OrdinalIgnoreCase) &&
                        m.GetParameters().Length == rawArgs.Length)
                    .ToArray();
                if (methods.Length == 0)
                {
                    return Error(subject + " has no public method " + methodName + " with " + rawArgs.Length + " argument(s)");
                }

                // The first overload whose arguments convert and whose call does not throw wins.
                // If none does, the last failure is reported; an exception inside the method also
                // moves on to the next overload.
                Exception lastError = null;
                foreach (var method in methods)
                {
                    try
                    {
                        var parameters = method.GetParameters();
                        var args = new object[parameters.Length];
                        for (int i = 0; i < args.Length; i++)
                        {
                            args[i] = ConvertArg(rawArgs[i], parameters[i].ParameterType);
                        }

                        object instance = method.IsStatic ? null : target;
                        // Instance methods are skipped when only a type was found.
                        if (!method.IsStatic && instance == null)
                        {
                            continue;
                        }

                        var result = method.Invoke(instance, args);
                        try
                        {
                            // A null result is reported as the text void.
                            return JsonConvert.SerializeObject(
                                new { success = true, subject, method = method.Name, result = result ?? "void" },
                                Formatting.Indented);
                        }
                        catch (Exception ex)
                        {
                            // The call ran; a result that cannot be serialized is no reason to try another overload.
                            return Error(ex.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Unwraps reflection's wrapper so the reported message is the invoked
                        // method's own.
                        lastError = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                    }
                }

                return Error(lastError?.Message ?? "no invokable overload");
            }
            catch (Exception ex)
            {
                return Error(ex.Message);
            }
        }

        /// <summary>
        /// Sets a public field or, failing that, a writable public property, both looked up
        /// case-insensitively; the reply carries the value read back after the set.
        /// </summary>
        public static string Set(string path, string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return Error("path is required");
                }

                int dot = path.IndexOf('.');
                if (dot <= 0)
                {
                    return Error("path must be Subject.member");
                }

                string subject = path.Substring(0, dot).Trim();
                string member = path.Substring(dot + 1).Trim();
                object target = FindSubject(subject, out Type type);
                if (type == null)
                {
                    return Error("subject '" + subject + "' not found");
                }

                var field = type.GetField(member, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);
                if (field != null)
                {
                    // Static members ignore target; an instance member with a null target (a type
                    // subject) throws and is reported as an error.
                    field.SetValue(field.IsStatic ? null : target, ConvertArg(value, field.FieldType));
                    return JsonConvert.SerializeObject(new { success = true, path, value = field.GetValue(field.IsStatic ? null : target) });
                }

                var prop = type.GetProperty(member, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);
                if (prop == null || !prop.CanWrite)
                {
                    return Error("public writable member '" + member + "' not found");
                }

                var setter = prop.GetSetMethod();
                // When the setter is not public, GetSetMethod returns null and the target object
                // is used.
                prop.SetValue(setter != null && setter.IsStatic ? null : target, ConvertArg(value, prop.PropertyType));
                return JsonConvert.SerializeObject(new { success = true, path, value = prop.GetValue(setter != null && setter.IsStatic ? null : target) });
            }
            catch (Exception ex)
            {
                return Error(ex.Message);
            }
        }

        /// <summary>
        /// Tries, in order, conf, pilot, a layout component by name, then a type from ClumsyCore or
        /// assemblies built on it. An object comes back with its runtime type, a type comes back as
        /// null with type set, and an unknown name gives null for both.
        /// </summary>
        private static object FindSubject(string name, out Type type)
        {
            object result = null;
            if (string.Equals(name, "conf", StringComparison.OrdinalIgnoreCase))
            {
                result = Configuration.conf;
            }
            else if (string.Equals(name, "pilot", StringComparison.OrdinalIgnoreCase))
            {
                result = ClumsyLib.pilot;
            }
            else if (Configuration.conf?.layout?.components != null)
            {
                result = Configuration.conf.layout.components.FirstOrDefault(c => string.Equals(c.name, name, StringComparison.OrdinalIgnoreCase));
            }

            type = result?.GetType();
            if (type != null)
            {
                return result;
            }

            // Only the program's own types: ClumsyCore's and those of assemblies built on it.
            var own = typeof(ClumsyLib).Assembly.GetName().Name;
            // An assembly qualifies if it is ClumsyCore itself or directly references it.
            var ownAssemblies = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetName().Name == own || a.GetReferencedAssemblies().Any(r => r.Name == own)).ToHashSet();
            // Matches the short or full type name case-insensitively and takes the first hit, so
            // duplicate short names resolve to whichever ReflectionUtils lists first.
            type = ReflectionUtils.GetTypes().Where(t => t != null && ownAssemblies.Contains(t.Assembly)).FirstOrDefault(t =>
                string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t.FullName, name, StringComparison.OrdinalIgnoreCase));
            return null;
        }

        /// <summary>
        /// Trims, strips one pair of matching quotes, and maps null to null for nullable types. It
        /// then tries string, enum names (case-insensitive), a TypeDescriptor converter with
        /// invariant culture, and finally JSON. For example, "12" for int? becomes 12, while null
        /// for string stays the text null.
        /// </summary>
        private static object ConvertArg(string raw, Type targetType)
        {
            raw = raw?.Trim() ?? "";
            if (raw.Length >= 2 && ((raw[0] == '"' && raw[raw.Length - 1] == '"') || (raw[0] == '\'' && raw[raw.Length - 1] == '\'')))
            {
                raw = raw.Substring(1, raw.Length - 2);
            }

            var nullable = Nullable.GetUnderlyingType(targetType);
            if (nullable != null)
            {
                if (string.Equals(raw, "null", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                targetType = nullable;
            }

            if (targetType == typeof(string))
            {
                return raw;
            }

            if (targetType.IsEnum)
            {
                return Enum.Parse(targetType, raw, true);
            }

            var converter = TypeDescriptor.GetConverter(targetType);
            if (converter.CanConvertFrom(typeof(string)))
            {
                return converter.ConvertFromInvariantString(raw);
            }

            return JsonConvert.DeserializeObject(raw, targetType);
        }

        /// <summary>
        /// Splits on commas at bracket depth 0 outside quotes; quotes stay in each part for
        /// ConvertArg to strip, and a backslash before a quote keeps it open. For example, 1,
        /// [2,3], "a,b" gives three parts; a trailing comma adds an empty last part.
        /// </summary>
        private static string[] SplitArgs(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return new string[0];
            var parts = new System.Collections.Generic.List<string>();
            int start = 0;
            int depth = 0;
            char quote = '\0';
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                if (quote != '\0')
                {
                    if (c == quote && (i == 0 || input[i - 1] != '\\')) quote = '\0';
                    continue;
                }
                if (c == '"' || c == '\'') { quote = c; continue; }
                if (c == '(' || c == '[' || c == '{') depth++;
                else if (c == ')' || c == ']' || c == '}') depth--;
                else if (c == ',' && depth == 0)
                {
                    parts.Add(input.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            parts.Add(input.Substring(start).Trim());
            return parts.ToArray();
        }

        /// <summary>
        /// Failures are returned in this JSON shape rather than thrown.
        /// </summary>
        private static string Error(string message)
        {
            return JsonConvert.SerializeObject(new { error = message }, Formatting.Indented);
        }
    }

}
