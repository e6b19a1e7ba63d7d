using System;
using System.ServiceProcess;
using System.Configuration.Install;
using System.IO;

namespace CommTunnelService
{
    /// <summary>
    /// Opens and closes the log file for every line, so the file stays readable while the service
    /// runs.
    /// </summary>
    public class Logger // 记录日志类
    {
        public Logger()
        {

        }
        public void Log(string str) //Appends a line with date, time and message to CommTunnel.log in the program directory, creating the file if needed
        {

            try
            {
                string LogFileName = CommTunnel.HelpFunction.GetCurrentPath() + "\\CommTunnel.log";

                using (TextWriter Tf = File.AppendText(LogFileName))
                {
                    DateTime CurrentDateTime = DateTime.Now;



                    // An exception from the open or write is swallowed, so logging can never stop
                    // the relay. The writer is closed either way.
                    Tf.WriteLine("{0} {1} {2}", CurrentDateTime.ToString("dd-MM-yyyy"), CurrentDateTime.ToLongTimeString(), str);
                    Tf.Close();
                }



            }
            catch
            {


            }
        }
    }

    static class Program
    {
        
        #region Properties
        public static Logger log = new Logger();
        #endregion


       
        /// <summary>
        /// "-c" as the first argument runs the relay in the console until a key is pressed. With no
        /// arguments it runs as a Windows service. Any other first argument, including "-f", falls
        /// through and does nothing.
        /// </summary>
        static void Main()
        {


            string[] args = Environment.GetCommandLineArgs();

            if(args.Length > 1)
            {
                string param1 = args[1];

                if(param1 == "-c") //控制台运行模式
                {
                    Console.WriteLine("Comm Tunnel Pro Console Mode");

                    CommTunnelSrv mySrv = new CommTunnelSrv();
                    mySrv.Start();

                    Console.WriteLine("Service Started.");

                    Console.WriteLine("Press any key to exit");

                    Console.ReadKey();

                    // Returning does not call Stop, so the links are left for process exit to
                    // close.
                    Console.WriteLine("Service Teminiated.");

                    return;
                }
            }
            else
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] { new CommTunnelService.TunnelSrv() };
                ServiceBase.Run(ServicesToRun);
            }
        }
    }
}
