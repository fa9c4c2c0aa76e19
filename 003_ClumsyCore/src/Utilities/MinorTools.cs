/*
 * Small runtime helpers for code that is called over and over. A Json.NET converter writes an
 * object as a type name plus its public fields, and rebuilds it from that name. Static trigger
 * helpers fire actions once, on change, by priority or in the background. Their state lives in
 * static collections keyed by the delegate's MethodInfo, so calls that pass the same method share
 * one entry.
 */
using FundamentalLib.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;

namespace ClumsyCore.Utilities
{
    public class JSONLoader<T> : JsonConverter
    {
        /// <summary>
        /// Lower-cased simple name and type for each type from ReflectionUtils.GetTypes that is
        /// assignable to T; the name is what the JSON "type" property holds.
        /// </summary>
        Tuple<string,Type>[] Types;
        private void LoadTypes()
        {
            Types = ReflectionUtils.GetTypes().Where(t =>
            {
                // A type whose check throws is left out instead of failing the whole scan.
                try {
                    return typeof(T).IsAssignableFrom(t);
                } catch {
                    return false;
                }
            }).Select(t => Tuple.Create(t.Name.ToLower(), t)).ToArray();
        }
        public JSONLoader() {
            LoadTypes();
        }
        /// <summary>
        /// Output shape is {"type": name, "options": {field: value, ...}}, and each public field
        /// goes through the serializer so its settings apply.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)        {
            writer.WriteStartObject();
            writer.WritePropertyName("type");
            writer.WriteValue(Types.First(type => type.Item2 == value.GetType()).Item1);
            writer.WritePropertyName("options");
            writer.WriteStartObject();
            foreach (var f in value.GetType().GetFields()) 
            {
                writer.WritePropertyName(f.Name);
                serializer.Serialize(writer, f.GetValue(value));
            }
            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;
            // Reading expects exactly what WriteJson writes: the first property is "type",
            // followed by its string value.
            reader.Read();
            if ((string)reader.Value != "type")
                throw new InvalidOperationException();
            reader.Read();
            var type = (string)reader.Value;
            // An unknown name forces a rescan, which picks up types loaded after this converter
            // was built, before giving up.
            if (Types.All(t=>t.Item1!=type))
            {
                LoadTypes();
                if (Types.All(t => t.Item1 != type))
                    throw new Exception($@"{type} is not recognized");
            }
            // The type must have a public parameterless constructor.
            var instance = Types.First(t => t.Item1 == type).Item2.GetConstructor(new Type[0]).Invoke(new object[0]);
            // These two reads step past "options" onto its start object, which Populate fills; the
            // last read moves past the outer object's end.
            reader.Read();
            reader.Read();
            serializer.Populate(reader, instance);
            reader.Read();
            return instance;
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(LayoutDefinition.Component).IsAssignableFrom(objectType);
        }
    }

    public static class LessLogic
    {
        static Dictionary<MethodInfo, (DateTime time, int state)> pressedDT = new Dictionary<MethodInfo, (DateTime time, int state)>();
        /// <summary>
        /// States: 0 means armed with the press start time, 1 means running, and 2 means done. With
        /// millis 500 and a press begun at t=0, active calls at t=300 do nothing, and the first
        /// call after t=500 runs trigger on a background task. Later calls return until a release
        /// removes the entry, which is skipped while the state is 1.
        /// </summary>
        public static void TriggerOnce(bool active, int millis,  Action trigger)
        {
            var id = trigger.GetMethodInfo();
            lock (pressedDT)
            {
                if(!active)
                {
                    if(pressedDT.TryGetValue(id,out var tem) && tem.state != 1)
                    {
                        pressedDT.Remove(id);
                    }
                }
                else if(pressedDT.TryGetValue(id, out var val))
                {
                    if (val.state != 0)
                        return;
                    if((DateTime.Now - val.time).TotalMilliseconds > millis)
                    {
                        pressedDT[id] = (val.time, 1);
                        Task.Run(() => {
                            try
                            {
                                trigger.Invoke();
                                lock (pressedDT) pressedDT[id] = (val.time, 2);
                            }
                            catch (Exception ex)
                            {
                                FundamentalLib.DLog.Log($@"Ex={ExceptionFormatter.FormatEx(ex)}, from timed_trigger-{id.Name}");
                                // A failed run drops the entry, so a still-active caller starts
                                // timing afresh on its next call.
                                lock (pressedDT) pressedDT.Remove(id);
                            }
                        });
                    }
                }
                else
                {
                    pressedDT[id] = (DateTime.Now, 0);
                }
            }
        }
        static Dictionary<MethodInfo, bool> isochronous = new Dictionary<MethodInfo, bool>();
        /// <summary>
        /// Starts action on a background task, but drops the call if a run of the same method is
        /// still in progress.
        /// </summary>
        public static void IsochronousFork(Action action)
        {
            var id = action.GetMethodInfo();
            lock (isochronous)
            {
                if (isochronous.TryGetValue(id, out var val) && val)
                    return;
                else
                    isochronous[id] = true;
            }
            Task.Run(() => {
                try {
                    action.Invoke();
                } catch(Exception ex) {
                    FundamentalLib.DLog.Log($@"Ex={ExceptionFormatter.FormatEx(ex)}, from isochrounous_fork-{id.Name}");
                }
                // The flag is cleared after the action ends, whether or not it threw, so the next
                // fork can run.
                lock (isochronous)
                {
                    isochronous[id] = false;
                }
            });
        }
        public class DoVar<T>
        {
            public Func<T, T> func;
            public DoVar(Func<T, T> func)
            {
                this.func = func;
            }
            /// <summary>
            /// Replaces the variable with func applied to it and returns this, so Do calls can be
            /// chained.
            /// </summary>
            public DoVar<T> Do(ref T what)
            {
                what = func(what);
                return this;
            }
            public static Func<DoVar<T>, DoVar<T>> Chain(Func<DoVar<T>, DoVar<T>> w)
            {
                return w;
            }
        }
        static Dictionary<MethodInfo, object> keepTrack = new Dictionary<MethodInfo, object>();

        /// <summary>
        /// The action receives the previous value, not the new one, and the first call passes
        /// default(T1). For ints, getter results 5, 5 and 7 give action 0, no call, then 5.
        /// </summary>
        public static void TriggerIfChanged<T1>(Func<T1> getter, Action<T1> action) 
        {
            var key = getter.Method;
            var val = getter();
            if(keepTrack.TryGetValue(key,out var tem) && tem is T1 real) 
            {
                if (Equals(val, real))
                    return;
                action(real);
            }
            else 
            {
                action(default);
            }
            keepTrack[key] = val;
        }
        public static void FlipFlop<T1>(ref T1 target, int millis, params T1[] vs)
        {
            // Index is milliseconds since midnight divided by millis, modulo the count. With
            // millis 500 and two values, 1250 ms gives 2 % 2 = 0, so the choice alternates every
            // 500 ms. A millis of zero or an empty vs throws DivideByZeroException.
            target = vs[(long)DateTime.Now.TimeOfDay.TotalMilliseconds / millis % vs.Length];
        }
        static HashSet<MethodInfo> switcher = new HashSet<MethodInfo>();
        /// <summary>
        /// Runs action on the first call with trigger true, and not again until a call with trigger
        /// false and unset true re-arms it.
        /// </summary>
        public static void SwitcherTrigger(bool trigger,Action action,bool unset)
        {
            var id = action.GetMethodInfo();
            if(!trigger && unset)
            {
                switcher.Remove(id);
            }
            if(trigger && !switcher.Contains(id)) 
            {
                switcher.Add(id);
                action();
            }
        }
        public class PriorityActions 
        {
            bool performed = false;
            Dictionary<int, Action> actions = new Dictionary<int, Action>();
            public void Add(int priority,bool trigger,Action action) 
            {
                if (!trigger)
                    return;
                // Only triggered actions are kept, and a later action at the same priority
                // replaces an earlier one.
                actions[priority] = action;
            }
            public void Perform() 
            {
                // Runs the highest-priority action once per instance; if nothing was added,
                // performed stays false, so a later Perform can still act.
                if (performed || actions.Count==0)
                    return;
                actions[actions.Keys.Max()]();
                performed = true;
            }
        }

        /// <summary>
        /// Latches hold to true while locked; reset clears it only on a call where locked is false.
        /// </summary>
        public static void SelfLockingHolder(ref bool hold, bool locked, bool reset) 
        {
            if (locked)
            {
                hold = true;
            }
            else if (reset) 
            {
                hold = false;
            }
        }
        public static string GenTriggeredString<T>(object obj,T triggerVal,string fieldFilter="") 
        {
            // Comma-joined names of public fields whose name contains fieldFilter, whose declared
            // type is exactly T and whose value equals triggerVal; the default empty filter
            // matches every name.
            return string.Join(",", obj.GetType().GetFields().Where(p=>p.Name.Contains(fieldFilter)).Where(p => p.FieldType == typeof(T) && Equals(p.GetValue(obj), triggerVal)).Select(p => p.Name));
        }
    }
}
