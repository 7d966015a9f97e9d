/*
 * Checks a host the user typed and resolves it to one IP address string, with a bounded DNS wait.
 * ResolveAsync calls Normalize first, so bad input fails with an ArgumentException before any
 * lookup, and IP literals skip DNS entirely.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Chronicles
{
    /// <summary>Builds a globally reachable client host from the permanent domain alone.</summary>
    public static class ServerConnection
    {
        public const string DefaultHost = "server-host.example";

        public static string Normalize(string host)
        {
            host = (host ?? string.Empty).Trim();
            // 253 characters is the DNS name length limit; whitespace-only input also fails here
            // because of the Trim.
            if (host.Length == 0 || host.Length > 253)
                throw new ArgumentException("Introduce una IP o un nombre de servidor válido.");
            // Literals come back in canonical form, e.g. "0:0:0:0:0:0:0:1" is returned as "::1".
            if (IPAddress.TryParse(host, out IPAddress literal)) return literal.ToString();
            if (Uri.CheckHostName(host) != UriHostNameType.Dns || host.Contains(":"))
                throw new ArgumentException("Escribe solo la IP o dominio, sin http:// ni rutas. El puerto tiene su propio campo.");
            return host;
        }

        public static async Task<string> ResolveAsync(string host,
                                                      Func<string, Task<IPAddress[]>> query = null,
                                                      int timeoutMs = 8000)
        {
            host = Normalize(host);
            if (IPAddress.TryParse(host, out IPAddress literal)) return literal.ToString();
            // query lets callers substitute the lookup; without it Dns.GetHostAddressesAsync is
            // used.
            Task<IPAddress[]> lookup = (query ?? Dns.GetHostAddressesAsync)(host);
            if (await Task.WhenAny(lookup, Task.Delay(timeoutMs)) != lookup)
            {
                // After a timeout the abandoned lookup keeps running; reading its exception on
                // fault keeps it from surfacing later as an unobserved task exception.
                lookup.ContinueWith(t => _ = t.Exception,
                    TaskContinuationOptions.OnlyOnFaulted);
                throw new TimeoutException("El servidor DNS no responde. Prueba de nuevo o introduce una IP manualmente.");
            }
            IPAddress[] addresses = await lookup;
            // IPv4 is preferred over IPv6, other families are ignored, and an empty or unusable
            // result throws below.
            IPAddress selected = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ??
                                 addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetworkV6);
            if (selected == null) throw new InvalidOperationException("El dominio no tiene una dirección IP utilizable.");
            return selected.ToString();
        }
    }
}
