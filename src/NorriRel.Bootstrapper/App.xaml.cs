/*
 * Forces software-only WPF rendering for the whole process when the application object is
 * constructed.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace NorriRel.Bootstrapper;

public partial class App : Application
{
    public App()
    {
        RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
    }
}
