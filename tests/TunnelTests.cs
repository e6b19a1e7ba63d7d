using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using CommTunnelService;
using Xunit;

namespace CommTunnel.Tests
{
    /// <summary>
    /// The relay as Main and the service run it: the config is written to the default path and
    /// Start and Stop are called. Plain sockets play the peers; the relay's links are closed
    /// before them. The tests share the config path and the log, so they run one after another.
    /// </summary>
    public class TunnelTests
    {
        static string LogPath = Path.Combine(HelpFunction.GetCurrentPath(), "CommTunnel.log");

        static string Link(string name, bool server, int port)
        {
            return server
                ? "<" + name + " xsi:type=\"TcpServerData\"><Port>" + port + "</Port></" + name + ">"
                : "<" + name + " xsi:type=\"TcpClientData\"><Ip>127.0.0.1</Ip><Port>" + port + "</Port></" + name + ">";
        }

        static string EndPoint(string name, bool server, int port, bool to, bool from)
        {
            return "<" + name + ">" + Link("LinkData", server, port) + "<To>" + (to ? "true" : "false")
                + "</To><From>" + (from ? "true" : "false") + "</From></" + name + ">";
        }

        static void WriteConfig(string viewFormat, string master, string slave, params string[] endpoints)
        {
            File.WriteAllText(HelpFunction.GetDefaultConfigFilePath(),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n"
                + "<TunnelConfig xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">"
                + "<ViewFormat>" + viewFormat + "</ViewFormat>" + master + slave
                + "<Endpoint2>" + string.Join("", endpoints) + "</Endpoint2></TunnelConfig>");
        }

        static TcpClient Connect(int port)
        {
            return new TcpClient("127.0.0.1", port);
        }

        static TcpClient Accept(TcpListener listener)
        {
            Wait.Until(listener.Pending, "the relay to connect");
            return listener.AcceptTcpClient();
        }

        static TcpListener Listen(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            return listener;
        }

        static void AssertNothingMore(TcpClient peer)
        {
            Thread.Sleep(300);
            Assert.Equal(0, peer.Available);
        }

        static void AssertClosedByRelay(TcpClient peer)
        {
            peer.GetStream().ReadTimeout = 5000;
            Assert.Equal(0, peer.GetStream().Read(new byte[1], 0, 1));
        }

        [Fact]
        public void StartOpensEveryLinkAndStopClosesThem()
        {
            WriteConfig("ASCII", Link("EndPointMaster", true, 17201),
                EndPoint("EndPointSlave", false, 17202, true, true),
                EndPoint("TunnelEndPoint", true, 17203, true, true),
                EndPoint("TunnelEndPoint", false, 17204, true, true));
            TcpListener slaveListener = Listen(17202);
            TcpListener bListener = Listen(17204);
            CommTunnelSrv srv = new CommTunnelSrv();
            srv.Start();

            TcpClient[] peers = { Connect(17201), Accept(slaveListener), Connect(17203), Accept(bListener) };
            Thread.Sleep(300);
            srv.Stop();

            foreach (TcpClient peer in peers)
            {
                AssertClosedByRelay(peer);
                peer.Close();
            }
            slaveListener.Stop();
            bListener.Stop();
        }
    }
}
