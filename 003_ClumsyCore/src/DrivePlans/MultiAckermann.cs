/*
 * Abstract drive writer for carts with several Ackermann-steered axles, each written and reported
 * as a (speed, delta) pair.
 */
using ClumsyCore.DTools;
using ClumsyCore.Pilot;
using Newtonsoft.Json;

namespace ClumsyCore.DrivePlans
{
    public abstract class MultiAckermann : DriveWriter<MultiAckermann>
    {
        public abstract void WriteAckermann((float speed, float delta)[] vals);

        public abstract float[] AxisDistance();

        public override string DriveFunction => nameof(WriteAckermann);

        public abstract (float speed, float delta)[] GetStat();
    }
}
