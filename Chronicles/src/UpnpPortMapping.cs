/*
 * Opens, renews and removes a UDP port forward on a UPnP router, touching only a mapping it
 * recognizes as its own by a per-instance description. DiscoverAsync gathers UPnP devices during a
 * fixed wait. The caller then builds an instance for one device, calls OpenAsync, later calls
 * RenewAsync to re-send the same mapping, and finally calls CloseAsync. Every router call goes
 * through Within, so a silent router produces a TimeoutException, and every create is confirmed by
 * reading the mapping back. The mapping and attempted fields carry state from the create path to
 * CloseAsync.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Mono.Nat;

namespace Chronicles
{
    public sealed class UpnpPortMapping
    {
        /// <summary>
        /// A random tag for each instance. Owns compares descriptions against it, so a mapping made
        /// by another instance or another program never counts as this instance's own.
        /// </summary>
        private readonly string owner = "Chronicles " + Guid.NewGuid().ToString("N").Substring(0, 20);
        private readonly INatDevice device;
        private readonly int privatePort;
        private readonly int publicPort;
        private readonly Action<string> notice;
        private Mapping mapping;
        /// <summary>
        /// Set once a create has been sent, so CloseAsync still checks the router after an open
        /// that failed or timed out.
        /// </summary>
        private bool attempted;

        /// <summary>
        /// True after CreateAsync has fallen back to a lifetime of 0.
        /// </summary>
        public bool Permanent => mapping != null && mapping.Lifetime == 0;
        public int PublicPort => publicPort;

        public UpnpPortMapping(INatDevice device, int privatePort, int publicPort, Action<string> notice = null)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            // Both ports must be in 1..65535. The exception names publicPort whichever port is out
            // of range.
            if (privatePort < 1 || privatePort > 65535 || publicPort < 1 || publicPort > 65535)
            {
                throw new ArgumentOutOfRangeException("publicPort");
            }
            this.device = device;
            this.privatePort = privatePort;
            this.publicPort = publicPort;
            this.notice = notice;
        }

        public static bool IsPublicIPv4(IPAddress ip)
        {
            if (ip == null || ip.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }
            byte[] octets = ip.GetAddressBytes();
            bool reserved = octets[0] == 0 || octets[0] == 10 || octets[0] == 127 || octets[0] >= 224;
            reserved = reserved || octets[0] == 100 && octets[1] >= 64 && octets[1] <= 127;
            reserved = reserved || octets[0] == 169 && octets[1] == 254;
            reserved = reserved || octets[0] == 172 && octets[1] >= 16 && octets[1] <= 31;
            reserved = reserved || octets[0] == 192 && octets[1] == 168;
            reserved = reserved || octets[0] == 192 && octets[1] == 0 && (octets[2] == 0 || octets[2] == 2);
            reserved = reserved || octets[0] == 198 && (octets[1] == 18 || octets[1] == 19 || octets[1] == 51 && octets[2] == 100);
            reserved = reserved || octets[0] == 203 && octets[1] == 0 && octets[2] == 113;
            return !reserved;
        }

        public static async Task<INatDevice[]> DiscoverAsync(int milliseconds, CancellationToken cancellation)
        {
            // Devices are keyed by endpoint text, so a device reported more than once is kept
            // once.
            var devices = new ConcurrentDictionary<string, INatDevice>();
            EventHandler<DeviceEventArgs> handler = delegate(object sender, DeviceEventArgs e)
            {
                if (e.Device.NatProtocol == NatProtocol.Upnp)
                {
                    devices.TryAdd(e.Device.DeviceEndpoint.ToString(), e.Device);
                }
            };
            NatUtility.DeviceFound += handler;
            try
            {
                NatUtility.StartDiscovery(NatProtocol.Upnp);
                // Devices are gathered only during this wait. Cancelling throws out of here, and
                // then no list is returned.
                await Task.Delay(milliseconds, cancellation).ConfigureAwait(false);
            }
            finally
            {
                // Detaching the handler and stopping discovery in finally ensures the handler does
                // not outlive this call, even on cancellation.
                NatUtility.DeviceFound -= handler;
                NatUtility.StopDiscovery();
            }
            // The ordinal sort by endpoint gives a stable order across calls.
            return devices.Values.OrderBy(delegate(INatDevice d) { return d.DeviceEndpoint.ToString(); }, StringComparer.Ordinal).ToArray();
        }

        public static async Task<T> Within<T>(Task<T> task, int milliseconds = 6000)
        {
            // The slow task is not cancelled and keeps running after the timeout.
            if (await Task.WhenAny(task, Task.Delay(milliseconds)).ConfigureAwait(false) != task)
            {
                // Observing a later fault means the abandoned task does not leave an unobserved
                // exception.
                task.ContinueWith(delegate(Task<T> t) { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                throw new TimeoutException("El router no ha respondido a tiempo.");
            }
            return await task.ConfigureAwait(false);
        }

        private bool Owns(Mapping value)
        {
            return value != null && value.Protocol == Protocol.Udp && value.PrivatePort == privatePort && value.PublicPort == publicPort && value.Description == owner;
        }

        private async Task<Mapping> ReadAsync()
        {
            try
            {
                // Router error 714 is read as no mapping on this port. Any other error propagates.
                return await Within(device.GetSpecificMappingAsync(Protocol.Udp, publicPort)).ConfigureAwait(false);
            }
            catch (MappingException e) when ((int)e.ErrorCode == 714)
            {
                return null;
            }
        }

        public async Task OpenAsync()
        {
            // Any existing UDP mapping on the public port, including one made by this class, is
            // left in place and the open is refused.
            if (await ReadAsync().ConfigureAwait(false) != null)
            {
                throw new InvalidOperationException("El puerto UDP " + publicPort + " ya tiene una redirección. Se conserva; elige otro puerto externo.");
            }
            // Requests a 3600-second lease. RenewAsync re-sends this same mapping object, so it
            // depends on this line having run.
            mapping = new Mapping(Protocol.Udp, privatePort, publicPort, 3600, owner);
            await CreateAsync().ConfigureAwait(false);
        }

        private async Task CreateAsync()
        {
            // Set before sending, so if the router acts after a timeout, CloseAsync can still
            // remove the mapping.
            attempted = true;
            Task<Mapping> pending = null;
            try
            {
                pending = device.CreatePortMapAsync(mapping);
                await Within(pending).ConfigureAwait(false);
            }
            catch (MappingException e) when ((int)e.ErrorCode == 725 && mapping.Lifetime != 0)
            {
                // On error 725 with a timed lease, this retries once with a lifetime of 0, which
                // makes Permanent true. The lifetime check in the filter stops a second 725 from
                // retrying again.
                mapping = new Mapping(Protocol.Udp, privatePort, publicPort, 0, owner);
                if (notice != null)
                {
                    notice("Este router solo acepta aperturas permanentes. Se intentará retirarla al cerrar; un cierre forzado puede dejarla en el router.");
                }
                pending = null;
                try
                {
                    pending = device.CreatePortMapAsync(mapping);
                    await Within(pending).ConfigureAwait(false);
                }
                catch
                {
                    // An exception thrown inside this catch block is not caught by the sibling
                    // catch below, so the cleanup is repeated here.
                    if (pending != null)
                    {
                        CleanupLateAsync(pending);
                    }
                    throw;
                }
            }
            catch
            {
                // If the request was sent, a late success is undone in the background, and that
                // task is not awaited.
                if (pending != null)
                {
                    CleanupLateAsync(pending);
                }
                throw;
            }
            // Reads the mapping back and requires the protocol, both ports and the description to
            // match before reporting success.
            Mapping opened = await ReadAsync().ConfigureAwait(false);
            if (!Owns(opened))
            {
                throw new InvalidOperationException("El router no ha confirmado la redirección solicitada.");
            }
        }

        /// <summary>
        /// Waits for the abandoned request and closes the mapping if it completed. Every error is
        /// swallowed because no caller awaits this task.
        /// </summary>
        private async Task CleanupLateAsync(Task<Mapping> pending)
        {
            try
            {
                await pending.ConfigureAwait(false);
                await CloseAsync().ConfigureAwait(false);
            }
            catch { }
        }

        public async Task RenewAsync()
        {
            // Refuses to overwrite a mapping that belongs to another owner. A missing mapping is
            // simply created again.
            Mapping current = await ReadAsync().ConfigureAwait(false);
            if (current != null && !Owns(current))
            {
                throw new InvalidOperationException("La redirección ha cambiado de propietario; no se modificará.");
            }
            await CreateAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Returns true when nothing was attempted or when the port ends up free, and false when
        /// the mapping belongs to someone else.
        /// </summary>
        public async Task<bool> CloseAsync()
        {
            if (!attempted)
            {
                return true;
            }
            Mapping current = await ReadAsync().ConfigureAwait(false);
            if (current == null)
            {
                return true;
            }
            if (!Owns(current))
            {
                return false;
            }
            try
            {
                await Within(device.DeletePortMapAsync(current)).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // A delete that failed or timed out may still have taken effect, so the router is
                // checked again before failure is reported.
                if (await ReadAsync().ConfigureAwait(false) == null)
                {
                    return true;
                }
                throw new InvalidOperationException("El router no ha confirmado la retirada del puerto.", e);
            }
            // Success is reported only if the port reads back as empty.
            return await ReadAsync().ConfigureAwait(false) == null;
        }
    }
}
