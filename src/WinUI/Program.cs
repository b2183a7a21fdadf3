/*
 * Serves as the WinUI entry point. It checks that the process can host XAML, sets up COM wrappers,
 * then starts the XAML application. Inside the start callback, a dispatcher-queue synchronization
 * context is installed on the UI thread before App is created.
 */
using Windows.UI.Notifications;
using static Microsoft.Windows.AppLifecycle.AppInstance;
using Microsoft.Windows.AppLifecycle;
using System.Runtime.InteropServices;
using WinRT;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppNotifications;

namespace MAUI.Blazor.WinUI;
public static class Program
{
    [DllImport("Microsoft.ui.xaml.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    private static extern void XamlCheckProcessRequirements();

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute(
    "Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2408")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.STAThreadAttribute()]
    static void Main(string[] args)
    {
        XamlCheckProcessRequirements();
        ComWrappersSupport.InitializeComWrappers();
        global::Microsoft.UI.Xaml.Application.Start((p) =>
        {
            var context = new global::Microsoft.UI.Dispatching.
        DispatcherQueueSynchronizationContext(
        global::Microsoft.UI.Dispatching.
        DispatcherQueue.GetForCurrentThread());
            // Setting the context before App is created makes awaited work started by the app
            // resume on this UI thread's dispatcher queue.
            global::System.Threading.
        SynchronizationContext.SetSynchronizationContext(context);
            _ = new App();
        });
    }
}
