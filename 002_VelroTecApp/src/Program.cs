/*
 * Starts the WinUI app manually: enables COM wrappers, then, inside Application.Start, installs a
 * dispatcher-backed synchronization context before constructing App.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using WinRT;

namespace VelroTec.App;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }
}
