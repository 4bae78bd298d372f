// Stands in for Plugin.Connectivity (Xam.Plugin.Connectivity): answers from the device's network
// state (Phone.Network) and contacts nothing.
using System.Threading.Tasks;

namespace Plugin.Connectivity.Abstractions
{
    /// <summary>
    /// IsRemoteReachable ignores host, port and timeout and just repeats IsConnected, whereas the
    /// plugin probes the host.
    /// </summary>
    public interface IConnectivity
    {
        bool IsConnected { get; }
        Task<bool> IsRemoteReachable(string host, int port = 80, int msTimeout = 5000);
    }
}

namespace Plugin.Connectivity
{
    using Plugin.Connectivity.Abstractions;

    public static class CrossConnectivity
    {
        static readonly IConnectivity current = new DeviceConnectivity();

        public static IConnectivity Current
        {
            get { return current; }
        }

        class DeviceConnectivity : IConnectivity
        {
            public bool IsConnected
            {
                get { return Android.Host.Phone.Network != "none"; }
            }

            public Task<bool> IsRemoteReachable(string host, int port = 80, int msTimeout = 5000)
            {
                return Task.FromResult(IsConnected);
            }
        }
    }
}
