/*
 * Base for omnidirectional drivers; MoveCart passes the speeds and rotation straight to the
 * subclass, with no events or stored values.
 */
namespace ClumsyCore.Interfaces.Drivers
{
	public abstract class OmniDriver
	{
		public abstract void SendMoveCartCommand(double speedx, double speedy, double rotation);

		public void MoveCart(double speedx, double speedy, double rotation)
		{
			this.SendMoveCartCommand(speedx, speedy, rotation);
		}
	}
}
