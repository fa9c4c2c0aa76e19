/*
 * Base for steering drivers: MoveCart stores speed and steering, raises BeforeMovingCart with the
 * driver, sends the stored values, copies them to the last fields, then raises AfterMovingCart.
 */
namespace ClumsyCore.Interfaces.Drivers
{
    public abstract class SteeringDriver
    {
		public delegate void MovingCartEvent(SteeringDriver driver);
		public event MovingCartEvent AfterMovingCart;

		public event MovingCartEvent BeforeMovingCart; 

		public abstract void SendMoveCartCommand(double speed, double steering);

		public class SDStat
		{
			public float angle;
			public float velocity;
		}

		public abstract SDStat GetStat();


		/// <summary>
		/// These fields are static, so all SteeringDriver instances share one set of current and
		/// last values; the WebAPI steering-state handler reads thisSpeed and thisSteering from
		/// here.
		/// </summary>
		public static double lastSpeed;
		public static double lastSteering;

		public static double thisSpeed;
		public static double thisSteering;





		public void MoveCart(double speed, double steering)
		{
            thisSpeed = speed;
            thisSteering = steering;
			// Handlers run before sending and may change thisSpeed or thisSteering, which are what
			// get sent.
			this.BeforeMovingCart?.Invoke(this);

			this.SendMoveCartCommand(thisSpeed, thisSteering);

			lastSpeed = thisSpeed;
			lastSteering = thisSteering;

			this.AfterMovingCart?.Invoke(this);
		}

	}
}
