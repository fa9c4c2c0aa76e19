/*
 * Base for two-wheel drivers: MoveCart stores the requested left and right values, raises
 * BeforeMovingCart, sends them through the subclass, copies them to lastLeft/lastRight, then
 * raises AfterMovingCart.
 */
namespace ClumsyCore.Interfaces.Drivers
{
    public abstract class LeftRightWheelDriver
    {
		public delegate void MovingCartEvent();
		public event MovingCartEvent AfterMovingCart;

		public event MovingCartEvent BeforeMovingCart;

		public abstract void SendMoveCartCommand(float left, float right);

		public float lastLeft;

		public float lastRight;

		public float thisLeft;

		public float thisRight;

		public void MoveCart(float left, float right)
		{
			this.thisLeft = left;

			thisRight = right;
			this.BeforeMovingCart?.Invoke();

			// The fields are read after the Before handlers run, so a handler that changes
			// thisLeft or thisRight alters what is sent.
			this.SendMoveCartCommand(this.thisLeft, this.thisRight);

			lastLeft = thisLeft;

			lastRight = thisRight;

			this.AfterMovingCart?.Invoke();
		}
	}
}
