/*
 * Helpers shared by the tests: a polling wait, plus exact-length ASCII reads and writes on raw
 * TcpClient peers that play the tunnel's far ends.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CommTunnel.Tests
{
    static class Peer
    {
        /// <summary>
        /// Polls until the condition holds, failing after five seconds.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, string what)
        {
            DateTime end = DateTime.Now.AddSeconds(5);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    throw new TimeoutException("Timed out waiting for " + what);
                }
                // The condition is checked before the first sleep, so one that already holds
                // returns at once; the 20 ms pause keeps the loop from spinning.
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Reads exactly as many bytes as the expected text from a plain socket peer.
        /// </summary>
        public static string Read(TcpClient peer, int count)
        {
            NetworkStream stream = peer.GetStream();
            stream.ReadTimeout = 5000;
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                // A zero-byte read means the remote end closed, so the shorter text is returned
                // and the caller's comparison fails; a silent peer makes Read throw after the 5000
                // ms timeout instead.
                if (n == 0)
                {
                    break;
                }
                read += n;
            }
            return Encoding.ASCII.GetString(buffer, 0, read);
        }

        public static void Send(TcpClient peer, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            peer.GetStream().Write(data, 0, data.Length);
        }
    }
}
