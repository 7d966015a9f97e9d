/*
 * Runs the networked game both as a dedicated server and as a player client, choosing the role in
 * Awake from the command line and batch mode. On the server path it loads or migrates server.json,
 * starts encrypted UDP networking and an optional HTTP status endpoint, and optionally router port
 * mapping. On the client path it resolves an address and then connects. Both sides exchange
 * JSON-encoded commands, replies and effects as named messages. Work queued on MainActions from
 * any thread runs on the Unity main thread in Update, which also refreshes the published status.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Chronicles
{
    public class GameApp : MonoBehaviour
    {
        /// <summary>
        /// Non-null only while the HTTP status endpoint is running; UpdateStatusApi does nothing
        /// while it is null.
        /// </summary>
        private ServerStatusHttp statusApi;
        /// <summary>
        /// Monotonic time when the endpoint started, used as the zero point for the reported
        /// uptime.
        /// </summary>
        private double statusStartedAt;
        /// <summary>
        /// Earliest monotonic time for the next publish; it starts at zero, so the first
        /// UpdateStatusApi call publishes immediately.
        /// </summary>
        private double statusNextUpdate;

        /// <summary>
        /// Only the dedicated path calls this, after the game server is listening, so the first
        /// snapshot already reports online.
        /// </summary>
        void StartStatusApi()
        {
            if (!rules.statusApiEnabled || Environment.GetCommandLineArgs().Contains("--no-status-api"))
                return;
            try
            {
                // The bind address is taken from --status-bind first, then rules.statusApiBind,
                // then --bind, and finally 0.0.0.0.
                string bindText = Arg("--status-bind", string.IsNullOrWhiteSpace(rules.statusApiBind) ? Arg("--bind", "0.0.0.0") : rules.statusApiBind);
                if (!System.Net.IPAddress.TryParse(bindText, out var bind))
                    throw new ArgumentException("statusApiBind debe ser una IP local, por ejemplo 0.0.0.0 o 127.0.0.1.");
                // A statusApiPort of 0 reuses the game port number on TCP. For example, port 7777
                // with statusApiPort 0 serves HTTP on TCP 7777 while the game uses UDP 7777.
                int statusPort = rules.statusApiPort == 0 ? rules.port : rules.statusApiPort;
                string statusPortText = Arg("--status-port");
                // --status-port overrides both config values, but a non-numeric value fails the
                // whole start rather than falling back.
                if (statusPortText != null && !int.TryParse(statusPortText, out statusPort))
                    throw new ArgumentException("Puerto HTTP inválido.");
                if (statusPort < 1025 || statusPort > 65535)
                    throw new ArgumentOutOfRangeException(nameof(rules.statusApiPort), "El puerto HTTP debe estar entre 1025 y 65535.");
                // This is set before construction so the uptime in the first published snapshot is
                // measured from here.
                statusStartedAt = ServerStatusHttp.MonotonicSeconds;
                statusApi = new ServerStatusHttp(bind, statusPort);
                UpdateStatusApi();
                // IPv6 bind addresses are wrapped in brackets so that the logged URL stays valid.
                Debug.Log("CHRONICLES STATUS API READY http://" + (bind.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? "[" + bindText + "]" : bindText) + ":" + statusApi.Port + "/api/status (TCP; juego UDP " + rules.port + ")");
            }
            catch (Exception e)
            {
                // Any failure tears down a half-built endpoint and logs a warning; the game server
                // keeps running without the status endpoint.
                StopStatusApi();
                Debug.LogWarning("STATUS API FAILED: " + e.Message + " El servidor de juego continúa; revisa el puerto TCP y la configuración de la API.");
            }
        }

        /// <summary>
        /// Called every frame from Update, but throttled to one publish every 0.5 seconds on the
        /// monotonic clock.
        /// </summary>
        void UpdateStatusApi()
        {
            if (statusApi == null)
                return;
            double now = ServerStatusHttp.MonotonicSeconds;
            if (now < statusNextUpdate)
                return;
            statusNextUpdate = now + 0.5;
            // Online requires a listening server and an existing GameServer; otherwise both player
            // counts are reported as zero.
            bool online = net != null && net.IsServer && net.IsListening && server != null;
            // Only sessions with an account count as players. A connection that has not logged in
            // is excluded here and also from acceptingPlayers.
            int players = online ? server.sessions.Values.Count(s => s.account != null) : 0;
            // In-world players also need a spawned actor, so this value is never larger than
            // players.
            int inWorld = online ? server.sessions.Values.Count(s => s.account != null && s.actor != null && s.actor.IsSpawned) : 0;
            var status = new PublicServerStatus
            {
                online = online,
                acceptingPlayers = online && players < rules.maxPlayers,
                playersOnline = players,
                playersInWorld = inWorld,
                maxPlayers = rules.maxPlayers,
                gamePort = rules.port,
                protocol = net.NetworkConfig.ProtocolVersion,
                uptimeSeconds = (long)Math.Max(0, now - statusStartedAt),
                updatedAt = DateTime.UtcNow.ToString("o")
            };
            statusApi.Publish(JsonUtility.ToJson(status), online);
        }

        void StopStatusApi()
        {
            statusApi?.Dispose();
            statusApi = null;
        }

        public static GameApp Instance;
        public GameCatalog catalog;
        public NetworkManager net;
        public GameServer server;
        public GameWorld world;
        public GameClient client;
        public GameRules rules = new GameRules();
        public string status = "Conecta con tu servidor para comenzar.";
        /// <summary>
        /// Thread-safe queue that other code can fill from any thread; Update runs each action on
        /// the main thread.
        /// </summary>
        public readonly ConcurrentQueue<Action> MainActions = new ConcurrentQueue<Action>();
        public readonly Dictionary<ulong, GameActor> actors = new Dictionary<ulong, GameActor>();
        public readonly Dictionary<ulong, LootChest> chests = new Dictionary<ulong, LootChest>();
        private ServerPortMapper portMapper;
        public string dataPath;
        public bool IsDedicated;
        public bool IsProbe;
        public double serverClockOffset;

        /// <summary>
        /// Returns the argument that follows the first occurrence of key. If key is missing or is
        /// the last argument, it returns fallback, so "--port" alone yields the fallback.
        /// </summary>
        public static string Arg(string key, string fallback = null)
        {
            var args = Environment.GetCommandLineArgs();
            int index = Array.IndexOf(args, key);
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : fallback;
        }

        void Awake()
        {
            Instance = this;
            var preview = GameObject.Find("Preview Light");
            if (preview != null) Destroy(preview);
            // Objects on layer 8 stop colliding with each other, for both server and client.
            Physics.IgnoreLayerCollision(8, 8, true);
            // The --server flag forces dedicated mode even outside batch mode. A probe running in
            // batch mode stays a client.
            IsDedicated = (Application.isBatchMode && !IsProbe) || Environment.GetCommandLineArgs().Contains("--server");
            dataPath = Path.GetFullPath(Arg("--data", Path.Combine(Application.dataPath, "..", "ServerData")));
            if (IsDedicated)
            {
                Directory.CreateDirectory(dataPath);
                var file = Path.Combine(dataPath, "server.json");
                if (File.Exists(file))
                {
                    string text = File.ReadAllText(file);
                    // Only the dedicated server reads server.json; clients keep the default
                    // GameRules.
                    rules = JsonUtility.FromJson<GameRules>(text);
                    // Preserve the historical, well-tested values for saved
                    // worlds created before this opt-in balance correction.
                    if (!text.Contains("\"supportBalanceVersion\""))
                        rules.supportBalanceVersion = 0;
                }
                // This is captured before Validate, so the rewrite decision reflects the file as
                // it was loaded.
                bool mustMigratePlayerLimit = rules.playerLimitVersion < 1;
                rules.Validate();
                // The file is written when it is new or needs the player-limit migration. It goes
                // to a .tmp file first, and the existing file is swapped with a backup, so a
                // failed write leaves the old file in place.
                if (!File.Exists(file) || mustMigratePlayerLimit)
                {
                    string temporaryFile = file + ".tmp";
                    File.WriteAllText(temporaryFile, JsonUtility.ToJson(rules, true));
                    if (File.Exists(file))
                        File.Replace(temporaryFile, file, file + ".pre-player-limit.bak");
                    else
                        File.Move(temporaryFile, file);
                }
                // The --port override is applied after saving, so it only affects this run and is
                // never written into server.json.
                if (ushort.TryParse(Arg("--port"), out ushort p)) rules.port = p;
            }
            Application.runInBackground = true;
            // A dedicated server runs its frame rate at the simulation tick rate; clients are
            // capped at 60.
            Application.targetFrameRate = IsDedicated ? rules.tickRate : 60;
            QualitySettings.vSyncCount = 0;
            QualitySettings.shadowDistance = 45f;
            QualitySettings.antiAliasing = 2;
            world = gameObject.AddComponent<GameWorld>();
            world.catalog = catalog;
            net = gameObject.AddComponent<NetworkManager>();
            var transport = gameObject.AddComponent<UnityTransport>();
            // ForceSamePrefabs and the fixed ProtocolVersion make clients with a different build
            // or prefab set fail to connect. Changing either value requires updating both sides
            // together.
            net.NetworkConfig = new NetworkConfig
            {
                ProtocolVersion = 15,
                NetworkTransport = transport,
                EnableSceneManagement = false,
                ConnectionApproval = true,
                ForceSamePrefabs = true,
                TickRate = (uint)rules.tickRate
            };
            net.AddNetworkPrefab(catalog.actorPrefab);
            net.AddNetworkPrefab(catalog.chestPrefab);
            net.OnClientConnectedCallback += Connected;
            net.OnClientDisconnectCallback += Disconnected;
            // Only a dedicated server approves connections, so a client instance rejects anyone
            // connecting to it. Up to maxPlayers + 5 connections are admitted; for example, with
            // maxPlayers 20 the 26th connection is refused. The account limit is reported
            // separately through acceptingPlayers.
            net.ConnectionApprovalCallback += (request, response) =>
            {
                response.Approved = IsDedicated && net.ConnectedClientsIds.Count < rules.maxPlayers + 5;
                // No automatic player object is spawned; actors come from the game code instead.
                response.CreatePlayerObject = false;
                response.Reason = "Servidor lleno";
                response.Pending = false;
            };
            if (!IsDedicated)
            {
                client = gameObject.AddComponent<GameClient>();
                gameObject.AddComponent<GameUI>();
                if (!IsProbe) gameObject.AddComponent<GameAudio>();
            }
        }

        void Start()
        {
            if (IsDedicated)
                StartDedicated();
        }

        void StartDedicated()
        {
            try
            {
                // --upnp-check only exercises the port mapper and returns before any certificate,
                // world or server setup.
                if (Environment.GetCommandLineArgs().Contains("--upnp-check"))
                {
                    portMapper = new ServerPortMapper(this, true);
                    portMapper.Start();
                    return;
                }
                var transport = GetComponent<UnityTransport>();
                transport.UseEncryption = true;
                // The certificate and key are read from dataPath; if either file is missing, the
                // catch logs the error and quits with exit code 1.
                transport.SetServerSecrets(
                    File.ReadAllText(Path.Combine(dataPath, "server-cert.pem")),
                    File.ReadAllText(Path.Combine(dataPath, "server-key.pem")));
                transport.SetConnectionData("127.0.0.1", rules.port, Arg("--bind", "0.0.0.0"));
                // The world and GameServer are ready before StartServer, so the connection
                // callbacks that forward to server find it set.
                world.Build(true);
                server = gameObject.AddComponent<GameServer>();
                server.Initialize();
                if (!net.StartServer()) throw new Exception("No se pudo abrir el puerto UDP.");
                // The command handler is registered only after StartServer succeeds.
                net.CustomMessagingManager.RegisterNamedMessageHandler("command", ReceiveCommand);
                Debug.Log($"CHRONICLES SERVER READY port={rules.port} maxPlayers={rules.maxPlayers} data={dataPath}");
                // Log possible connection addresses before optional router
                // tooling, so its network I/O cannot delay deployment checks.
                Debug.Log(ServerAddresses.Describe(rules.port, Arg("--bind", "0.0.0.0")));
                StartStatusApi();
                bool automaticPortMapping = rules.upnpEnabled || Environment.GetCommandLineArgs().Contains("--upnp");
                if (automaticPortMapping)
                {
                    portMapper = new ServerPortMapper(this, false);
                    portMapper.Start();
                }
            }
            catch (Exception e)
            {
                Debug.LogError("SERVER START FAILED: " + e);
                Application.Quit(1);
            }
        }

        public bool ResolvingServer { get; private set; }

        /// <summary>
        /// This is async void, so exceptions are handled inside it. ResolvingServer blocks a second
        /// Connect while a lookup is pending.
        /// </summary>
        public async void Connect(string address, ushort port)
        {
            if (net.IsListening || ResolvingServer)
                return;
            if (port == 0)
            {
                status = "Puerto inválido.";
                return;
            }
            ResolvingServer = true;
            try
            {
                string requested = ServerConnection.Normalize(address);
                status = "Buscando servidor: " + requested + "…";
                string resolved = await ServerConnection.ResolveAsync(requested, null, 8000);
                // Unity reports a destroyed component as null, so nothing connects if the app was
                // torn down during the await. This check also skips the connection if another
                // connection started in the meantime.
                if (this != null && !net.IsListening)
                    ConnectResolved(resolved, port);
            }
            catch (System.Net.Sockets.SocketException)
            {
                status = "No se pudo resolver el dominio. Comprueba la dirección o usa una IP manual.";
            }
            catch (Exception e)
            {
                status = e.Message;
            }
            finally
            {
                // The flag is cleared on every path, including failures, so the user can retry.
                ResolvingServer = false;
            }
        }

        void ConnectResolved(string address, ushort port)
        {
            if (net.IsListening)
                return;
            try
            {
                var transport = GetComponent<UnityTransport>();
                transport.UseEncryption = true;
                string certificate = Arg("--certificate");
                // --certificate replaces the bundled trusted certificate with a file, and
                // --server-name replaces the default name passed with it.
                transport.SetClientSecrets(Arg("--server-name", "pokemon-server"),
                    certificate == null ? catalog.trustedCertificate.text : File.ReadAllText(certificate));
                transport.SetConnectionData(address, port);
                // The client builds its world once, before connecting. Probe instances never build
                // it.
                if (!world.Built && !IsProbe) world.Build(false);
                status = "Conectando…";
                if (!net.StartClient()) { status = "No se pudo iniciar la conexión."; return; }
                net.CustomMessagingManager.RegisterNamedMessageHandler("reply", ReceiveReply);
                net.CustomMessagingManager.RegisterNamedMessageHandler("effect", ReceiveEffect);
            }
            catch (Exception e)
            {
                status = e.Message;
                Debug.LogException(e);
                // Shutdown after an exception leaves net not listening, so a later Connect is not
                // blocked.
                net.Shutdown();
            }
        }

        private void Connected(ulong id)
        {
            // The server forwards every connection. A client only reacts to its own connection,
            // not to notices about other ids.
            if (IsDedicated) server.Connected(id);
            else if (id == net.LocalClientId)
            {
                status = "Conectado. Identifícate o crea una cuenta.";
                client.OnConnected();
            }
        }

        private void Disconnected(ulong id)
        {
            if (IsDedicated) server?.Disconnected(id);
            else
            {
                // When the server supplies a reason, such as a refused approval, that text is
                // shown instead of the generic message.
                status = string.IsNullOrWhiteSpace(net.DisconnectReason) ? "Desconectado del servidor." : net.DisconnectReason;
                client?.ResetSession();
            }
        }

        void Update()
        {
            while (MainActions.TryDequeue(out Action action))
            {
                // Each action is isolated, so one throwing action is logged and the rest of the
                // queue still runs this frame.
                try { action(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            UpdateStatusApi();
        }

        public void Send(ClientCommand command)
        {
            if (!net.IsConnectedClient) return;
            string json = JsonUtility.ToJson(command);
            // The 4096-byte buffer matches the server's receive limit in ReceiveCommand.
            using (var writer = new FastBufferWriter(4096, Unity.Collections.Allocator.Temp))
            {
                writer.WriteValueSafe(json);
                // "input" commands are sent unreliably, so stale input is dropped rather than
                // retried; every other command is reliable and ordered.
                net.CustomMessagingManager.SendNamedMessage("command", NetworkManager.ServerClientId, writer,
                    command.op == "input" ? NetworkDelivery.UnreliableSequenced : NetworkDelivery.ReliableSequenced);
            }
        }

        public void Reply(ulong id, ServerReply reply)
        {
            if (!net.ConnectedClients.ContainsKey(id)) return;
            // Every reply carries the server clock; ReceiveReply uses it to compute
            // serverClockOffset.
            reply.serverTime = Rules.UtcNow;
            string json = JsonUtility.ToJson(reply);
            using (var writer = new FastBufferWriter(EncodingSize(json), Unity.Collections.Allocator.Temp))
            {
                writer.WriteValueSafe(json);
                net.CustomMessagingManager.SendNamedMessage("reply", id, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        /// <summary>
        /// Reserves four bytes per character plus 32, with a floor of 1024. For example, a
        /// 100-character reply gets 1024 bytes and a 1000-character reply gets 4032.
        /// </summary>
        static int EncodingSize(string s) { return Math.Max(1024, s.Length * 4 + 32); }

        /// <summary>
        /// Server side: the JSON is serialized once and sent to each session whose actor is in the
        /// effect's zone. Sessions without an actor are skipped.
        /// </summary>
        public void Effect(EffectEvent effect)
        {
            string json = JsonUtility.ToJson(effect);
            using (var writer = new FastBufferWriter(2048, Unity.Collections.Allocator.Temp))
            {
                writer.WriteValueSafe(json);
                foreach (var session in server.sessions.Values)
                    if (session.actor != null && session.actor.State.Value.zone == effect.zone)
                        net.CustomMessagingManager.SendNamedMessage("effect", session.id, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        private void ReceiveCommand(ulong sender, FastBufferReader reader)
        {
            // Oversized payloads disconnect the sender without being parsed. Malformed JSON or a
            // failing command is only logged, by exception type.
            if (reader.Length > 4096) { net.DisconnectClient(sender); return; }
            try
            {
                reader.ReadValueSafe(out string json);
                server.Command(sender, JsonUtility.FromJson<ClientCommand>(json));
            }
            catch (Exception e)
            {
                Debug.LogWarning("Rejected command from " + sender + ": " + e.GetType().Name);
            }
        }

        private void ReceiveReply(ulong sender, FastBufferReader reader)
        {
            if (sender != NetworkManager.ServerClientId) return;
            reader.ReadValueSafe(out string json);
            var reply = JsonUtility.FromJson<ServerReply>(json);
            // Offset = server time minus local time, refreshed by every reply.
            serverClockOffset = reply.serverTime - Rules.UtcNow;
            client.Reply(reply);
        }

        private void ReceiveEffect(ulong sender, FastBufferReader reader)
        {
            if (sender != NetworkManager.ServerClientId) return;
            reader.ReadValueSafe(out string json);
            var effect = JsonUtility.FromJson<EffectEvent>(json);
            // GameAudio is absent on probes and servers, so the null-conditional skips sound
            // there.
            GetComponent<GameAudio>()?.Play(effect);
            // Kinds from ChestSpawn through Item get sound only. Every other kind is also passed
            // to BattleEffects.
            if (effect.kind < (int)EffectKind.ChestSpawn || effect.kind > (int)EffectKind.Item) BattleEffects.Play(effect);
        }

        void OnApplicationQuit()
        {
            StopStatusApi();
            if (IsDedicated)
            {
                // Only the dedicated server saves sessions and stops port mapping on quit.
                server?.SaveAll();
                portMapper?.Stop();
            }
        }

        void OnDestroy()
        {
            StopStatusApi();
            portMapper?.Stop();
            // Instance is cleared only if it still points to this object, so a newer instance is
            // not unset.
            if (Instance == this)
                Instance = null;
        }
    }
}
