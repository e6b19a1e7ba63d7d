/*
 * Drives CommTunnelSrv end to end. Each test writes a config XML to the default path, starts the
 * relay, and uses raw sockets or listeners to play endpoint A, its slave and the side-B endpoints.
 * It then checks which bytes reach which peer and stops the relay. Link and EndPoint build the
 * elements XmlSerializer expects, with xsi:type choosing the LinkData subclass, and fixed sleeps
 * give the relay time to accept or connect.
 */
using System;
using System.IO;
using System.Linq;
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
        /// <summary>
        /// The relay's log lives in the folder that HelpFunction.GetCurrentPath returns; the log
        /// tests delete it first so they read only their own lines.
        /// </summary>
        static string LogPath = Path.Combine(HelpFunction.GetCurrentPath(), "CommTunnel.log");

        static string Link(string name, bool server, int port)
        {
            // For example, Link("EndPointMaster", true, 17201) gives <EndPointMaster
            // xsi:type="TcpServerData"><Port>17201</Port></EndPointMaster>, and WriteConfig
            // declares the xsi prefix on the root.
            return server
                ? "<" + name + " xsi:type=\"TcpServerData\"><Port>" + port + "</Port></" + name + ">"
                : "<" + name + " xsi:type=\"TcpClientData\"><Ip>127.0.0.1</Ip><Port>" + port + "</Port></" + name + ">";
        }

        static string EndPoint(string name, bool server, int port, bool to, bool from)
        {
            // Booleans are written as lower-case true or false, the forms XmlSerializer reads.
            return "<" + name + ">" + Link("LinkData", server, port) + "<To>" + (to ? "true" : "false")
                + "</To><From>" + (from ? "true" : "false") + "</From></" + name + ">";
        }

        static void WriteConfig(string viewFormat, string master, string slave, params string[] endpoints)
        {
            // An empty slave string leaves out EndPointSlave, so the loaded value is null; each
            // endpoint becomes an Endpoint2 item named TunnelEndPoint, after the array's item
            // type.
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
            // Waiting until a connection is queued stops AcceptTcpClient from blocking past the
            // five-second limit when the relay never connects.
            Peer.WaitUntil(listener.Pending, "the relay to connect");
            return listener.AcceptTcpClient();
        }

        static TcpListener Listen(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            return listener;
        }

        /// <summary>
        /// Shares write access, so polling the log never makes the relay's append fail.
        /// </summary>
        static string ReadLog()
        {
            using (StreamReader reader = new StreamReader(new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        static void AssertNothingMore(TcpClient peer)
        {
            Thread.Sleep(300);
            // Available counts only bytes that have already arrived, so the 300 ms sleep gives
            // late data time to show up first.
            Assert.Equal(0, peer.Available);
        }

        static void AssertClosedByRelay(TcpClient peer)
        {
            peer.GetStream().ReadTimeout = 5000;
            // A 0-byte read means the relay closed its side; the 5 s timeout makes a link that is
            // still open throw instead of hanging.
            Assert.Equal(0, peer.GetStream().Read(new byte[1], 0, 1));
        }

        [Fact]
        public void StartOpensEveryLinkAndStopClosesThem()
        {
            // A is a server on 17201 and its slave a client to 17202, while side B has a server on
            // 17203 and a client to 17204, so Start must both listen and dial out.
            WriteConfig("ASCII", Link("EndPointMaster", true, 17201),
                EndPoint("EndPointSlave", false, 17202, true, true),
                EndPoint("TunnelEndPoint", true, 17203, true, true),
                EndPoint("TunnelEndPoint", false, 17204, true, true));
            TcpListener slaveListener = Listen(17202);
            TcpListener bListener = Listen(17204);
            CommTunnelSrv srv = new CommTunnelSrv();
            srv.Start();

            // There is one peer per link, and Stop must then close all four from the relay's side.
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

        [Fact]
        public void RelaysBothWaysAndHoldsDataForTheMaster()
        {
            // The second B endpoint has To and From both false, so its bytes go nowhere and it
            // receives nothing from A.
            WriteConfig("ASCII", Link("EndPointMaster", true, 17211), "",
                EndPoint("TunnelEndPoint", true, 17212, true, true),
                EndPoint("TunnelEndPoint", true, 17213, false, false));
            CommTunnelSrv srv = new CommTunnelSrv();
            srv.Start();

            TcpClient b = Connect(17212);
            TcpClient other = Connect(17213);
            Peer.Send(b, "b1");
            Peer.Send(other, "x");
            // b1 is sent before A connects, and the test expects the relay to hold it for A; the x
            // sent by the To-false endpoint must never arrive.
            Thread.Sleep(300);
            TcpClient a = Connect(17211);
            Assert.Equal("b1", Peer.Read(a, 2));

            Peer.Send(a, "a1");
            Assert.Equal("a1", Peer.Read(b, 2));
            Peer.Send(b, "b2");
            Assert.Equal("b2", Peer.Read(a, 2));
            AssertNothingMore(a);
            AssertNothingMore(other);

            srv.Stop();
            a.Close();
            b.Close();
            other.Close();
        }

        [Fact]
        public void ReopensALinkWhoseServerComesUpLaterAndSendsItThePendingData()
        {
            WriteConfig("ASCII", Link("EndPointMaster", true, 17221), "",
                EndPoint("TunnelEndPoint", false, 17222, true, true));
            CommTunnelSrv srv = new CommTunnelSrv();
            srv.Start();
            TcpClient a = Connect(17221);
            Peer.Send(a, "a1");
            // The B link is a client with no server yet, so the 1.5 s pause lets its first connect
            // fail before the listener appears; the test then expects a retry that delivers the
            // held a1.
            Thread.Sleep(1500);

            TcpListener listener = Listen(17222);
            TcpClient b = Accept(listener);
            Assert.Equal("a1", Peer.Read(b, 2));

            srv.Stop();
            a.Close();
            b.Close();
            listener.Stop();
        }

        [Fact]
        public void SlaveGetsPendingAndFromDataButSendsNothingUnlessMarkedTo()
        {
            // The slave is To false and From true: it receives B's data, but nothing it sends is
            // relayed.
            WriteConfig("ASCII", Link("EndPointMaster", true, 17231),
                EndPoint("EndPointSlave", true, 17232, false, true),
                EndPoint("TunnelEndPoint", true, 17233, true, true));
            CommTunnelSrv srv = new CommTunnelSrv();
            srv.Start();

            TcpClient b = Connect(17233);
            Peer.Send(b, "b0");
            Thread.Sleep(300);
            TcpClient slave = Connect(17232);
            Assert.Equal("b0", Peer.Read(slave, 2));
            Peer.Send(b, "b1");
            Assert.Equal("b1", Peer.Read(slave, 2));

            TcpClient a = Connect(17231);
            // A connects late and must still get both held chunks in order, b0 then b1, even
            // though the slave already received them.
            Assert.Equal("b0b1", Peer.Read(a, 4));
            Peer.Send(slave, "s1");
            Thread.Sleep(300);
            Peer.Send(a, "a1");
            Assert.Equal("a1", Peer.Read(b, 2));
            // s1 from the slave must not have reached B.
            AssertNothingMore(b);

            Peer.Send(b, "b2");
            Assert.Equal("b2", Peer.Read(slave, 2));
            Assert.Equal("b2", Peer.Read(a, 2));

            srv.Stop();
            a.Close();
            b.Close();
            slave.Close();
        }

        [Fact]
        public void ABLinkThatCannotBeMadeIsSkippedAndTheOthersRelayAndReopen()
        {
            // The first B endpoint has no LinkData element, so its LinkData is null; the test
            // expects it to be skipped while the second one still relays and reopens.
            WriteConfig("ASCII", Link("EndPointMaster", true, 17271), "",
                "<TunnelEndPoint><To>true</To><From>true</From></TunnelEndPoint>",
                EndPoint("TunnelEndPoint", false, 17272, true, true));
            CommTunnelSrv srv = new CommTunnelSrv();
            srv.Start();
            TcpClient a = Connect(17271);
            Thread.Sleep(300);

            TcpListener listener = Listen(17272);
            TcpClient b = Accept(listener);
            Peer.Send(a, "a1");
            Assert.Equal("a1", Peer.Read(b, 2));

            srv.Stop();
            AssertClosedByRelay(a);
            AssertClosedByRelay(b);
            a.Close();
            b.Close();
            listener.Stop();
        }

        [Fact]
        public void LogsStatusChangesAndDataInTheViewFormat()
        {
            File.Delete(LogPath);
            WriteConfig("Hex", Link("EndPointMaster", true, 17241), "");
            CommTunnelSrv srv = new CommTunnelSrv();
            srv.Start();
            TcpClient a = Connect(17241);
            Thread.Sleep(300);
            a.GetStream().Write(new byte[] { 0x01, 0xAB }, 0, 2);
            // Polls until the line appears, because the relay writes it some time after the bytes
            // arrive.
            Peer.WaitUntil(() => File.Exists(LogPath) && ReadLog().Contains("EPA Rec: 01 AB"), "the data in the log");
            srv.Stop();
            a.Close();

            // Each expected line starts with the day as dd-MM-yyyy and ends with the message, and
            // the Hex format turns 0x01, 0xAB into 01 AB.
            string today = DateTime.Now.ToString("dd-MM-yyyy");
            string[] lines = File.ReadAllLines(LogPath);
            Assert.Contains(lines, l => l.StartsWith(today) && l.EndsWith("Endpoint A Master Connected"));
            Assert.Contains(lines, l => l.StartsWith(today) && l.EndsWith("EPA Rec: 01 AB"));
        }

        [Fact]
        public void ASettingsFileThatCannotBeParsedIsLoggedAndOpensNoLink()
        {
            File.Delete(LogPath);
            // The root element is never closed, so deserializing fails; Start is expected to log
            // an error containing XML and open no listener on 17251.
            File.WriteAllText(HelpFunction.GetDefaultConfigFilePath(),
                "<TunnelConfig xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">" + Link("EndPointMaster", true, 17251));
            new CommTunnelSrv().Start();

            // A refused connect throws SocketException, which shows that no master link was
            // opened.
            Assert.Throws<SocketException>(() => Connect(17251));
            Assert.Contains("XML", File.ReadAllText(LogPath));
        }

        [Fact]
        public void ServiceStartRelaysAndStopClosesEveryLink()
        {
            WriteConfig("ASCII", Link("EndPointMaster", true, 17261), "",
                EndPoint("TunnelEndPoint", true, 17262, true, true));
            TunnelSrv service = new TunnelSrv();
            ProjectInstaller installer = new ProjectInstaller();
            Assert.Equal("CommTunnelService", service.ServiceName);
            // The installer must register under the same name that the service reports.
            Assert.Contains(installer.Installers.Cast<System.Configuration.Install.Installer>(), i => (i as System.ServiceProcess.ServiceInstaller)?.ServiceName == service.ServiceName);

            // OnStart and OnStop are protected, so reflection calls them the way the service
            // controller would.
            typeof(TunnelSrv).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { new string[0] });
            TcpClient a = Connect(17261);
            TcpClient b = Connect(17262);
            Thread.Sleep(300);
            Peer.Send(a, "a1");
            Assert.Equal("a1", Peer.Read(b, 2));

            typeof(TunnelSrv).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
            AssertClosedByRelay(a);
            AssertClosedByRelay(b);
            a.Close();
            b.Close();
        }
    }
}
