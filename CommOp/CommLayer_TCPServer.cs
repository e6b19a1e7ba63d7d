using System;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Collections; 
using CommOp;

namespace CommOp
{
	/// <summary>
	/// Summary description for TCPServer.
	/// </summary>
	internal class CommLayer_TCPServer : CommLayerBase 
    {
        private Socket mMainSocket;
        /// <summary>
        /// Synchronized because accept and receive callbacks use it on socket threads while Write
        /// and Close run on the caller's thread. Slots are set to null rather than removed, so
        /// client number n stays at index n - 1.
        /// </summary>
        private ArrayList mWorkerSocketList = ArrayList.Synchronized(new ArrayList());
        private int mClientCount = 0;
        //The call back function that executes when a connection to a client happens
        public AsyncCallback mWorkerCallBack;

  
        public CommLayer_TCPServer()
		{
		}




        private int mPort;
        private bool Connect()
        {
            bool bValue = false;
            try
            {
                //TCP with the IPv4 scheme
                mMainSocket = new Socket(AddressFamily.InterNetwork,
                    SocketType.Stream, ProtocolType.Tcp);
                
                //bind
                IPEndPoint serverEP = new IPEndPoint(IPAddress.Any, mPort);
                // Bind throws SocketException while the port is still bound, which is why Open
                // closes an existing listener first.
                mMainSocket.Bind(serverEP);

                //Start listening with a backlog of 4 pending connections
                mMainSocket.Listen(4);

                //Wait for connection
                mMainSocket.BeginAccept(new AsyncCallback(OnClientConnect), null);

                bValue = true;

                ChangeLinkStatus(LinkStatus.Listening);
            }
            catch (SocketException se)
            {
                bValue = false;
                throw se;
            }
            
            return bValue;
        }

        public override bool IsConnected
        {
            get
            {
                return this.LinkStatus == LinkStatus.Connected;

            }
        }

        /// <summary>
        /// Occurs when a connection has been accepted by the socket.
        /// AsyncCallback
        /// </summary>
        /// <param name="asyn"></param>
        public void OnClientConnect(IAsyncResult asyn)
        {
            try
            {
                //the client connected successfully and retrieve that client's socket.
                Socket clientSocket = mMainSocket.EndAccept(asyn);

                // The incremented count is the new client's 1-based number, one more than its list
                // index. It is reset only in CloseSockets, so the second client after a disconnect
                // is number 2 at index 1.
                Interlocked.Increment(ref mClientCount);

                // Add the workerSocket reference to our ArrayList 
                this.mWorkerSocketList.Add(clientSocket);

                // Receiving starts before Connected is reported, so DataReceived can fire first.
                WaitForData(clientSocket, mClientCount);

                //LinkStatus.Connected
                ChangeLinkStatus(LinkStatus.Connected);


                //Close the main server socket.
                mMainSocket.Close();
            }
            catch(ObjectDisposedException e)
            {
                // EndAccept throws this when Close disposed the listener while the accept was
                // pending; it is only logged.
                Debugger.Log(0, "1", "\n OnClientConnection: Socket has been closed\n" + e.Message );
            }
            catch(SocketException se)
            {
                throw se;
            }
        }




        // Start waiting for data from the client
        public void WaitForData(Socket soc, int clientNumber)
        {
            try
            {
                if (mWorkerCallBack == null)
                {
                    mWorkerCallBack = new AsyncCallback(OnDataReceived);
                }
                SocketPacket theSocPkt = new SocketPacket(soc, clientNumber);

                soc.BeginReceive(theSocPkt.dataBuffer, 0, theSocPkt.dataBuffer.Length,
                    SocketFlags.None,
                    mWorkerCallBack,
                    theSocPkt);
            }
            catch (SocketException se)
            {
                throw se;
            }

        }




        // Client information class
        public class SocketPacket
        {
            // Constructor which takes a Socket and a client number
            public SocketPacket(Socket socket, int clientNumber)
            {
                m_currentSocket = socket;
                m_clientNumber  = clientNumber;
            }
            public System.Net.Sockets.Socket m_currentSocket;
            public int m_clientNumber;

            public byte[] dataBuffer = new byte[1024];
        }


