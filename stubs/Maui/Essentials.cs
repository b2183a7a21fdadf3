// Stand-in for .NET MAUI's Essentials that the app calls: Launcher, DeviceInfo and Connectivity.
using System.Net.NetworkInformation;

namespace Microsoft.Maui.ApplicationModel
{
    /// <summary>There is no system browser here: the address or file is written to the console.</summary>
    public static class Launcher
    {
        public static Task<bool> OpenAsync(string uri)
        {
            Console.WriteLine($"Launcher: {uri}");
            return Task.FromResult(true);
        }

        public static Task<bool> OpenAsync(Uri uri) => OpenAsync(uri.IsFile ? uri.LocalPath : uri.ToString());
    }
}

namespace Microsoft.Maui.Devices
{
    public readonly record struct DevicePlatform(string Name)
    {
        public static DevicePlatform Android { get; } = new("Android");
        public static DevicePlatform iOS { get; } = new("iOS");
        public static DevicePlatform MacCatalyst { get; } = new("MacCatalyst");
        public static DevicePlatform macOS { get; } = new("macOS");
        public static DevicePlatform WinUI { get; } = new("WinUI");
        public override string ToString() => Name;
    }

    /// <summary>The stand-in plays the Windows host.</summary>
    public static class DeviceInfo
    {
        public static DevicePlatform Platform => DevicePlatform.WinUI;
    }
}

namespace Microsoft.Maui.Networking
{
    public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }

    public static class Connectivity
    {
        /// <summary>Internet while a network interface is up, else None.</summary>
        public static NetworkAccess NetworkAccess =>
            NetworkInterface.GetIsNetworkAvailable() ? NetworkAccess.Internet : NetworkAccess.None;
    }
}
