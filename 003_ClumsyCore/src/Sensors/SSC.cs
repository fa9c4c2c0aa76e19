/*
 * Defines the polygon region that lidar triggers build on. Region keeps its contour as flat x,y
 * pairs in its own frame, and getContour maps them through the component's x, y and th;
 * FilterLidar and Strength then test or grade lidar points against that polygon. Drawing and
 * contour editing go to static delegates, called only when assigned.
 */
using ClumsyCore.LayoutDefinition;
using CalvanexProtect;
using ClumsyCore.Sensors.Lidar;
using System;
using System.Linq;
using System.Threading;
using System.Collections.Immutable;
using ClumsyCore.Utilities;

namespace ClumsyCore.Sensors
{
	public class SSCInfo
	{
		public string[] sensorNames;
	}

	[ComponentType(Name = "区域")]
	public class Region : Component
	{
		/// <summary>
		/// Two values per vertex; the default is a 200 by 200 square centred on the region's
		/// origin. getContour uses Length / 2 vertices, so a trailing odd value is ignored.
		/// </summary>
		public float[] contour = { -100, -100,  -100, 100,  100, 100,  100, -100 };

		/// <summary>
		/// get transformed contour
		/// </summary>
		/// <returns></returns>
		public System.Drawing.PointF[] getContour()
		{
			var res = new System.Drawing.PointF[contour.Length / 2];
			for (var i = 0; i < contour.Length / 2; i++)
			{
				var pt = LessMath.Transform2D(Tuple.Create(x, y, th), Tuple.Create(contour[i * 2], contour[i * 2 + 1], 0f));
				res[i] = new System.Drawing.PointF(pt.Item1, pt.Item2);
			}

			return res;
		}

		public LidarPoint2D[] FilterLidar(Lidar2D lidar)
		{
			var lstat = (Lidar2DStat)lidar.getStatus();
			var contourPts = getContour();
			// Keeps the points with d above 10 that fall outside the contour, the complement of
			// LidarSSC's inside test.
			return lstat.lastFrame.Where(p =>
			{
				var pt = LessMath.Transform2D(Tuple.Create(lidar.x, lidar.y, lidar.th), Tuple.Create(p.x, p.y, 0f));
				return p.d > 10 && !LessMath.IsPointInPolygon4(contourPts, new System.Drawing.PointF(pt.Item1, pt.Item2));
			}).ToArray();
		}

		/// <summary>
		/// Trigger strength of a point (x, y) of the contour's frame: 1 within stopDist of the
		/// contour's nearest extent along the direction, falling to 0 at its farthest.
		/// </summary>
		protected static float Strength(System.Drawing.PointF[] contourPts, double x, double y, float directionX, float directionY, float stopDist)
		{
			// Dividing by the direction's length makes each projection a distance along the unit
			// direction, so only the direction matters.
			var dd = Math.Sqrt(directionX * directionX + directionY * directionY);
			var a = contourPts.Min(p => ((p.X * directionX + p.Y * directionY) / dd));
			var e = contourPts.Max(p => ((p.X * directionX + p.Y * directionY) / dd));
			var curD = (x * directionX + y * directionY) / dd;
			// Example: projections a = -100, e = 100 with stopDist = 100 give maxD = 100; a point
			// at curD = 50 gives curD2 = 50 and strength 0.5, one at curD = -20 gives 1, and one
			// at curD = 150 gives -0.5.
			var maxD = e - a - stopDist;
			var curD2 = curD - a - stopDist;
			if (maxD <= 0.1 || curD2 <= 0.1)
			{
				return 1;
			}
			return 1 - (float)(curD2 / maxD);
		}

		public static Action<Region> DrawRegion { get; set; } = null;
		public static Action<Region> EditContourAction { get; set; } = null;

		[MethodMember(name = "编辑轮廓")]
		public void EditContour()
		{
			EditContourAction?.Invoke(this);
		}

		[MethodMember(name = "重绘制")]
		public void define()
		{
			DrawRegion?.Invoke(this);
		}
	}

	public class SSC : Region
	{
		protected SSCState stat = new();

		public int thresDot = 10;

		public static string[] GetGroupSSC(string[] filter = null)
		{
			filter ??= Array.Empty<string>();
			return Configuration.conf.layout.components
				.OfType<SSC>()
				.Where(p => p.stat.Triggered && p.group is not null && (filter.Length == 0 || p.group.Intersect(filter).Any()))
				.SelectMany(p => p.group)
				.ToImmutableHashSet()
				.ToArray();
		}

		[MethodMember(name = "重置状态")]
		public void reset()
		{
			stat.Triggered = false;
		}

		public override object getStatus()
		{
			return stat;
		}
	}

	public sealed class SSCState
	{
		[SensorStatusMember(name = "状态")]
		public string Status = "未开始捕获";
		[SensorStatusMember(name = "已触发")]
		public bool Triggered = false;

		static SSCState()
		{
			new Thread(() =>
			{
				while (true)
				{
					Thread.Sleep(50);
				}
			})
			{ Name = "SSC Processor", IsBackground = true }.Start();
		}

		public void AddSSC(object ssc, SSCInfo info)
		{
		}
	}
}
