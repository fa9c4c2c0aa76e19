/*
 * Declares contracts with no logic of their own: a name-and-description attribute, a start/stop
 * test pair, and two separate definition bases yielding either a bool sequence or a T.
 */
using System;
using System.Collections.Generic;

namespace ClumsyCore.Pilot
{
	public class MovementTestAttribute : Attribute
	{
		public string name = "测试动作";
		public string desc = "无";
	}

	public abstract class MovementTest
	{
		public abstract void Test();
		public abstract void TestStop();
	}

	public abstract class MovementDefinition
	{
		public abstract IEnumerable<bool> Get();
	}

	public abstract class MovementDefinition<T>
	{
		public abstract T Get();
	}

	/// <summary>
	/// Only records a Type; nothing here checks that it implements the nested ISafetyProcessor.
	/// </summary>
	public class SafetyRule : Attribute
	{
		/// <summary>
		/// Configure Safety Processor
		/// </summary>
		public Type safetyProcessor;

		public interface ISafetyProcessor
		{
			void MovementDefinition();
		}
	}
}
