using System.Windows;

namespace ServiceManager
{
    public partial class App : Application
    {
    }
}
