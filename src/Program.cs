/*
 * Starts the App under the Uno host on X11, forcing software rendering.
 */
using Uno.UI.Hosting;

namespace TheGit;

public static class Program
{
    public static void Main()
    {
        UnoPlatformHostBuilder.Create().App(() => new App()).UseX11(x11 => x11.ForceRenderingBackend(X11RenderingBackend.Software)).Build().Run();
    }
}
