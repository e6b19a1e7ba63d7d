using System.Collections;
using System.IO;
using System.Xml.Serialization;
using CommOp.Data;

namespace CommTunnel
{
    /// <summary>
    /// One side-B endpoint, or endpoint A's slave. To: data received on this endpoint is sent
    /// across. From: this endpoint gets the data from across.
    /// </summary>
    public class TunnelEndPoint
    {
        public LinkData LinkData;
        public bool To;
        public bool From;
    }

    /// <summary>
    /// The settings in CommTunnelPro.cfg, an XML file read with XmlSerializer.
    /// </summary>
    public class TunnelConfig
    {
        public emViewFormat ViewFormat;
        public LinkData EndPointMaster;
        /// <summary>
        /// Null when the file has none.
        /// </summary>
        public TunnelEndPoint EndPointSlave;
        [XmlArrayItem(typeof(TunnelEndPoint))]
        public ArrayList Endpoint2 = new ArrayList();

        /// <summary>
        /// Set by Start and Stop; not part of the file.
        /// </summary>
        [XmlIgnore]
        public bool IsStarted;

        /// <summary>
        /// Throws when the file can't be read or parsed, leaving the settings as they were.
        /// </summary>
        public void Load(string path)
        {
            TunnelConfig config;
            using (FileStream stream = File.OpenRead(path))
            {
                config = (TunnelConfig)new XmlSerializer(typeof(TunnelConfig)).Deserialize(stream);
            }

            ViewFormat = config.ViewFormat;
            EndPointMaster = config.EndPointMaster;
            EndPointSlave = config.EndPointSlave;
            Endpoint2 = config.Endpoint2;
        }
    }
}
