using System.ServiceProcess;

namespace CommTunnelService
{
    /// <summary>
    /// The Windows service: OnStart starts the relay and OnStop closes every link.
    /// </summary>
    public class TunnelSrv : ServiceBase
    {
        public const string cServiceName = "CommTunnelService";

        private CommTunnelSrv mSrv = new CommTunnelSrv();

        public TunnelSrv()
        {
            this.ServiceName = cServiceName;
        }

        protected override void OnStart(string[] args)
        {
            mSrv.Start();
        }

        protected override void OnStop()
        {
            mSrv.Stop();
        }
    }
}
