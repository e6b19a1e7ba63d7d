/*
 * Declares the link contract that the tunnel and the tests use: the four link states, the two
 * event delegates with their argument types, and the interface that CommLayerBase implements.
 */
using System;

namespace CommOp
{
    public enum LinkStatus
    {
        Disconnected,
        Connecting,
        Connected,
        /// <summary>
        /// Listening is the server link's state while it waits for a client, and the tests expect a
        /// server to return to it once its client leaves.
        /// </summary>
        Listening
    }

    public delegate void DataReceivedEventHandler(object sender, DataReceivedEventArgs e);
    public delegate void LinkStatusChangedHandler(object sender, LinkStatusChangeEventArgs e);

    public class DataReceivedEventArgs : EventArgs
    {
        public DataReceivedEventArgs(byte[] data)
        {
            Data = data;
        }

        /// <summary>
        /// The array reference passed to the constructor is stored as is.
        /// </summary>
        public byte[] Data { get; private set; }
    }

    public class LinkStatusChangeEventArgs : EventArgs
    {
        public LinkStatusChangeEventArgs(LinkStatus status)
        {
            Status = status;
        }

        public LinkStatus Status { get; private set; }
    }

    /// <summary>
    /// A link that opens, writes bytes and raises DataReceived and LinkStatusChanged.
    /// </summary>
    public interface ICommunicateLayer
    {
        event DataReceivedEventHandler DataReceived;
        event LinkStatusChangedHandler LinkStatusChanged;

        void Open();
        void OpenWithPara(CommOp.Data.LinkData data);
        void Close();
        void Write(byte[] buffer, int offset, int count);
        bool IsConnected { get; }
        LinkStatus LinkStatus { get; }
    }
}
