/*
 * Serves a small HTTP/1.x endpoint at /api/status that returns the JSON most recently passed to
 * Publish. Publish swaps in an immutable snapshot stamped with the clock. Each admitted connection
 * runs on its own task, reads one request head, answers once and is closed. Admission allows at
 * most 8 concurrent clients and 64 connections per one-second window. The client set is guarded by
 * gate so Dispose can close every open connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Chronicles
{
    /// <summary>Tiny read-only lobby status endpoint.</summary>
    public sealed class ServerStatusHttp : IDisposable
    {
        private const int MaxHeadBytes = 4096;
        private const int MaxClients = 8;
        private const int MaxRequestsPerSecond = 64;
        /// <summary>
        /// Sent with 503 whenever no ready, recent snapshot exists.
        /// </summary>
        private static readonly byte[] Unavailable = Encoding.UTF8.GetBytes(
            "{\"apiVersion\":1,\"online\":false,\"acceptingPlayers\":false,\"error\":\"status_unavailable\"}");
        /// <summary>
        /// The JSON is encoded once at publish time, so requests do not re-encode it.
        /// </summary>
        private sealed class Snapshot
        {
            public readonly byte[] body; public readonly bool ready; public readonly double capturedAt;
            public Snapshot(string json, bool ready, double at)
            { body = Encoding.UTF8.GetBytes(json); this.ready = ready; capturedAt = at; }
        }
        private readonly TcpListener listener;
        private readonly object gate = new object();
        private readonly HashSet<TcpClient> clients = new HashSet<TcpClient>();
        /// <summary>
        /// Must be monotonic and in seconds, since snapshot age and the rate window are differences
        /// of its readings.
        /// </summary>
        private readonly Func<double> clock;
        private volatile Snapshot snapshot;
        private volatile bool stopped;
        private double rateWindow;
        private int requests;

        public static double MonotonicSeconds
        { get { return Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency; } }
        public int Port { get; }

        public ServerStatusHttp(IPAddress address, int port, Func<double> monotonicClock = null)
        {
            clock = monotonicClock ?? (() => MonotonicSeconds);
            listener = new TcpListener(address, port);
            try
            {
                // With port 0 the OS chooses the port, so Port is read back from the bound
                // endpoint. If Start fails, the listener is stopped before the exception is
                // rethrown.
                listener.Start(32);
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            }
            catch { listener.Stop(); throw; }
            _ = Task.Run(AcceptLoop);
        }

        public void Publish(string json, bool ready)
        {
            snapshot = new Snapshot(json, ready, clock());
        }

        private async Task AcceptLoop()
        {
            while (!stopped)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (ObjectDisposedException) { break; }
                catch (SocketException)
                {
                    // A socket error after Dispose ends the loop; otherwise it is treated as
                    // transient and retried after 100 ms.
                    if (stopped) break;
                    await Task.Delay(100).ConfigureAwait(false);
                    continue;
                }
                catch (InvalidOperationException) { break; }
                bool admitted;
                lock (gate)
                {
                    double now = clock();
                    // Fixed window that resets once a second has passed. requests also counts
                    // accepts refused by the rate check itself, so in one window accepts 1–64 pass
                    // and the 65th onward are closed.
                    if (now - rateWindow >= 1.0) { rateWindow = now; requests = 0; }
                    admitted = !stopped && clients.Count < MaxClients &&
                               requests++ < MaxRequestsPerSecond;
                    if (admitted) clients.Add(client);
                }
                if (!admitted) { client.Close(); continue; }
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                // Closes the socket after 3 s in total, whatever the 2 s per-operation timeouts
                // allow, so a stuck Read or Write throws and each connection's life is bounded.
                using (var watchdog = new Timer(_ => { try { client.Close(); } catch { } },
                                                null, 3000, Timeout.Infinite))
                {
                client.NoDelay = true; client.ReceiveTimeout = 2000; client.SendTimeout = 2000;
                using (NetworkStream stream = client.GetStream())
                {
                    var raw = new byte[MaxHeadBytes];
                    int length = 0, end = -1;
                    // Reads until the blank line that ends the head or until 4096 bytes are
                    // buffered; any body is ignored.
                    while (length < raw.Length && end < 0)
                    {
                        int n = stream.Read(raw, length, raw.Length - length);
                        if (n == 0) return;
                        int first = length;
                        length += n;
                        // Starting at max(3, first) finds a CRLFCRLF split across reads without
                        // rescanning. After reads of 10 and then 6 bytes, the second scan starts
                        // at i=10 and checks bytes 7 to 15.
                        for (int i = Math.Max(3, first); i < length; i++)
                            if (raw[i-3] == 13 && raw[i-2] == 10 && raw[i-1] == 13 && raw[i] == 10) { end = i + 1; break; }
                    }
                    if (end < 0) { Respond(stream, 431, "Request Header Fields Too Large", "{\"error\":\"headers_too_large\"}"); return; }
                    // Only bytes 1–127 are allowed, so the ASCII decode below loses nothing.
                    for (int i = 0; i < end; i++) if (raw[i] == 0 || raw[i] > 127) { Respond(stream, 400, "Bad Request", "{\"error\":\"invalid_request\"}"); return; }
                    string head = Encoding.ASCII.GetString(raw, 0, end);
                    // The terminator was found, so a first CRLF exists and IndexOf cannot return
                    // -1.
                    var requestLine = head.Substring(0, head.IndexOf("\r\n", StringComparison.Ordinal)).Split(' ');
                    if (requestLine.Length != 3 || (requestLine[2] != "HTTP/1.0" && requestLine[2] != "HTTP/1.1"))
                    {
                        Respond(stream, 400, "Bad Request", "{\"error\":\"invalid_request\"}"); return;
                    }
                    bool headMethod = requestLine[0] == "HEAD";
                    // The path is checked before the method, so any method on another path gets
                    // 404; the query string is ignored.
                    if (requestLine[1].Split('?')[0] != "/api/status")
                    {
                        Respond(stream, 404, "Not Found", "{\"error\":\"not_found\"}", headMethod); return;
                    }
                    if (requestLine[0] == "OPTIONS")
                    {
                        Respond(stream, 204, "No Content", "", false, "Allow: GET, HEAD, OPTIONS\r\n"); return;
                    }
                    if (requestLine[0] != "GET" && !headMethod)
                    {
                        Respond(stream, 405, "Method Not Allowed", "{\"error\":\"method_not_allowed\"}", false,
                                "Allow: GET, HEAD, OPTIONS\r\n"); return;
                    }
                    var current = snapshot;
                    // Snapshots older than 5 s yield 503, so Publish must be called more often
                    // than that for the endpoint to keep answering 200.
                    if (current == null || !current.ready || clock() - current.capturedAt > 5)
                        Respond(stream, 503, "Service Unavailable", Unavailable, headMethod, "Retry-After: 2\r\n");
                    else Respond(stream, 200, "OK", current.body, headMethod);
                }
                }
                return;
            }
            catch (IOException) { } // Slow/truncated client is dropped.
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            finally
            {
                client.Close();
                // Removal frees a slot under MaxClients for the next accept.
                lock (gate) clients.Remove(client);
            }
        }

        private static void Respond(NetworkStream stream, int code, string reason, string body,
                                    bool head = false, string extra = "")
        { Respond(stream, code, reason, Encoding.UTF8.GetBytes(body), head, extra); }
        /// <summary>
        /// Content-Length always gives the full body length, even for HEAD, where the body itself
        /// is not sent.
        /// </summary>
        private static void Respond(NetworkStream stream, int code, string reason, byte[] body,
                                    bool head = false, string extra = "")
        {
            byte[] header = Encoding.ASCII.GetBytes(
                "HTTP/1.1 " + code + " " + reason + "\r\nContent-Type: application/json; charset=utf-8\r\n" +
                "Content-Length: " + body.Length + "\r\nCache-Control: no-store\r\n" +
                "X-Content-Type-Options: nosniff\r\n" +
                "Access-Control-Allow-Origin: *\r\nAccess-Control-Allow-Methods: GET, HEAD, OPTIONS\r\n" +
                "Connection: close\r\n" + extra + "\r\n");
            stream.Write(header, 0, header.Length);
            if (!head && body.Length != 0) stream.Write(body, 0, body.Length);
        }

        public void Dispose()
        {
            // Repeat calls return early under gate. Stopping the listener ends AcceptLoop through
            // one of its caught exceptions, and closing the clients aborts any Serve still
            // running.
            lock (gate)
            {
                if (stopped) return;
                stopped = true;
                listener.Stop();
                foreach (var client in clients) client.Close();
                clients.Clear();
            }
        }
    }
}
