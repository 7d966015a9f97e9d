/*
 * Runs a background loop that finds UPnP routers and checks that each reports a public IPv4 WAN
 * address. It then either only reports availability (check mode) or opens a UDP mapping and renews
 * it every five minutes until stopped. Report builds each status on the worker thread and queues
 * it onto app.MainActions; Write saves it as JSON under app.dataPath and logs it. Stop cancels,
 * waits briefly for the worker and writes the final status itself. In check mode the application
 * quits when the loop ends.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Mono.Nat;
using UnityEngine;

namespace Chronicles
{
    /// <summary>Forwards the server UDP port via UPnP, renews it and writes its status.</summary>
    public sealed class ServerPortMapper
    {
        /// <summary>
        /// Serialized by JsonUtility from its public fields; state is a short code such as
        /// discovering, mapped, private-wan or cleanup-pending.
        /// </summary>
        [Serializable]
        public class Status
        {
            public string state;
            public string message;
            public string gateway;
            public string externalAddress;
            public int internalPort;
            public int externalPort;
            public bool permanent;
        }

        private readonly GameApp app;
        private readonly int port;
        private readonly int externalPort;
        private readonly bool checkOnly;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private UpnpPortMapping active;
        private Task worker;
        private bool stopped;
        /// <summary>
        /// Starts true because nothing is open; it becomes false once a mapping object exists and
        /// returns to true only when CloseAsync reports success.
        /// </summary>
        private bool cleanupConfirmed = true;
        public ServerPortMapper(GameApp app, bool checkOnly)
        {
            this.app = app;
            this.checkOnly = checkOnly;
            port = app.rules.port;
            // An external port of 0 means the server's own port, and a parseable --upnp-port
            // overrides both. The range is checked in RunAsync, so a bad value becomes an error
            // status rather than a constructor exception.
            externalPort = app.rules.upnpExternalPort == 0 ? port : app.rules.upnpExternalPort;
            if (int.TryParse(GameApp.Arg("--upnp-port", null), out int p)) externalPort = p;
        }

        public void Start()
        {
            worker = Task.Run(RunAsync);
        }

        private void Report(string state, string message, string gateway = "", string address = "")
        {
            var s = new Status
            {
                state = state, message = message, gateway = gateway,
                externalAddress = address, internalPort = port, externalPort = externalPort,
                permanent = active != null && active.Permanent
            };
            // permanent is captured now but the write is deferred; the stopped check drops reports
            // that run after Stop has written its final status.
            app.MainActions.Enqueue(() => { if (!stopped) Write(s); });
        }

        private void Write(Status s)
        {
            Debug.Log("[UPnP] " + s.message);
            try
            {
                File.WriteAllText(Path.Combine(app.dataPath, checkOnly ? "upnp-check-status.json" : "upnp-status.json"),
                                  JsonUtility.ToJson(s, true));
            }
            catch (Exception e) { Debug.LogWarning("No se pudo guardar el estado UPnP: " + e.Message); }
        }

        private async Task RunAsync()
        {
            try
            {
                if (externalPort < 1 || externalPort > 65535)
                    throw new ArgumentException("El puerto externo debe estar entre 1 y 65535.");
                string bind = GameApp.Arg("--bind", "0.0.0.0");
                // Check mode opens nothing, so any bind address is allowed there.
                if (!checkOnly && bind != "0.0.0.0")
                    throw new InvalidOperationException("Para UPnP, inicia el servidor con --bind 0.0.0.0.");
                do
                {
                    Report("discovering", checkOnly
                        ? "Comprobando el router sin abrir puertos…"
                        : "Buscando un router UPnP… El servidor LAN sigue disponible.");
                    var devices = await UpnpPortMapping.DiscoverAsync(12000, stop.Token).ConfigureAwait(false);
                    bool foundPublic = false;
                    // Devices are tried in order; a failure on one is reported as unavailable and
                    // the next device is tried.
                    foreach (Mono.Nat.INatDevice device in devices)
                    {
                        stop.Token.ThrowIfCancellationRequested();
                        string gateway = device.DeviceEndpoint.ToString();
                        try
                        {
                            IPAddress ip = await UpnpPortMapping.Within(device.GetExternalIPAsync(), 6000).ConfigureAwait(false);
                            // A private or shared WAN address means another NAT sits upstream, so
                            // a mapping here would not make the server reachable.
                            if (!UpnpPortMapping.IsPublicIPv4(ip))
                            {
                                Report("private-wan", "El router anuncia una IP WAN privada/compartida (" + ip +
                                       "). Puede haber CG-NAT o doble NAT; UPnP aquí no basta para acceso público.",
                                       gateway, ip.ToString());
                                continue;
                            }
                            foundPublic = true;
                            if (checkOnly)
                            {
                                Report("available", "UPnP disponible. IP WAN: " + ip +
                                       ". No se ha abierto ningún puerto.", gateway, ip.ToString());
                                break;
                            }
                            stop.Token.ThrowIfCancellationRequested();
                            active = new UpnpPortMapping(device, port, externalPort, m => Report("notice", m, gateway, ip.ToString()));
                            // Marked unconfirmed before OpenAsync, so a failure or cancellation
                            // during the open still counts as needing cleanup.
                            cleanupConfirmed = false;
                            await active.OpenAsync().ConfigureAwait(false);
                            stop.Token.ThrowIfCancellationRequested();
                            Report("mapped", "Redirección creada: " + ip + ":" + externalPort + " UDP → servidor LAN :" +
                                   port + ". Comprueba la conexión desde otra red; el firewall también debe permitir el servidor.",
                                   gateway, ip.ToString());
                            // Ends only when cancellation is requested or something throws; either
                            // way the finally below closes the mapping.
                            while (!stop.IsCancellationRequested)
                            {
                                await Task.Delay(TimeSpan.FromMinutes(5), stop.Token).ConfigureAwait(false);
                                await active.RenewAsync().ConfigureAwait(false);
                                ip = await UpnpPortMapping.Within(device.GetExternalIPAsync(), 6000).ConfigureAwait(false);
                                Report(UpnpPortMapping.IsPublicIPv4(ip) ? "mapped" : "private-wan",
                                       "Redirección renovada. IP WAN actual: " + ip + ":" + externalPort + " UDP.",
                                       gateway, ip.ToString());
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception e)
                        {
                            Report("unavailable", e.Message, gateway);
                        }
                        finally
                        {
                            // Closing happens here on the worker thread even on cancellation,
                            // which is why Stop must join the worker before trusting
                            // cleanupConfirmed.
                            if (active != null)
                            {
                                try { cleanupConfirmed = await active.CloseAsync().ConfigureAwait(false); }
                                catch (Exception e)
                                {
                                    cleanupConfirmed = false;
                                    Report("cleanup-pending", "No se confirmó la retirada del puerto: " + e.Message);
                                }
                                active = null;
                            }
                        }
                    }
                    // Sent only when discovery returned no devices; if every device had a private
                    // WAN address, their private-wan reports remain the latest status.
                    if (devices.Length == 0)
                        Report("not-found", "No responde ningún router UPnP. Comprueba que UPnP esté habilitado; " +
                               "también puedes redirigir manualmente el puerto UDP " + port + ".");
                    if (checkOnly) break;
                    // Waits 60 s before rediscovery when a public-WAN router was seen this round
                    // and 120 s otherwise; cancellation ends the wait.
                    await Task.Delay(foundPublic ? 60000 : 120000, stop.Token).ConfigureAwait(false);
                }
                while (!stop.IsCancellationRequested);
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { Report("error", e.Message); }
            finally
            {
                // Quits after the single check pass whether it succeeded, failed or was cancelled.
                if (checkOnly) app.MainActions.Enqueue(() => Application.Quit());
            }
        }

        public void Stop()
        {
            if (stopped) return;
            stop.Cancel();
            // If the worker has not finished within 4 s, cleanup counts as unconfirmed even if it
            // succeeds later.
            bool joined = worker == null || worker.Wait(4000);
            stopped = true;
            bool cleaned = joined && cleanupConfirmed;
            if (!checkOnly)
            {
                // Written directly rather than through Report, because stopped is now true and
                // queued reports would be dropped.
                Write(new Status { state = cleaned ? "stopped" : "cleanup-pending",
                                   message = cleaned ? "Gestión UPnP finalizada; no queda una apertura creada por esta sesión."
                                                     : "Cierre del servidor; no se ha confirmado la retirada del puerto. Revisa el router si la apertura era permanente.",
                                   internalPort = port, externalPort = externalPort });
            }
        }
    }
}
