/*
 * Exercises the TCP client and server links over loopback. Each test builds its links through the
 * factory, waits on their recorded status events and received bytes, then closes them. Link stores
 * statuses and bytes under locks because the events may arrive on other threads while the test
 * thread polls. Each test uses its own port.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CommOp;
using CommOp.Data;
using Xunit;

namespace CommTunnel.Tests
{
    /// <summary>
    /// The links as the tunnel makes them, through CreateCommunicateObject. Each link is closed
    /// before its peer, so the client never shows its MessageBox.
    /// </summary>
    public class CommOpTests
    {
        class Link
        {
            public ICommunicateLayer Layer;
            public List<LinkStatus> Statuses = new List<LinkStatus>();
            public List<byte> Received = new List<byte>();

            public Link(LinkData data)
            {
                // The handlers are attached before OpenWithPara, so the first status, Connecting
                // or Listening, is not missed.
                Layer = CommLayerBase.CreateCommunicateObject(data);
                Layer.LinkStatusChanged += (s, e) => { lock (Statuses) Statuses.Add(e.Status); };
                Layer.DataReceived += (s, e) => { lock (Received) Received.AddRange(e.Data); };
                Layer.OpenWithPara(data);
            }

            public LinkStatus Last
            {
                // Before any event has been recorded, LastOrDefault yields Disconnected, the
                // enum's zero value.
                get { lock (Statuses) return Statuses.LastOrDefault(); }
            }

            public string Text
            {
                // Decodes everything received so far, so the text grows as chunks arrive; tests
                // wait until it is complete before comparing.
                get { lock (Received) return Encoding.ASCII.GetString(Received.ToArray()); }
            }

            public void Write(string text)
            {
                byte[] data = Encoding.ASCII.GetBytes(text);
                Layer.Write(data, 0, data.Length);
            }
        }

        static Link Server(int port)
        {
            return new Link(new TcpServerData { Port = port });
        }

        static Link Client(int port)
        {
            return new Link(new TcpClientData { Ip = "127.0.0.1", Port = port });
        }

        /// <summary>
        /// The server is closed only once it has seen its client go, or its receive callback
        /// would free the client's slot after Close cleared the list.
        /// </summary>
        static void CloseClientThenServer(Link client, Link server)
        {
            client.Layer.Close();
            Peer.WaitUntil(() => server.Last == LinkStatus.Listening, "server listening again");
            server.Layer.Close();
        }

        [Fact]
        public void ClientAndServerConnectAndCarryBytesBothWays()
        {
            Link server = Server(17101);
            Link client = Client(17101);
            // Both sides are waited on, since each link raises its own events independently of the
            // other.
            Peer.WaitUntil(() => client.Last == LinkStatus.Connected && server.Last == LinkStatus.Connected, "connect");

            client.Write("to server");
            server.Write("to client");
            Peer.WaitUntil(() => server.Text == "to server" && client.Text == "to client", "data");

            Assert.True(client.Layer.IsConnected && server.Layer.IsConnected);
            // The client must raise exactly Connecting then Connected, while the server is checked
            // only at its first and last status.
            Assert.Equal(new[] { LinkStatus.Connecting, LinkStatus.Connected }, client.Statuses.ToArray());
            Assert.Equal(LinkStatus.Listening, server.Statuses.First());
            Assert.Equal(LinkStatus.Connected, server.Statuses.Last());
            CloseClientThenServer(client, server);
        }

        [Fact]
        public void ClientWithNoServerReportsDisconnected()
        {
            Link client = Client(17102);
            Peer.WaitUntil(() => client.Last == LinkStatus.Disconnected, "Disconnected");
            Assert.False(client.Layer.IsConnected);
        }

        [Fact]
        public void ServerListensAgainWhenItsClientGoesAway()
        {
            Link server = Server(17103);
            Link first = Client(17103);
            Peer.WaitUntil(() => server.Last == LinkStatus.Connected, "first client");
            // Closing the first client must bring the server back to Listening, and the next wait
            // checks this before a second client uses the same port.
            first.Layer.Close();
            Peer.WaitUntil(() => server.Last == LinkStatus.Listening, "listening again");

            Link second = Client(17103);
            Peer.WaitUntil(() => second.Last == LinkStatus.Connected && server.Last == LinkStatus.Connected, "second client");
            second.Write("again");
            Peer.WaitUntil(() => server.Text == "again", "data from the second client");
            CloseClientThenServer(second, server);
        }

        [Fact]
        public void PacedWritesArriveWholeAndInOrder()
        {
            Link server = Server(17104);
            Link client = Client(17104);
            Peer.WaitUntil(() => client.Last == LinkStatus.Connected && server.Last == LinkStatus.Connected, "connect");
            ((CommLayerBase)server.Layer).PacingBetweenBytes = 2;
            ((CommLayerBase)client.Layer).PacingBetweenBytes = 2;

            string text = "0123456789abcdefghijklmnopqrstuvwxyz";
            client.Write(text);
            server.Write(text);
            // Waiting on length and then asserting equality makes a reordered or altered byte fail
            // as a mismatch rather than as a timeout.
            Peer.WaitUntil(() => server.Text.Length == text.Length && client.Text.Length == text.Length, "paced data");
            Assert.Equal(text, server.Text);
            Assert.Equal(text, client.Text);
            CloseClientThenServer(client, server);
        }
    }
}
