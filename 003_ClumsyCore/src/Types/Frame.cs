/*
 * Holds a pose as x, y and th, with a counter, a random id and a creation timestamp.
 */
namespace ClumsyCore.Types
{
	public class Frame
	{
        public int id = G.rnd.Next();
        public float x;
        public float y;
        public float th;
        public long counter;
        public long st_time = G.watch.ElapsedMilliseconds;
	}
}
