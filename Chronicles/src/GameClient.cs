/*
 * Runs the client side of play. Each frame it reads keyboard and mouse, turns them into
 * ClientCommand messages sent through GameApp.Instance, and applies server replies to public
 * UI-state fields (panels, shop, trade, vault, alchemy, notice) that other code reads. Update
 * handles hotkeys, picking and throttled sends: movement input every 0.05 s and a profile request
 * every 2 s. LateUpdate then places an orbit camera behind the player. Reply is where server ops
 * change that state. Player and Target are looked up from actorId and targetId on each access,
 * with ulong.MaxValue meaning none, and cameraView exists only after Start has run.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Chronicles
{
    public class GameClient : MonoBehaviour
    {
        public CharacterData profile;
        public CharacterData[] characters;
        public bool manualServer;
        /// <summary>
        /// Panel flags. The open handlers clear the other panels, so usually one shows at a time,
        /// and pauseMenu suppresses the J, O, I, K, M and C hotkeys.
        /// </summary>
        public bool inventory, moves, map, register, pauseMenu, settingsMenu, characterSheet;
        public bool autoItems, quests;
        /// <summary>
        /// Set back to 0 whenever the J key toggles the quest panel.
        /// </summary>
        public int questMerchant;
        /// <summary>
        /// shop is the id of the open merchant panel, with 0 meaning closed, and any value above 0
        /// counts as an open interface. selectedMerchant remembers the chosen merchant so Interact
        /// can reopen it.
        /// </summary>
        public int shop, selectedMerchant;
        public LootChest hoveredDrop;
        public AlchemyQuote alchemyQuote;
        public bool alchemyPending;
        public string guardianMessage;
        public VaultData vault;
        public TradeView trade;
        public WeatherState[] weather;
        /// <summary>
        /// Unscaled-time deadline for notice, which Reply sets to 6 seconds after the message
        /// arrives.
        /// </summary>
        public float noticeUntil;
        /// <summary>
        /// ulong.MaxValue is the no-actor sentinel, so Player and Target return null until the
        /// server assigns real ids.
        /// </summary>
        public ulong actorId = ulong.MaxValue;
        public ulong targetId = ulong.MaxValue;
        public string notice = "";
        public string username = "", password = "";
        public string address = ServerConnection.DefaultHost, port = "7777";
        /// <summary>
        /// Reply clamps the server value into 1..6, so 0 becomes 1 and 10 becomes 6.
        /// </summary>
        public int maxCharacters = 6;
        public string alchemyResult = "";
        /// <summary>
        /// pitch is in degrees and mouse drag keeps it in 8..72. distance is the camera boom
        /// length, which the wheel keeps in 8..40.
        /// </summary>
        float pitch = 24f, distance = 8f;
        Camera cameraView;
        /// <summary>
        /// Unscaled-time deadlines for the throttled sends in Update, so a paused timeScale does
        /// not stop them.
        /// </summary>
        float yaw, nextInput, nextProfile;
        Vector2 lastMouse;

        public GameActor Player => GameApp.Instance.actors.TryGetValue(actorId, out var a) ? a : null;
        public GameActor Target => GameApp.Instance.actors.TryGetValue(targetId, out var a) ? a : null;
        /// <summary>
        /// Also true while no player actor exists. It gates camera control, clicking, Tab
        /// targeting, attacks and movement. settingsMenu is not part of it.
        /// </summary>
        public bool InterfaceOpen => trade != null || guardianMessage != null || quests || pauseMenu || inventory || moves || map ||
            characterSheet || autoItems || shop > 0 || Player == null;

        public void OnConnected() { }
        void Start()
        {
            // Settings are not loaded in probe mode or in the party and rain render checks. A
            // plain --render-check loads them only when --check-display is "1".
            if (!GameApp.Instance.IsProbe && GameApp.Arg("--party-render-check") == null && GameApp.Arg("--rain-render-check") == null)
                if (GameApp.Arg("--render-check") == null || GameApp.Arg("--check-display") == "1") ClientSettings.Load();
            // The scene camera is destroyed and replaced, so only the player camera and its
            // AudioListener remain.
            var old = Camera.main; if (old != null) Destroy(old.gameObject);
            var go = new GameObject("Cámara del jugador"); go.tag = "MainCamera"; cameraView = go.AddComponent<Camera>();
            go.AddComponent<AudioListener>(); cameraView.fieldOfView = 58; cameraView.nearClipPlane = .15f; cameraView.farClipPlane = 260;
            cameraView.backgroundColor = new Color(.65f, .78f, .8f);
            // Starting view near the refuge; LateUpdate takes over once a Player actor exists.
            go.transform.position = GameWorld.Refuge + new Vector3(14, 13, -20); go.transform.LookAt(GameWorld.Refuge + Vector3.up * 2);
            GameApp.Instance.world.Build(false);
            gameObject.AddComponent<WeatherPresentation>();
            // Command-line --address and --port override the defaults, and manualServer flags a
            // non-default host.
            address = GameApp.Arg("--address", address); manualServer = address != ServerConnection.DefaultHost; port = GameApp.Arg("--port", port);
        }

        /// <summary>
        /// Clears per-character session data. Pause and settings flags, notice, credentials and
        /// server address are left as they are.
        /// </summary>
        public void ResetSession()
        {
            trade = null; vault = null; guardianMessage = null; alchemyQuote = null; alchemyPending = false; alchemyResult = "";
            profile = null; characters = null; actorId = targetId = ulong.MaxValue;
            inventory = moves = map = characterSheet = autoItems = quests = false; shop = selectedMerchant = 0; hoveredDrop = null;
        }

        /// <summary>
        /// Escape closes one layer per call in a fixed priority order. An open trade is cancelled
        /// through the server instead of being cleared locally. Only when none of these layers is
        /// open does it toggle pause, which also closes inventory, moves and map.
        /// </summary>
        public void TogglePause()
        {
            if (trade != null) { TradeAction("tradeCancel"); return; }
            if (guardianMessage != null) { guardianMessage = null; return; }
            if (quests) { quests = false; return; }
            if (shop > 0) { shop = 0; return; }
            if (autoItems) { autoItems = false; return; }
            if (characterSheet) { characterSheet = false; return; }
            if (settingsMenu) { settingsMenu = false; return; }
            pauseMenu = !pauseMenu; inventory = moves = map = false;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            // Sends an immediate zero movement so the character stops without waiting up to 50 ms
            // for the next throttled input.
            if (pauseMenu) GameApp.Instance.Send(new ClientCommand { op = "input", direction = Vector3.zero });
        }

        public void Quit() => StartCoroutine(QuitAfterDisconnect());
        System.Collections.IEnumerator QuitAfterDisconnect()
        {
            pauseMenu = true; settingsMenu = false;
            // Enviar, dar un margen real al transporte y salir después evita heartbeats tardíos.
            GameApp.Instance.net.Shutdown(false);
            // Realtime wait, so it still elapses when timeScale is 0.
            yield return new WaitForSecondsRealtime(.25f);
            Application.Quit();
        }


        /// <summary>
        /// Each op test runs on its own rather than as else-if, so both "characters" blocks run for
        /// one reply. Status rules are applied before any op is handled, and a non-blank message
        /// becomes a notice whatever the op.
        /// </summary>
        public void Reply(ServerReply reply)
        {
            if (reply.statusRules != null) reply.statusRules.Apply(GameApp.Instance.rules);
            if (reply.op == "weather") weather = reply.weather;
            // Opening a trade closes every panel, including pause and settings, since
            // InterfaceOpen is already true through trade.
            if (reply.op == "trade") { trade = reply.trade; inventory = moves = map = characterSheet = autoItems = quests = pauseMenu = settingsMenu = false; shop = 0; }
            if (reply.op == "tradeClosed") trade = null;
            // The vault opens through the shop panel, using the Vault merchant kind as the shop
            // id.
            if (reply.op == "vault") { vault = reply.vault; shop = selectedMerchant = (int)MerchantKind.Vault; inventory = moves = map = characterSheet = autoItems = quests = false; }
            if (reply.op == "characters") { trade = null; vault = null; guardianMessage = null; }
            if (reply.op == "guardian") guardianMessage = reply.message;
            // Going back to the character list drops the active character, its actor and target,
            // the typed password and any open shop.
            if (reply.op == "characters") { characters = reply.characters; maxCharacters = Mathf.Clamp(reply.maxCharacters, 1, 6); profile = null; actorId = targetId = ulong.MaxValue; password = ""; shop = selectedMerchant = 0; hoveredDrop = null; characterSheet = autoItems = quests = false; }
            if (reply.op == "profile") { profile = reply.character; actorId = reply.actor; characters = null; }
            if (reply.op == "shop") { alchemyQuote = null; alchemyPending = false; alchemyResult = ""; shop = reply.merchant; selectedMerchant = shop; inventory = moves = map = characterSheet = autoItems = quests = false; }
            // A quote is kept only while the Soporte merchant's panel is open, but the pending
            // flag is cleared either way.
            if (reply.op == "alchemyQuote") { alchemyPending = false; if (shop == (int)MerchantKind.Soporte) alchemyQuote = reply.alchemy; }
            if (reply.op == "alchemyResult") { alchemyPending = false; alchemyQuote = null; alchemyResult = reply.message; }
            // Example: a message arriving at unscaled time 100 stays shown until 106. It also ends
            // any pending alchemy request.
            if (!string.IsNullOrWhiteSpace(reply.message)) { alchemyPending = false; notice = reply.message; noticeUntil = Time.unscaledTime + 6f; GameApp.Instance.status = reply.message; }
        }

        /// <summary>
        /// Targets only actors in the player's own zone, and clears selectedMerchant so E no longer
        /// reopens that shop.
        /// </summary>
        public void Select(GameActor a) { if (a != null && Player != null && a.State.Value.zone == Player.State.Value.zone) { targetId = a.NetworkObjectId; selectedMerchant = 0; } }
        /// <summary>
        /// Asks the server to open the shop; the panel itself appears only when the "shop" or
        /// "vault" reply arrives in Reply.
        /// </summary>
        public void OpenShop(int id) { selectedMerchant = id; targetId = ulong.MaxValue; Action(id == (int)MerchantKind.Vault ? "vault" : "shop", id); }
        /// <summary>
        /// Does nothing when no trade is open. The trade token and revision go with every op, and
        /// count travels in the slot field.
        /// </summary>
        public void TradeAction(string op, string item = null, int count = 0, string amount = null)
        {
            if (trade == null) return;
            GameApp.Instance.Send(new ClientCommand { op = op, token = trade.token, number = trade.revision, itemId = item, slot = count, amount = amount });
        }
        /// <summary>
        /// When no target is given, the current targetId is sent, which may be the ulong.MaxValue
        /// sentinel.
        /// </summary>
        public void Action(string op, int number = 0, string item = null, int slot = 0, ulong? target = null)
        {
            GameApp.Instance.Send(new ClientCommand { op = op, number = number, itemId = item, slot = slot, target = target ?? targetId });
        }
        /// <summary>
        /// Only sends the request and sets a status text; the outcome comes back through Reply.
        /// </summary>
        public void Login() { GameApp.Instance.Send(new ClientCommand { op = "login", username = username, password = password, register = register }); GameApp.Instance.status = "Validando cuenta…"; }

        void Update()
        {
            var player = Player; var keyboard = Keyboard.current; var mouse = Mouse.current;
            // During a trade only Escape is handled, and a zero-movement input is still sent every
            // 0.05 s; all other input is skipped for the frame.
            if (trade != null)
            {
                if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame) TradeAction("tradeCancel");
                if (Time.unscaledTime >= nextInput)
                {
                    nextInput = Time.unscaledTime + .05f; GameApp.Instance.Send(new ClientCommand { op = "input", direction = Vector3.zero });
                }
                return;
            }
            // T sends a trade request only for another player's actor.
            if (keyboard != null && keyboard.tKey.wasPressedThisFrame && !InterfaceOpen && Target != null && Target != player && Target.State.Value.Player)
                Action("tradeRequest", 0, null, 0, Target.NetworkObjectId);
            // J and O work even when another interface is open, and each closes the other panels.
            if (keyboard != null && !pauseMenu && player != null && keyboard.jKey.wasPressedThisFrame) { var open = !quests; inventory = moves = map = characterSheet = autoItems = false; shop = 0; quests = open; questMerchant = 0; }
            if (keyboard != null && !pauseMenu && player != null && keyboard.oKey.wasPressedThisFrame) { autoItems = !autoItems; inventory = moves = map = characterSheet = quests = false; shop = 0; }
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame) TogglePause();
            if (player == null || keyboard == null || mouse == null) return;
            // An open shop closes itself once Economy.CanTrade stops allowing it for the player's
            // current state.
            if (shop > 0 && !Economy.CanTrade(player.State.Value, shop)) shop = 0;
            if (!pauseMenu && keyboard.iKey.wasPressedThisFrame) { quests = false; inventory = !inventory; moves = map = characterSheet = false; shop = 0; autoItems = false; }
            if (!pauseMenu && keyboard.kKey.wasPressedThisFrame) { quests = false; moves = !moves; inventory = map = characterSheet = false; shop = 0; autoItems = false; }
            if (!pauseMenu && keyboard.mKey.wasPressedThisFrame) { quests = false; map = !map; moves = inventory = characterSheet = false; shop = 0; autoItems = false; }
            if (!pauseMenu && keyboard.cKey.wasPressedThisFrame) { quests = false; characterSheet = !characterSheet; inventory = moves = map = false; shop = 0; autoItems = false; }
            // Cleared every frame and recomputed only when no interface is open and the click is
            // not blocked, so Interact sees null otherwise.
            hoveredDrop = null;
            if (!InterfaceOpen)
            {
                if (mouse.rightButton.isPressed)
                {
                    // Yaw is not bounded. Example: with pitch 24, a downward drag of 100 px gives
                    // 24 - 12 = 12.
                    var d = mouse.delta.ReadValue(); yaw += d.x * .16f; pitch = Mathf.Clamp(pitch - d.y * .12f, 8f, 72f);
                    Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
                }
                else { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
                float wheel = mouse.scroll.ReadValue().y;
                // The wheel value is clamped first, so one frame changes distance by at most 1.5.
                // Example: distance 8 and wheel -1 gives 9.5.
                if (Mathf.Abs(wheel) > .001f) distance = Mathf.Clamp(distance - Mathf.Clamp(wheel, -1f, 1f) * 1.5f, 8f, 40f);

                // La interfaz utiliza unidades canónicas de 1920x1080; no se deforma con el tamaño del monitor.
                var ui = new Vector2(mouse.position.x.ReadValue() * 1920f / Screen.width, (Screen.height - mouse.position.y.ReadValue()) * 1080f / Screen.height);
                // Screen areas where clicks go to the UI instead of the world: the bottom strip, a
                // top-left block and a top-right block. Example: at 1280x720, a mouse at (100,
                // 700) maps to ui (150, 30), which is blocked.
                bool clickBlocked = ui.y > 840f || (ui.x < 420 && ui.y < 650) || (ui.x > 1450 && ui.y < 710) || player.State.Value.Down;
                if (!clickBlocked) hoveredDrop = FindHoveredDrop(cameraView.ScreenPointToRay(mouse.position.ReadValue()));
                // Click priority is the hovered drop first, then the on-screen nearest merchant
                // within 38 px (among those in the zone and within 40 m), then actor picking.
                if (mouse.leftButton.wasPressedThisFrame && !clickBlocked)
                {
                    var chest = hoveredDrop;
                    var merchant = GameApp.Instance.world.merchants
                        .Where(n => player.State.Value.zone == n.Zone && Vector3.Distance(n.transform.position, player.transform.position) < 40f)
                        .OrderBy(n => ScreenDistance(n.transform.position + Vector3.up, mouse.position.ReadValue())).FirstOrDefault();
                    if (chest != null) Action("loot", 0, null, 0, chest.NetworkObjectId);
                    else if (merchant != null && ScreenDistance(merchant.transform.position + Vector3.up, mouse.position.ReadValue()) < 38f) OpenShop(merchant.Id);
                    else
                    {
                        // El clic elige el actor cuyo volumen de selección golpea el rayo. El marcador circular
                        // queda como último margen para apuntar a pocos píxeles sin perder la selección.
                        GameActor selected = null; float nearestHit = float.MaxValue;
                        var ray = cameraView.ScreenPointToRay(mouse.position.ReadValue());
                        foreach (var a in GameApp.Instance.actors.Values)
                            if (a.State.Value.zone == player.State.Value.zone && a.SelectionBounds.IntersectRay(ray, out float hitDistance) && hitDistance < nearestHit)
                            { nearestHit = hitDistance; selected = a; }
                        // Fallback pick: the nearest actor within 42 px of the point one unit
                        // above its origin, skipping actors behind the camera.
                        float best = 42f;
                        if (selected == null) foreach (var a in GameApp.Instance.actors.Values)
                            if (a.State.Value.zone == player.State.Value.zone)
                            {
                                var screen = cameraView.WorldToScreenPoint(a.transform.position + Vector3.up);
                                if (screen.z < 0) continue; float d = Vector2.Distance(mouse.position.ReadValue(), new Vector2(screen.x, screen.y));
                                if (d < best) { best = d; selected = a; }
                            }
                        if (selected != null) Select(selected);
                    }
                }
                if (keyboard.tabKey.wasPressedThisFrame)
                {
                    // Cycles through live non-player actors in the zone within 40 m, nearest
                    // first. If the current target is not in the list, FindIndex gives -1 and the
                    // nearest one is chosen.
                    var targets = GameApp.Instance.actors.Values.Where(a => !a.State.Value.Player && !a.State.Value.Down && a.State.Value.zone == player.State.Value.zone && Vector3.Distance(a.transform.position, player.transform.position) < 40f).OrderBy(a => (a.transform.position - player.transform.position).sqrMagnitude).ToArray();
                    if (targets.Length > 0) { int current = System.Array.FindIndex(targets, a => a.NetworkObjectId == targetId); targetId = targets[(current + 1) % targets.Length].NetworkObjectId; }
                }
                // Keys 1 to 4 send attack slots 0 to 3.
                if (keyboard.digit1Key.wasPressedThisFrame) Action("attack", 0);
                if (keyboard.digit2Key.wasPressedThisFrame) Action("attack", 1);
                if (keyboard.digit3Key.wasPressedThisFrame) Action("attack", 2);
                if (keyboard.digit4Key.wasPressedThisFrame) Action("attack", 3);
                if (keyboard.eKey.wasPressedThisFrame) Interact();
            }
            else { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
            // Movement is sent about 20 times a second even with an interface open. The direction
            // is then zero, so the character stops, while shift still sets run.
            if (Time.unscaledTime >= nextInput)
            {
                nextInput = Time.unscaledTime + .05f; Vector3 direction = Vector3.zero;
                if (!InterfaceOpen && !player.State.Value.Down)
                {
                    float x = (keyboard.dKey.isPressed ? 1 : 0) - (keyboard.aKey.isPressed ? 1 : 0), z = (keyboard.wKey.isPressed ? 1 : 0) - (keyboard.sKey.isPressed ? 1 : 0);
                    // The direction is not normalized. Example: W+D at yaw 90 gives (1, 0, -1),
                    // with length about 1.41.
                    direction = Quaternion.Euler(0, yaw, 0) * new Vector3(x, 0, z);
                    // Vertical input applies only to flying species in an outdoor zone.
                    if (PlayerClasses.CanFly(player.State.Value.species) && WorldContent.IsOutdoor(player.State.Value.zone))
                        direction.y = (keyboard.spaceKey.isPressed ? 1 : 0) - (keyboard.leftCtrlKey.isPressed ? 1 : 0);
                }
                GameApp.Instance.Send(new ClientCommand { op = "input", direction = direction, run = keyboard.leftShiftKey.isPressed });
            }
            if (Time.unscaledTime >= nextProfile) { nextProfile = Time.unscaledTime + 2f; Action("profile"); }
        }

        /// <summary>
        /// Tries in order: the hovered drop within 4 m, the selected merchant if trade is allowed,
        /// the nearest chest within 4 m, and outdoors the nearest tradable merchant in the zone at
        /// any distance. After that it tries a portal when not outdoors, then the refuge within 5
        /// m, then a dungeon entrance within 6 m, sending that entrance's index.
        /// </summary>
        public void Interact()
        {
            var player = Player; if (player == null) return;
            if (hoveredDrop != null && hoveredDrop.Zone.Value == player.State.Value.zone && Vector3.Distance(hoveredDrop.transform.position, player.transform.position) < 4) { Action("loot", 0, null, 0, hoveredDrop.NetworkObjectId); return; }
            if (selectedMerchant > 0 && Economy.CanTrade(player.State.Value, selectedMerchant)) { OpenShop(selectedMerchant); return; }
            var chest = GameApp.Instance.chests.Values.Where(c => c.Zone.Value == player.State.Value.zone && Vector3.Distance(c.transform.position, player.transform.position) < 4)
                .OrderBy(c => (c.transform.position - player.transform.position).sqrMagnitude).FirstOrDefault();
            if (chest != null) { Action("loot", 0, null, 0, chest.NetworkObjectId); return; }
            if (WorldContent.IsOutdoor(player.State.Value.zone))
            {
                var merchant = GameApp.Instance.world.merchants
                    .Where(n => n.Zone == player.State.Value.zone && Economy.CanTrade(player.State.Value, n.Id))
                    .OrderBy(n => (n.transform.position - player.transform.position).sqrMagnitude).FirstOrDefault();
                if (merchant != null) { OpenShop(merchant.Id); return; }
            }
            if (!WorldContent.IsOutdoor(player.State.Value.zone)) { Action("portal"); return; }
            if (Vector3.Distance(player.transform.position, WorldContent.Refuge(player.State.Value.zone)) < 5) { Action("refuge"); return; }
            for (int i = 0; i < GameWorld.Entrances.Length; i++) if (WorldContent.Dungeons[i].region == player.State.Value.zone && Vector3.Distance(player.transform.position, GameWorld.Entrances[i]) < 6) { Action("portal", i); return; }
        }

        float ScreenDistance(Vector3 position, Vector2 mouse)
        {
            var s = cameraView.WorldToScreenPoint(position);
            // Points behind the camera get float.MaxValue, so they sort last and fail the 38 px
            // test.
            return s.z <= 0 ? float.MaxValue : Vector2.Distance(mouse, new Vector2(s.x, s.y));
        }

        /// <summary>
        /// Returns the nearest drop hit by the ray within 35 units in the player's zone. Player is
        /// not null-checked here, so it relies on the caller's check in Update.
        /// </summary>
        LootChest FindHoveredDrop(Ray ray)
        {
            LootChest found = null;
            float nearest = 35f;
            foreach (var chest in GameApp.Instance.chests.Values)
                if (chest.Zone.Value == Player.State.Value.zone &&
                    chest.PickupBounds.IntersectRay(ray, out float distance) && distance < nearest &&
                    // El modelo de cada drop bloquea visualmente otros drops y nunca absorbe este rayo:
                    // así el segundo ítem colocado sobre una pila sigue siendo seleccionable en 3D.
                    !Physics.Raycast(ray, distance, 1, QueryTriggerInteraction.Ignore))
                { nearest = distance; found = chest; }
            return found;
        }
        /// <summary>
        /// Runs after Update, so the camera follows the positions from this frame.
        /// </summary>
        void LateUpdate()
        {
            var player = Player; if (player == null || cameraView == null) return;
            // El punto elevado rastrea monstruos pequeños o aéreos sin meter la cámara en humanos altos.
            var focus = player.transform.position + Vector3.up * Mathf.Clamp(EnemyVariants.Height(player.State.Value.species) * .65f, 1.15f, 1.8f);
            var rotation = Quaternion.Euler(pitch, yaw, 0); var wanted = focus - (rotation * Vector3.forward) * distance;
            // El rig del jugador y sus props viven en capas propias y están excluidos aquí: una SphereCast
            // cuyo origen nace dentro del helmet no cuenta como obstáculo ni hunde el cuerpo en los muros.
            if (UnityEngine.Physics.SphereCast(focus, .24f, (wanted - focus).normalized, out RaycastHit hit, distance, 1, QueryTriggerInteraction.Ignore)) wanted = focus + (wanted - focus).normalized * Mathf.Max(1f, hit.distance - .3f);
            // A jump of more than 30 units, such as a teleport, snaps the camera. Otherwise the
            // smoothing is frame-rate independent, moving about 18% of the gap per frame at 60
            // fps.
            if ((cameraView.transform.position - wanted).sqrMagnitude > 30f * 30f) cameraView.transform.position = wanted;
            else cameraView.transform.position = Vector3.Lerp(cameraView.transform.position, wanted, 1 - Mathf.Exp(-12 * Time.deltaTime));
            cameraView.transform.LookAt(focus);
        }
    }
}
