using System.Runtime.CompilerServices;
using TorvoTec.Net;

namespace TorvoTec.Tests.Support;

internal static class TestEnvironment
{
    /// <summary>
    /// Before any test: the app's per-user folders go to a fresh temp folder, and the DNS-over-HTTPS
    /// resolvers point at this machine (a closed port until a test points them at its backend), so no
    /// test reaches the public resolvers the code names.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        var home = TempDir.New();
        // .NET answers "" for a folder that does not exist, and the app would then write into the current folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, "data")).FullName);
        PointDohAt(new Uri("http://127.0.0.1:9"));
    }

    internal static void PointDohAt(Uri backend)
    {
        for (var i = 0; i < DnsFallbackResolver.DohResolvers.Length; i++)
            DnsFallbackResolver.DohResolvers[i] = new DohResolverEndpoint($"loopback-{i}", new Uri(backend, "/dns-query").ToString() + "?name={0}&type=A");
    }
}
