using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Windows.Forms;
using CommOp;

namespace CommOp
{
	/// <summary>
	/// Summary description for TCPClient.
	/// </summary>
    /// 
    /// <remarks>
    /// 通过代码添加的事件
    /// http://msdn2.microsoft.com/zh-cn/library/7w91kfcx.aspx
    /// 
    /// http://msdn2.microsoft.com/zh-cn/library/system.net.sockets.socket.aspx
    /// </remarks>
    /// 
	internal class CommLayer_TCPClient : CommLayerBase
	{
        public string Host;
        public int Port;

		public CommLayer_TCPClient()
		{
            Host = "127.0.0.1";
            Port = 13000;
		}


        private IAsyncResult mResult;
        public AsyncCallback mCallBack;
        public Socket mClientSocket;


        /// 
        /// preconditions:
        ///   All parameters have these expectations from you. If your method provides guarantees above and beyond these, it should be documented.
        ///   buffer is not null
        ///   offset >= 0
        ///   count is a reasonable value
        /// postconditions:
        ///   Write() will only return once it has processed at least one byte of data from buffer.
        /// exceptions:
        ///   IOException if an I/O error occurs
        ///   
        /// <remarks>
        /// Socket.Send 方法
        /// http://msdn2.microsoft.com/zh-cn/library/system.net.sockets.socket.send.aspx
        /// </remarks>
        ///  
        public override void Write(byte[] buffer, int offset, int count)
        {
            // The socket must already be connected or this constructor throws. The stream does not
            // own the socket, so it never closes mClientSocket.
            NetworkStream stream = new NetworkStream(this.mClientSocket);

            if (HasPacingBetweenBytes)
            {
                // Send them one at a time with a pause b/w each one.
                for (int i = 0; i < count; ++i)
                {
                    // Each byte is its own write followed by a pause, so 100 bytes mean 100 pauses
                    // on the caller's thread, the last one after the final byte.
                    stream.Write(buffer, offset + i, 1);
                    System.Threading.Thread.Sleep(this.PacingBetweenBytes);
                 }
             }
             else
             {
                // Send them all at once.
                 stream.Write(buffer, offset, count);
             }
             stream.Flush();

            //data sent info
            mDataSentInfo.AddData(count);
        }


        /// <summary>
        /// Opens this Client instance.
        /// </summary>
        public override void Open()
        {
            // This only starts an asynchronous connect. Open returns before the link is up, and
            // the outcome is reported through ChangeLinkStatus from OnConnected.
            Connect(Host, Port);
        }


        /// <summary>
        /// Opens this Client instance with Specified parameters.
        /// </summary>
        public override void OpenWithPara(CommOp.Data.LinkData data)
        {
           this.mLinkData = data;
           
           // Throws InvalidCastException unless data is a TcpClientData.
           CommOp.Data.TcpClientData linkData = (CommOp.Data.TcpClientData)mLinkData;

           this.Host = linkData.Ip;
           this.Port = linkData.Port;

           // Throws FormatException before any socket is created when Host is not a literal IP
           // address; host names are not resolved.
           IPEndPoint serverAddress = new IPEndPoint(IPAddress.Parse(Host), Port);

           Open();
        }

        /// <summary>
        /// Closes this Client instance.
        /// </summary>
        public override void Close()
        {
            // mClientSocket is null before the first Open. Closing while a receive is pending
            // makes EndReceive throw ObjectDisposedException in OnDataReceived, which reports
            // Disconnected as well.
            if (mClientSocket != null)
            {
                mClientSocket.Close();
            }
           
             // Set the link status
            ChangeLinkStatus(LinkStatus.Disconnected);
        }

        /// 
        /// preconditions:
        ///   <none/>
        /// postconditions:
        ///   If true, meaningful communication can be done.
        ///   A true value does not guarantee the connection is actually tested at the time of the call. It is possible that the connection will not have completed or could have been broken at some time between the call to and call to IsConnected.
        /// 
        /// <remarks>
        /// Socket.Connected 属性
        /// http://msdn2.microsoft.com/zh-cn/library/system.net.sockets.socket.connected.aspx
        /// </remarks>
        /// 
        public override bool IsConnected
        {
            get
            {
                bool bValue = false;

                if (mClientSocket != null)
                {
                    bValue = mClientSocket.Connected;
                }

                return bValue;
            }
        }





