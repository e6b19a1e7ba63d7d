/*
 * Installs, uninstalls, starts and stops the Windows service named by cServiceName, and keeps this
 * window's four buttons in step with that service's state. Loading the window binds the shared
 * ServiceController to the name and starts a one-second timer. Each tick and each button handler
 * ends in RefreshControls, which re-reads the status so that Install/Uninstall and Start/Stop are
 * enabled only when they apply. Install and uninstall run the installer on the file name formed
 * from the service name plus ".exe", then check whether the service exists to decide on the
 * success message.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;

namespace ServiceManager
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The service name also forms the installer's file name, so both must match.
        /// </summary>
        const string cServiceName = "CommTunnelService";

        /// <summary>
        /// Shared by all handlers; its Status is cached, so RefreshControls calls Refresh before
        /// reading it.
        /// </summary>
        ServiceController serviceController1 = new ServiceController();
        System.Windows.Threading.DispatcherTimer timer1 = new System.Windows.Threading.DispatcherTimer();

        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Must be set before the first RefreshControls, which reads Status on this controller.
            serviceController1.ServiceName = cServiceName;
            timer1.Tick += new EventHandler(Timer_Tick);
            // Polling every second picks up state changes made outside this window, such as a
            // service started from the Services console.
            timer1.Interval = new TimeSpan(0, 0, 1);
            timer1.Start();
            RefreshControls();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            RefreshControls();
        }

        private void btnInstall_Click(object sender, RoutedEventArgs e)
        {
            if (IsServiceExist(cServiceName) == false)
            {
                try
                {
                    // If this returns but the service is still absent, no message is shown; a
                    // thrown exception goes to the catch.
                    ManagedInstallerClass.InstallHelper(new string[] { cServiceName + ".exe" });

                    if (IsServiceExist(cServiceName) == true)
                    {
                        MessageBox.Show("Install Comm Tunnel Service successful");
                    }
                }
                catch
                {
                    MessageBox.Show("Install Comm Tunnel Service Failed");
                }
            }

            RefreshControls();
        }
        /// <summary>
        /// Scans every installed service, comparing names case-insensitively; returns false when
        /// none match, including when the list is empty.
        /// </summary>
        bool IsServiceExist(string serviceName)
        {
            bool result = false;

            ServiceController[] ServiceControllers = ServiceController.GetServices();

            foreach (ServiceController SC in ServiceControllers)
            {
                if (SC.ServiceName.Equals(serviceName, StringComparison.CurrentCultureIgnoreCase))
                {
                    result = true;
                    break;
                }
            }

            return result;
        }
        void RefreshControls()
        {
            serviceController1.Refresh();
            bool isServiceExist = IsServiceExist(cServiceName);
            btnInstall.IsEnabled = !isServiceExist;
            btnUninstall.IsEnabled = isServiceExist;
            // Start is offered only from Stopped and Stop only from Running, so pending states
            // such as StartPending disable both.
            btnStart.IsEnabled = (isServiceExist && serviceController1.Status == ServiceControllerStatus.Stopped);
            btnStop.IsEnabled = (isServiceExist && serviceController1.Status == ServiceControllerStatus.Running);            
        }

        private void btnUninstall_Click(object sender, RoutedEventArgs e)
        {
            if (IsServiceExist(cServiceName))
            {
                try
                {
                    // Stops a running service before removal; StopService does not wait for the
                    // stop to finish.
                    StopService();

                    ManagedInstallerClass.InstallHelper(new string[] { "/u", cServiceName + ".exe" });

                    if (IsServiceExist(cServiceName) == false)
                    {
                        MessageBox.Show("Uninstall Comm Tunnel Service successful");
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show("Uninstall Comm Tunnel Service Failed");
                }
            }

            RefreshControls();
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            // Re-checks the state here because it may have changed since the last timer tick.
            if (IsServiceExist(cServiceName) && serviceController1.Status == ServiceControllerStatus.Stopped)
                serviceController1.Start();

            RefreshControls();
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            // StopService refreshes the buttons itself.
            StopService();
        }
        private void StopService()
        {
            if (IsServiceExist(cServiceName) && serviceController1.Status == ServiceControllerStatus.Running)
                serviceController1.Stop();

            RefreshControls();
        }
        /// <summary>
        /// Returns the full path of the first module of the executing assembly.
        /// </summary>
        public static string GetAppExePath()
        {
            Module[] modules = Assembly.GetExecutingAssembly().GetModules(false);
            Module module0 = modules[0];
            return module0.FullyQualifiedName;
        }
    }
}
