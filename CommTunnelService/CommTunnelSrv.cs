/*
 * Relays bytes between an A side, made of a master link and an optional slave link, and any number
 * of B links, all built from a TunnelConfig read from a file. Bytes from A go into a shared A
 * buffer and are written to every connected B link marked From. Bytes from B links marked To go
 * into a B buffer that is flushed to the master. Each buffer is cleared only after a write has
 * taken it, so data waits while its target is down. Start must run first, because it loads the
 * config, creates the buffers, opens the links and starts a reconnect timer; Stop closes them all.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Timers;
using CommTunnel;
using CommOp;
using CommOp.Data;


namespace CommTunnelService
{
    public class CommTunnelSrv
    {

        #region Declear

        

        private delegate void _UpdateLog(string txt);
        

        #endregion


        #region Attribute
        /// <summary>
        /// Start loads this again on every call, and its Endpoint2 list is indexed in step with
        /// mEP2, so entry i configures link i.
        /// </summary>
        TunnelConfig mConfig = new TunnelConfig();

        /// <summary>
        /// A-side master link; its status right after opening sets IsStarted, and it is the only
        /// target whose write clears the B buffer.
        /// </summary>
        private ICommunicateLayer mEPMaster = null;
        private ICommunicateLayer mEPSlave = null;
        /// <summary>
        /// B links, one slot per Endpoint2 entry; a slot is null when creating its link threw.
        /// </summary>
        private ICommunicateLayer[] mEP2 = null;

        /// <summary>
        /// Bytes from A that no B link has taken yet. Start recreates it empty, so bytes pending
        /// from an earlier run are dropped.
        /// </summary>
        private ArrayList EP1DataBuffer;
        /// <summary>
        /// Bytes from B links marked To that the master has not yet received.
        /// </summary>
        private ArrayList EP2DataBuffer;

        private System.Timers.Timer  timer1;

        
        /// <summary>
        /// Defaults to the file in the assembly folder; Load replaces it when the command line has
        /// -f.
        /// </summary>
        private string mConfigureFile = HelpFunction.GetDefaultConfigFilePath();

        public SPT.Common.DataListView mMyListView;
        

        #endregion

        #region Methods

        public CommTunnelSrv()
        {
        }
        /// <summary>
        /// Every argument is scanned, so with several -f options the last one followed by a value
        /// wins, and a trailing -f with nothing after it is ignored. For example, "-c -f a.cfg"
        /// sets the path to a.cfg, and "-F" matches too because of ToLower.
        /// </summary>
        void Load()
        {
            string[] sArgs = Environment.GetCommandLineArgs();

            for (int i=0;i<sArgs.Length;i++)
            {
                if (sArgs[i].ToLower() == "-f" && i<sArgs.Length-1)
                {
                    mConfigureFile = sArgs[i+1];
                }
            }

            // The path is logged before loading, so a load that throws still leaves the file name
            // in the log.
            Program.log.Log(this.mConfigureFile);

            mConfig.Load(this.mConfigureFile);
        }
        
        /// <summary>
        /// Synchronized locks on the instance, so Start, Stop and timer ticks never overlap. Any
        /// exception skips the remaining setup and ends in Stop, which closes whatever was already
        /// opened.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Start()
        {

            try
            {
                Load();


                // The buffers are created before any link is opened, because the data and status
                // handlers read them.
                this.EP1DataBuffer = new ArrayList();
                this.EP2DataBuffer = new ArrayList();

                // Links from a previous run are closed and dropped before new ones are built from
                // the reloaded config.
                if (mEPMaster != null)
                {
                    if (mEPMaster.IsConnected == true) //先关闭串口
                    {
                        this.mEPMaster.Close();
                    }

                    this.mEPMaster = null;
                }

                if (mEPSlave != null)
                {
                    if (mEPSlave.IsConnected == true) //先关闭串口
                    {
                        this.mEPSlave.Close();
                    }

                    this.mEPSlave = null;
                }
                if (mEP2 != null)
                {
                    for (int i = 0; i < mEP2.Length; i++)
                    {
                        if (mEP2[i] != null && mEP2[i].IsConnected == true)
                        {
                            this.mEP2[i].Close();
                        }
                    }

                    mEP2 = null;
                }

               
                
                int count = mConfig.Endpoint2.Count;
                if (count > 0)
                {
                    mEP2 = new ICommunicateLayer[count];
                    for(int i=0;i<count;i++)
                    {
                        // A B link that fails to create or open is logged and skipped. A slot
                        // whose link could not be created stays null, and the loops skip it.
                        try
                        {
                            mEP2[i] = CommLayerBase.CreateCommunicateObject(((TunnelEndPoint)mConfig.Endpoint2[i]).LinkData);
                            mEP2[i].DataReceived +=new DataReceivedEventHandler(OnEndPoint2DataReceived);
                            mEP2[i].LinkStatusChanged +=new LinkStatusChangedHandler(OnEndPoint2LinkStatusChanged);

                            mEP2[i].OpenWithPara(((TunnelEndPoint)mConfig.Endpoint2[i]).LinkData);

                        }
                        catch(Exception e)
                        {
                            Program.log.Log(e.Message);
                        }
                    }

                }


                // Unlike the B links, the master has no try of its own: a failure here reaches the
                // outer catch and stops the whole tunnel. The master is given EndPointMaster
                // itself, while the slave and B links are given their endpoint's LinkData.
                mEPMaster = CommLayerBase.CreateCommunicateObject(mConfig.EndPointMaster);
                mEPMaster.DataReceived +=new DataReceivedEventHandler(OnEndPoint1DataReceived);
                mEPMaster.LinkStatusChanged +=new LinkStatusChangedHandler(OnEndPoint1LinkStatusChanged);
                mEPMaster.OpenWithPara(mConfig.EndPointMaster);

                // The slave is optional; without EndPointSlave, mEPSlave stays null and each slave
                // write or reopen is skipped.
                if (mConfig.EndPointSlave != null)
                {
                    mEPSlave = CommLayerBase.CreateCommunicateObject(mConfig.EndPointSlave.LinkData);
                    mEPSlave.DataReceived +=new DataReceivedEventHandler(OnEndPointASlaveDataReceived);
                    mEPSlave.LinkStatusChanged +=new LinkStatusChangedHandler(OnEndPointASlaveLinkStatusChanged);
                    mEPSlave.OpenWithPara(mConfig.EndPointSlave.LinkData);
                }


                // Any status other than Disconnected counts as started; later drops do not change
                // IsStarted.
                if (mEPMaster.LinkStatus == LinkStatus.Disconnected)
                {
                    mConfig.IsStarted = false;
                    
                }
                else
                {
                    mConfig.IsStarted = true;
                }

                // Every second, any link that has dropped is reopened. Stop and a second Start
                // dispose the timer of the earlier run.
                if (timer1 != null)
                {
                    timer1.Dispose();
                }
                timer1 = new System.Timers.Timer();
                timer1.Interval = 1000;
                timer1.Elapsed += new System.Timers.ElapsedEventHandler(timer1_Tick);
                timer1.Start();
             }
            catch(Exception e)
            {
                // Stop closes whatever was opened before the failure, and then the message is
                // logged.
                Stop();
                Program.log.Log(e.Message);
            }
        }

        /// <summary>
        /// Each link is closed and its field set to null, and the timer is disposed so no further
        /// ticks arrive. The buffers are left as they are, because Start replaces them.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Stop()
        {
            if (timer1 != null)
            {
                timer1.Dispose();
            }

            if (mEPMaster != null)
            {
                mEPMaster.Close();
                this.mEPMaster = null;
            }

            if (mEPSlave != null)
            {
                mEPSlave.Close();
                this.mEPSlave = null;
            }

            if (this.mEP2 != null)
            {
                for (int i = 0; i < mEP2.Length; i++)
                {
                    if (this.mEP2[i] != null)
                    {
                        this.mEP2[i].Close();
                    }
                }
                this.mEP2 = null;
            }
            
            mConfig.IsStarted = false;

            
        }

        /// <summary>
        /// All tunnel events go through here to the program log file.
        /// </summary>
        private void UpdateLog(string txt)
        {

            Program.log.Log(txt);
           
           
        }

        /// <summary>
        /// Only B[0] coming up flushes the pending A data, and only when it is configured with From.
        /// Other B links get data only as new traffic arrives.
        /// </summary>
        private void OnEndPoint2LinkStatusChanged(object sender, LinkStatusChangeEventArgs e)
        {
            // The sender is matched by reference to find its index, which also selects its
            // Endpoint2 entry.
            for (int i = 0; i < mEP2.Length; i++)
            {
                if (sender == mEP2[i])
                {
                    UpdateLog("Endpoint B[" + i.ToString() + "] " + e.Status.ToString());

                    if (i == 0 && e.Status == LinkStatus.Connected && ((TunnelEndPoint)mConfig.Endpoint2[i]).From) //只要B0连接上，就把等待的数据发过去
                    {
                        byte[] data;
                        // ToArray(typeof(byte)) copies the boxed bytes into a byte[]. For example,
                        // 3 bytes from A that arrived while B[0] was down go out here as one
                        // 3-byte write; an empty buffer gives a zero-length write.
                        data = (byte[])EP1DataBuffer.ToArray(typeof(byte));
                        mEP2[i].Write(data, 0, data.Length);
                        this.EP1DataBuffer.Clear();

                    }
                }
            }
        }

        /// <summary>
        /// When the master connects, everything B sent while it was down is written in one piece
        /// and the B buffer is cleared. The write happens even when the buffer is empty.
        /// </summary>
        private void OnEndPoint1LinkStatusChanged(object sender, LinkStatusChangeEventArgs e)
        {
            UpdateLog("Endpoint A Master " + e.Status.ToString());

            if (e.Status == LinkStatus.Connected) //只要A连接上，就把等待的数据发过去
            {
                byte[] data;
                data = (byte[])EP2DataBuffer.ToArray(typeof(byte));
                mEPMaster.Write(data, 0, data.Length);
                this.EP2DataBuffer.Clear();
            }
        }

        /// <summary>
        /// When the slave connects, the pending B data is written to the slave if it is configured
        /// with From. The data stays pending until the master gets it.
        /// </summary>
        private void OnEndPointASlaveLinkStatusChanged(object sender, LinkStatusChangeEventArgs e)
        {
            UpdateLog("Endpoint A Slave  " + e.Status.ToString());

            if (e.Status == LinkStatus.Connected && mConfig.EndPointSlave.From) //只要A连接上，就把等待的数据发过去
            {
                byte[] data;
                data = (byte[])EP2DataBuffer.ToArray(typeof(byte));
                mEPSlave.Write(data, 0, data.Length);
            }
        }



        /// <summary>
        /// Data from a B link is buffered only if that link is marked To; otherwise it is only
        /// logged, in the configured view format.
        /// </summary>
        private void OnEndPoint2DataReceived(object sender, DataReceivedEventArgs e)
        {
            emViewFormat vf = mConfig.ViewFormat;
            string txt = CommonData.GetViewString(e.Data, vf);
            bool pended = false; //数据被处理


            // Every slot is checked, so a sender that matches no slot leaves pended false and its
            // data is dropped.
            for (int i = 0; i < mEP2.Length; i++)
            {
                if (sender == mEP2[i])
                {
                    UpdateLog("EPB["+i.ToString()+"] Rec: " + txt);

                    if (((TunnelEndPoint)mConfig.Endpoint2[i]).To)
                    {
                        pended = true;
                    }
                }
            }

            if (pended == true)
            {
                // New bytes are appended after the pending ones, so the master gets them in
                // arrival order. For example, 2 pending bytes plus 3 new ones give one 5-byte
                // write; if the master is down, all 5 wait for its next connect.
                this.EP2DataBuffer.AddRange(e.Data);
                bool bClear = false;
                byte[] data;
                data = (byte[])EP2DataBuffer.ToArray(typeof(byte));
                if (mEPMaster != null && mEPMaster.IsConnected == true)
                {
                    mEPMaster.Write(data, 0, data.Length);
                    bClear = true;
                }

                // The slave gets a copy of the new bytes only when it is configured with From.
                // Clearing depends on the master alone.
                if (mEPSlave != null && mEPSlave.IsConnected == true && mConfig.EndPointSlave.From)
                {
                    mEPSlave.Write(e.Data, 0, e.Data.Length);
                }

                if (bClear == true)
                {
                    this.EP2DataBuffer.Clear();
                }
            }
            
        }

        /// <summary>
        /// Master data is always buffered, whereas slave data is buffered only when the slave is
        /// marked To.
        /// </summary>
        private void OnEndPoint1DataReceived(object sender, DataReceivedEventArgs e)
        {
            emViewFormat vf = mConfig.ViewFormat;
            string txt = CommonData.GetViewString(e.Data, vf);
            this.EP1DataBuffer.AddRange(e.Data);
            UpdateLog("EPA Rec: " + txt);

            bool bClear = false;
            byte[] data;
            // The whole buffer goes to each eligible B link, so all connected From links get the
            // same bytes. Once any one of them has taken the bytes, the buffer is cleared, and
            // links that were down then do not receive those bytes later.
            data = (byte[])EP1DataBuffer.ToArray(typeof(byte));

            if (mEP2 != null)
            {
                for (int i = 0; i < mEP2.Length; i++)
                {
                    if (mEP2[i] != null && mEP2[i].IsConnected && ((TunnelEndPoint)mConfig.Endpoint2[i]).From)
                    {
                        mEP2[i].Write(data, 0, data.Length);
                        bClear = true;
                    }
                }
            }


            if (bClear == true)
            {
                EP1DataBuffer.Clear();
            }

        }

        private void OnEndPointASlaveDataReceived(object sender, DataReceivedEventArgs e)
        {
            emViewFormat vf = mConfig.ViewFormat;
            string txt = CommonData.GetViewString(e.Data, vf);
            UpdateLog("EPA(S) Rec: " + txt);

            bool bClear = false;
            // Slave data is buffered and forwarded only when the slave is configured with To.
            // Without To it is logged and dropped.
            if (this.mConfig.EndPointSlave.To)
            {
                // Slave bytes share the A buffer with master bytes, so the two sources are merged
                // in arrival order before being sent to B.
                this.EP1DataBuffer.AddRange(e.Data);
                byte[] data;
                data = (byte[])EP1DataBuffer.ToArray(typeof(byte));

                if (mEP2 != null)
                {
                    for (int i = 0; i < mEP2.Length; i++)
                    {
                        if (mEP2[i] != null && mEP2[i].IsConnected && ((TunnelEndPoint)mConfig.Endpoint2[i]).From)
                        {
                            mEP2[i].Write(data, 0, data.Length);
                            bClear = true;
                        }
                    }
                }

                
            }
            if (bClear == true)
            {
                EP1DataBuffer.Clear();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so it can overlap with the data handlers, but not with
        /// another tick, Start or Stop.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void timer1_Tick(object sender, ElapsedEventArgs e)
        {
            // Only a link reporting Disconnected is reopened; the parameterless Open is used here
            // instead of OpenWithPara.
            if (mEPMaster != null)
            {
                if (mEPMaster.LinkStatus == LinkStatus.Disconnected)
                {
                    mEPMaster.Open();
                }
            }

            if (mEPSlave != null)
            {
                if (mEPSlave.LinkStatus == LinkStatus.Disconnected)
                {
                    mEPSlave.Open();
                }
            }

            if (mEP2 != null)
            {
                for (int i = 0; i < mEP2.Length; i++)
                {
                    // Null slots, left by B links whose creation failed, are never retried; only
                    // links that were created get reopened.
                    if (mEP2[i] != null && mEP2[i].LinkStatus == LinkStatus.Disconnected)
                    {
                        mEP2[i].Open();
                    }
                }
            }
        }



#endregion
    }
}