        /// <summary>
        /// Connect callback on a socket thread. It reports the resulting status and starts the
        /// receive loop only when connected; a failed connect reports Disconnected.
        /// </summary>
        public void OnConnected(IAsyncResult asyn)
        {
            try
            {
                LinkStatus realStatus = mClientSocket.Connected ? LinkStatus.Connected : LinkStatus.Disconnected;

                //Calling EndConnect with the asynchronous state object is important
                //to release the resources held by the asynchronous connect operation.
                //If the remote host closes the Socket connection, EndConnect will return normally.
                mClientSocket.EndConnect(asyn);


                ChangeLinkStatus(realStatus);


                if (mClientSocket.Connected)
                {
                    WaitForData();
                }
            }
            catch (Exception)
            {
                ChangeLinkStatus(LinkStatus.Disconnected);
            }
        }

        //Create the client socket and connect to the server
        bool Connect(string Ip, int Port)
        {
            bool bValue = false;
            try
            {
                // A socket from an earlier Open is closed before it is replaced.
                if (mClientSocket != null)
                {
                    mClientSocket.Close();
                }

                //TCP with the IPv4 scheme
                mClientSocket = new Socket(AddressFamily.InterNetwork, 
                    SocketType.Stream, ProtocolType.Tcp);

                //server adress
                IPAddress serverAddress = IPAddress.Parse(Ip);
                IPEndPoint remoteEP = new IPEndPoint(serverAddress, Port);

                //LinkStatus.Connecting
                ChangeLinkStatus(LinkStatus.Connecting);

                //Callback mothed: OnConnected
                mClientSocket.BeginConnect(remoteEP, new AsyncCallback(OnConnected), mClientSocket);
            }
            catch (SocketException se)
            {
                string str;
                str = "\nConnection failed. Please make sure the server is running.\n" + se.Message;

                MessageBox.Show(str);

                bValue = false;
            }

            return bValue;
        }



        public void WaitForData()
        {
            try
            {
                if (mCallBack == null)
                {
                    mCallBack = new AsyncCallback(OnDataReceived);
                }
                SocketPacket theSocPkt = new SocketPacket();
                theSocPkt.thisSocket = mClientSocket;
                // Start listening to the data asynchronously
                mResult = mClientSocket.BeginReceive(theSocPkt.dataBuffer,
                                                        0, theSocPkt.dataBuffer.Length,
                                                        SocketFlags.None,
                                                        mCallBack,
                                                        theSocPkt);
            }
            catch (SocketException se)
            {
                MessageBox.Show(se.Message);
            }

        }




        /// <summary>
        /// State handed through BeginReceive: the socket to end the receive on and the buffer that
        /// receive fills.
        /// </summary>
        public class SocketPacket
        {
            public System.Net.Sockets.Socket thisSocket;
            /// <summary>
            /// This caps one DataReceived chunk at 1024 bytes. TCP keeps no message boundaries, so
            /// 3000 bytes sent at once may arrive as 1024, 1024 and 952, or split otherwise.
            /// </summary>
            public byte[] dataBuffer = new byte[1024];
        } 

        public void OnDataReceived(IAsyncResult asyn)
        {
            try
            {
                SocketPacket theSocPkt = (SocketPacket)asyn.AsyncState;
                int iRx = theSocPkt.thisSocket.EndReceive(asyn);
                // EndReceive returns 0 when the peer has shut down its side of the connection.
                if (iRx > 0)
                {
                    // Copy only the amount that we received
                    this.mData = new Byte[iRx];
                    Array.Copy(theSocPkt.dataBuffer, mData, iRx);


                    MyDataReceived(this, new DataReceivedEventArgs(mData));

                    WaitForData();
                }
                else
                {
                    // The remote host closed the connection.
                    mClientSocket.Close();
                    // Turns the zero-byte read into a SocketException so the handler below reports
                    // Disconnected.
                    throw new SocketException((int)SocketError.ConnectionReset); 
                }

            }
            catch (ObjectDisposedException)
            {
                // The connection was broken or lost.
                ChangeLinkStatus(LinkStatus.Disconnected);
            }
            catch (SocketException se)
            {
                // This runs on the callback thread, which stays blocked until the box is
                // dismissed.
                MessageBox.Show(se.Message);
                ChangeLinkStatus(LinkStatus.Disconnected);
            }
        }





	}
}
