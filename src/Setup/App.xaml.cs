using System.Windows;

namespace OptikOS.Agent.Setup
{
    public sealed partial class App : Application
    {
    }
}
