/*
 * Static bridge between backend logic and a desktop or web frontend, built around blocking prompts
 * and a shared painter list. Prompts such as GetPoint, GetLine, GetValue, GetInput and ShowMessage
 * publish a request, then block on the getsNotifier monitor until a mouse callback, a frontend
 * hook or an HTTP handler stores the answer in a shared field and pulses. Mouse handlers are kept
 * locally and forwarded to ClumsyLib delegates, and CancelUI sets canceled and pulses so a waiting
 * WaitUI throws. StartRemoteUI registers PicoHttpServer endpoints that serve painter state, accept
 * answers, start movement tests and reach pilot fields and methods marked with FieldMember or
 * MethodMember through reflection.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using FundamentalLib;
using Newtonsoft.Json;
using System.Drawing;
using System.Threading;
using System.Numerics;
using System.IO;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using Vector = ClumsyCore.Utilities.Vector;
namespace ClumsyCore
{
	public class UI
	{
		public delegate void UIMouseEvent();
		#region Public References
		/// <summary>
		/// Backend: set up mouse action through this delegate
		/// </summary>
		private static UIMouseEvent _start, _drag, _release, _preselect;

		/// <summary>
		/// Last movement test started through /invokeMethod; the "stop" request calls TestStop on
		/// this instance.
		/// </summary>
		private static MovementTest testMovement = null;
		/// <summary>
		/// Register a down event so the frontend will call after user clicked, at framerate;
		/// The action should check whether needed varibles are set and then continue operation;
		/// no need to clearDownevent after finish, it will be cleared by Core automaticly
		/// param preselect: called when no mouse operation is registered, commonly used to invoke caches and visual indicators
		/// </summary>
		/// <param name="action"></param>
		private static bool registeredAction = false;
		/// <summary>
		/// Forwards all five handlers to ClumsyLib.RegisterMouseAction when it is set, then keeps
		/// them locally, resets canceled, and falls back to CancelUI as the cancel action when none
		/// is given.
		/// </summary>
		public static void registerDownevent(UIMouseEvent start = null, Action cancelEvent = null, UIMouseEvent drag = null, UIMouseEvent release = null, UIMouseEvent preselect = null)
		{
			ClumsyLib.RegisterMouseAction?.Invoke(start, cancelEvent, drag, release, preselect);

			canceled = false;
			registeredAction = true;
			_start = start;
			_drag = drag;
			_release = release;
			_preselect = preselect;
			onCancel = cancelEvent ?? CancelUI;
		}
		/// <summary>
		/// Tells the frontend to drop the registration and nulls the stored handlers; canceled and
		/// onCancel keep their values.
		/// </summary>
		public static void clearDownevent()
		{
			ClumsyLib.ClearMouseAction?.Invoke();

			registeredAction = false;
			_start = _drag = _release = _preselect = null;
		}
		#endregion

		#region Core References
		/// <summary>
		/// Shared painter list; every method here that touches it takes lock(ps) first.
		/// </summary>
		public static List<Painter> ps = new List<Painter> { };
		/// <summary>
		/// Bad design, should not be here
		/// </summary>
		public static string feeder = "";
		public static bool feeded = false;
		#endregion

		#region Frontend References
		/// <summary>
		/// Middleware: currently mouse cursor position on position canvas; <see cref="registerDownevent(UIMouseEvent, Action, UIMouseEvent, UIMouseEvent, UIMouseEvent)"/> uses it
		/// </summary>
		public static float mouseX, mouseY;
		/// <summary>
		/// Frontend: show a info/error message through this delegate when received message from backend
		/// </summary>
		public static Action<string> toaster = null;
		#endregion

		#region Middleware/UI used
		/// <summary>
		/// True when the Mono.Runtime type can be loaded, which only happens on the Mono runtime.
		/// </summary>
		private static bool isMono = Type.GetType("Mono.Runtime") != null;
		/// <summary>
		/// Client of DetourInterface.exe: check other needs[xx]s before invoking related method
		/// </summary>
		public static bool needsPoint = false, needsLine = false, needsValue = false;
		/// <summary>
		/// GetValue, GetPoint and GetLine hold this lock for their whole wait, so those prompts run
		/// one after another rather than overwriting each other's answer fields.
		/// </summary>
		public static object lockUI = new object();// needsPoint, needsLine, needsValue, pointFromUi, lineFromUi, valueFromUi, choiceFromUi, feeded, feeder
		/// <summary>
		/// Monitor for the prompt handshake: waiters call Monitor.Wait, responders must take this
		/// lock before Pulse, and a pulse only reaches a thread that is already waiting.
		/// </summary>
		public static object getsNotifier = new object();
		/// <summary>
		/// Latest answers written by mouse callbacks or /sendUI; a prompt reads them after it is
		/// woken.
		/// </summary>
		public static Vector pointFromUi = new Vector();
		public static (Vector, Vector) lineFromUi;
		public static double valueFromUi = 0;
		public static int choiceFromUi = 0;

		/// <summary>
		/// Reset when a prompt or registration starts, set by CancelUI, and read by WaitUI once it
		/// wakes.
		/// </summary>
		private static bool canceled = false;
		private static Action onCancel;
		/// <summary>
		/// Pulse wakes one waiter; WaitUI then sees canceled and throws, which unwinds the blocked
		/// prompt.
		/// </summary>
		public static void CancelUI()
		{
			canceled = true;
			lock(getsNotifier)
				Monitor.Pulse(getsNotifier);
		}

		/// <summary>
		/// Null gives null; a size-checked ICollection&lt;T&gt; copy is tried first; other
		/// non-enumerables use ToString; plain enumeration can throw if the collection changes
		/// meanwhile, so any exception also falls back to ToString.
		/// </summary>
		private static string JoinCollectionSnapshot(object collection)
		{
			if (collection == null)
				return null;
			if (TryCopyGenericCollection(collection, out var snapshot))
				return string.Join(",", snapshot);
			if (!(collection is System.Collections.IEnumerable enumerable))
				return collection.ToString();
			try
			{
				return string.Join(",", enumerable.Cast<object>().ToArray());
			}
			catch
			{
				return collection.ToString();
			}
		}

		/// <summary>
		/// Copies through the first ICollection&lt;T&gt; interface by reflection: read Count,
		/// allocate an array of the element type, CopyTo, then read Count again. For example, Count
		/// reads 5, the collection grows to 6, CopyTo throws an ArgumentException wrapped in
		/// TargetInvocationException, and the loop retries, giving up after three attempts.
		/// </summary>
		private static bool TryCopyGenericCollection(object collection, out object[] snapshot)
		{
			snapshot = null;
			var collectionInterface = collection.GetType().GetInterfaces()
				.FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ICollection<>));
			if (collectionInterface == null)
				return false;
			var elementType = collectionInterface.GetGenericArguments()[0];
			var countProperty = collectionInterface.GetProperty("Count");
			var copyToMethod = collectionInterface.GetMethod("CopyTo");
			// the collection may change while being copied, so retry a few times
			for (var attempt = 0; attempt < 3; attempt++)
			{
				try
				{
					var count = (int)countProperty.GetValue(collection);
					var buffer = Array.CreateInstance(elementType, count);
					copyToMethod.Invoke(collection, new object[] { buffer, 0 });
					// A changed Count means the copy may be missing or holding stale items, so it
					// is discarded and retried.
					if ((int)countProperty.GetValue(collection) != count)
						continue;
					snapshot = buffer.Cast<object>().ToArray();
					return true;
				}
				catch (System.Reflection.TargetInvocationException e) when (e.InnerException is ArgumentException || e.InnerException is IndexOutOfRangeException || e.InnerException is InvalidOperationException)
				{
				}
				catch (ArgumentException)
				{
				}
				catch (IndexOutOfRangeException)
				{
				}
				catch (InvalidOperationException)
				{
				}
			}
			return false;
		}

		public static void StartRemoteUI()
		{
			// One client shared by every /remote request.
			var hc = new System.Net.Http.HttpClient();
			PicoHttpServer.AddPostTextHandler<string>(
				"/remote",
				(str) =>
				{
					var start = G.watch.ElapsedMilliseconds;
					// Forwards the request body to a local service on port 9697, blocks on the
					// result, and returns its reply with the elapsed milliseconds from G.watch.
					var resultsStr = hc.PostAsync("http://127.0.0.1:9697/", new System.Net.Http.StringContent(str)).Result.Content.ReadAsStringAsync().Result;
					return JsonConvert.SerializeObject(new { dur = G.watch.ElapsedMilliseconds - start, resultsStr });
				}
			);
			PicoHttpServer.AddGetHandler(
				"/pollUI",
				new { name = "" },
				(query) => {
					try
					{
						// Each painter becomes an array of its graphs, each tagged with its
						// lowercase type name so the client can tell shape kinds apart; colors are
						// written through ColorConverter and any failure answers "{}".
						var gs = GetAllPainters().Select(p => p.graphs.Select(pz => new { type = pz.GetType().Name.ToLower(), pz })).ToArray();
						return JsonConvert.SerializeObject(new
						{
							cartX = 0.0,
							cartY = 0.0,
							location = DetourInterface.lastLocation,
							painters = new { gs },
							query = new { name = "blah" }
						}, Formatting.None, new ColorConverter());
					}
					catch
					{
						return "{}";
					}
				});
			// Initialize UI action
			PicoHttpServer.AddGetHandler(
				"/getUIAction",
				new { name = "" },
				(query) => JsonConvert.SerializeObject(new { needsPoint, needsLine, needsValue }));
			// React to UI action
			PicoHttpServer.AddGetHandler(
				"/sendUI",
				new { type = "", value = "" },
				(query) =>
				{
					// Answers from the web client: point needs two comma-separated floats and line
					// needs four. For example, "1.5,2" becomes the point (1.5, 2); each branch
					// stores the value and wakes all waiters.
					if (query.type == "point")
					{
						var fromWeb = query.value.Split(',').Select(v => float.Parse(v)).ToArray();
						pointFromUi = new Vector2(fromWeb[0], fromWeb[1]);
						lock (getsNotifier)
							Monitor.PulseAll(getsNotifier);
						needsPoint = false;
					}
					else if (query.type == "line")
					{
						var fromWeb = query.value.Split(',').Select(v => float.Parse(v)).ToArray();
						lineFromUi = (new Vector2(fromWeb[0], fromWeb[1]), new Vector2(fromWeb[2], fromWeb[3]));
						lock (getsNotifier)
							Monitor.PulseAll(getsNotifier);
					}
					else if (query.type == "value")
					{
						valueFromUi = double.Parse(query.value);
						lock (getsNotifier)
							Monitor.PulseAll(getsNotifier);
						needsValue = false;
					}
					return "OK";
				});

			// These component endpoints, like /setChassis, answer an empty string for any query.
			PicoHttpServer.AddGetHandler(
				"/addComponent",
				new { name = "" },
				(query) =>
				{
					return "";
				});
			PicoHttpServer.AddGetHandler(
				"/removeComponent",
				new { name = "" },
				(query) =>
				{
					return "";
				});
			PicoHttpServer.AddGetHandler(
				"/setComponentFields",
				new { name = "" },
				(query) =>
				{
					return "";
				});
			PicoHttpServer.AddGetHandler(
				"/getComponent",
				new { name = "" },
				(query) =>
				{
					return "";
				});
			PicoHttpServer.AddGetHandler(
				"/invokeMethod",
				new { type = "", name = "" },
				(query) =>
				{
					// "stop" halts the last started test. Any other name is looked up among
					// MovementTest types in the pilot's assembly, built with its parameterless
					// constructor, stored as testMovement and run on a new thread, so the request
					// returns before the test ends.
					if (query.type == "pilot")
					{
						if(query.name == "stop")
                        {
							testMovement?.TestStop();
							return "OK";
						}
						var types = System.Reflection.Assembly.GetAssembly(ClumsyLib.pilot.GetType()).GetTypes().Where(t => typeof(MovementTest).IsAssignableFrom(t));
						var move = types.Where(t => t.Name == query.name).FirstOrDefault();
						if (move == null) return "Invalid method";
						var construct = move.GetConstructor(new Type[] { });
						var obj = (MovementTest)construct.Invoke(new object[] { });
						testMovement = obj;
						new Thread(obj.Test).Start();
						Console.WriteLine("WebAPI start " + query.name);
						return "OK";
					}
					if (query.type == "action")
					{
						// Searches the pilot's public methods and every public static method in
						// this assembly for a parameterless MethodMember method with the given
						// name; the pilot is passed as the target, and an unmatched name still
						// answers "OK".
						var method = ClumsyLib.pilot.GetType()
							 .GetMethods()
							 .Concat(System.Reflection.Assembly.GetExecutingAssembly().GetTypes().SelectMany(t => t.GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)))
							 .Where(p => p.Name == query.name && Attribute.IsDefined(p, typeof(MethodMember)) && p.GetParameters().Length == 0).FirstOrDefault();
						method?.Invoke(ClumsyLib.pilot, new object[] { });
						return "OK";
					}
					return "Invalid method";
				});
			PicoHttpServer.AddGetHandler(
				"/getChassis",
				new { name = "" },
				(query) =>
				{
					// Returns the layout section of the current configuration as JSON.
					return JsonConvert.SerializeObject(Configuration.conf.layout);
				});
			PicoHttpServer.AddGetHandler(
				"/setChassis",
				new { name = "" },
				(query) =>
				{
					return "";
				});
			PicoHttpServer.AddGetHandler(
				"/viewPilot",
				new { name = "" },
				(query) =>
				{
					// Builds the pilot panel: msfields from FieldMember fields of the global
					// configuration and the pilot's conf object, fields from the pilot's own
					// FieldMember fields, pilots from attributed MovementTest types, and actions
					// from parameterless MethodMember methods.
					var fields = new Dictionary<string, dynamic>();
					var msfields = new Dictionary<string, dynamic>();
					var pilots = new List<dynamic>();
					var actions = new List<dynamic>();
					if(ClumsyLib.pilot == null)
					{
						return JsonConvert.SerializeObject(new { error = "No pilot loaded!" });
					}
					var pilotType = ClumsyLib.pilot.GetType();
					// The pilot's settings live in a public static field named conf;
					// FlattenHierarchy lets it be declared on a base class.
					var pconf = pilotType.GetField("conf", System.Reflection.BindingFlags.FlattenHierarchy | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public).GetValue(ClumsyLib.pilot);
					// Pairs each field with the object that owns it so one loop reads both
					// configuration objects.
					foreach (var (p, obj) in Configuration.conf.GetType().GetFields().Select(p => (p, (object)Configuration.conf)).Concat(pconf.GetType().GetFields().Select(p => (p, pconf))))
					{
						if (Attribute.IsDefined(p, typeof(FieldMember)))
						{
							FieldMember fm = (FieldMember)Attribute.GetCustomAttribute(p, typeof(FieldMember));
							msfields[p.Name] = new { desc = fm.desc, value = p.GetValue(obj)?.ToString() };
						}
					}
					// The two lookups overlap for statics declared on the pilot type, but results
					// are keyed by field name, so a repeat only overwrites the same entry.
					var piField = pilotType.GetFields();
					var piPriField = pilotType.GetFields(System.Reflection.BindingFlags.FlattenHierarchy | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
					foreach (var field in piField.Concat(piPriField))
					{
						if (Attribute.IsDefined(field, typeof(FieldMember)))
						{
							FieldMember fm = (FieldMember)Attribute.GetCustomAttribute(field, typeof(FieldMember));
							// Collection fields go through the retrying snapshot because they can
							// change while being read, and are shown comma-joined.
							var isList = field.FieldType.GetInterfaces().Any(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ICollection<>));
							if (isList)
								fields[field.Name] = new { desc = fm.desc, value = JoinCollectionSnapshot(field.GetValue(ClumsyLib.pilot)) };
							else
								fields[field.Name] = new { desc = fm.desc, value = field.GetValue(ClumsyLib.pilot)?.ToString() };
						}
					}
					var tests = System.Reflection.Assembly.GetAssembly(ClumsyLib.pilot.GetType()).GetTypes().Where(t => typeof(MovementTest).IsAssignableFrom(t)).ToArray();
					foreach(var move in tests)
					{
						var movementAsAttr = Attribute.GetCustomAttribute(move, typeof(MovementTestAttribute)) as MovementTestAttribute;
						// Movement tests without MovementTestAttribute are logged and left out of
						// the list.
						if(movementAsAttr == null)
                        {
							DLog.Log($"MovementTest {move.Name} didn't define MovementTestAttribute!");
							continue;
                        }
						pilots.Add(new { cname = movementAsAttr.name, name = move.Name, desc = movementAsAttr.desc });
					}
					foreach (var method in pilotType.GetMethods()
						 .Concat(System.Reflection.Assembly.GetExecutingAssembly().GetTypes().SelectMany(t => t.GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public))))
					{
						if (Attribute.IsDefined(method, typeof(MethodMember)))
						{
							if (method.GetParameters().Length != 0)
								continue;
							MethodMember mm = (MethodMember)Attribute.GetCustomAttribute(method, typeof(MethodMember));
							actions.Add(new { name = mm.name, desc = mm.desc, fn = method.Name });
						}
					}
					return JsonConvert.SerializeObject(new
					{
						msfields,
						fields,
						pilots,
						actions
					}, Formatting.Indented);
				});
			// Finds the first FieldMember field with the given name on the global or pilot
			// configuration and converts the text to its type, so "0.5" for a double field becomes
			// 0.5. It then stores the pilot configuration as msConf and writes clumsy.json.
			PicoHttpServer.AddGetHandler(
				"/setPilotField",
				new { name = "", val = "" },
				(query) =>
				{
					var pilotType = ClumsyLib.pilot.GetType();
					var pconf = pilotType.GetField("conf", System.Reflection.BindingFlags.FlattenHierarchy | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public).GetValue(ClumsyLib.pilot);
					foreach (var (p, obj) in Configuration.conf.GetType().GetFields().Select(p => (p, (object)Configuration.conf)).Concat(pconf.GetType().GetFields().Select(p => (p, pconf))))
					{
						if (Attribute.IsDefined(p, typeof(FieldMember)))
						{
							if (p.Name != query.name)
								continue;
							p.SetValue(obj, Convert.ChangeType(query.val, p.FieldType));
							Configuration.conf.msConf = Newtonsoft.Json.Linq.JObject.FromObject(pconf);
							Configuration.ToFile("clumsy.json");
							return "OK";
						}
					}
					return "Field not found";
				});
		}
		#endregion

		#region FrontEnd/middleware user
		[Obsolete]
		public static Painter getPainter(string name, bool global = true, Tuple<double, double, double> rtPos = null)
			=> ClumsyCore.UI.GetPainter(name, global, rtPos);
		/// <summary>
		/// Layout windows prefix the name with "layout_", so one name yields separate painters per
		/// window. A found painter is reused, with its transform and rtpos replaced by this call's
		/// arguments, null included; global applies only when the painter is created.
		/// </summary>
		public static Painter GetPainter(string name, bool global = true, Tuple<double, double, double> rtPos = null, ClumsyWindowType windowType = ClumsyWindowType.Main, Tuple<double, double, double> customTransform = null)
		{
			lock (ps)
			{
				if(windowType == ClumsyWindowType.Layout)
					name = "layout_" + name;
				var found = ps.FirstOrDefault(p => p.name == name);
				if (found != null)
				{
					found.CustomTransform = customTransform;
					found.rtpos = rtPos;
					return found;
				}
				var np = new Painter { global = global, rtpos = rtPos, name = name, CustomTransform = customTransform };
				ps.Add(np);
				return np;
			}
		}

		public static void ClearAllPainters()
		{
			lock (ps)
				ps.Clear();
		}

		/// <summary>
		/// Returns a copy so callers can iterate without holding the lock while painters are added.
		/// </summary>
		public static Painter[] GetAllPainters()
		{
			lock (ps)
				return ps.ToArray();
		}

		/// <summary>
		/// Dump the paint queue for redraw overlooking
		/// </summary>
		/// <param name="reason"></param>
		public static void DumpPainters(string reason, string dir = "painters")
		{
			// The stamp has fixed width and runs from year to millisecond, so plain string order
			// matches time order. Files whose names sort before the stamp from seven days ago are
			// deleted before the new dump is written, and failures are logged rather than thrown.
			var filename = $"debug/{dir}/{DateTime.Now:yyyyMMdd-HHmmss.fff}.json";
			var pc = GetAllPainters();
			try
			{
				Directory.CreateDirectory("debug/" + dir);
				// trim out expired files to save disk space
				var trimDate = $"{DateTime.Now.AddDays(-7):yyyyMMdd-HHmmss.fff}.json";
				foreach (var file in Directory.GetFiles("debug/" + dir).Where(p => Path.GetFileName(p).CompareTo(trimDate) < 0))
					File.Delete(file);
				File.WriteAllText(filename,
					JsonConvert.SerializeObject(new Dumping
					{
						cartX = DetourInterface.lastLocation.x,
						cartY = DetourInterface.lastLocation.y,
						cartTh = DetourInterface.lastLocation.th,
						graphs = pc.SelectMany(p => p.graphs).ToArray()
					}));
			}
			catch (Exception e)
			{
				DLog.Critical($"draw painter to {filename} failed, ex={ExceptionFormatter.FormatEx(e)}");
			}
		}

		/// <summary>
		/// Write-only converter that drops alpha: R 255, G 128, B 0 becomes "#ff8000". Reading
		/// throws.
		/// </summary>
		private class ColorConverter : JsonConverter<Color>
		{
			public override Color ReadJson(JsonReader reader, Type objectType, Color existingValue, bool hasExistingValue, JsonSerializer serializer)
			{
				throw new NotSupportedException();
			}

			public override void WriteJson(JsonWriter writer, Color value, JsonSerializer serializer)
			{
				writer.WriteValue($"#{value.R:x2}{value.G:x2}{value.B:x2}");
			}
		}

		/// <summary>
		/// Shape of a dump file: the last known pose from DetourInterface plus the graphs of every
		/// painter in one flat array.
		/// </summary>
		public class Dumping
		{
			public double cartX;
			public double cartY;
			public double cartTh;
			public Painter.Graph[] graphs;
		}

		/// <summary>
		/// Forwards to the frontend hook and does nothing when none is set.
		/// </summary>
		public static void SetOperationGrid(ClumsyWindowType windowType, Vector pivot, Vector unitX, Vector unitY)
        {
			ClumsyLib.SetOperationGrid?.Invoke(windowType, pivot, unitX, unitY);
        }

		/// <summary>
		/// Let the user shown a message and acknowledge.
		/// Return value should be able to copy on UI.
		/// </summary>
		/// <param name="message"></param>
		public static string ShowMessage(string message, bool enableCopy = false)
		{
			// Blocks until the frontend pulses; a cancel throws from WaitUI, and any other wake
			// returns "OK".
			canceled = false;
			ClumsyLib.MessageBoxAction?.Invoke(message, enableCopy);
			WaitUI();
			return "OK";
		}
		// has no common use
		public static void FeedInput(string input)
		{
			// Stores the text and wakes all waiters; GetInput returns feeder once it is woken.
			feeder = input;
			lock (getsNotifier)
				Monitor.PulseAll(getsNotifier);
		}
		public static string GetInput(string message, string defaultValue = "")
		{
			// Resets canceled, asks the frontend for an input box, then returns whatever feeder
			// holds after the wake.
			canceled = false;
			ClumsyLib.InputBoxAction?.Invoke(message, defaultValue);
			WaitUI();
			return feeder;
		}
		public static double GetValue(string desc, double min = double.MinValue, double max = double.MaxValue)
		{
			// Sets needsValue so /getUIAction reports it, then waits for /sendUI. The answer is
			// clamped: with min 0 and max 10, an answer of 12 returns 10. This wait does not check
			// canceled.
			lock (lockUI)
			{
				needsValue = true;
				lock (getsNotifier)
					Monitor.Wait(getsNotifier);
				return Math.Min(max, Math.Max(min, valueFromUi));
			}
		}
		/// <summary>
		/// Monitor.Wait releases getsNotifier while blocked and takes it back on wake; canceled is
		/// checked only after waking.
		/// </summary>
		private static void WaitUI()
		{
			lock (getsNotifier)
				Monitor.Wait(getsNotifier);
			if (canceled)
			{
				Console.WriteLine("* UI operation canceled by user.");
				throw new Exception("UI operation canceled by user");
			}
		}
		public static Vector GetPoint(string title, ClumsyWindowType windowType = ClumsyWindowType.Main)
		{
			// A frontend-defined point picker takes over entirely, skipping the lock and mouse
			// registration.
			if (ClumsyLib.DefineGetPoint != null)
			{
				return ClumsyLib.DefineGetPoint(windowType);
			}
			lock (lockUI)
			{
				needsPoint = true;
				// Only a release handler is given: releasing the mouse clears the registration so
				// later clicks are not captured, stores the cursor as the point, and wakes WaitUI.
				registerDownevent(null, CancelUI, null, () =>
				{
					clearDownevent();
					pointFromUi = new Vector(mouseX, mouseY);
					lock (getsNotifier)
						Monitor.Pulse(getsNotifier);
				});
				WaitUI();
				needsPoint = false;
				return pointFromUi;
			}
		}
		public static (Vector, Vector) GetLine(string title, Color color = default, ClumsyWindowType windowType = ClumsyWindowType.Main)
		{
			lock (lockUI)
			{
				// A frontend-defined line picker takes over, defaulting the color to yellow.
				if (ClumsyLib.DefineGetLine != null)
				{
					return ClumsyLib.DefineGetLine(windowType, color == default ? Color.Yellow : color);
				}
				needsLine = true;
				// One named painter is reused for the preview and cleared first, so an earlier
				// preview does not stay on screen.
				var painter = GetPainter("UI.cs-GetLine");
				painter.Clear();
				var sx = 0f;
				var sy = 0f;
				var dx = 0f;
				var dy = 0f;
				// Mouse down records the anchor and draws a zero-length arrow, drag redraws the
				// arrow from the anchor to the cursor, and release clears the preview, stores the
				// line and wakes WaitUI.
				registerDownevent(() =>
				{
					sx = mouseX;
					sy = mouseY;
					painter.Add(new Painter.Line { color = Color.Yellow, width = 2, endArrow = true, xy = new[] { new Sensors.float2 { x = sx, y = sy }, new Sensors.float2 { x = sx, y = sy } } });
				}, CancelUI, () =>
				{
					dx = mouseX;
					dy = mouseY;
					painter.Clear();
					painter.Add(new Painter.Line { color = Color.Yellow, width = 2, endArrow = true, xy = new[] { new Sensors.float2 { x = sx, y = sy }, new Sensors.float2 { x = dx, y = dy } } });
				}, () =>
				{
					painter.Clear();
					clearDownevent();
					lineFromUi = (new Vector(sx, sy), new Vector(dx, dy));
					lock (getsNotifier)
						Monitor.Pulse(getsNotifier);
				});
				WaitUI();
				clearDownevent();
				needsLine = false;
				return lineFromUi;
			}
		}
		/// <summary>
		/// Falls back to the console when no frontend toaster is set.
		/// </summary>
		public static void Toast(string msg)
		{
			if (toaster != null)
			{
				toaster(msg);
			}
			else
			{
				Console.WriteLine("Toast:" + msg);
			}
		}

		/// <summary>
		/// Both layout editor calls forward to frontend hooks and do nothing when none is set.
		/// </summary>
		public static void OpenLayoutEditor()
        {
			ClumsyLib.DefineOpenLayoutEditor?.Invoke();
        }
		public static void CloseLayoutEditor()
		{
			ClumsyLib.DefineCloseLayoutEditor?.Invoke();
		}
		#endregion
	}
}
