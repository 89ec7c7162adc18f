using System.Windows;

namespace _3D_Viewer_V2
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // The start mode (VOLUME_VIEWER, STL_WIZARD, PLANE_VIEWER, SEGMENTATION_WIZARD) is read
            // by MainWindow when it loads.
            if (e.Args.Length > 0)
                Properties["PassedArgument"] = e.Args[0];

            base.OnStartup(e);
        }
    }
}
