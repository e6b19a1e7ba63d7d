using System;
using CommOp.Data;

namespace CommOp
{
    /// <summary>
    /// Base of the links: keeps the link status and raises the events of ICommunicateLayer.
    /// </summary>
    public abstract class CommLayerBase : ICommunicateLayer
    {
        public event DataReceivedEventHandler DataReceived;
        public event LinkStatusChangedHandler LinkStatusChanged;

        protected LinkData mLinkData;
        protected byte[] mData;
        protected DataSentInfo mDataSentInfo = new DataSentInfo();

        private LinkStatus mLinkStatus = LinkStatus.Disconnected;
        private readonly object mStatusLock = new object();

        /// <summary>
        /// Creates the TCP client link for a TcpClientData and the TCP server link for a
        /// TcpServerData. The link is not opened.
        /// </summary>
        public static ICommunicateLayer CreateCommunicateObject(LinkData data)
        {
            if (data is TcpClientData)
            {
                return new CommLayer_TCPClient();
            }
            if (data is TcpServerData)
            {
                return new CommLayer_TCPServer();
            }
            throw new ArgumentException("Unknown link data: " + data);
        }

        /// <summary>
        /// Milliseconds to wait after each byte on Write; 0 writes all bytes at once.
        /// </summary>
        public int PacingBetweenBytes { get; set; }

        public bool HasPacingBetweenBytes
        {
            get { return PacingBetweenBytes > 0; }
        }

        public LinkStatus LinkStatus
        {
            get { return mLinkStatus; }
        }

        public abstract void Open();
        public abstract void OpenWithPara(LinkData data);
        public abstract void Close();
        public abstract void Write(byte[] buffer, int offset, int count);
        public abstract bool IsConnected { get; }

        /// <summary>
        /// Records the status and raises LinkStatusChanged when it differs from the last one, so
        /// a closed client whose pending receive reports Disconnected again raises no event. The
        /// event is raised under the lock: when Close returns, its Disconnected has been handled.
        /// </summary>
        protected void ChangeLinkStatus(LinkStatus status)
        {
            lock (mStatusLock)
            {
                if (mLinkStatus == status)
                {
                    return;
                }
                mLinkStatus = status;

                LinkStatusChangedHandler handler = LinkStatusChanged;
                if (handler != null)
                {
                    handler(this, new LinkStatusChangeEventArgs(status));
                }
            }
        }

        protected void MyDataReceived(object sender, DataReceivedEventArgs e)
        {
            DataReceivedEventHandler handler = DataReceived;
            if (handler != null)
            {
                handler(sender, e);
            }
        }
    }

    /// <summary>
    /// Adds up the bytes a link has sent.
    /// </summary>
    public class DataSentInfo
    {
        private long mTotal;

        public void AddData(int count)
        {
            mTotal += count;
        }
    }
}
