using System.Xml.Serialization;

namespace CommOp.Data
{
    /// <summary>
    /// Parameters of a link; the type picks the link CommLayerBase.CreateCommunicateObject creates.
    /// </summary>
    [XmlInclude(typeof(TcpClientData)), XmlInclude(typeof(TcpServerData))]
    public abstract class LinkData
    {
    }

    public class TcpClientData : LinkData
    {
        public string Ip;
        public int Port;
    }

    public class TcpServerData : LinkData
    {
        public int Port;
    }
}
