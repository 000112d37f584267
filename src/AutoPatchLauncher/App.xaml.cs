using System.Windows;

namespace AutoPatchLauncher
{
    public partial class App : Application
    {
    }
}
