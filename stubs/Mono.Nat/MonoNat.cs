// Stand-in for the Mono.Nat router library (UPnP port mapping). It sends nothing on any network.
// With CHRONICLES_FAKE_ROUTER_WAN unset (or not an IP address), discovery finds no router. Set to the
// router's WAN address, discovery raises DeviceFound for one simulated UPnP router with that external
// address, whose port mappings are kept in this process's memory. Only the members that the game's
// ServerPortMapper.cs and UpnpPortMapping.cs call are here.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace Mono.Nat
{
    public enum Protocol { Udp }

    public enum NatProtocol { Upnp }

    public sealed class Mapping
    {
        public Protocol Protocol { get; }
        public int PrivatePort { get; }
        public int PublicPort { get; }
        public int Lifetime { get; }
        public string Description { get; }

        public Mapping(Protocol protocol, int privatePort, int publicPort, int lifetime, string description)
        {
            Protocol = protocol; PrivatePort = privatePort; PublicPort = publicPort;
            Lifetime = lifetime; Description = description;
        }
    }

    /// <summary>A router's refusal; 714 is UPnP's "NoSuchEntryInArray".</summary>
    public sealed class MappingException : Exception
    {
        public int ErrorCode { get; }

        public MappingException(int errorCode, string message) : base(message) { ErrorCode = errorCode; }
    }

    public interface INatDevice
    {
        IPEndPoint DeviceEndpoint { get; }
        NatProtocol NatProtocol { get; }
        Task<IPAddress> GetExternalIPAsync();
        Task<Mapping> GetSpecificMappingAsync(Protocol protocol, int publicPort);
        Task<Mapping> CreatePortMapAsync(Mapping mapping);
        Task<Mapping> DeletePortMapAsync(Mapping mapping);
    }

    public sealed class DeviceEventArgs : EventArgs
    {
        public INatDevice Device { get; }

        public DeviceEventArgs(INatDevice device) { Device = device; }
    }

    public static class NatUtility
    {
        private const string WanVariable = "CHRONICLES_FAKE_ROUTER_WAN";
        private static readonly SimulatedRouter router = new SimulatedRouter();

        public static event EventHandler<DeviceEventArgs> DeviceFound;

        public static void StartDiscovery(params NatProtocol[] protocols)
        {
            if (!IPAddress.TryParse(Environment.GetEnvironmentVariable(WanVariable) ?? "", out IPAddress wan)) return;
            router.Wan = wan;
            DeviceFound?.Invoke(null, new DeviceEventArgs(router));
        }

        public static void StopDiscovery() { }

        /// <summary>The one simulated router; its mappings live as long as the process.</summary>
        private sealed class SimulatedRouter : INatDevice
        {
            private readonly Dictionary<(Protocol, int), Mapping> mappings = new Dictionary<(Protocol, int), Mapping>();
            public IPAddress Wan;

            // A label only: nothing is sent to it.
            public IPEndPoint DeviceEndpoint { get; } = new IPEndPoint(IPAddress.Loopback, 1900);
            public NatProtocol NatProtocol => NatProtocol.Upnp;

            public Task<IPAddress> GetExternalIPAsync() => Task.FromResult(Wan);

            public Task<Mapping> GetSpecificMappingAsync(Protocol protocol, int publicPort)
            {
                lock (mappings)
                    return mappings.TryGetValue((protocol, publicPort), out Mapping m)
                        ? Task.FromResult(m) : Task.FromException<Mapping>(new MappingException(714, "NoSuchEntryInArray"));
            }

            public Task<Mapping> CreatePortMapAsync(Mapping mapping)
            {
                lock (mappings) mappings[(mapping.Protocol, mapping.PublicPort)] = mapping;
                return Task.FromResult(mapping);
            }

            public Task<Mapping> DeletePortMapAsync(Mapping mapping)
            {
                lock (mappings)
                    return mappings.Remove((mapping.Protocol, mapping.PublicPort))
                        ? Task.FromResult(mapping) : Task.FromException<Mapping>(new MappingException(714, "NoSuchEntryInArray"));
            }
        }
    }
}
