using System;
using System.Net;
using System.Net.Sockets;

/*
 * 时间同步. 在房间内所有实例同时载入相同的世界后，理应计数为0
 * 若各实例不在同一时间载入世界，可能出现角色、怪物瞬移或动作突然错位的情况
 */
 using System.Diagnostics;

namespace ClumsyCore.Utilities
{
    public class TimeSynchronizer
    {
        public static long offset_ms = 0;

        public static void sync(string requestUserHostAddress)
        {
            using var client = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // The host must answer on UDP port 9533 with 8 bytes holding its DateTime ticks.
            IPEndPoint ep = new IPEndPoint(IPAddress.Parse(requestUserHostAddress), 9533);
            Stopwatch sw = new Stopwatch();
            sw.Start();
            client.SendTo(new byte[] { 1, 2, 3, 4 }, ep);
            byte[] data = new byte[8];
            // If no reply comes within 100 ms, Receive throws.
            client.ReceiveTimeout = 100;   // 局域网超时设置
            client.Receive(data);
            // Host time minus local time, plus half the round trip, as the host stamped its time
            // half a round trip ago: a reply 500 ms ahead after a 20 ms round trip gives 510.
            offset_ms = (long)(sw.ElapsedMilliseconds / 2 +
                        new TimeSpan(BitConverter.ToInt64(data, 0) - DateTime.Now.Ticks).TotalMilliseconds);
            Console.WriteLine(string.Format("time offset: {0}", offset_ms));
        }

        /// <summary>
        /// when is in ticks on the host clock. This spins the CPU until the local clock plus the
        /// offset reaches it.
        /// </summary>
        public static void Wait(long when)
        {
            DateTime time;
            do
            {
                time = DateTime.Now;
            }
            while (time.AddMilliseconds(offset_ms) < new DateTime(when));
        }
    }
}