        // This the call back function which will be invoked when the socket
        // detects any client writing of data on the stream
        public void OnDataReceived(IAsyncResult asyn)
        {
            SocketPacket theSocPkt = (SocketPacket)asyn.AsyncState;
            try
            {
                int iRx = theSocPkt.m_currentSocket.EndReceive(asyn);
                if (iRx > 0)
                {
                    this.mData = new Byte[iRx];
                    Array.Copy(theSocPkt.dataBuffer, this.mData, iRx);

                    // The next receive is posted only after the handlers return, so chunks are
                    // delivered in order on a socket callback thread.
                    this.MyDataReceived(this, new DataReceivedEventArgs(mData));

                    WaitForData(theSocPkt.m_currentSocket, theSocPkt.m_clientNumber);
                }
                else
                {
                    // The remote host closed the connection.
                    throw new SocketException((int)SocketError.ConnectionReset);
                }
            }
            catch(ObjectDisposedException e)
            {
                // Reached when Close disposed the worker socket during a pending receive;
                // CloseSockets has already set Disconnected.
                Debugger.Log(0, "1", "\nOnDataReceived: Socket has been closed\n" + e.Message);
            }
            catch (SocketException se)
            {

                // The zero-byte read thrown above and a real reset by the peer take this same path.
                if (se.ErrorCode == (int)SocketError.ConnectionReset)
                {
                    // Closes and frees the client's slot, then Connect builds a new listener on mPort
                    // so the next client can connect.

                    //Set the null statue and wait new connection. 
                    theSocPkt.m_currentSocket.Close();
                    this.mWorkerSocketList[theSocPkt.m_clientNumber - 1] = null;


                    //This BeginAccept Method, Only support for one connection
                    // If there is a error connection befor, this method will listen continue
                    // wariting new connection.
                    Connect();
                }
                else
                {
                    // Any other receive error ends the link; its owner reopens it.
                    ChangeLinkStatus(LinkStatus.Disconnected);
                }

            }
            
        }
  




        public override void Open()
        {
            if (mMainSocket != null)
            {
                Close();
            }
            
            try
            {
                // Connect returns true or throws, so Listening is set whenever it returns.
                if (Connect())
                {
                    ChangeLinkStatus(LinkStatus.Listening);
                }
            }
            catch (SocketException se)
            {
                throw se;
            }
        }

        public override void OpenWithPara(CommOp.Data.LinkData data)
        {
            mLinkData = data;

            CommOp.Data.TcpServerData linkData = (CommOp.Data.TcpServerData)mLinkData;

            mPort = linkData.Port;

            Open();
        }

        //Close all sockets including the listening socket and the connected sockets.
        private void CloseSockets()
        {
            if (mMainSocket != null)
            {
                mMainSocket.Close();
            }
            

            //close the connected socket.
            Socket workerSocket = null;
            for (int i = 0; i < mWorkerSocketList.Count; i++)
            {
                workerSocket = (Socket)mWorkerSocketList[i];
                if (workerSocket != null)
                {
                    workerSocket.Close();
                }
            }

            //clear the list
            mWorkerSocketList.Clear();
            // Reset together with the cleared list so the next client is number 1 at index 0
            // again.
            mClientCount = 0;


            ChangeLinkStatus(LinkStatus.Disconnected);
        }


        public override void Close()
        {
            CloseSockets();
        }


        public override void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                byte[] data = new Byte[count];
                // Copied once so every connected client gets the same bytes starting at offset.
                Array.Copy(buffer, offset, data, 0, count);

                Socket workerSocket = null;
                for (int i = 0; i < this.mWorkerSocketList.Count; i++)
                {
                    workerSocket = (Socket)this.mWorkerSocketList[i];
                    if (workerSocket != null)
                    {
                        if (workerSocket.Connected)
                        {
                            if (HasPacingBetweenBytes)
                            {
                                // With several clients the pauses add up client after client,
                                // blocking the caller throughout.
                                byte[] xBuf = new byte[1];
                                // Send them one at a time with a pause b/w each one.
                                for (int cntr = 0; cntr < count; ++cntr)
                                {
                                    xBuf[0] = data[cntr];
                                    workerSocket.Send(xBuf);
                                    System.Threading.Thread.Sleep(this.PacingBetweenBytes);
                                }
                            }
                            else
                            {
                                workerSocket.Send(data);
                            }
                        }
                    }
                }
               
            }
            catch(SocketException se)
            {
                // Rethrown before the count below is added. That count is added once per call, not
                // once per client.
                throw se;
            }

            //data sent info
            mDataSentInfo.AddData(count);
        }


   
	}
}
