/*
 * Turns stack traces and exceptions into text. A stack trace is wrapped in EnhancedStackTrace, and
 * an exception becomes its type, message and stack, followed by every exception-valued public
 * member, formatted recursively.
 */
using FundamentalLib.Utilities;
using System;
using System.Linq;
using System.Diagnostics;
using System.Reflection;

namespace ClumsyCore.Utilities {
    public static class ExceptionFormatter {
        public static string GetTopStack(this StackTrace stk)
        {
            // Splitting on CRLF with blank lines dropped leaves the first frame line; an empty
            // trace gives no lines, so First throws.
            return BetterStackTrace(stk).Split(new[] { "\r\n" },StringSplitOptions.RemoveEmptyEntries).First();
        }
        public static string BetterStackTrace(this StackTrace st)
        {
            EnhancedStackTrace est = new EnhancedStackTrace(st);

            return est.ToString();
        }
        public static string FormatEx(this Exception ex)
        {
            if (ex == null)
                return "";
            // An aggregate prints only its inner exceptions, each formatted separately and joined
            // by CRLF; its own message and stack are omitted.
            if(ex is AggregateException as_ex)
            {
                return string.Join("\r\n", as_ex.InnerExceptions.Select(iex => iex.FormatEx()));
            }
            string val = $@"* Exception({ex.GetType().Name}):" + ex.Message + ", stack:\r\n" + (ex.StackTrace) + "\r\n";
            foreach (FieldInfo fi in ex.GetType().GetFields().Where(p => typeof(Exception).IsAssignableFrom(p.FieldType)))
            {
                var val_ex = fi.GetValue(ex) as Exception;
                if (val_ex != null)
                    val += "  *" + fi.Name + " " + FormatEx(val_ex);
            }
            // Because InnerException is a public Exception-typed property, causes are printed
            // here, prefixed by the property name.
            foreach (PropertyInfo pro in ex.GetType().GetProperties().Where(p => typeof(Exception).IsAssignableFrom(p.PropertyType)))
            {
                var val_ex = pro.GetValue(ex) as Exception;
                if (val_ex != null)
                    val += "  *" + pro.Name + " " + FormatEx(val_ex);
            }
            // Array elements are labelled by their own type name rather than the property name,
            // and null elements are skipped.
            foreach (PropertyInfo pro in ex.GetType().GetProperties().Where(p => typeof(Exception[]).IsAssignableFrom(p.PropertyType)))
            {
                var val_ex = pro.GetValue(ex) as Exception[];
                if (val_ex != null)
                {
                    foreach (var vex in val_ex.Where(vex => vex != null))
                    {
                        val += "  *" + vex.GetType().Name + " " + FormatEx(vex);
                    }
                }
            }
            return val;
        }
    }
}
