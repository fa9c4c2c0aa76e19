/*
 * Runs a lidar-based region trigger. capture builds one closure per named lidar that tests its
 * latest frame against the region's polygon, and registers their combined action in a static table
 * keyed by the component. A background thread started by LidarSSCStat's static constructor runs
 * every registered action about every 50 ms, rewriting dots, triggered and triggeredVal on each
 * pass, which GetGroupLidarSSC then reads.
 */
using DLogN = FundamentalLib.DLog;
using ClumsyCore.LayoutDefinition;
using CalvanexProtect;
using ClumsyCore.Sensors.Lidar;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Drawing;
using System.Linq;
using System.Threading;
using ClumsyCore.Utilities;

namespace ClumsyCore.Sensors
{
	[ComponentType(Name = "雷达触边")]
	public class LidarSSC : Region
	{
		public string usingLidars = "";
		public float stopDist = 100; // cm

		public float directionX = 1;
		public float directionY = 0;

		/// <summary>
		/// A lidar counts as triggered only when strictly more than this many of its points lie
		/// inside the region.
		/// </summary>
		public int thresDot = 10;

		LidarSSCStat stat = new LidarSSCStat();

		public static string[] GetGroupLidarSSC(string[] filter = null)
		{
			filter ??= Array.Empty<string>();
			// Returns the distinct group names of triggered LidarSSC components whose group shares
			// at least one name with filter. A null or empty filter matches every group.
			return Configuration.conf.layout.components
				.OfType<LidarSSC>()
				.Where(p => p.stat.triggered && p.group is not null && (filter.Length == 0 || p.group.Intersect(filter).Any()))
				.SelectMany(p => p.group)
				.ToImmutableHashSet()
				.ToArray();
		}

		[MethodMember(name = "重置状态")]
		public void reset()
		{
			// Once capture has registered, the daemon's next pass recomputes both fields, so this
			// clears them only until then.
			stat.triggered = false;
			stat.triggeredVal = 0;
		}

		[MethodMember(name = "捕捉")]
		public void capture()
		{
			// Registration happens once per component, since status leaves its initial value after
			// the first successful capture.
			if (stat.status != "未开始捕获")
			{
				Console.WriteLine("Already detecting...");
				return;
			}
			// Shared by all per-lidar closures: the combined action zeroes them, each closure adds
			// its count, ORs its result and keeps the highest strength.
			bool tempTrigger = false;
			int dotsN = 0;
			float tempVal = 0;
			var als = new List<Action>();
			foreach (var us in usingLidars.Split(','))
			{
				// A missing name throws before anything is registered, leaving status unchanged so
				// capture can be retried.
				var lidar = Configuration.conf.layout.FindByName<Lidar2D>(us);
				if (lidar == null)
					throw new Exception("No lidar " + us);
				var lstat = (Lidar2DStat)lidar.getStatus();
				als.Add(() =>
				{
					if (lstat.lastFrame == null)
						return;
					var contourPts = getContour();
					// Lazy query: Count() and the later Skip each re-run the transform and polygon
					// test over the frame.
					var inRegion = lstat.lastFrame.Where(p =>
					{
						var pt = LessMath.Transform2D(Tuple.Create(lidar.x, lidar.y, lidar.th), Tuple.Create(p.x, p.y, 0f));
						return p.d > 10 && LessMath.IsPointInPolygon4(contourPts, new PointF(pt.Item1, pt.Item2));
					});
					var inRegionCount = inRegion.Count();
					var res = inRegionCount > thresDot;
					var resVal = 0.0f;
					if (res)
					{
						// inRegionCount exceeds thresDot here, so this thresDot-th point in frame order
						// always exists.
						var thresPoint = inRegion.Skip(thresDot - 1).First();
						var pts = LessMath.Transform2D(Tuple.Create(lidar.x, lidar.y, lidar.th), Tuple.Create(thresPoint.x, thresPoint.y, 0f));
						resVal = Strength(contourPts, pts.Item1, pts.Item2, directionX, directionY, stopDist);
					}

					dotsN += inRegionCount;
					tempTrigger |= res;
					tempVal = Math.Max(tempVal, resVal);
				});
			}
			
			DLogN.Log("started capture LidarSCC-" + name);
			stat.AddSCC(this, () =>
			{
				dotsN = 0;
				tempTrigger = false;
				tempVal = 0;
				foreach (var ls in als)
				{
					ls();
				}

				stat.dots = dotsN;
				stat.triggered = tempTrigger;
				stat.triggeredVal = tempVal;
			});
			stat.status = "正在检测";
		}

		public override object getStatus()
		{
			return stat;
		}
	}

	public class LidarSSCStat
	{
		[SensorStatusMember(name = "状态")]
		public string status = "未开始捕获";
		[SensorStatusMember(name = "检测点数量")]
		public int dots = 0;
		[SensorStatusMember(name = "已触发")]
		public bool triggered = false;
		[SensorStatusMember(name = "触发力度")]
		public float triggeredVal = 1;

		/// <summary>
		/// Static and shared by all instances, written by AddSCC and read by the daemon thread,
		/// hence the locks.
		/// </summary>
		static Dictionary<object, Action> sccDetectors = new();

		public void AddSCC(object ssc, Action act)
		{
			lock (sccDetectors)
				sccDetectors[ssc] = act;
		}

		static LidarSSCStat()
		{
			new Thread(() =>
			{
				Console.WriteLine("Lidar-SSC daemon started.");
				while (true)
				{
					Thread.Sleep(50);
					Action[] sccps;
					// Actions run on a snapshot outside the lock, so AddSCC is not blocked for a
					// whole pass.
					lock (sccDetectors)
						sccps = sccDetectors.Values.ToArray();

					foreach (var v in sccps)
					{
						// A failure in one component is logged and the remaining actions still run
						// in this pass.
						try
						{
							v();
						}
						catch (Exception ex)
						{
							Console.WriteLine("* ssc exception:" + ExceptionFormatter.FormatEx(ex));
						}
					}
				}
			})
			{ Name = "LCCStat Tester", IsBackground = true }.Start();
		}
	}
}
