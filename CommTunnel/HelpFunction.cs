/*
 * Builds the tunnel's file paths from two roots: the executing assembly's folder, which holds the
 * config and help files, and a per-user application data folder, which holds logs and is created
 * on demand. It also wraps enum parsing.
 */
using System;
using CommOp;
using System.Reflection;
using System.IO;

namespace CommTunnel
{
    public class HelpFunction
    {
        #region Properties

        private static string defaultConfigFileName = "CommTunnelPro.cfg";

        #endregion

        #region Methods
        public static string GetDefaultConfigFilePath()
        {
            string path = GetCurrentPath();
            return path + "\\" + HelpFunction.defaultConfigFileName;
        }

       

        public static string GetDefaultLogFolder()
        {
            string path = HelpFunction.GetPathOfUserData();
            return path + "\\LogFile";
        }

        public static string GetPathOfUserData()
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            path += "\\Serial Port Tool\\CommTunnelPro";
            // CreateDirectory does nothing when the folder already exists, so each call returns a
            // folder that exists.
            Directory.CreateDirectory(path);
            return path;
        }

        public static string GetHelpPath()
        {
            string path = GetCurrentPath();
            return path + "\\CommOp.chm";
        }

        public static string GetAppExePath()
        {
            Assembly info = Assembly.GetEntryAssembly();
            return info.Location;
        }

        public static string GetCurrentPath()
        {
            Assembly info = Assembly.GetExecutingAssembly();
            // This uses the assembly that holds this class, which can differ from the entry
            // assembly used by GetAppExePath.
            string path = Path.GetDirectoryName(info.ManifestModule.FullyQualifiedName);

            return path;
        }
        
        public static object EnumParse(Type enumType, string str)
        {
            // Passing false makes the name match case-sensitive, and a name not in the enum
            // throws.
            return Enum.Parse(enumType, str, false);
        }
        #endregion
    }
}
