// Replaces UnityTransport (Unity.Netcode.Transports.UTP) and its NetworkTransport base. UDP only (the
// status API takes TCP on the same port). Each connection carries a reliable ordered byte stream in
// numbered datagrams (acks with a selective mask, retransmission); reliable messages are framed on
// that stream, inside TLS (SslStream) when UseEncryption is on. Unreliable sequenced messages go in
// single datagrams sealed with AES-GCM under a key the server sends inside TLS; stale ones are dropped.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkTransport : MonoBehaviour
    {
        /// <summary>
        /// Netcode's NetworkTransport has public abstract members such as StartServer, StartClient,
        /// Send and PollEvent; here the only member is internal, so no transport outside this
        /// assembly can derive from it.
        /// </summary>
        internal abstract Link Open(bool server);
    }

    enum LinkEvent { Connected, Data, Disconnected }

    /// One started server or client: the UDP socket, its connections and the thread that pumps them.
    sealed class Link
    {
        internal const int Segment = 1200, Window = 256;
        /// <summary>
        /// Fixed here; Unity Transport lets the disconnect timeout and heartbeat interval be set
        /// through DisconnectTimeoutMS and HeartbeatTimeoutMS.
        /// </summary>
        internal const double Timeout = 10, Heartbeat = 1;
        internal readonly Socket Socket;
        internal readonly bool Server, Tls;
        internal readonly X509Certificate2 Certificate; // server: own certificate with key; client: the trusted one
        internal readonly string ServerName;
        internal readonly ConcurrentQueue<(LinkEvent kind, ulong peer, byte[] data)> Events = new();
        internal readonly ConcurrentDictionary<ulong, Peer> Peers = new();
        readonly ConcurrentDictionary<EndPoint, Peer> byEndPoint = new();
        readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        ulong nextId = 1;
        volatile bool stopped;
        readonly Thread thread;

        internal double Now => clock.Elapsed.TotalSeconds;

        internal Link(bool server, IPEndPoint endPoint, bool tls, X509Certificate2 certificate, string serverName)
        {
            Server = server; Tls = tls; Certificate = certificate; ServerName = serverName;
            Socket = new Socket(endPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                if (endPoint.AddressFamily == AddressFamily.InterNetworkV6) Socket.DualMode = true;
                Socket.ReceiveBufferSize = Socket.SendBufferSize = 1 << 20;
                Socket.Bind(server ? endPoint : new IPEndPoint(endPoint.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0));
            }
            catch { Socket.Dispose(); throw; }
            if (!server) Add(new Peer(this, NetworkManager.ServerClientId, endPoint));
            thread = new Thread(Loop) { IsBackground = true, Name = server ? "Netcode server" : "Netcode client" };
            thread.Start();
        }

        void Add(Peer p) { Peers[p.Id] = p; byEndPoint[p.EndPoint] = p; p.Begin(); }
        internal void Remove(Peer p) { Peers.TryRemove(p.Id, out _); byEndPoint.TryRemove(p.EndPoint, out _); }

        void Loop()
        {
            var buffer = new byte[65536];
            while (!stopped)
            {
                try
                {
                    if (Socket.Poll(5000, SelectMode.SelectRead))
                        for (int i = 0; i < 512 && !stopped && Socket.Available > 0; i++)
                        {
                            EndPoint from = new IPEndPoint(Socket.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0);
                            int n = Socket.ReceiveFrom(buffer, ref from);
                            Receive(buffer, n, from);
                        }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { return; }
                double now = Now;
                foreach (var p in Peers.Values) p.Pump(now);
            }
        }

        void Receive(byte[] b, int n, EndPoint from)
        {
            if (n < 1) return;
            if (!byEndPoint.TryGetValue(from, out var p))
            {
                // A new connection starts with the first stream segment (number 0).
                if (!Server || stopped || b[0] != Peer.Data || n < 5 || BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(1)) != 0) return;
                Add(p = new Peer(this, nextId++, from));
            }
            p.OnDatagram(b, n);
        }

        internal void Send(ulong peer, byte[] message, int length, bool reliable)
        {
            if (Peers.TryGetValue(peer, out var p)) p.Send(message, length, reliable);
        }

        internal void Disconnect(ulong peer) { if (Peers.TryGetValue(peer, out var p)) p.Linger(); }

        internal void Stop()
        {
            stopped = true;
            foreach (var p in Peers.Values) p.Shut(true);
            Socket.Dispose();
            thread.Join(500);
        }
    }

    /// One connection. It is also the Stream (the reliable byte stream) that SslStream runs on.
    sealed class Peer : Stream
    {
        internal const byte Data = 1, Ack = 2, Unreliable = 3, Bye = 4;
        sealed class Sent { internal byte[] Datagram; internal double At; internal int Tries; }

        readonly Link link;
        internal readonly ulong Id;
        internal readonly EndPoint EndPoint;
        // reliable stream, sending side
        uint sendNext, sendUnacked;
        readonly Dictionary<uint, Sent> inFlight = new();
        readonly Queue<byte[]> backlog = new();
        // reliable stream, receiving side
        uint receiveNext;
        readonly Dictionary<uint, byte[]> early = new();
        readonly Queue<byte[]> received = new();
        int receivedOffset;
        bool ackDue;
        // unreliable datagrams
        uint unreliableSent, unreliableSeen;
        AesGcm sealer, opener;
        // state
        double heard, lastSent, lingerSince = -1;
        volatile bool closed;
        Stream app;
        volatile bool ready;
        readonly List<byte[]> waiting = new();
        readonly object writeLock = new();

        internal Peer(Link link, ulong id, EndPoint endPoint) { this.link = link; Id = id; EndPoint = endPoint; heard = lastSent = link.Now; }

        internal void Begin() => new Thread(Run) { IsBackground = true, Name = "Netcode peer " + Id }.Start();

        // ---- connection thread: TLS handshake, key exchange, then reading framed messages ----
        void Run()
        {
            try
            {
                Stream s = this;
                if (link.Tls)
                {
                    var ssl = new SslStream(this, true);
                    if (link.Server) ssl.AuthenticateAsServer(new SslServerAuthenticationOptions { ServerCertificate = link.Certificate });
                    else ssl.AuthenticateAsClient(new SslClientAuthenticationOptions { TargetHost = link.ServerName, RemoteCertificateValidationCallback = Validate });
                    s = ssl;
                }
                app = s;
                if (!link.Server) lock (writeLock) WriteFrame(Array.Empty<byte>(), 0); // opens the stream even without TLS
                byte[] key;
                if (link.Server)
                {
                    key = link.Tls ? RandomNumberGenerator.GetBytes(32) : Array.Empty<byte>();
                    lock (writeLock) WriteFrame(key, key.Length);
                }
                else key = ReadFrame(s) ?? throw new IOException("the server closed the connection");
                if (key.Length == 32) { sealer = new AesGcm(key, 16); opener = new AesGcm(key, 16); }
                lock (writeLock)
                {
                    ready = true;
                    foreach (var m in waiting) WriteFrame(m, m.Length);
                    waiting.Clear();
                }
                link.Events.Enqueue((LinkEvent.Connected, Id, null));
                for (byte[] m; (m = ReadFrame(s)) != null;) link.Events.Enqueue((LinkEvent.Data, Id, m));
            }
            catch (Exception e)
            {
                if (!closed) Debug.LogWarning("Netcode transport: connection " + (link.Server ? Id + " " : "") + "failed: " + e.Message);
            }
            finally
            {
                Shut(true);
                link.Events.Enqueue((LinkEvent.Disconnected, Id, null));
            }
        }

        bool Validate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            // The server's certificate must equal the given certificate byte for byte; Unity
            // Transport instead validates the server's chain against the given CA certificate, so
            // a certificate that CA signed is refused here unless it is that exact certificate.
            bool trusted = certificate != null && certificate.GetRawCertData().AsSpan().SequenceEqual(link.Certificate.RawData);
            bool named = trusted && link.Certificate.MatchesHostname(link.ServerName);
            if (!trusted) Debug.LogWarning("Netcode transport: the server's certificate is not the trusted certificate.");
            else if (!named) Debug.LogWarning("Netcode transport: the server's certificate is not issued for '" + link.ServerName + "'.");
            return named;
        }

        static byte[] ReadFrame(Stream s)
        {
            var head = new byte[4];
            if (s.ReadAtLeast(head, 4, false) < 4) return null;
            int n = BinaryPrimitives.ReadInt32LittleEndian(head);
            if (n < 0 || n > 64 << 20) throw new InvalidDataException("bad message length");
            var m = new byte[n];
            s.ReadExactly(m);
            return m;
        }

        void WriteFrame(byte[] m, int n)
        {
            var f = new byte[n + 4];
            BinaryPrimitives.WriteInt32LittleEndian(f, n);
            Buffer.BlockCopy(m, 0, f, 4, n);
            app.Write(f, 0, f.Length);
        }

        /// Main thread: a message to this connection.
        internal void Send(byte[] m, int n, bool reliable)
        {
            if (closed || lingerSince >= 0) return;
            if (reliable)
            {
                try
                {
                    lock (writeLock)
                    {
                        if (ready) WriteFrame(m, n);
                        else waiting.Add(m.AsSpan(0, n).ToArray());
                    }
                }
                catch (Exception) { Shut(true); }
                return;
            }
            if (!ready || (link.Tls && sealer == null)) return;
            var d = new byte[5 + n + (sealer != null ? 16 : 0)];
            d[0] = Unreliable;
            uint seq = ++unreliableSent;
            BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(1), seq);
            if (sealer == null) Buffer.BlockCopy(m, 0, d, 5, n);
            else sealer.Encrypt(Nonce(link.Server, seq), m.AsSpan(0, n), d.AsSpan(5, n), d.AsSpan(5 + n), d.AsSpan(0, 5));
            Transmit(d);
        }

        static byte[] Nonce(bool fromServer, uint seq)
        {
            var nonce = new byte[12];
            nonce[0] = (byte)(fromServer ? 1 : 2);
            BinaryPrimitives.WriteUInt32LittleEndian(nonce.AsSpan(8), seq);
            return nonce;
        }

        void Transmit(byte[] d)
        {
            try { link.Socket.SendTo(d, EndPoint); lastSent = link.Now; }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        // ---- network thread ----
        internal void OnDatagram(byte[] b, int n)
        {
            lock (this)
            {
                if (closed) return;
                heard = link.Now;
                if (b[0] == Data && n >= 5)
                {
                    uint seq = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(1));
                    int ahead = (int)(seq - receiveNext);
                    ackDue = true;
                    if (ahead < 0 || ahead >= Link.Window) return;
                    byte[] payload = b.AsSpan(5, n - 5).ToArray();
                    if (ahead > 0) { early.TryAdd(seq, payload); return; }
                    received.Enqueue(payload);
                    receiveNext++;
                    while (early.Remove(receiveNext, out var next)) { received.Enqueue(next); receiveNext++; }
                    Monitor.PulseAll(this);
                }
                else if (b[0] == Ack && n >= 13)
                {
                    uint cumulative = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(1));
                    ulong mask = BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(5));
                    if ((int)(cumulative - sendUnacked) < 0 || (int)(sendNext - cumulative) < 0) return;
                    for (; sendUnacked != cumulative; sendUnacked++) inFlight.Remove(sendUnacked);
                    for (int i = 0; i < 64; i++) if ((mask >> i & 1) != 0) inFlight.Remove(cumulative + 1 + (uint)i);
                    Fill();
                }
                else if (b[0] == Unreliable && n >= 5 && ready)
                {
                    uint seq = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(1));
                    if ((int)(seq - unreliableSeen) <= 0) return; // stale or repeated
                    byte[] m;
                    if (opener != null)
                    {
                        if (n < 21) return;
                        m = new byte[n - 21];
                        try { opener.Decrypt(Nonce(!link.Server, seq), b.AsSpan(5, m.Length), b.AsSpan(5 + m.Length, 16), m, b.AsSpan(0, 5)); }
                        catch (CryptographicException) { return; }
                    }
                    else if (link.Tls) return;
                    else m = b.AsSpan(5, n - 5).ToArray();
                    unreliableSeen = seq;
                    link.Events.Enqueue((LinkEvent.Data, Id, m));
                }
                else if (b[0] == Bye) Shut(false);
            }
        }

        void Fill()
        {
            while (backlog.Count > 0 && (int)(BinaryPrimitives.ReadUInt32LittleEndian(backlog.Peek().AsSpan(1)) - sendUnacked) < Link.Window)
            {
                var d = backlog.Dequeue();
                inFlight[BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(1))] = new Sent { Datagram = d, At = link.Now };
                Transmit(d);
            }
        }

        internal void Pump(double now)
        {
            lock (this)
            {
                if (closed) return;
                if (now - heard > Link.Timeout)
                {
                    if (app != null || !link.Server) Debug.LogWarning("Netcode transport: connection " + Id + " timed out.");
                    Shut(true);
                    return;
                }
                if (lingerSince >= 0 && (inFlight.Count == 0 && backlog.Count == 0 || now - lingerSince > 3)) { Shut(true); return; }
                foreach (var s in inFlight.Values)
                    if (now - s.At > Math.Min(2.0, 0.2 * (1 << Math.Min(s.Tries, 4)))) { s.At = now; s.Tries++; Transmit(s.Datagram); }
                if (ackDue || now - lastSent > Link.Heartbeat)
                {
                    var a = new byte[13];
                    a[0] = Ack;
                    BinaryPrimitives.WriteUInt32LittleEndian(a.AsSpan(1), receiveNext);
                    ulong mask = 0;
                    foreach (uint seq in early.Keys) if (seq - receiveNext - 1 < 64) mask |= 1UL << (int)(seq - receiveNext - 1);
                    BinaryPrimitives.WriteUInt64LittleEndian(a.AsSpan(5), mask);
                    ackDue = false;
                    Transmit(a);
                }
            }
        }

        /// Close once everything sent so far has been acknowledged (at most 3 s).
        internal void Linger() { lock (this) if (lingerSince < 0) lingerSince = link.Now; }

        internal void Shut(bool notify)
        {
            lock (this)
            {
                if (closed) return;
                closed = true;
                Monitor.PulseAll(this);
            }
            if (notify) { Transmit(new[] { Bye }); Transmit(new[] { Bye }); }
            link.Remove(this);
        }

        // ---- the reliable byte stream (used by SslStream or directly) ----
        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (this)
            {
                while (received.Count == 0)
                {
                    if (closed) return 0;
                    Monitor.Wait(this);
                }
                byte[] head = received.Peek();
                int n = Math.Min(count, head.Length - receivedOffset);
                Buffer.BlockCopy(head, receivedOffset, buffer, offset, n);
                receivedOffset += n;
                if (receivedOffset == head.Length) { received.Dequeue(); receivedOffset = 0; }
                return n;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (this)
            {
                if (closed) throw new IOException("connection closed");
                for (int i = 0; i < count; i += Link.Segment)
                {
                    int n = Math.Min(Link.Segment, count - i);
                    var d = new byte[5 + n];
                    d[0] = Data;
                    BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(1), sendNext++);
                    Buffer.BlockCopy(buffer, offset + i, d, 5, n);
                    backlog.Enqueue(d);
                }
                Fill();
            }
        }

        public override void Flush() { }
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        public bool UseEncryption;
        string address = "127.0.0.1", listenAddress;
        ushort port = 7777;
        string certificatePem, keyPem, serverName, trustedPem;

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            address = ipv4Address; this.port = port; this.listenAddress = listenAddress;
        }

        public void SetServerSecrets(string serverCertificate, string serverPrivateKey) { certificatePem = serverCertificate; keyPem = serverPrivateKey; }
        public void SetClientSecrets(string serverCommonName, string caCertificate) { serverName = serverCommonName; trustedPem = caCertificate; }

        internal override Link Open(bool server)
        {
            X509Certificate2 certificate = null;
            if (UseEncryption && server)
            {
                // Throws when either part is missing or malformed, or the key is not the certificate's.
                using var pair = X509Certificate2.CreateFromPem(certificatePem, keyPem);
                certificate = X509CertificateLoader.LoadPkcs12(pair.Export(X509ContentType.Pkcs12), null);
            }
            else if (UseEncryption)
            {
                if (string.IsNullOrEmpty(serverName)) throw new ArgumentException("UnityTransport: no server name for the encrypted connection");
                certificate = X509Certificate2.CreateFromPem(trustedPem);
            }
            var ip = IPAddress.Parse(server ? listenAddress ?? address : address);
            return new Link(server, new IPEndPoint(ip, port), UseEncryption, certificate, serverName);
        }
    }
}
