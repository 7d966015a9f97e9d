/*
 * Draws the whole client interface with Unity's immediate-mode GUI: the connection and login
 * screen, character selection, the in-game HUD, and stacked windows for inventory, shops, vault,
 * alchemy, quests, trading, automatic items and pause. OnGUI scales a virtual 1920×1080 canvas to
 * the real screen. It shows Menu while no player actor exists and Hud once one does, then draws
 * the modal overlays on top. Game state is read from GameApp.Instance and its client, and every
 * change is requested through C.Action, C.TradeAction or A.Send, not applied locally. Scroll
 * positions, selected ids, text-field strings and two-click confirmations live in fields, because
 * immediate-mode GUI keeps nothing between frames. Init must run once inside OnGUI before any
 * style or texture field is used.
 */
using System;
using System.Linq;
using Unity.Collections;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Chronicles
{
    /// <summary>
    /// Interfaz programable del juego. Todo el texto se dibuja con un
    /// “look” coherente: paneles oscuros y acentos cian.
    /// </summary>
    public class GameUI : MonoBehaviour
    {
        /// <summary>
        /// Base palette. Ink is the text colour of every style built in Init. Accent also becomes
        /// the hover/active button texture and the "bright" button tint. Gold fills XP bars,
        /// cooldown overlays and downed-ally bars.
        /// </summary>
        Color ink = new(0.91f, 0.95f, 0.92f);
        Color accent = new(0.36f, 0.88f, 0.71f);
        Color gold = new(1f, 0.78f, 0.37f);

        /// <summary>
        /// Both shortcuts re-read GameApp.Instance on every access, so they always follow the
        /// current instance. C dereferences it, so OnGUI checks A for null before it touches C.
        /// </summary>
        GameClient C => GameApp.Instance.client;
        GameApp A => GameApp.Instance;

        /// <summary>
        /// Builds a fresh word-wrapping label style copied from GUI.skin.label. GUI.skin is only
        /// usable during OnGUI, which is why the styles are created in Init, called from OnGUI, and
        /// not in a constructor or field initializer.
        /// </summary>
        static GUIStyle Style(int size, Color color,
            FontStyle style = FontStyle.Normal) => new(GUI.skin.label)
        { fontSize = size, normal = { textColor = color },
            fontStyle = style, wordWrap = true };

        /// <summary>
        /// Converts the Input System pointer, whose origin is bottom-left in real pixels, into the
        /// top-left 1920×1080 space the GUI matrix uses. Example: on a 1280×720 screen, a mouse at
        /// (640, 180) becomes (960, (720−180)·1080/720 = 810). With no mouse device it returns a
        /// far off-canvas point so no Rect.Contains test matches.
        /// </summary>
        Vector2 HintMouse
        {
            get
            {
                var pointer = Mouse.current;
                if (pointer == null) return new(-10000, -10000);
                Vector2 position = pointer.position.ReadValue();
                return new(position.x * 1920 / Screen.width,
                    (Screen.height - position.y) * 1080 / Screen.height);
            }
        }

        /// <summary>
        /// Records a tooltip only when the pointer is inside the given virtual-space rectangle.
        /// hoveredHint is cleared at the start of each OnGUI, so the last matching Hint call of the
        /// frame wins, and Hud draws it at the very end.
        /// </summary>
        void Hint(Rect bounds, string text)
        {
            if (bounds.Contains(HintMouse)) hoveredHint = text;
        }

        /// <summary>
        /// Six role tags, read in parallel with starterDescriptions and indexed by the same i as
        /// Rules.Starters in Characters, so the three sequences must stay in the same order.
        /// </summary>
        static readonly string[] starterRoles =
        { "APOYO", "COMBATIENTE", "TANQUE", "MAGO", "WARLOCK", "ROGUE" };

        static readonly string[] starterDescriptions =
        {
            "Bulbasaur → Ivysaur → Venusaur\nCuración, resurrección y magia de planta para proteger al grupo.",
            "Charmander → Charmeleon → Charizard\nFuego, garras y embestidas. Puede volar al evolucionar a Charizard.",
            "Squirtle → Wartortle → Blastoise\nMuchos PS y defensa. Atrae enemigos y protege a sus aliados.",
            "Ralts → Kirlia → Gardevoir\nMagia elemental potente, áreas y apoyo. Defensa reducida.",
            "Shuppet → Banette (Nv. 37)\nMaldiciones, sueño y debilitamientos a distancia. Resistente para un mago.",
            "Weedle → Kakuna (7) → Beedrill (10)\nAtaques rápidos, críticos, veneno y sigilo. Beedrill puede volar."
        };

        /// <summary>
        /// One text buffer per automatic-item slot for the potion threshold field. Null means
        /// "reseed from the stored healthPercent on the next draw". Buffers are nulled when the
        /// window opens, when the character changes or when a slot's item kind changes.
        /// </summary>
        readonly string[] autoThresholdText = new string[4];

        /// <summary>
        /// Id of the accessory selected in the alchemy list; resolved through character.items.Find
        /// each frame, so an id that no longer exists simply shows the placeholder text.
        /// </summary>
        string alchemyItem;
        Vector2 alchemyScroll;
        /// <summary>
        /// 3D preview stage for the starter cards; created and destroyed only by Update, and read
        /// by Characters through its views array.
        /// </summary>
        CharacterCreationStage creationStage;
        /// <summary>
        /// Accessory slot (0–2) the Comparison panel replaces; shared by Inventory and Shop, so
        /// picking a slot in one window carries over to the other.
        /// </summary>
        int compareSlot;
        int questTab;
        int questRegion;
        /// <summary>
        /// Quest id highlighted in the journal; QuestJournal re-validates it against the filtered
        /// list every frame and falls back to the first entry.
        /// </summary>
        string selectedQuest;
        /// <summary>
        /// Quest id awaiting a second click on "abandon"; cleared by picking another quest or by
        /// confirming.
        /// </summary>
        string abandonQuest;
        Vector2 questScroll;
        /// <summary>
        /// True while the alchemy window is showing the move-upgrade page instead of accessory
        /// alchemy; AlchemyShop checks it first and hands over to SkillUpgradeShop.
        /// </summary>
        bool skillUpgradeShop;
        Vector2 skillUpgradeScroll;
        /// <summary>
        /// Non-null while a mega-stone sale waits for confirmation. OnGUI disables all other
        /// controls while it is set and drops it when the player, the open shop or the quest
        /// journal changes.
        /// </summary>
        StoneSale pendingSale;
        /// <summary>
        /// Species id of the highlighted starter card, compared directly against Rules.Starters
        /// entries; it is sent as the number of the create command.
        /// </summary>
        int starter = 1;

        /// <summary>
        /// Runtime-generated textures, all filled in by Init: flat panel and card colours, the
        /// accent hover texture, and the radar dot and arrow masks.
        /// </summary>
        Texture2D panel, card, accentTexture, radarDot, radarArrow;
        GUIStyle title, heading, body, small, button, field, muted;

        /// <summary>
        /// Snapshot of a mega-stone sale taken when the sell button was pressed. ConfirmStoneSale
        /// re-checks the live inventory against it before sending, so a stale snapshot cannot sell
        /// something that has since changed.
        /// </summary>
        sealed class StoneSale
        {
            public string id;
            public string name;
            public int amount;
            public int merchant;
            public ulong price;
        }

        /// <summary>
        /// Draws a move's icon scaled to fit, or nothing when the catalog has no art for that move.
        /// </summary>
        void MoveIcon(Rect rect, int move)
        {
            Texture2D icon = AbilityArt.Move(A.catalog, move);
            if (icon != null)
                GUI.DrawTexture(rect, icon, ScaleMode.ScaleToFit);
        }

        /// <summary>
        /// Draws one badge per active timed status in a grid three columns wide, each row 52 units
        /// tall, and returns the height it used so callers can place content underneath. The result
        /// is rows·52+4, or 0 when nothing is active. Example: 4 active statuses give (4+2)/3 = 2
        /// rows, so 108 is returned.
        /// </summary>
        float StatusBadges(ActorState state, float x, float y, float spacing = 126)
        {
            CombatStatuses statuses = state.statuses;
            // Expiry timestamps compared with Rules.Now. This array and names must keep the same
            // length and order, because several checks below refer to fixed positions: 9 is the
            // speed buff, 15 mega evolution and 20 auto-revive. Inserting an entry shifts all of
            // them.
            double[] until =
            {
                state.poisonUntil, state.confuseUntil,
                state.revitaliaUntil, statuses.sleep, statuses.freeze,
                statuses.slow, statuses.defenseDown, statuses.specialDown,
                statuses.attackUp, state.speedBuffUntil, statuses.coraza,
                statuses.attackDown, statuses.specialUp, statuses.ancientPower,
                statuses.bleed, state.megaUntil, statuses.burn,
                statuses.dragonDance, statuses.harden, statuses.stealth,
                statuses.autoLazarus, statuses.reviveGuard
            };
            // Tooltip text per status. The percentage entries read the current amounts from
            // statuses, so a tooltip reflects the active strength, not a fixed value.
            string[] names =
            {
                "Veneno", "Confusión", "Revitalia", "Sueño · Despertar o Esna",
                "Congelación · Sin movimiento",
                $"Velocidad −{statuses.SlowAmount*100:0} %",
                $"Defensa −{statuses.DefenseDownAmount*100:0} %",
                $"Especial −{statuses.SpecialDownAmount*100:0} %",
                $"Ataque +{statuses.AttackUpAmount*100:0} %",
                state.speedBuffTier == 2 ? "Velocidad premium +250 % (×3,5)" : "Velocidad +125 % (×2,25)",
                "Coraza · Defensa +50 %",
                $"Ataque −{statuses.AttackDownAmount*100:0} %",
                $"Especial +{statuses.SpecialUpAmount*100:0} %",
                "Poder Pasado · ATQ/DEF/ESP/VEL +20 %",
                "Sangrado · −2 % PS por ataque",
                "Megaevolución · ATQ/DEF/ESP +75 %, VEL +25 %",
                "Quemadura · daño cada 2 s · Esna para curar",
                "Danza Dragón · Recargas de habilidades −40 %",
                "Fortaleza · Defensa +70 %",
                "Sigilo · No detectable hasta atacar",
                $"AutoLázaro · Revive una vez con {statuses.autoLazarusHeal*100:0} % de PS",
                "Protección de resurrección · Termina al usar una habilidad"
            };
            int shown = 0;
            for (int i = 0; i < until.Length; i++)
            {
                // Zero or past timestamps give remaining ≤ 0 and are skipped without using a grid
                // cell, so shown counts only visible badges.
                double remaining = until[i] - Rules.Now;
                if (remaining <= 0) continue;
                // Grid placement from the visible count. The fifth visible badge (shown = 4) lands
                // in column 1, row 1, i.e. at x + spacing and y + 52.
                float col = x + shown % 3 * spacing;
                float row = y + shown / 3 * 52;
                Panel(col, row, spacing - 6, 46);
                // Icon selection. The mega entry uses the stone item icon for the actor's species
                // and form, and the speed buff uses the normal or premium scroll icon by tier.
                // Every other entry indexes status art with those two slots removed: 0–8 map
                // unchanged, 10–14 to 9–13, 16–20 to 14–18, and 21 to 18, so 20 and 21 share the
                // same art.
                Texture2D badge = i == 15
                    ? ItemArt.Icon(A.catalog, MegaContent.Key(
                        MegaContent.StoneFor(state.species, state.form)))
                    : i == 9
                    ? ItemArt.Icon(A.catalog, state.speedBuffTier == 2
                        ? "speed_scroll_premium" : "speed_scroll")
                    : AbilityArt.Status(A.catalog,
                    i == 21 ? 18 : i >= 16 ? i - 2
                    : i >= 10 ? i - 1 : i);
                if (badge != null)
                    GUI.DrawTexture(new(col + 4, row + 3, 40, 40), badge,
                        ScaleMode.ScaleToFit);
                // Long-lived effects (speed buff, mega, auto-revive) show mm:ss; the rest show
                // whole seconds rounded up. Example: 125.4 s remaining shows "02:05" for those,
                // while 3.2 s shows "4 s" for the others.
                Label(col + 48, row + 9, spacing - 55, 30,
                    i is 9 or 15 or 20
                        ? $"{Math.Floor(remaining / 60):00}:{Math.Floor(remaining % 60):00}"
                        : Math.Ceiling(remaining) + " s");
                Hint(new(col, row, spacing - 6, 46), names[i]);
                shown++;
            }
            // Integer division rounds the row count up, e.g. 1 badge gives (1+2)/3 = 1 row and 56
            // units of height.
            return shown > 0 ? (shown + 2) / 3 * 52 + 4 : 0;
        }

        /// <summary>
        /// Draws one hotbar slot and returns whether it was clicked. The cooldown is read from
        /// character.cooldowns by move index, with guards for unassigned slots, a missing array or
        /// a too-short array. The cooldown bar's fraction is remaining time divided by the move's
        /// full upgraded cooldown; for example 3 s left of a 6 s cooldown gives half a bar.
        /// </summary>
        bool AbilityButton(float x, int slot, int move, bool assigned,
            CharacterData character)
        {
            // The blank button is drawn first so the icon and labels render on top of it; its
            // content is empty because text comes from the Label calls.
            bool pressed = GUI.Button(new(x, 941, 199, 73), GUIContent.none, button);
            double remaining = assigned && character.cooldowns != null
                && move < character.cooldowns.Length
                    ? Math.Max(0, character.cooldowns[move] - Rules.Now) : 0;
            // Tints the icon grey only while the move is cooling down, then restores GUI.color so
            // later drawing is not affected.
            Color old = GUI.color;
            if (remaining > 0) GUI.color = new(0.55f, 0.55f, 0.55f);
            if (assigned) MoveIcon(new(x + 7, 951, 51, 51), move);
            GUI.color = old;
            // Slot numbers are shown 1-based; an empty slot shows a hint instead of a name and
            // cooldown.
            Label(x + 66, 947, 126, 40,
                $"{slot + 1} · {(assigned ? SkillUpgrades.Name(character, (MoveId)move) : "Sin movimiento")}", small);
            Label(x + 66, 986, 126, 24,
                assigned ? Cooldown(character, move) : "K: equipar", small);
            if (remaining > 0)
                Bar(x + 5, 1010, 189, 3,
                    (float)(remaining / SkillUpgrades.Cooldown(character,
                        C.Player.State.Value, (MoveId)move, A.rules)), gold);
            return pressed;
        }

        /// <summary>
        /// Returns early on dedicated servers and probes, and otherwise keeps the 3D stage alive
        /// only while logged in with a character list but no spawned player, which is exactly the
        /// state in which Menu calls Characters.
        /// </summary>
        void Update()
        {
            // El escenario 3D se monta solo cuando realmente se ve la
            // selección; así los servidores no renderizan nada.
            bool show = A && !A.IsDedicated && !A.IsProbe && C
                && C.Player == null && C.characters != null;
            if (!show)
            {
                // Leaving that state destroys the stage's GameObject, so re-entering character
                // selection builds a fresh one.
                if (creationStage != null) Destroy(creationStage.gameObject);
                return;
            }
            if (creationStage == null)
            {
                // Created lazily and initialized once with the catalog; Characters tolerates it
                // being null or having unrendered views.
                creationStage = new GameObject(
                        "Selección 3D de compañeros")
                    .AddComponent<CharacterCreationStage>();
                creationStage.Initialize(A.catalog);
            }
        }

        // ---------- Alquimia de Alakazam ----------

        void AlchemyShop()
        {
            // The move-upgrade page shares this window, so the flag hands drawing over to
            // SkillUpgradeShop.
            if (skillUpgradeShop)
            {
                SkillUpgradeShop();
                return;
            }
            CharacterData character = C.profile;
            if (character == null) return;
            bool enabled = GUI.enabled;
            // Underlying controls stay disabled while a quote is pending on screen; GUI.enabled is
            // restored before the quote modal is drawn so the modal itself stays clickable.
            GUI.enabled = enabled && C.alchemyQuote == null;
            Panel(170, 135, 1580, 760);
            Label(210, 165, 1220, 45, "Alakazam · Alquimia", heading);
            // Closing also drops the quote so it cannot reappear the next time the window opens.
            if (Button(1640, 157, 70, 45, "×")) { C.shop = 0; C.alchemyQuote = null; }
            if (Button(1420, 162, 195, 43, "Misiones")) OpenQuestJournal((int)MerchantKind.Soporte);
            if (Button(1070, 162, 330, 43, "Mejorar movimientos"))
            {
                // Switching pages discards the quote, because it belongs to accessory alchemy, and
                // stops drawing for this frame.
                skillUpgradeShop = true;
                C.alchemyQuote = null;
                return;
            }
            Balance(210, 222, character);
            ItemIcon(new(1210, 215, 42, 42), "mystic_shard", accent);
            Label(1260, 222, 440, 32,
                $"{Alchemy.Shards(character)} Fragmentos Místicos", body);
            Label(210, 279, 1400, 37,
                "Cada mejora añade un 10 % de los atributos originales. Máximo +10. Desequipa el accesorio antes de mejorarlo.",
                muted);

            // Izquierda: accesorios.
            ItemData[] accessories = character.items
                .Where(i => i.kind == ItemKind.Accessory).ToArray();
            // Scroll content height is 95 units per accessory row, matching the row spacing used
            // below.
            alchemyScroll = GUI.BeginScrollView(new(210, 334, 682, 470),
                alchemyScroll, new(0, 0, 658, accessories.Length * 95));
            for (int index = 0; index < accessories.Length; index++)
            {
                ItemData accessory = accessories[index];
                float row = index * 95;
                Panel(0, row, 650, 86, true);
                ItemIcon(new(8, row + 8, 68, 68), accessory);
                Label(92, row + 9, 545, 32, accessory.DisplayName, body);
                Label(92, row + 43, 545, 35,
                    $"Nv. {accessory.requiredLevel}" +
                    (accessory.slot >= 0 ? " · Equipado · desequípalo en I" : " · Disponible"), small);
                if (accessory.id == alchemyItem)
                    Bar(0, row, 4, 86, 1, accent);
                // Invisible full-row button: selecting another accessory invalidates any quote
                // fetched for the previous one.
                if (GUI.Button(new(0, row, 650, 86), GUIContent.none, GUIStyle.none))
                {
                    alchemyItem = accessory.id;
                    C.alchemyQuote = null;
                }
            }
            if (accessories.Length == 0)
                Label(12, 20, 630, 70,
                    "No tienes accesorios. Visita a Sableye o busca botín de los enemigos.", body);
            GUI.EndScrollView();

            ItemData selected = character.items
                .Find(i => i.id == alchemyItem);
            Panel(920, 334, 790, 470, true);
            if (selected != null)
            {
                ItemIcon(new(946, 355, 80, 80), selected);
                Label(1044, 355, 640, 42, selected.DisplayName, heading);
                Label(1044, 402, 640, 37,
                    $"Mejora actual: +{selected.enhancement} / +10", muted);
                Label(946, 455, 738, 56, "Ahora: " + selected.Description, body);
                if (selected.enhancement < 10)
                {
                    // A JSON round trip makes an independent copy of the item, so raising
                    // enhancement to preview the next Description does not change the owned item.
                    var next = JsonUtility.FromJson<ItemData>(
                        JsonUtility.ToJson(selected));
                    next.enhancement++;
                    Label(946, 517, 738, 56, "Siguiente: " + next.Description, body);
                    // Local estimates for the next level; the quote modal shows the values
                    // actually returned in alchemyQuote.
                    Label(946, 586, 738, 35,
                        $"{Alchemy.Cost(selected, next.enhancement):N0} pokédólares · {Alchemy.Fragments(next.enhancement)} Fragmentos Místicos",
                        body);
                    Label(946, 632, 738, 55,
                        $"Éxito: {Alchemy.SuccessPercent(next.enhancement)} % · Si falla: {Alchemy.BreakOnFailurePercent(next.enhancement)} % de rotura.",
                        muted);
                    bool oldState = GUI.enabled;
                    // Only unequipped accessories (slot < 0) can be upgraded, and only while no
                    // alchemy request is in flight.
                    GUI.enabled = oldState && selected.slot < 0
                        && !C.alchemyPending;
                    if (Button(946, 723, 738, 52,
                        C.alchemyPending ? "Esperando al alquimista…"
                            : "Revisar intento de mejora", bright: true))
                    {
                        // Setting the pending flag before the request disables this button until
                        // the flag clears, which blocks duplicate quote requests during the round
                        // trip.
                        C.alchemyPending = true;
                        // No pagamos ni tocamos el ítem: primero pedimos al
                        // servidor el precio autoritativo y la probabilidad.
                        C.Action("alchemyQuote", 0, selected.id);
                    }
                    GUI.enabled = oldState;
                }
                else Label(946, 580, 738, 70,
                    "Este accesorio ha alcanzado su poder máximo.", heading);
            }
            else Label(946, 365, 738, 80,
                "Selecciona un accesorio para ver la mejora.", heading);
            // Shows the latest alchemy result text, or a standing reminder when it is empty.
            Label(210, 832, 1490, 45,
                C.alchemyResult.Length > 0 ? C.alchemyResult
                    : "El oro y los fragmentos se consumen en cada intento, incluso si falla.",
                body);
            GUI.enabled = enabled;

            // Quote modal; everything after this point draws only while a quote exists.
            var quote = C.alchemyQuote;
            if (quote == null) return;

            Color previousColor = GUI.color;
            // A 75 % black wash over the whole virtual canvas visually separates the modal from
            // the disabled window behind it.
            GUI.color = new(0, 0, 0, 0.75f);
            GUI.DrawTexture(new(0, 0, 1920, 1080), Texture2D.whiteTexture);
            GUI.color = previousColor;
            Panel(510, 242, 900, 580);
            Label(550, 275, 820, 48, "Confirmar alquimia a +" + quote.target, heading);
            // The quoted item is looked up again; if it is gone, the name falls back and the
            // accept button stays disabled.
            ItemData chosen = character.items.Find(item => item.id == quote.itemId);
            Label(550, 338, 820, 40, chosen?.DisplayName ?? "Objeto no disponible", body);
            Label(550, 397, 820, 40,
                $"Coste: {quote.gold:N0} pokédólares y {quote.fragments} Fragmentos Místicos.",
                body);
            Label(550, 454, 820, 102,
                $"Éxito: {quote.successPercent} %. Si falla, hay un {quote.breakOnFailurePercent} % de que el accesorio se destruya. Si sobrevive, conserva su mejora.",
                body);
            Label(550, 566, 820, 62,
                "En todos los casos se gastarán el oro y los fragmentos. La rotura elimina el objeto por completo.",
                muted);
            // Remaining validity is rounded up and floored at 0, so an expired quote reads "0 s".
            Label(550, 634, 820, 32,
                $"Oferta válida durante {Math.Max(0, Math.Ceiling(quote.expires - Rules.Now))} s", small);
            bool oldQuoteState = GUI.enabled;
            // Accepting requires an unexpired quote, an existing item, and enough gold and shards
            // by the local profile.
            GUI.enabled = oldQuoteState
                && quote.expires > Rules.Now && chosen != null
                && character.gold >= quote.gold
                && Alchemy.Shards(character) >= quote.fragments;
            if (Button(550, 707, 395, 64, "Aceptar riesgo y mejorar", bright: true))
            {
                // Closes the modal and sends only the quote token, so the cost and odds of the
                // attempt are the ones in the quote, not the local estimates.
                C.alchemyPending = true;
                C.alchemyQuote = null;
                A.Send(new ClientCommand { op = "alchemy", token = quote.token });
            }
            GUI.enabled = oldQuoteState;
            if (Button(970, 707, 395, 64, "Cancelar"))
                C.alchemyQuote = null;
        }

        /// <summary>
        /// Hotbar key (0–3) being edited in the Moves window.
        /// </summary>
        int moveSlot;
        /// <summary>
        /// Buy/sell mode of the recycling merchant; Shop forces it back to false for every other
        /// merchant.
        /// </summary>
        bool selling;
        /// <summary>
        /// Set by Init; OnGUI calls Init while it is false, so styles and textures exist before any
        /// drawing.
        /// </summary>
        bool initialized;
        string hoveredHint;
        Vector2 inventoryScroll;
        Vector2 movesScroll;
        Vector2 shopScroll;
        /// <summary>
        /// Selected item ids for comparison. Empty strings match no item, so nothing is highlighted
        /// until a row is clicked. compareItemId holds inventory ids; compareSku holds catalog
        /// skus.
        /// </summary>
        string compareItemId = "";
        string compareSku = "";

        /// <summary>
        /// Tooltip that follows the pointer for a hovered drop. The pointer is converted to virtual
        /// space, offset right and up, and clamped so the 370-wide panel stays on the canvas. Gold
        /// drops use a shorter panel because they have no description line.
        /// </summary>
        void LootTooltip(LootChest drop)
        {
            if (Mouse.current == null) return;
            Vector2 mouse = Mouse.current.position.ReadValue();
            float x = Mathf.Clamp(mouse.x * 1920 / Screen.width + 20, 12, 1535);
            float y = Mathf.Clamp((Screen.height - mouse.y) * 1080 / Screen.height - 30, 12, 880);
            float height = drop.IsGold ? 142 : 207;
            Panel(x, y, 370, height);
            ItemIcon(new(x + 14, y + 12, 62, 62), drop.IconKey.Value.ToString(),
                drop.IsGold ? gold : accent);
            Label(x + 88, y + 16, 268, 57, drop.DisplayName, body);
            if (!drop.IsGold)
                Label(x + 14, y + 85, 344, 65, drop.ItemDescription.Value.ToString(), small);
            // Before PublicAt the drop is reserved: the owner's name and the seconds left, rounded
            // up, are shown; afterwards anyone may take it.
            string owner = Rules.Now < drop.PublicAt.Value
                ? $"Reservado: {drop.OwnerName.Value} · {Math.Ceiling(drop.PublicAt.Value - Rules.Now)} s"
                : "Disponible para todos";
            Label(x + 14, y + height - 51, 344, 25, owner, small);
            Label(x + 14, y + height - 27, 344, 23,
                "Clic o E para recoger · alcance 4 m", small);
        }

        /// <summary>
        /// Server picker and connect button. Every input is disabled while a host is resolving or
        /// the network is already listening, so a second connection cannot be started mid-attempt.
        /// </summary>
        void ConnectionChoices()
        {
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && !A.ResolvingServer && !A.net.IsListening;
            if (Button(970, 326, 395, 48, "CysaTor Game Studio", !C.manualServer))
                C.manualServer = false;
            // Switching to manual entry replaces the default host with the loopback address, so
            // the field starts with a local target.
            if (Button(1375, 326, 255, 48, "IP / dominio manual", C.manualServer))
            {
                C.manualServer = true;
                if (C.address == ServerConnection.DefaultHost) C.address = "127.0.0.1";
            }
            Label(970, 396, 460, 28, C.manualServer ? "IP O DOMINIO" : "SERVIDOR SELECCIONADO",
                small);
            Label(1450, 396, 180, 28, "PUERTO", small);
            // 253 characters is the maximum length of a DNS name; the port field is capped at 5
            // digits.
            if (C.manualServer)
                C.address = GUI.TextField(new(970, 432, 460, 56), C.address, 253, field);
            else
                Label(975, 443, 455, 40, ServerConnection.DefaultHost, body);
            C.port = GUI.TextField(new(1450, 432, 180, 56), C.port, 5, field);
            if (Button(970, 524, 660, 64,
                A.ResolvingServer ? "Resolviendo servidor…"
                    : A.net.IsListening ? "Conectando…" : "Conectar", bright: true))
            {
                // The port must parse as a ushort and be non-zero. "70000" and "0" are both
                // rejected and only set a status message; "7777" connects to the manual address or
                // to the default host.
                if (ushort.TryParse(C.port, out ushort value) && value > 0)
                    A.Connect(C.manualServer
                        ? C.address : ServerConnection.DefaultHost, value);
                else A.status = "Puerto inválido.";
            }
            GUI.enabled = enabled;
            Label(970, 625, 650, 85, C.manualServer
                ? "Puedes escribir una IP o un dominio. Para un servidor en este mismo PC, utiliza 127.0.0.1."
                : "Conecta a CysaTor Game Studio. También puedes escoger otro servidor introduciendo su IP o dominio.",
                body);
        }

        /// <summary>
        /// Character selection, drawn while logged in without a spawned player. The left column
        /// lists existing characters, each sending select with its index. A 3×2 grid of starter
        /// cards sets starter, and the creation row sends create with the typed name and the chosen
        /// starter.
        /// </summary>
        void Characters()
        {
            Panel(0, 0, 1920, 1080);
            Label(60, 35, 1450, 70, "Elige tu compañero de aventura", title);
            Label(64, 110, 1550, 35,
                "Seis caminos, un mundo compartido. Cada personaje tiene su progreso y equipo.", muted);

            Panel(44, 164, 465, 819);
            Label(68, 189, 425, 40,
                $"Tus personajes · {C.characters.Length} / {C.maxCharacters}", heading);
            for (int i = 0; i < C.characters.Length; i++)
            {
                CharacterData character = C.characters[i];
                // Each saved character row is 100 units tall, starting at y = 250.
                float y = 250 + i * 100;
                Panel(66, y, 423, 88, true);
                Label(80, y + 9, 275, 32, $"{character.name} · {Rules.Name(character.Species)}", body);
                Label(80, y + 46, 270, 33, $"Nv. {character.level} · {WorldContent.Name(character.zone)}", small);
                if (Button(362, y + 23, 113, 43, "Jugar", bright: true))
                    C.Action("select", i);
            }
            if (Button(67, 910, 422, 48, "Desconectar"))
                A.net.Shutdown(false);

            for (int i = 0; i < Rules.Starters.Length; i++)
            {
                int species = Rules.Starters[i];
                // Card grid: i % 3 gives the column and i / 3 the row, e.g. the fourth starter (i
                // = 3) sits at (542, 533).
                float x = 542 + i % 3 * 447;
                float y = 170 + i / 3 * 363;
                bool selected = species == starter;
                Panel(x, y, 424, 344, true);
                // The 3D preview texture is drawn only once the stage exists and has rendered a
                // view for this card.
                if (creationStage != null && creationStage.views[i] != null)
                {
                    GUI.DrawTexture(new(x + 71, y + 5, 282, 216),
                        creationStage.views[i], ScaleMode.ScaleToFit, false);
                }
                Label(x + 17, y + 220, 390, 29, $"{Rules.Name(species)} · {starterRoles[i]}", heading);
                Label(x + 17, y + 260, 390, 70, starterDescriptions[i], small);
                // A transparent button over the whole card makes the entire card clickable; the
                // accent bar marks the current choice.
                if (GUI.Button(new(x, y, 424, 344), GUIContent.none, GUIStyle.none))
                    starter = species;
                if (selected) Bar(x, y + 340, 424, 4, 1, accent);
            }
            // The name field and create button appear only while there are free character slots.
            // The 20-character cap is enforced by the text field; the 3-character minimum is only
            // stated in the label.
            if (C.characters.Length < C.maxCharacters)
            {
                Label(546, 915, 1000, 31, $"Nuevo personaje · {Rules.Name(starter)} · nivel 5", body);
                characterName = GUI.TextField(new(544, 955, 820, 55), characterName, 20, field);
                if (Button(1385, 955, 475, 55, "Comenzar aventura", bright: true))
                    A.Send(new ClientCommand { op = "create", name = characterName, number = starter });
                Label(546, 1023, 1050, 28, "Nombre de 3 a 20 caracteres", muted);
            }
            else
                Label(546, 942, 1290, 65,
                    "Has creado los seis personajes de esta cuenta. Selecciona Jugar para continuar su aventura.", body);
        }

        /// <summary>
        /// Convenience overload that takes the icon key and border tint (rarity colour) from the
        /// item itself.
        /// </summary>
        void ItemIcon(Rect rect, ItemData item)
        {
            ItemIcon(rect, ItemArt.Key(item), ItemArt.RarityColor(item));
        }

        /// <summary>
        /// Layered icon: the whole rect is filled with the tint, the card texture is inset by 2
        /// units so a 2-unit coloured border remains, and the art is inset by 5 units on top.
        /// Missing art leaves just the framed card.
        /// </summary>
        void ItemIcon(Rect rect, string key, Color tint)
        {
            Color old = GUI.color;
            GUI.color = tint;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = old;
            GUI.DrawTexture(new(rect.x + 2, rect.y + 2, rect.width - 4, rect.height - 4), card);
            Texture2D image = ItemArt.Icon(A.catalog, key);
            if (image != null)
                GUI.DrawTexture(new(rect.x + 5, rect.y + 5, rect.width - 10, rect.height - 10), image,
                    ScaleMode.ScaleToFit);
        }

        /// <summary>
        /// Gold line with icon; the amount is formatted with thousands separators.
        /// </summary>
        void Balance(float x, float y, CharacterData c)
        {
            Texture2D goldIcon = ItemArt.Icon(A.catalog, "gold");
            if (goldIcon != null) GUI.DrawTexture(new(x, y, 38, 38), goldIcon, ScaleMode.ScaleToFit);
            Label(x + 48, y + 6, 850, 30, $"{c.gold:N0} pokédólares", body);
        }

        /// <summary>
        /// Inventory window. Three equipped-slot cards pick compareSlot, a scroll list shows every
        /// item with an action that depends on its kind, and the Comparison panel on the right
        /// shows the clicked item.
        /// </summary>
        void Inventory()
        {
            Panel(170, 135, 1580, 760);
            Label(210, 165, 1300, 45, "Inventario y accesorios", heading);
            if (Button(1640, 157, 70, 45, "×")) C.inventory = false;
            CharacterData c = C.profile;
            if (c == null) return;
            Balance(210, 222, c);
            for (int slot = 0; slot < 3; slot++)
            {
                float x = 210 + slot * 325;
                // Equipped items are found by slot number; slot < 0 means the item is in the bag.
                var equipped = c.items.Find(i => i.slot == slot);
                Panel(x, 280, 305, 95, true);
                if (slot == compareSlot) Bar(x, 280, 305, 3, 1, accent);
                if (equipped != null) ItemIcon(new(x + 10, 298, 60, 60), equipped);
                Label(x + 80, 288, 217, 23, $"ACCESORIO {slot + 1}", small);
                Label(x + 80, 315, 217, 54, equipped?.DisplayName ?? "Sin equipar", body);
                if (GUI.Button(new(x, 280, 305, 95), GUIContent.none, GUIStyle.none))
                    compareSlot = slot;
            }

            // Content height is 106 units per item row, matching the row spacing.
            inventoryScroll = GUI.BeginScrollView(new(210, 395, 975, 433),
                inventoryScroll, new(0, 0, 950, c.items.Count * 106));
            for (int index = 0; index < c.items.Count; index++)
            {
                ItemData item = c.items[index];
                float rowY = index * 106;
                Panel(0, rowY, 945, 98, true);
                ItemIcon(new(10, rowY + 12, 72, 72), item);
                Label(100, rowY + 8, 575, 31,
                    item.DisplayName + (item.count > 1 ? $" ×{item.count}" : ""), body);
                Label(100, rowY + 43, 575, 49, item.Description, muted);
                if (item.id == compareItemId) Bar(0, rowY, 4, 98, 1, accent);
                // The selection hit area is 700 wide so it ends before the action buttons at x =
                // 710; otherwise clicks on them would also change the selection.
                if (GUI.Button(new(0, rowY, 700, 98), GUIContent.none, GUIStyle.none))
                    compareItemId = item.id;
                bool oldState = GUI.enabled;
                if (item.kind == ItemKind.Accessory)
                {
                    // Accessories above the character's level show disabled equip buttons.
                    GUI.enabled = oldState && item.requiredLevel <= c.level;
                    if (item.slot >= 0)
                    {
                        if (Button(710, rowY + 26, 221, 43, "Desequipar"))
                            C.Action("equip", 0, item.id, -1);
                    }
                    else
                    {
                        for (int slot = 0; slot < 3; slot++)
                            if (Button(710 + slot * 75, rowY + 26, 69, 43, $"{slot + 1}"))
                                C.Action("equip", 0, item.id, slot);
                    }
                }
                else if (MegaContent.IsStone(item.kind))
                {
                    // Unavailable returns a reason string or null. A non-null reason disables the
                    // button and becomes its hover hint. The label shows the mega cooldown in
                    // minutes rounded up, e.g. 61 s left reads "Recarga 2 min".
                    string condition = MegaContent.Unavailable(c, item.kind, Rules.Now);
                    GUI.enabled = oldState && condition == null;
                    string label = c.megaReadyAt > Rules.Now
                        ? $"Recarga {Math.Ceiling((c.megaReadyAt - Rules.Now) / 60.0)} min"
                        : "Megaevolucionar";
                    if (Button(710, rowY + 26, 221, 43, label))
                        C.Action("item", 0, item.id);
                    if (condition != null)
                        Hint(new(710, rowY + 26, 221, 43), condition);
                }
                else if (item.kind != ItemKind.Material
                    && item.kind != ItemKind.MysticShard)
                {
                    if (Button(710, rowY + 26, 221, 43,
                        item.kind == ItemKind.Phoenix ? "Revivir objetivo" : "Usar"))
                        C.Action("item", 0, item.id);
                }
                // Restores GUI.enabled after each row so one row's disabled state does not leak
                // into the next.
                GUI.enabled = oldState;
            }
            GUI.EndScrollView();
            ItemData candidate = c.items.Find(i => i.id == compareItemId);
            Comparison(c, candidate);
            Label(210, 847, 980, 29, "Selecciona un objeto para ver sus detalles. Botones 1–3: equipar en ese espacio.", small);
        }

        /// <summary>
        /// Details panel. For an accessory whose level requirement is met, it compares equipment
        /// totals now against totals with the candidate placed in compareSlot. Other kinds stop
        /// after the description, and under-level accessories stop at the level message.
        /// </summary>
        void Comparison(CharacterData c, ItemData candidate)
        {
            Panel(1205, 275, 505, 585, true);
            Label(1227, 290, 458, 33, "DETALLES Y COMPARATIVA", body);
            if (candidate == null)
            {
                Label(1230, 351, 447, 120,
                    "Selecciona un objeto de la lista. Si es un accesorio, podrás compararlo con cualquiera de tus tres espacios equipados.",
                    muted);
                return;
            }
            ItemIcon(new(1230, 340, 86, 86), candidate);
            Label(1332, 341, 348, 74, candidate.DisplayName, heading);
            Label(1230, 440, 449, 70, candidate.Description, body);
            if (candidate.kind != ItemKind.Accessory) return;

            Label(1230, 520, 448, 28, "SUSTITUIR EL ACCESORIO DEL ESPACIO", small);
            for (int slot = 0; slot < 3; slot++)
                if (Button(1230 + slot * 151, 552, 141, 39, (slot + 1).ToString(),
                    slot == compareSlot))
                    compareSlot = slot;
            // Shows what currently occupies the chosen slot, i.e. what would be replaced.
            ItemData before = c.items.Find(i => i.slot == compareSlot);
            Label(1230, 599, 448, 32, $"Actual: {before?.DisplayName ?? "Sin equipar"}", small);
            if (candidate.requiredLevel > c.level)
            {
                Label(1230, 668, 448, 90,
                    $"Necesitas nivel {candidate.requiredLevel} para equiparlo. La compra no cambia tu equipo.",
                    muted);
                return;
            }
            // Two calculations: the current equipment, and a hypothetical one with the candidate
            // in compareSlot.
            var oldStats = EquipmentStats.Calculate(c);
            var newStats = EquipmentStats.Calculate(c, candidate, compareSlot);
            ComparisonRow(637, "PS máximos", oldStats.hp, newStats.hp);
            ComparisonRow(668, "Energía máxima", oldStats.energy, newStats.energy);
            ComparisonRow(699, "Ataque", oldStats.attack, newStats.attack);
            ComparisonRow(730, "Especial", oldStats.special, newStats.special);
            ComparisonRow(761, "Defensa", oldStats.defense, newStats.defense);
            ComparisonRow(792, "Velocidad extra", oldStats.speed, newStats.speed, true);
        }

        /// <summary>
        /// One stat row as "before → after" plus a signed difference. A tolerance of 0.001 decides
        /// the colour, so floating noise stays ink-coloured. Example: attack 12 → 15 shows "+3" in
        /// accent, and 15 → 12 shows "-3" in red.
        /// </summary>
        void ComparisonRow(float y, string name, float before, float after, bool speed = false)
        {
            float difference = after - before;
            // Speed bonuses are shown with one decimal; every other stat is shown as a whole
            // number.
            string format = speed ? "0.0" : "0";
            Label(1230, y, 180, 30, name, body);
            Label(1410, y, 165, 30, before.ToString(format) + " → " + after.ToString(format), body);
            GUIStyle changeStyle = new(body);
            changeStyle.normal.textColor = difference > 0.001f ? accent
                : difference < -0.001f ? new(1, 0.43f, 0.37f) : ink;
            Label(1580, y, 103, 30,
                (difference > 0 ? "+" : "") + difference.ToString(format), changeStyle);
        }

        /// <summary>
        /// Character sheet. Equipment totals are multiplied by the live status multipliers, and
        /// movement speeds combine base rule speed, equipment bonus, the consumable movement
        /// multiplier and the class multiplier. Example: walk 4 + bonus 1, multiplier 1, class 1.1
        /// gives 5.5 m/s. Returns early without a profile or player.
        /// </summary>
        void CharacterSheet()
        {
            CharacterData c = C.profile;
            if (c == null || C.Player == null) return;
            ActorState state = C.Player.State.Value;
            EquipmentStats stats = EquipmentStats.Calculate(c);
            float speedModifier = ConsumableContent.MovementMultiplier(state, Rules.Now);

            Panel(425, 140, 1080, 750);
            Label(465, 171, 900, 47, $"{c.name} · {Rules.Name(c.Species)}", heading);
            if (Button(1405, 164, 65, 45, "×")) C.characterSheet = false;
            Label(465, 224, 960, 34, $"Nivel {c.level} · Línea evolutiva de {Rules.Name(c.starter)}", body);
            Bar(465, 279, 960, 17, state.hp / state.maxHp, accent);
            Label(465, 302, 455, 32, $"PS {state.hp:0} / {state.maxHp:0}", body);
            Label(980, 302, 444, 32, $"Energía {state.energy:0} / {state.maxEnergy:0}", body);
            Label(980, 369, 444, 26,
                $"Regeneración: {EnergyContent.Regeneration(state, A.rules):0.0} energía/s", small);
            // The XP bar is full at the level cap; otherwise it shows xp / XpNeeded(level), e.g.
            // 300 of 1 200 fills a quarter.
            Bar(465, 350, 960, 8, c.level >= A.rules.maxLevel ? 1
                : c.xp / (float)Rules.XpNeeded(c.level), gold);
            Label(465, 369, 455, 29, c.level >= A.rules.maxLevel
                ? "Nivel máximo" : $"Experiencia {c.xp:N0} / {Rules.XpNeeded(c.level):N0}", body);

            Label(465, 426, 450, 35, "ESTADÍSTICAS CON TU EQUIPO", small);
            string[] names = { "Ataque físico", "Especial", "Defensa",
                "Velocidad al caminar", "Velocidad al correr" };
            float[] values =
            {
                stats.attack * state.statuses.AttackMultiplier(Rules.Now),
                stats.special * state.statuses.SpecialMultiplier(Rules.Now),
                stats.defense * state.statuses.DefenseMultiplier(Rules.Now),
                (A.rules.walkSpeed + stats.speed) * speedModifier * PlayerClasses.Movement(state.species, state.level),
                (A.rules.runSpeed + stats.speed) * speedModifier * PlayerClasses.Movement(state.species, state.level)
            };
            for (int i = 0; i < names.Length; i++)
            {
                Panel(465, 467 + i * 56, 450, 48, true);
                Label(481, 475 + i * 56, 316, 30, names[i], body);
                // The first three values are combat stats and are shown without decimals; the two
                // speeds get one decimal and a unit.
                Label(802, 475 + i * 56, 106, 30,
                    values[i].ToString(i < 3 ? "0" : "0.0") + (i < 3 ? "" : " m/s"), body);
            }

            Label(970, 426, 455, 35, "ESTADO Y UBICACIÓN", small);
            // StatusBadges returns 0 when nothing is active, which switches to a fallback text
            // that tells a downed character apart from a healthy one.
            if (StatusBadges(state, 970, 470, 148) == 0)
                Label(970, 468, 450, 80, state.Down ? "Debilitado" : "Sin estados activos", body);
            Label(970, 645, 450, 72, WorldContent.Name(state.zone), heading);
            Label(970, 716, 450, 35,
                $"X: {state.position.x:0.0}    Z: {state.position.z:0.0}", body);
            // Flying species see their flight speed, computed like the walk and run speeds; others
            // see how many of the three accessory slots are filled.
            Label(970, 758, 450, 50, PlayerClasses.CanFly(state.species)
                ? $"Vuelo libre: {(A.rules.flightSpeed + stats.speed) * speedModifier * PlayerClasses.Movement(state.species, state.level):0.0} m/s"
                : "Accesorios equipados: " + c.items.FindAll(i => i.slot >= 0).Count + " / 3", body);
            Balance(465, 780, c);
            Label(465, 839, 960, 29, "C o Escape para cerrar · I para cambiar y comparar accesorios", muted);
        }

        /// <summary>
        /// Account vault window. Gold moves go through one text field and item moves use a shared
        /// unit count. Only unequipped items are offered for deposit, and vault items are listed
        /// from the vault copy.
        /// </summary>
        void VaultWindow()
        {
            CharacterData c = C.profile;
            VaultData vault = C.vault;
            if (c == null || vault == null) return;
            Panel(130, 110, 1660, 850);
            Label(175, 140, 1200, 52, "MEOWTH · ALMACÉN DE LA CUENTA", heading);
            if (Button(1680, 135, 70, 48, "×")) C.shop = 0;
            Label(175, 195, 1160, 40,
                $"Compartido entre tus seis personajes · {vault.items.Count} / 200 espacios", muted);
            if (Button(1450, 194, 280, 43, "Misiones")) OpenQuestJournal((int)MerchantKind.Vault);
            Label(175, 250, 700, 35, "Tu oro: " + c.gold.ToString("N0"), body);
            Label(1000, 250, 700, 35, "Oro guardado: " + vault.gold.ToString("N0"), body);
            vaultGold = GUI.TextField(new(175, 295, 350, 45), vaultGold, 20, field);
            // The gold amount is sent as the raw text typed; nothing parses it before sending.
            if (Button(540, 295, 210, 45, "Depositar oro")) VaultSend(true, null, 0, vaultGold);
            if (Button(765, 295, 210, 45, "Retirar oro")) VaultSend(false, null, 0, vaultGold);
            Label(1220, 300, 180, 35, "Unidades", small);
            vaultQuantity = GUI.TextField(new(1400, 295, 300, 45), vaultQuantity, 10, field);
            // Unit count: non-numeric input gives 1, and zero or negative values are raised to 1.
            int count = int.TryParse(vaultQuantity, out int parsed) ? Math.Max(1, parsed) : 1;
            Label(175, 365, 720, 36, "MOCHILA · objetos sin equipar", small);
            Label(1000, 365, 720, 36, "ALMACÉN", small);
            VaultItems(new(175, 410, 720, 480), ref vaultInventoryScroll,
                c.items.Where(i => i.slot < 0).ToArray(), true, count);
            VaultItems(new(1000, 410, 720, 480), ref vaultStorageScroll,
                vault.items.ToArray(), false, count);
            Label(175, 910, 1500, 30,
                "Selecciona la cantidad antes de depositar o retirar. Los objetos equipados permanecen en tu Pokémon.", small);
        }

        /// <summary>
        /// Builds the deposit or withdraw command. Gold moves pass id null, count 0 and the amount
        /// text; item moves pass an id and count and leave amount null.
        /// </summary>
        void VaultSend(bool deposit, string id, int count, string amount)
        {
            A.Send(new ClientCommand
            {
                op = deposit ? "vaultDeposit" : "vaultWithdraw",
                itemId = id, number = count, amount = amount
            });
        }

        /// <summary>
        /// Scrollable list of item stacks with one move button each. The unitsMoved cap means
        /// asking for 10 units of a stack of 3 moves "×3".
        /// </summary>
        void VaultItems(Rect rect, ref Vector2 position, ItemData[] items,
            bool deposit, int count)
        {
            position = GUI.BeginScrollView(rect, position,
                new(0, 0, 690, items.Length * 105));
            for (int index = 0; index < items.Length; index++)
            {
                ItemData item = items[index];
                float y = index * 105;
                Panel(0, y, 690, 97, true);
                ItemIcon(new(9, y + 13, 62, 62), item);
                Label(83, y + 6, 405, 32, $"{item.DisplayName} ×{item.count}", body);
                Label(83, y + 40, 405, 49, item.Description, small);
                int unitsMoved = Math.Min(count, item.count);
                if (Button(510, y + 22, 162, 52,
                    $"{(deposit ? "Guardar" : "Retirar")} ×{unitsMoved}"))
                    VaultSend(deposit, item.id, unitsMoved, null);
            }
            if (items.Length == 0)
                Label(20, 30, 600, 55,
                    deposit ? "No hay objetos sin equipar." : "El almacén está vacío.", muted);
            GUI.EndScrollView();
        }

        /// <summary>
        /// Shop dispatcher and merchant window. The vault and alchemy merchants get their own
        /// windows; the rest list this merchant's products available in the current zone. Only the
        /// recycling merchant offers a sell mode and a quantity field.
        /// </summary>
        void Shop()
        {
            if (C.shop == (int)MerchantKind.Vault) { VaultWindow(); return; }
            if (C.shop == (int)MerchantKind.Soporte) { AlchemyShop(); return; }
            CharacterData c = C.profile;
            if (c == null) return;
            Panel(170, 135, 1580, 760);
            Label(210, 165, 1300, 45, Economy.MerchantName(C.shop, C.Player.State.Value.zone) + " · " +
                (C.shop == (int)MerchantKind.Recycling ? "Provisiones" : "Amuletos y talismanes"), heading);
            if (Button(1640, 157, 70, 45, "×")) C.shop = 0;
            Balance(210, 222, c);
            if (Button(1380, 219, 330, 43, "Misiones")) OpenQuestJournal(C.shop);
            if (C.shop == (int)MerchantKind.Recycling)
            {
                // Switching mode resets scrolling, because the row count and content change.
                if (Button(210, 282, 215, 47, "Comprar", !selling))
                { selling = false; shopScroll = Vector2.zero; }
                if (Button(440, 282, 215, 47, "Vender", selling))
                { selling = true; shopScroll = Vector2.zero; }
                Label(917, 291, 125, 32, "Cantidad", body);
                tradeQuantity = GUI.TextField(new(1040, 282, 110, 48), tradeQuantity, 3, field);
            }
            else
            {
                selling = false;
                Label(210, 282, 940, 48, "Selecciona un accesorio para compararlo antes de comprar.", muted);
            }
            // Quantity is clamped to 1–99; unparsable text gives 1. The text field itself is
            // capped at three characters.
            int count = int.TryParse(tradeQuantity, out int parsedCount)
                ? Mathf.Clamp(parsedCount, 1, 99) : 1;
            Economy.Product[] catalog = Economy.Products.Where(product =>
                product.merchant == C.shop
                && Economy.Available(product, C.Player.State.Value.zone)).ToArray();
            ItemData[] inventory = c.items.Where(i => i.slot < 0).ToArray();
            // In sell mode rows are unequipped inventory stacks; in buy mode they are catalog
            // products.
            int rows = selling ? inventory.Length : catalog.Length;

            shopScroll = GUI.BeginScrollView(new(210, 348, 975, 480),
                shopScroll, new(0, 0, 950, rows * 116));
            for (int index = 0; index < rows; index++)
            {
                float y = index * 116;
                Panel(0, y, 945, 108, true);
                int quantity;
                ulong total;
                string label, key;
                ItemData preview;
                if (selling)
                {
                    ItemData item = inventory[index];
                    quantity = Math.Min(count, item.count);
                    // checked makes an overflowing price × quantity throw OverflowException here
                    // instead of wrapping to a small number.
                    total = checked(Economy.SellPrice(item) * (ulong)quantity);
                    label = item.DisplayName + $" · Tienes {item.count}";
                    key = item.id;
                    preview = item;
                }
                else
                {
                    Economy.Product product = catalog[index];
                    // Accessories and mega stones are always bought one at a time, whatever the
                    // quantity field says.
                    quantity = product.kind == ItemKind.Accessory
                        || MegaContent.IsStone(product.kind) ? 1 : count;
                    total = checked(product.price * (ulong)quantity);
                    label = product.name;
                    key = product.sku;
                    preview = product.Preview;
                }

                ItemIcon(new(10, y + 17, 72, 72), preview);
                Label(100, y + 9, 575, 33, label, body);
                Label(100, y + 48, 575, 51, preview.Description, muted);
                // Highlight and selection compare against compareItemId when selling and
                // compareSku when buying, so each mode keeps its own selection.
                if (key == (selling ? compareItemId : compareSku)) Bar(0, y, 4, 108, 1, accent);
                if (GUI.Button(new(0, y, 699, 108), GUIContent.none, GUIStyle.none))
                {
                    if (selling) compareItemId = key; else compareSku = key;
                }
                Label(710, y + 8, 220, 32, $"{total:N0} pokédólares", small);
                bool enabled = GUI.enabled;
                // Buying needs gold ≥ total. Selling is disabled only when adding the proceeds
                // would overflow the ulong balance.
                GUI.enabled = enabled && (selling
                    ? c.gold <= ulong.MaxValue - total
                    : c.gold >= total);
                if (Button(710, y + 45, 220, 47,
                    $"{(selling ? "Vender" : "Comprar")} ×{quantity}"))
                {
                    // Mega stones are not sold directly; a StoneSale snapshot is stored and
                    // ConfirmStoneSale asks first.
                    if (selling && MegaContent.IsStone(preview.kind))
                    {
                        pendingSale = new StoneSale
                        {
                            id = key, name = preview.DisplayName, amount = quantity,
                            merchant = C.shop, price = total
                        };
                    }
                    else
                        C.Action(selling ? "sell" : "buy", quantity, key, C.shop);
                }
                GUI.enabled = enabled;
            }
            if (rows == 0) Label(20, 25, 900, 50, "No tienes objetos sin equipar para vender.", body);
            GUI.EndScrollView();

            // Comparison source: the inventory item when selling, or the product's preview item
            // when buying.
            ItemData candidate = selling
                ? c.items.Find(i => i.id == compareItemId)
                : catalog.FirstOrDefault(p => p.sku == compareSku)?.Preview;
            Comparison(c, candidate);
            Label(210, 846, 980, 34, selling
                ? "Kecleon paga el 25 % del valor. Desequipa los accesorios antes de venderlos."
                : "Comprar no equipa el objeto. Cambia tu equipo desde el inventario. Escape para cerrar.",
                small);
        }

        /// <summary>
        /// Confirmation modal for a mega-stone sale. Escape cancels and consumes the key event so
        /// it does not also close other windows. On confirm it looks the item up again and sells
        /// only if it is still a stone, unequipped, has at least the quoted amount, and the same
        /// merchant is still open.
        /// </summary>
        void ConfirmStoneSale()
        {
            StoneSale sale = pendingSale;
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            {
                // Cleared before returning so the modal closes this frame.
                pendingSale = null;
                Event.current.Use();
                return;
            }
            Color old = GUI.color;
            GUI.color = new(0, 0, 0, 0.7f);
            GUI.DrawTexture(new(0, 0, 1920, 1080), Texture2D.whiteTexture);
            GUI.color = old;
            Panel(540, 335, 840, 380);
            Label(585, 373, 750, 48, "¿Vender esta megapiedra?", heading);
            Label(585, 440, 750, 82,
                $"{sale.name} ×{sale.amount}\nRecibirás {sale.price:N0} pokédólares.", body);
            Label(585, 533, 750, 50,
                "La megapiedra se retirará de tu inventario. Esta venta no se puede deshacer.", muted);
            if (Button(585, 625, 350, 52, "Cancelar", true)) { pendingSale = null; return; }
            if (Button(977, 625, 350, 52, "Confirmar venta"))
            {
                // Cleared before validation, so a failed check also closes the dialog without
                // selling.
                pendingSale = null;
                ItemData current = C.profile?.items.Find(i => i.id == sale.id);
                if (current != null && MegaContent.IsStone(current.kind)
                    && current.slot < 0 && current.count >= sale.amount
                    && C.shop == sale.merchant)
                    C.Action("sell", sale.amount, sale.id, sale.merchant);
            }
        }

        /// <summary>
        /// Move chosen in the upgrade shop, or −1 for none, and the move armed for its second
        /// "confirm" click, or −1.
        /// </summary>
        int skillToImprove = -1, confirmSkill = -1;
        string tradeQuantity = "1";
        string characterName = "";
        /// <summary>
        /// Text-field buffers. They stay strings because GUI.TextField edits text; each use parses
        /// or forwards them.
        /// </summary>
        string vaultGold = "0", vaultQuantity = "1", offerGold = "0", offerQuantity = "1";
        /// <summary>
        /// Token of the trade whose offer fields were last reset; a new token clears quantities and
        /// scrolls.
        /// </summary>
        string shownTrade;
        Vector2 vaultInventoryScroll, vaultStorageScroll, offerInventoryScroll, offerMineScroll, offerOtherScroll;

        /// <summary>
        /// One side of a trade offer. A null array is shown as empty. Only your own side gets a
        /// remove button, which sends the item with amount 0.
        /// </summary>
        void OfferItems(Rect rect, ref Vector2 position, ItemData[] items, bool mine)
        {
            items ??= Array.Empty<ItemData>();
            position = GUI.BeginScrollView(rect, position, new(0, 0, 475, items.Length * 110));
            for (int i = 0; i < items.Length; i++)
            {
                ItemData item = items[i]; float y = i * 110;
                Panel(0, y, 475, 102, true);
                ItemIcon(new(6, y + 14, 56, 56), item);
                Label(74, y + 5, mine ? 275 : 380, 34, $"{item.DisplayName} ×{item.count}", small);
                Label(74, y + 39, 380, 58, item.Description, small);
                if (mine && Button(375, y + 3, 85, 33, "Quitar")) C.TradeAction("tradeOffer", item.id, 0);
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Trade UI. A pending trade shows only the invitation box with accept, decline or cancel.
        /// An open trade shows your bag, both offers, a gold field and acceptance state. OnGUI
        /// draws this after restoring GUI.enabled, so it stays interactive while the rest is
        /// disabled.
        /// </summary>
        void TradeWindow()
        {
            TradeView trade = C.trade; if (trade == null) return;
            // A new token means a different trade, so typed amounts and scroll positions from the
            // previous one are reset.
            if (shownTrade != trade.token)
            {
                shownTrade = trade.token; offerGold = "0"; offerQuantity = "1";
                offerInventoryScroll = offerMineScroll = offerOtherScroll = Vector2.zero;
            }
            if (trade.pending)
            {
                Panel(525, 330, 870, 340);
                Label(570, 370, 780, 65, trade.invited ? trade.otherName + " quiere intercambiar contigo" : "Solicitud enviada a " + trade.otherName, heading);
                // Remaining invitation time, rounded up and floored at 0.
                Label(570, 450, 780, 60, $"Oro y objetos · la solicitud caduca en {Math.Max(0, Math.Ceiling(trade.expires - Rules.Now))} s", body);
                if (trade.invited && Button(570, 562, 370, 58, "Aceptar solicitud", true)) C.TradeAction("tradeJoin");
                if (Button(960, 562, 370, 58, trade.invited ? "Rechazar" : "Cancelar")) C.TradeAction("tradeCancel");
                return;
            }
            Panel(90, 95, 1740, 895);
            Label(130, 125, 1460, 48, "INTERCAMBIO CON " + trade.otherName.ToUpperInvariant(), heading);
            Label(130, 180, 1640, 40, "Revisa ambas ofertas. Cualquier cambio anula las dos aceptaciones. Daño o desconexión cancelan el intercambio.", small);
            Label(130, 240, 530, 40, "TU MOCHILA · oro " + C.profile.gold.ToString("N0"), small);
            offerQuantity = GUI.TextField(new(130, 285, 180, 45), offerQuantity, 10, field);
            Label(325, 293, 310, 35, "unidades por objeto", small);
            ItemData[] inventory = C.profile.items.Where(i => i.slot < 0).ToArray();
            // Units per offered item: unparsable input gives 1, values below 1 are raised to 1,
            // and each offer is capped at the stack size.
            int count = int.TryParse(offerQuantity, out int parsed) ? Math.Max(1, parsed) : 1;
            offerInventoryScroll = GUI.BeginScrollView(new(130, 350, 520, 500), offerInventoryScroll, new(0, 0, 495, inventory.Length * 88));
            for (int i = 0; i < inventory.Length; i++) { ItemData item = inventory[i]; float y = i * 88;
                ItemIcon(new(3, y + 7, 58, 58), item); Label(70, y + 5, 270, 65, item.DisplayName + " ×" + item.count, small);
                if (Button(350, y + 10, 122, 50, "Ofrecer")) C.TradeAction("tradeOffer", item.id, Math.Min(count, item.count)); }
            GUI.EndScrollView();
            Label(700, 240, 500, 40, "TU OFERTA", heading); Label(1250, 240, 500, 40, "OFERTA DE " + trade.otherName, heading);
            Label(700, 290, 500, 34, trade.mineGold.ToString("N0") + " pokédólares", body); Label(1250, 290, 500, 34, trade.otherGold.ToString("N0") + " pokédólares", body);
            OfferItems(new(700, 350, 500, 420), ref offerMineScroll, trade.mineItems, true);
            OfferItems(new(1250, 350, 500, 420), ref offerOtherScroll, trade.otherItems, false);
            offerGold = GUI.TextField(new(700, 792, 300, 45), offerGold, 20, field);
            if (Button(1010, 792, 190, 45, "Ofrecer oro")) C.TradeAction("tradeOffer", null, 0, offerGold);
            Label(700, 855, 500, 38, trade.mineAccepted ? "Has aceptado esta oferta" : "Pendiente de tu aceptación", trade.mineAccepted ? body : muted);
            Label(1250, 855, 500, 38, trade.otherAccepted ? "El otro jugador ha aceptado" : "El otro jugador todavía no acepta", trade.otherAccepted ? body : muted);
            // Accepting is disabled once you have accepted; cancelling stays available.
            bool enabled = GUI.enabled; GUI.enabled = enabled && !trade.mineAccepted;
            if (Button(700, 912, 500, 54, "Aceptar intercambio", true)) C.TradeAction("tradeAccept");
            GUI.enabled = enabled;
            if (Button(1250, 912, 500, 54, "Cancelar")) C.TradeAction("tradeCancel");
        }

        // ---------- Misiones ----------

        void OpenQuestJournal(int merchant)
        {
            C.questMerchant = merchant;
            C.quests = true;
            C.shop = 0;
            C.inventory = C.moves = C.map = C.characterSheet = C.autoItems = false;
            C.alchemyQuote = null;
            questRegion = WorldContent.ParentRegion(C.Player.State.Value.zone);
            questTab = 1;
            selectedQuest = null;
            questScroll = Vector2.zero;
        }

        /// <summary>
        /// Quest journal. Tabs 0 active, 1 available and 2 completed. An optional merchant filter
        /// (0 means all NPCs) and, for available quests, a region filter narrow the list. The right
        /// panel shows the selection with accept, claim or abandon controls. Accept and claim need
        /// the player near the giver in the quest's region.
        /// </summary>
        void QuestJournal()
        {
            CharacterData c = C.profile;
            if (c == null || C.Player == null) return;
            Panel(170, 135, 1580, 760);
            Label(210, 163, 1000, 48, "DIARIO DE MISIONES", heading);
            Label(1060, 170, 520, 36, QuestContent.Active(c) + " / 5 activas · una vez por personaje", small);
            // Closing returns at once so nothing else is drawn for the closed journal.
            if (Button(1640, 157, 70, 45, "×")) { C.quests = false; return; }
            string[] tabs = { "Activas", "Disponibles", "Completadas" };
            for (int tab = 0; tab < 3; tab++)
                if (Button(210 + tab * 210, 222, 195, 43, tabs[tab], questTab == tab))
                {
                    questTab = tab;
                    questScroll = Vector2.zero;
                    selectedQuest = null;
                }
            // With a merchant filter, only that merchant's name is shown. Without one, the
            // available tab offers region buttons; the other tabs show a hint.
            if (C.questMerchant != 0)
            {
                Label(875, 222, 820, 43, Economy.MerchantName(C.questMerchant, questRegion) + " · " + WorldContent.Name(questRegion), body);
                Label(210, 280, 1420, 37, "Misiones de este NPC · Pulsa J para consultar tu diario completo.", muted);
            }
            else if (questTab == 1)
            {
                // Only the first three region definitions get buttons; picking one also clears the
                // merchant filter and selection.
                for (int i = 0; i < 3; i++)
                {
                    RegionDefinition region = WorldContent.Regions[i];
                    if (Button(875 + i * 272, 222, 258, 43, region.name, questRegion == region.id))
                    {
                        questRegion = region.id;
                        C.questMerchant = 0;
                        selectedQuest = null;
                        questScroll = Vector2.zero;
                    }
                }
                string merchantName = C.questMerchant == 0 ? "Todos los NPC" : Economy.MerchantName(C.questMerchant, questRegion);
                if (Button(210, 280, 545, 37, merchantName + " · mostrar todos")) C.questMerchant = 0;
            }
            else
                Label(210, 280, 1420, 37, questTab == 0
                    ? "Las bajas cuentan desde que aceptas. Entrega la misión al NPC que la ofrece."
                    : "Estas recompensas ya se han cobrado y no pueden repetirse.", muted);

            // Filter pipeline. && binds tighter than ||, so a quest passes the first filter when
            // there is no merchant filter, or when both merchant and region match. Tab 0 keeps
            // unclaimed quests in progress, tab 2 claimed ones, and tab 1 unstarted quests in
            // questRegion. Locked available quests sort last, then by level and title.
            QuestDefinition[] quests = QuestContent.All
                .Where(q => C.questMerchant == 0 || q.merchant == C.questMerchant && q.region == questRegion)
                .Where(q => questTab == 0
                    ? QuestContent.Progress(c, q.id) != null && !QuestContent.Progress(c, q.id).claimed
                    : questTab == 2
                        ? (QuestContent.Progress(c, q.id)?.claimed ?? false)
                        : q.region == questRegion && QuestContent.Progress(c, q.id) == null)
                .OrderBy(q => questTab == 1 && QuestContent.Locked(c, q) != null ? 1 : 0)
                .ThenBy(q => q.level)
                .ThenBy(q => q.title)
                .ToArray();
            // Keeps the selection valid for the current list, falling back to the first quest, or
            // null for an empty list.
            if (selectedQuest == null || !quests.Any(q => q.id == selectedQuest))
                selectedQuest = quests.FirstOrDefault()?.id;

            // Content height is at least 480, so a short list still fills the view, and 88 units
            // per row otherwise.
            questScroll = GUI.BeginScrollView(new(210, 334, 558, 486), questScroll,
                new(0, 0, 530, Mathf.Max(480, quests.Length * 88)));
            for (int i = 0; i < quests.Length; i++)
            {
                QuestDefinition quest = quests[i];
                float y = i * 88;
                Panel(0, y, 530, 82, true);
                if (quest.id == selectedQuest) Bar(0, y, 4, 82, 1, accent);
                Label(15, y + 8, 499, 35, quest.title, body);
                // The available tab shows level and giver; the other tabs show kill progress and
                // whether the quest is ready to hand in.
                Label(15, y + 46, 499, 30, questTab == 1
                    ? "Nv. " + quest.level + " · " + Economy.MerchantName(quest.merchant, quest.region)
                    : QuestContent.Count(c, quest) + " / " + quest.amount
                        + (QuestContent.Ready(c, quest) ? " · Lista para entregar" : ""), small);
                if (GUI.Button(new(0, y, 530, 82), GUIContent.none, GUIStyle.none))
                {
                    selectedQuest = quest.id;
                    abandonQuest = null;
                }
            }
            if (quests.Length == 0)
                Label(18, 22, 490, 90, questTab == 0
                    ? "No tienes misiones activas. Habla con los NPC del refugio."
                    : "No hay misiones en esta lista.", body);
            GUI.EndScrollView();

            QuestDefinition selected = QuestContent.Get(selectedQuest);
            Panel(794, 334, 916, 486, true);
            if (selected != null)
            {
                Label(818, 352, 863, 46, selected.title, heading);
                Label(818, 405, 863, 40, selected.Giver, muted);
                Label(818, 450, 863, 47, selected.Objective, body);
                // progress is null for quests not yet accepted, which decides between accept and
                // claim below.
                QuestProgress progress = QuestContent.Progress(c, selected.id);
                int count = QuestContent.Count(c, selected);
                // Bar clamps the ratio, so counts above the target still draw a full bar.
                Bar(818, 509, 861, 9, (float)count / selected.amount, accent);
                Label(818, 529, 860, 30, count + " / " + selected.amount + " · Recompensa: "
                    + selected.gold.ToString("N0") + " oro · " + selected.xp.ToString("N0") + " EXP", body);
                for (int i = 0; i < selected.rewards.Length; i++)
                {
                    ItemData reward = selected.rewards[i];
                    float x = 818 + i * 425;
                    ItemIcon(new(x, 580, 66, 66), reward);
                    Label(x + 79, 578, 330, 45, reward.DisplayName + " ×" + reward.count, body);
                    Label(x + 79, 625, 330, 58, reward.Description, small);
                }
                // Hand-in and accept need the player in the quest's own zone and within trading
                // reach of its merchant.
                bool nearby = C.Player.State.Value.zone == selected.region
                    && Economy.CanTrade(C.Player.State.Value, selected.merchant);
                // First blocking reason: a lock reason from Locked (null when the quest can be
                // accepted), an already claimed reward, or an unmet objective. Null means the
                // action is allowed.
                string blocked = progress == null ? QuestContent.Locked(c, selected)
                    : progress.claimed ? "Recompensa ya cobrada"
                    : !QuestContent.Ready(c, selected) ? "Objetivo pendiente" : null;
                Label(818, 686, 850, 40, blocked ?? (!nearby ? "Acércate a " + selected.Giver
                    : "Habla con el NPC para completar la entrega."), muted);
                bool oldState = GUI.enabled;
                GUI.enabled = oldState && nearby && blocked == null;
                if (Button(818, 747, 460, 48, progress == null ? "Aceptar misión" : "Entregar y recibir recompensas"))
                    C.Action(progress == null ? "questAccept" : "questClaim", 0, selected.id);
                GUI.enabled = oldState;
                if (progress != null && !progress.claimed)
                {
                    // Two-click abandon: the first click arms the quest id and relabels the
                    // button, the second sends questAbandon. Selecting another quest disarms it.
                    if (Button(1310, 747, 369, 48, abandonQuest == selected.id ? "Confirmar abandono" : "Abandonar misión"))
                    {
                        if (abandonQuest == selected.id)
                        {
                            C.Action("questAbandon", 0, selected.id);
                            abandonQuest = null;
                        }
                        else abandonQuest = selected.id;
                    }
                }
            }
            Label(210, 846, 1480, 30, "J o Escape para cerrar · Abandonar borra el progreso de esa misión · Las invocaciones no cuentan para la caza", small);
        }

        /// <summary>
        /// Compact tracker for up to three unclaimed quests, in the order they are stored on the
        /// character. Ids without a definition are skipped. The panel grows 56 units per quest.
        /// </summary>
        void QuestTracker()
        {
            CharacterData c = C.profile;
            if (c?.quests == null) return;
            QuestDefinition[] quests = c.quests
                .Where(p => !p.claimed).Take(3)
                .Select(p => QuestContent.Get(p.id))
                .Where(q => q != null).ToArray();
            if (quests.Length == 0) return;
            Panel(1470, 714, 425, 32 + quests.Length * 56);
            Label(1483, 722, 400, 27, "MISIONES · J", small);
            for (int i = 0; i < quests.Length; i++)
            {
                QuestDefinition quest = quests[i];
                Label(1483, 751 + i * 56, 400, 47, quest.title + "\n" + QuestContent.Count(c, quest) + " / " + quest.amount
                    + (QuestContent.Ready(c, quest) ? " · Entregar" : ""), small);
            }
        }

        /// <summary>
        /// Move-upgrade page of the alchemy window. It lists learned moves, shows the next grade's
        /// price and material cost, and sends the upgrade only on a second confirming click.
        /// Returns early without a profile, with no move selected, or when the move is at the
        /// maximum grade.
        /// </summary>
        void SkillUpgradeShop()
        {
            CharacterData c = C.profile;
            if (c == null) return;
            Panel(170, 135, 1580, 760);
            Label(210, 165, 1050, 45, "ALAKAZAM · MEJORAR MOVIMIENTOS", heading);
            // Both page switches and closing disarm the confirmation, so a later visit always
            // starts from "prepare".
            if (Button(1340, 162, 275, 43, "Alquimia de accesorios"))
            {
                skillUpgradeShop = false;
                confirmSkill = -1;
            }
            if (Button(1640, 157, 70, 45, "×"))
            {
                C.shop = 0;
                confirmSkill = -1;
            }
            Balance(210, 222, c);
            ItemIcon(new(1200, 216, 42, 42), "door_to_tomorrow", gold);
            Label(1250, 222, 440, 34, SkillUpgrades.Materials(c) + " Puertas al mañana", body);
            Label(210, 280, 1450, 44,
                "Éxito garantizado. Cada grado: +10 % daño, curación, duración y alcance; −5 % de recarga. Máximo +10.", muted);
            // Only moves the character has learned can be upgraded.
            int[] learned = Enumerable.Range(0, Rules.MoveCount).Where(m => Rules.Learned(c, (MoveId)m)).ToArray();
            skillUpgradeScroll = GUI.BeginScrollView(new(210, 350, 660, 445), skillUpgradeScroll,
                new(0, 0, 630, learned.Length * 82));
            foreach (var entry in learned.Select((move, index) => new { move, index }))
            {
                float y = entry.index * 82;
                Panel(0, y, 625, 76, true);
                MoveIcon(new(10, y + 7, 60, 60), entry.move);
                Label(84, y + 20, 530, 40, SkillUpgrades.Name(c, (MoveId)entry.move), body);
                if (entry.move == skillToImprove) Bar(0, y, 4, 76, 1, accent);
                if (GUI.Button(new(0, y, 625, 76), GUIContent.none, GUIStyle.none))
                {
                    skillToImprove = entry.move;
                    confirmSkill = -1;
                }
            }
            GUI.EndScrollView();
            if (skillToImprove < 0)
            {
                Label(925, 390, 720, 80, "Selecciona un movimiento aprendido para revisar su siguiente mejora.", body);
                return;
            }
            MoveId move = (MoveId)skillToImprove;
            int level = SkillUpgrades.Level(c, move);
            MoveIcon(new(925, 353, 90, 90), skillToImprove);
            Label(1040, 365, 625, 80, SkillUpgrades.Name(c, move), heading);
            Label(925, 451, 745, 128, SkillUpgrades.Description(c, C.Player.State.Value, move, A.rules), small);
            if (level >= SkillUpgrades.Maximum)
            {
                Label(925, 610, 745, 70, "Este movimiento ya ha alcanzado +10.", heading);
                return;
            }
            // The price is for the grade being bought, level + 1.
            ulong price = SkillUpgrades.Price(level + 1);
            Label(925, 590, 745, 55, $"Grado +{level} → +{level + 1} · coste {price:N0} oro", body);
            Label(925, 650, 745, 55,
                "Se consumirá 1 Puerta al mañana. Los porcentajes de buffs y las probabilidades se mantienen.", small);
            bool oldState = GUI.enabled;
            // Needs enough gold and at least one upgrade material.
            GUI.enabled = oldState && c.gold >= price && SkillUpgrades.Materials(c) > 0;
            if (Button(925, 739, 745, 58, confirmSkill == skillToImprove
                ? "Confirmar mejora a +" + (level + 1) : "Preparar mejora", true))
            {
                if (confirmSkill == skillToImprove)
                {
                    // Sends the move id as the number and the current grade as the extra argument,
                    // then disarms.
                    C.Action("skillImprove", skillToImprove, null, level);
                    confirmSkill = -1;
                }
                else confirmSkill = skillToImprove;
            }
            GUI.enabled = oldState;
        }

        /// <summary>
        /// World-anchored labels. Merchant tags within 32 m in outdoor zones, name and HP tags for
        /// non-boss actors within 32 m, a label for the focused chest, and "E" interaction prompts
        /// near refuges, dungeon entrances and dungeon exits. Positions go world → screen via
        /// Camera.main, then to virtual space with y flipped.
        /// </summary>
        void DrawWorldLabels()
        {
            Camera camera = Camera.main; GameActor player = C.Player; if (camera == null) return;
            if (WorldContent.IsOutdoor(player.State.Value.zone))
                foreach (MerchantNPC npc in A.world.merchants)
                {
                    if (npc.Zone != player.State.Value.zone || Vector3.Distance(npc.transform.position, player.transform.position) > 32) continue;
                    // z ≤ 0 means the point is behind the camera, so no label is drawn.
                    Vector3 p = camera.WorldToScreenPoint(npc.transform.position + Vector3.up * 1.8f); if (p.z <= 0) continue;
                    float x = p.x * 1920 / Screen.width, y = 1080 - p.y * 1080 / Screen.height;
                    Panel(x - 112, y - 30, 224, 54); Color old = GUI.color; GUI.color = new(.45f, .75f, 1);
                    Label(x - 104, y - 28, 210, 27, Economy.MerchantName(npc.Id, npc.Zone), small);
                    GUI.color = old;
                    Label(x - 104, y - 3, 210, 25, Economy.MerchantRole(npc.Id) + (Economy.CanTrade(player.State.Value, npc.Id) ? " · E" : ""), small);
                }
            foreach (GameActor actor in A.actors.Values)
            {
                if (actor == player) continue;
                if (actor.State.Value.Boss || actor.State.Value.zone != player.State.Value.zone ||
                    Vector3.Distance(actor.transform.position, player.transform.position) > 32) continue;
                Vector3 p = camera.WorldToScreenPoint(actor.transform.position + Vector3.up * EnemyVariants.LabelHeight(actor.State.Value));
                if (p.z < 0) continue;
                float x = p.x * 1920 / Screen.width, y = 1080 - p.y * 1080 / Screen.height;
                ActorState state = actor.State.Value;
                // Party members get a wider tag with room for the party icon; the HP bar uses
                // accent for players and the rank colour for enemies.
                bool party = state.Party;
                float width = party ? 350 : 280;
                Panel(x - width / 2, y - 30, width, 40);
                if (party && A.catalog.partyIcon != null)
                    GUI.DrawTexture(new(x - width / 2 + 6, y - 25, 22, 22), A.catalog.partyIcon, ScaleMode.ScaleToFit);
                Label(x - width / 2 + (party ? 34 : 8), y - 28, width - (party ? 42 : 16), 27, state.label.ToString() + " · " + state.level, small);
                Bar(x - width / 2 + 6, y + 1, width - 12, 5, state.hp / state.maxHp, state.Player ? accent : EnemyVariants.Color(state.rank));
            }
            // Focus is the drop under the pointer, or the nearest chest in the same zone within 14
            // m, compared by squared distance to avoid square roots.
            LootChest focus = C.hoveredDrop ?? A.chests.Values
                .Where(chest => chest.Zone.Value == player.State.Value.zone
                    && Vector3.Distance(chest.transform.position, player.transform.position) < 14)
                .OrderBy(chest => (chest.transform.position - player.transform.position).sqrMagnitude)
                .FirstOrDefault();
            foreach (LootChest chest in A.chests.Values)
            {
                // Only the focused chest is labelled, and only while it is in range in the same
                // zone.
                if (chest != focus || chest.Zone.Value != player.State.Value.zone
                    || Vector3.Distance(chest.transform.position, player.transform.position) > 14) continue;
                Vector3 p = camera.WorldToScreenPoint(chest.transform.position + Vector3.up * 0.9f);
                if (p.z < 0) continue;
                Label(p.x * 1920 / Screen.width - 100, 1080 - p.y * 1080 / Screen.height, 230, 54,
                    Rules.Now < chest.PublicAt.Value
                        ? $"{(chest.IsGold ? "Oro" : "Cofre")} · {chest.OwnerName.Value} · {Math.Ceiling(chest.PublicAt.Value - Rules.Now)} s"
                        : chest.IsGold ? "E · Recoger oro" : "E · Recoger cofre", small);
            }
            // Outdoors the refuge and entrance prompts share one position, so a later prompt draws
            // over an earlier one; the early return keeps the dungeon-exit check for indoor zones
            // only.
            if (WorldContent.IsOutdoor(player.State.Value.zone))
            {
                if (Vector3.Distance(player.transform.position, WorldContent.Refuge(player.State.Value.zone)) < 5)
                    Label(700, 852, 800, 40, "E · Fijar este refugio como punto de retorno", heading);
                for (int i = 0; i < GameWorld.Entrances.Length; i++)
                    if (WorldContent.Dungeons[i].region == player.State.Value.zone
                        && Vector3.Distance(player.transform.position, GameWorld.Entrances[i]) < 8)
                        Label(700, 852, 800, 40, "E · Entrar en " + GameWorld.DungeonNames[i], heading);
                return;
            }
            if (Vector3.Distance(player.transform.position, GameWorld.DungeonStart(player.State.Value.zone)) < 8)
                Label(700, 852, 800, 40, "E · Regresar a " + WorldContent.Name(WorldContent.ParentRegion(player.State.Value.zone)), heading);
        }

        /// <summary>
        /// Frame entry point. It skips servers and probes, builds styles once, drops a stale stone
        /// sale, clears the hover hint and applies the 1920×1080 scaling matrix. Menu or Hud is
        /// drawn with GUI.enabled off while the pause menu, guardian message, trade or stone sale
        /// is open, and those overlays are drawn after enabled is restored so only they accept
        /// input.
        /// </summary>
        void OnGUI()
        {
            if (A == null || A.IsDedicated || A.IsProbe || C == null)
                return;
            if (!initialized) Init();
            // A pending sale is cancelled when the player despawns, when another shop or no shop
            // is open, or when the quest journal opens.
            if (pendingSale != null && (C.Player == null || C.shop != pendingSale.merchant
                || C.quests)) pendingSale = null;
            hoveredHint = null;
            // Non-uniform scale: every coordinate in this class is written for 1920×1080 and
            // stretched to the real resolution, so other aspect ratios distort the layout.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity,
                new Vector3(Screen.width / 1920f, Screen.height / 1080f, 1));
            bool enabled = GUI.enabled;
            GUI.enabled = !C.pauseMenu && C.guardianMessage == null
                && C.trade == null && pendingSale == null;
            if (C.Player == null) Menu();
            else Hud();
            GUI.enabled = enabled;
            if (Time.unscaledTime < C.noticeUntil)
            {
                // Inside a boss room, with no window open, the notice moves down to y = 304 to
                // clear the boss HUD panel and its cast strip; this mirrors the condition under
                // which BossHud draws.
                float y = C.Player != null
                    && WorldContent.HasBoss(C.Player.State.Value.zone)
                    && BossContent.InRoom(C.Player.transform.position, C.Player.State.Value.zone, 20)
                    && !C.InterfaceOpen ? 304 : 110;
                Panel(570, y, 780, 65);
                Label(592, y + 12, 740, 50, C.notice, null);
            }
            if (C.pauseMenu) PauseMenu();
            if (C.trade != null) TradeWindow();
            if (pendingSale != null) ConfirmStoneSale();
            if (C.guardianMessage != null)
            {
                Panel(560, 355, 800, 325);
                Label(602, 388, 715, 48, "SLOWBRO · GUARDIÁN DEL TÚNEL", heading);
                Label(602, 457, 715, 108, C.guardianMessage, body);
                if (Button(804, 592, 312, 52, "Entendido"))
                    C.guardianMessage = null;
            }
        }

        /// <summary>
        /// Pause overlay with two pages. The menu page has continue, settings and quit; the
        /// settings page has display mode, a frame cap that toggles between 60 and 30, and music
        /// and effects sliders. The panel size and title position change with the page.
        /// </summary>
        void PauseMenu()
        {
            Color old = GUI.color; GUI.color = new(0, 0, 0, 0.65f);
            GUI.DrawTexture(new(0, 0, 1920, 1080), Texture2D.whiteTexture);
            GUI.color = old;
            Panel(620, C.settingsMenu ? 160 : 235, 680, C.settingsMenu ? 800 : 610);
            Label(670, C.settingsMenu ? 200 : 274, 580, 62, C.settingsMenu ? "Configuración" : "Menú", title);
            if (C.settingsMenu)
            {
                Label(674, 310, 570, 30, "MODO DE PANTALLA", small);
                if (Button(674, 345, 570, 55, ClientSettings.Fullscreen
                    ? "Pantalla completa  ·  cambiar a ventana"
                    : "Ventana  ·  cambiar a pantalla completa"))
                    ClientSettings.SetFullscreen(!ClientSettings.Fullscreen);
                Label(674, 427, 570, 30, "LÍMITE DE IMÁGENES POR SEGUNDO", small);
                if (Button(674, 463, 570, 55, ClientSettings.FrameLimit + " FPS  ·  cambiar a "
                    + (ClientSettings.FrameLimit == 60 ? 30 : 60)))
                    ClientSettings.SetFrameLimit(ClientSettings.FrameLimit == 60 ? 30 : 60);
                Label(674, 547, 570, 30,
                    $"MÚSICA · {ClientSettings.MusicVolume*100:0} %", small);
                float music = GUI.HorizontalSlider(new(674, 582, 570, 25),
                    ClientSettings.MusicVolume, 0, 1);
                Label(674, 623, 570, 30,
                    $"EFECTOS · {ClientSettings.EffectsVolume*100:0} %", small);
                float effects = GUI.HorizontalSlider(new(674, 659, 570, 25),
                    ClientSettings.EffectsVolume, 0, 1);
                // Volumes are saved only when a slider actually moves more than 0.001, not on
                // every GUI pass.
                if (Mathf.Abs(music - ClientSettings.MusicVolume) > 0.001f
                    || Mathf.Abs(effects - ClientSettings.EffectsVolume) > 0.001f)
                    ClientSettings.SetVolumes(music, effects);
                Label(674, 710, 570, 50, "Los cambios se guardan automáticamente.", muted);
                if (Button(674, 795, 570, 60, "Volver")) C.settingsMenu = false;
            }
            else
            {
                if (Button(674, 386, 570, 62, "Continuar", bright: true)) C.TogglePause();
                if (Button(674, 470, 570, 62, "Configuración")) C.settingsMenu = true;
                if (Button(674, 554, 570, 62, "Salir")) C.Quit();
                Label(674, 675, 570, 85, C.Player != null
                    ? "El mundo sigue activo mientras el menú está abierto. Busca un lugar seguro para descansar."
                    : "Escape para volver a la aventura.", muted);
            }
        }

        /// <summary>
        /// Pre-game screen. With a character list it shows Characters. Otherwise it draws the title
        /// art, then the server picker until connected and the login or registration form
        /// afterwards, with the app status line below.
        /// </summary>
        void Menu()
        {
            if (C.characters != null) { Characters(); return; }
            Panel(0, 0, 1920, 1080);
            Color old = GUI.color;
            GUI.color = new(0.15f, 0.29f, 0.28f);
            GUI.DrawTexture(new(770, 0, 1150, 1080), Texture2D.whiteTexture);
            GUI.color = old;
            Label(92, 62, 700, 30, "POKÉMON CHRONICLES  /  VALLE AURORA", muted);
            Label(92, 140, 730, 150, "Tu aventura.\nTu evolución.", title);
            Label(94, 320, 570, 95, "Explora un mundo compartido, descubre seis dungeons y crece junto a tus compañeros.", body);
            // Portraits are drawn only when exactly four are present; the second is raised 45
            // units relative to the others.
            if (A.catalog.portraits != null && A.catalog.portraits.Length == 4)
                for (int i = 0; i < 4; i++)
                    GUI.DrawTexture(new(28 + i * 185, 495 + (i == 1 ? -25 : 20), 250, 270),
                        A.catalog.portraits[i], ScaleMode.ScaleToFit);
            Label(95, 820, 670, 35, "BULBASAUR · CHARMANDER · SQUIRTLE · RALTS", small);
            Label(94, 1008, 700, 28, "COOPERATIVO · HASTA 5 JUGADORES · MUNDO PERSISTENTE", small);

            if (C.characters != null)
            {
                Characters();
                return;
            }

            Panel(920, 150, 770, 750);
            Label(970, 195, 640, 50, "Bienvenido al Valle Aurora", heading);
            Label(970, 255, 650, 40, A.net.IsConnectedClient
                ? "Entra en tu cuenta para recuperar tus personajes."
                : "Conecta con el servidor de tu aventura.", muted);
            if (!A.net.IsConnectedClient)
                ConnectionChoices();
            else
            {
                Label(970, 323, 650, 26, "NOMBRE DE USUARIO", small);
                C.username = GUI.TextField(new(970, 357, 660, 54), C.username, 24, field);
                Label(970, 437, 650, 26, "CONTRASEÑA", small);
                C.password = GUI.PasswordField(new(970, 471, 660, 54), C.password, '●', 128, field);
                // The same button logs in or registers depending on C.register, which the next
                // button toggles.
                if (Button(970, 567, 660, 62, C.register ? "Crear cuenta" : "Entrar", bright: true))
                    C.Login();
                if (Button(970, 650, 660, 46, C.register ? "Ya tengo una cuenta" : "Crear una cuenta nueva"))
                    C.register = !C.register;
            }
            Label(970, 760, 650, 100, A.status, muted);
        }

        /// <summary>
        /// In-game HUD. Player frame, zone banner, status badges, party list, target frame, world
        /// labels, radar, boss bar, hotbar, automatic items, window toggles, cast and revive bars
        /// and the downed panel. HUD controls are disabled while any interface is open. Windows are
        /// drawn afterwards with enabled restored, and the hover tooltip comes last so it sits on
        /// top.
        /// </summary>
        void Hud()
        {
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && !C.InterfaceOpen;
            GameActor p = C.Player;
            ActorState s = p.State.Value;
            Panel(24, 24, 390, 151);
            Label(46, 40, 350, 33, s.label.ToString() + " · Nv. " + s.level, heading);
            // Clicking your own frame selects yourself as the target of support moves.
            if (GUI.Button(new(24, 24, 390, 151), GUIContent.none, GUIStyle.none))
                C.Select(p);
            Hint(new(24, 24, 390, 151), "Seleccionarte para habilidades de apoyo");
            Bar(46, 88, 345, 18, s.hp / s.maxHp, accent);
            Label(48, 110, 345, 26, $"PS {s.hp:0} / {s.maxHp:0}    Energía {s.energy:0} / {s.maxEnergy:0}", small);
            Bar(46, 146, 345, 7, s.energy / s.maxEnergy, new(0.34f, 0.65f, 1f));
            Panel(780, 16, 670, 88);
            Label(800, 26, 780, 42, WorldContent.Name(s.zone).ToUpperInvariant(), heading);
            Label(805, 70, 800, 30, WorldContent.IsOutdoor(s.zone)
                ? "Explora las rutas y los pasos hacia otras regiones"
                : "Dungeon compartida · busca el portal para regresar", muted);

            // The party list starts under the player's status badges; StatusBadges returns 0
            // without badges, so the list starts at y = 190.
            float partyY = 190 + StatusBadges(s, 24, 184);
            // Each other player gets a select button and an HP bar 65 units further down; downed
            // allies are marked for revive and drawn in gold.
            foreach (GameActor ally in A.actors.Values.Where(a => a.State.Value.Player && a != p))
            {
                ActorState allyState = ally.State.Value;
                if (Button(24, partyY, 365, 48,
                    (allyState.Down ? "✦ REVIVIR  " : "") + allyState.label.ToString() + " · Nv. " + allyState.level))
                    C.Select(ally);
                Bar(24, partyY + 49, 365, 5, allyState.hp / allyState.maxHp, allyState.Down ? gold : accent);
                partyY += 65;
            }

            // The target is hidden while a window is open, and also when it is in another zone.
            GameActor target = C.InterfaceOpen ? null : C.Target;
            if (target != null && target.State.Value.zone == s.zone)
            {
                ActorState t = target.State.Value;
                Panel(1460, 394, 436, 128);
                if (t.Party && A.catalog.partyIcon != null)
                    GUI.DrawTexture(new(1478, 414, 28, 28), A.catalog.partyIcon, ScaleMode.ScaleToFit);
                Label(t.Party ? 1514 : 1480, 408, t.Party ? 356 : 394, 40,
                    t.label.ToString() + " · Nv. " + t.level, t.Party ? body : heading);
                Bar(1480, 461, 391, 12, t.hp / t.maxHp, t.Player ? accent : EnemyVariants.Color(t.rank));
                Label(1480, 482, 395, 30, t.Down
                    ? t.Player ? "Derrotado · selecciona Lázaro o una pluma" : "Enemigo derrotado"
                    : $"{Vector3.Distance(p.transform.position, target.transform.position):0.0} m · {t.hp:0} PS", small);
            }
            if (target != null && target.State.Value.zone == s.zone)
                StatusBadges(target.State.Value, 1460, 530, 144);

            DrawWorldLabels();
            Radar();
            BossHud();

            Panel(420, 925, 1010, 131);
            CharacterData profile = C.profile;
            if (profile != null)
            {
                bool oldState = GUI.enabled;
                // The shared button style is shrunk to 16 pt for the hotbar and restored
                // afterwards, because every other button uses the same style object.
                int fontSize = button.fontSize;
                button.fontSize = 16;
                for (int slot = 0; slot < 4; slot++)
                {
                    // Slots without an equipped move (null or short array) become −1 and are drawn
                    // unassigned and disabled.
                    int move = profile.equippedMoves != null && profile.equippedMoves.Length > slot
                        ? profile.equippedMoves[slot] : -1;
                    bool assigned = move >= 0;
                    // Moves are disabled while downed or asleep, i.e. while the sleep timestamp is
                    // still in the future.
                    GUI.enabled = oldState && assigned && !C.InterfaceOpen && !s.Down
                        && s.statuses.sleep <= Rules.Now;
                    if (AbilityButton(438 + slot * 207, slot, move, assigned, profile))
                        C.Action("attack", slot);
                }
                GUI.enabled = oldState && !C.InterfaceOpen && !s.Down && s.statuses.sleep <= Rules.Now;
                if (Button(1268, 941, 146, 67, "E\nInteractuar")) C.Interact();
                GUI.enabled = oldState;
                button.fontSize = fontSize;
                Bar(438, 1024, 976, 7,
                    profile.level >= A.rules.maxLevel ? 1 : (float)profile.xp / Rules.XpNeeded(profile.level), gold);
                Label(438, 1033, 976, 22, profile.level >= A.rules.maxLevel
                    ? "NIVEL MÁXIMO" : $"EXPERIENCIA  {profile.xp} / {Rules.XpNeeded(profile.level)}", small);
            }
            AutoItemBar();

            // Each toggle flips its own window and closes the others, so at most one of these
            // windows is open.
            if (Button(24, 867, 335, 44, "C  Información del personaje"))
            { C.characterSheet = !C.characterSheet; C.inventory = C.moves = C.map = false; C.shop = 0; C.autoItems = C.quests = false; }
            if (Button(24, 927, 160, 48, "I  Inventario"))
            { C.inventory = !C.inventory; C.moves = C.map = C.characterSheet = false; C.shop = 0; C.autoItems = C.quests = false; }
            if (Button(199, 927, 160, 48, "K  Movimientos"))
            { C.moves = !C.moves; C.inventory = C.map = C.characterSheet = false; C.shop = 0; C.autoItems = C.quests = false; }
            if (Button(24, 990, 160, 48, "M  Mapa"))
            { C.map = !C.map; C.moves = C.inventory = C.characterSheet = false; C.shop = 0; C.autoItems = C.quests = false; }
            if (Button(199, 990, 160, 48, "Personajes"))
                C.Action("characters");

            Panel(1438, 925, 458, 131);
            Label(1460, 945, 415, 97, PlayerClasses.CanFly(s.species)
                ? "WASD · Shift correr\nRatón derecho: cámara\nEspacio / Ctrl: volar"
                : "WASD · Shift correr\nRatón derecho: cámara\nClic / Tab: seleccionar", muted);

            // Magic cast bar: progress is 1 − remaining / cast time, e.g. 0.5 s left of a 2 s cast
            // shows 75 %.
            if (s.attackUntil > Rules.Now && MageContent.IsMagic((MoveId)s.castingMove))
            {
                Panel(600, 746, 720, 88);
                MoveIcon(new(614, 758, 56, 56), s.castingMove);
                Label(687, 757, 600, 35, Rules.MoveName((MoveId)s.castingMove) + " · Lanzando "
                    + (s.attackUntil - Rules.Now).ToString("0.0") + " s", heading);
                Bar(687, 804, 598, 10, 1 - (float)(s.attackUntil - Rules.Now) / MageContent.CastTime((MoveId)s.castingMove),
                    MageContent.Color((MoveId)s.castingMove));
            }
            // Revive channel bar, filled against the rules' channel duration in the same way.
            if (s.castUntil > Rules.Now)
            {
                Panel(600, 746, 720, 88);
                Label(625, 757, 670, 35, "Resucitando… Mantén la posición", heading);
                Bar(625, 804, 670, 10, 1 - (float)(s.castUntil - Rules.Now) / A.rules.reviveChannel, gold);
            }
            // Downed panel with the countdown to the automatic return, rounded up and floored at
            // 0, and a button to return now.
            if (s.Down)
            {
                Panel(610, 365, 700, 295);
                Label(654, 400, 630, 55, "Tu compañero ha caído", heading);
                Label(654, 464, 600, 77,
                    $"Un aliado puede revivirte. Regreso al refugio en {Math.Max(0, Math.Ceiling(s.downUntil - Rules.Now))} segundos.", body);
                if (Button(655, 566, 610, 55, "Regresar al refugio", bright: true))
                    C.Action("return");
            }
            GUI.enabled = enabled;

            if (C.inventory) Inventory();
            if (C.moves) Moves();
            if (C.map) Map();
            if (C.characterSheet) CharacterSheet();
            // Any positive shop id opens Shop, which handles the vault and alchemy cases itself.
            if (C.shop > 0) Shop();
            // The journal replaces the tracker; the tracker is hidden while any interface is open.
            if (C.quests) QuestJournal();
            else if (!C.InterfaceOpen) QuestTracker();
            if (C.autoItems) AutoItemsWindow();
            if (!C.InterfaceOpen && C.hoveredDrop != null) LootTooltip(C.hoveredDrop);
            ReturnChannel();
            // The hint tooltip is clamped to the canvas and drawn only when no window is open, so
            // hints from the HUD do not appear over windows.
            if (!C.InterfaceOpen && !string.IsNullOrEmpty(hoveredHint))
            {
                Vector2 mouse = HintMouse;
                float x = Mathf.Clamp(mouse.x - 100, 12, 1578);
                float y = Mathf.Clamp(mouse.y + 25, 12, 1023);
                Panel(x, y, 330, 45);
                Label(x + 10, y + 4, 310, 37, hoveredHint, small);
            }
        }

        /// <summary>
        /// Cooldown text for a move index: "available" when there is no entry or time is left ≤ 0,
        /// otherwise seconds with one decimal.
        /// </summary>
        string Cooldown(CharacterData c, int move)
        {
            if (c.cooldowns == null || c.cooldowns.Length <= move) return "Disponible";
            double remaining = c.cooldowns[move] - Rules.Now;
            return remaining > 0 ? $"{remaining:0.0} s" : "Disponible";
        }

        /// <summary>
        /// Move loadout editor. Pick a hotbar key, then assign any learned move of the character's
        /// starter line to it. The move list has variable-height rows sized to each description.
        /// </summary>
        void Moves()
        {
            Panel(425, 140, 1080, 750);
            Label(454, 173, 870, 45, "Movimientos y aprendizaje", heading);
            if (Button(1402, 165, 70, 45, "×")) C.moves = false;
            Label(454, 224, 990, 54,
                "Elige la tecla y después el movimiento. Las recargas se conservan. Para Cura o Esna, selecciona un aliado o tu panel de PS.", muted);
            // The four key buttons choose moveSlot; the button for the current key is shown
            // highlighted.
            for (int slot = 0; slot < 4; slot++)
                if (Button(454 + slot * 253, 286, 239, 47, "Tecla " + (slot + 1), slot == moveSlot))
                    moveSlot = slot;
            CharacterData c = C.profile;
            if (c == null) return;
            int equipped = c.equippedMoves[moveSlot];
            Label(454, 347, 730, 36, "Tecla " + (moveSlot + 1) + ": "
                + (equipped >= 0 ? SkillUpgrades.Name(c, (MoveId)equipped) : "Vacía"), body);
            // Sends −1 as the move to clear the selected key.
            if (Button(1229, 342, 244, 43, "Vaciar espacio"))
                C.Action("move", -1, null, moveSlot);
            // int.MaxValue from LearnLevel marks moves outside this starter line, which are
            // excluded; the rest are sorted by learn level.
            int[] moves = Enumerable.Range(0, Rules.MoveCount)
                .Where(m => Rules.LearnLevel(c.starter, (MoveId)m) != int.MaxValue)
                .OrderBy(m => Rules.LearnLevel(c.starter, (MoveId)m)).ToArray();
            string[] descriptions = moves
                .Select(id => SkillUpgrades.Description(c, C.Player.State.Value, (MoveId)id, A.rules)).ToArray();
            // Row height is the measured description height at 678 width, at least 79, plus 83 for
            // the title and stats lines. The content height adds up exactly the same amounts so
            // the scroll range matches.
            float[] heights = descriptions
                .Select(text => Mathf.Max(79, muted.CalcHeight(new GUIContent(text), 678))).ToArray();
            movesScroll = GUI.BeginScrollView(new(454, 404, 1020, 438), movesScroll,
                new(0, 0, 995, heights.Sum() + moves.Length * 83));
            float top = 0;
            for (int i = 0; i < moves.Length; i++)
            {
                int move = moves[i];
                MoveId id = (MoveId)move;
                float y = top;
                top += heights[i] + 83;
                bool learned = Rules.Learned(c, id);
                // Index of this move on the hotbar, or −1 when it is not equipped.
                int slot = Array.IndexOf(c.equippedMoves, move);
                Panel(0, y, 990, heights[i] + 73, true);
                MoveIcon(new(10, y + 22, 70, 70), move);
                Label(98, y + 8, 678, 31, "Nv. " + Rules.LearnLevel(c.starter, id) + " · " + SkillUpgrades.Name(c, id), body);
                Label(98, y + 40, 678, heights[i], descriptions[i], muted);
                Label(98, y + 45 + heights[i], 678, 24, string.Format("{0} energía · {1:0.##} s recarga · {2:0.#} m{3}",
                    SkillUpgrades.Cost(C.Player.State.Value, id),
                    SkillUpgrades.Cooldown(c, C.Player.State.Value, id, A.rules),
                    SkillUpgrades.Range(c, C.Player.State.Value, id),
                    MageContent.IsMagic(id) ? " · " + MageContent.CastTime(id).ToString("0.0") + " s lanzamiento" : ""), small);
                bool oldState = GUI.enabled;
                // Assignment is disabled for unlearned moves and for the move already on the
                // selected key.
                GUI.enabled = oldState && learned && slot != moveSlot;
                if (Button(790, y + 30, 184, 52, !learned ? "Por aprender"
                    : slot == moveSlot ? "Equipado" : "Usar en " + (moveSlot + 1), slot == moveSlot))
                    C.Action("move", move, null, moveSlot);
                GUI.enabled = oldState;
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Atlas window. Dungeon zones hand over to DungeonAtlas. Outdoor zones stretch the map
        /// texture into a 570×570 box and place markers for the refuge, this region's dungeon
        /// entrances (numbered), players and region gates with WorldMap.MapPoint.
        /// </summary>
        void Map()
        {
            int zone = C.Player.State.Value.zone;
            if (!WorldContent.IsOutdoor(zone))
            {
                DungeonAtlas();
                return;
            }
            Panel(405, 145, 1110, 745);
            Label(440, 176, 960, 45, "Atlas de " + WorldContent.Name(zone), heading);
            if (Button(1400, 168, 70, 45, "×")) C.map = false;
            Rect bounds = new(445, 250, 570, 570);
            Texture2D map = A.catalog.Map(zone);
            if (map != null) GUI.DrawTexture(bounds, map, ScaleMode.StretchToFill, false);
            else Panel(bounds.x, bounds.y, bounds.width, bounds.height, true);
            Rect world = WorldMap.ZoneBounds(zone);
            RegionDefinition region = WorldContent.Region(zone);

            // Local helper capturing world and bounds; draws an 8×8 dot and a label above, or
            // below when below is true.
            void Marker(Vector3 position, string label, Color color, bool below = false)
            {
                Vector2 point = WorldMap.MapPoint(position, world, bounds);
                Bar(point.x - 4, point.y - 4, 8, 8, 1, color);
                Label(point.x + 9, point.y + (below ? 5 : -14), 210, 30, label, small);
            }

            Marker(WorldContent.Refuge(zone), "Refugio", accent);
            DungeonDefinition[] dungeons = WorldContent.Dungeons.Where(d => d.region == zone).ToArray();
            // Entrances are indexed by dungeon id − 1.
            for (int i = 0; i < dungeons.Length; i++)
                Marker(GameWorld.Entrances[dungeons[i].id - 1], (i + 1).ToString(), gold);
            foreach (GameActor actor in A.actors.Values.Where(a => a.State.Value.Player && a.State.Value.zone == zone))
                Marker(actor.transform.position,
                    actor == C.Player ? "Tú" : actor.State.Value.label.ToString(), Color.white, true);
            foreach (Vector2 gate in WorldContent.Gates(zone))
            {
                // Gates are region-relative 2D points; ToWorld converts them and the y component
                // becomes world z.
                Vector2 point = region.ToWorld(gate);
                Marker(new Vector3(point.x, 0, point.y), "Paso", new Color(0.6f, 0.8f, 1f));
            }
            Label(978, 254, 30, 30, "N", heading);
            Label(1050, 265, 405, 70, "1000 × 1000 metros\n" + dungeons.Length + " dungeons compartidas", body);
            for (int i = 0; i < dungeons.Length; i++)
                Label(1050, 350 + i * 51, 405, 50, (i + 1) + ". " + dungeons[i].name, body);
            Label(1050, 770, 410, 90, "E para entrar en dungeons. Los pasos entre regiones se atraviesan caminando.", muted);
        }

        /// <summary>
        /// Dungeon map. It keeps the zone's aspect ratio inside a 430×592 area, centres it
        /// horizontally, and marks players in accent and bosses in gold. Text panels describe the
        /// zone's boss, or its absence.
        /// </summary>
        void DungeonAtlas()
        {
            GameActor player = C.Player;
            int zone = player.State.Value.zone;
            Rect world = WorldMap.ZoneBounds(zone);
            Panel(405, 145, 1110, 745);
            Label(440, 176, 960, 45, GameWorld.DungeonNames[zone - 1], heading);
            if (Button(1400, 168, 70, 45, "×")) C.map = false;
            // Width follows the zone's aspect ratio, capped at 430. Example: a 200×400 zone gives
            // 296 wide, offset (430−296)/2 = 67.
            float width = Mathf.Min(430, 592 * world.width / world.height);
            Rect bounds = new(450 + (430 - width) / 2, 242, width, 592);
            Texture2D map = A.catalog.Map(zone);
            if (map != null) GUI.DrawTexture(bounds, map, ScaleMode.StretchToFill, false);
            foreach (GameActor actor in A.actors.Values.Where(a =>
                a.State.Value.zone == zone && (a.State.Value.Player || a.State.Value.Boss)))
            {
                Vector2 point = WorldMap.MapPoint(actor.transform.position, world, bounds);
                Bar(point.x - 4, point.y - 4, 8, 8, 1, actor.State.Value.Player ? accent : gold);
                Label(point.x + 9, point.y - 15, 200, 30,
                    actor == player ? "Tú" : Rules.Name(actor.State.Value.species), small);
            }
            bool boss = WorldContent.HasBoss(zone);
            // Zone 7 uses a fixed name; other boss zones look up their species from BossContent by
            // zone − 1.
            Label(950, 260, 490, 70, boss
                ? "SANTUARIO DE " + (zone == 7 ? "ARCEUS" : Rules.Name(BossContent.Definitions[zone - 1].species).ToUpperInvariant())
                : "SANTUARIO SILENCIOSO", heading);
            Label(950, 334, 470, 130, boss
                ? "Avanza hasta la sala circular al final de la dungeon. El boss está preparado para un grupo de cinco jugadores."
                : "Explora sus salas y corredores. El santuario final todavía no tiene un guardián.", body);
            Label(950, 500, 470, 145, boss
                ? "Invocaciones al 90 %, 70 %, 40 % y 20 % de PS. Esquiva las señales de área y ayuda a tus compañeros con Esna."
                : "El mapa muestra los corredores, salas y pasos de esta dungeon. Regresa por la entrada o usa un pergamino.", muted);
            Label(950, 708, 470, 90, "El pergamino de retorno te permite regresar al refugio si completas su canalización de 10 s.", muted);
        }

        /// <summary>
        /// Minimap centred on the player. The map texture is drawn around the player's position,
        /// then a black-outlined dot for every other living actor in radar range (accent for
        /// players, red for others), blue dots for merchants, and a heading arrow rotated by the
        /// player's yaw.
        /// </summary>
        void Radar()
        {
            GameActor player = C.Player;
            if (player == null) return;
            ActorState state = player.State.Value;
            Panel(1580, 24, 316, 364);
            Label(1598, 33, 220, 26, WorldContent.IsOutdoor(state.zone)
                ? WorldContent.Name(state.zone).ToUpperInvariant() : "DUNGEON · RADAR", small);
            Label(1855, 32, 28, 28, "N", body);
            Rect rect = new(1598, 66, 280, 280);
            Panel(rect.x, rect.y, rect.width, rect.height, true);
            WorldMap.DrawRadarMap(A.catalog.Map(state.zone), state.zone, player.transform.position, rect);
            Vector3 center = player.transform.position;
            // The world square mapped onto the radar: 2·RadarRange on each side, centred on the
            // player's x/z.
            Rect area = new(center.x - WorldMap.RadarRange, center.z - WorldMap.RadarRange, WorldMap.RadarRange * 2, WorldMap.RadarRange * 2);
            foreach (GameActor actor in A.actors.Values)
            {
                if (actor == player) continue;
                if (actor.State.Value.Down
                    || !WorldMap.InRadar(actor.transform.position, actor.State.Value.zone, center, state.zone)) continue;
                Vector2 point = WorldMap.MapPoint(actor.transform.position, area, rect);
                Color old = GUI.color;
                // Each dot is drawn twice, a larger black one and then a smaller coloured one,
                // giving a one-unit outline.
                GUI.color = Color.black;
                GUI.DrawTexture(new(point.x - 5, point.y - 5, 10, 10), radarDot);
                GUI.color = actor.State.Value.Player ? accent : new Color(1f, 0.22f, 0.16f);
                GUI.DrawTexture(new(point.x - 4, point.y - 4, 8, 8), radarDot);
                GUI.color = old;
            }
            foreach (MerchantNPC npc in A.world.merchants)
            {
                if (!WorldMap.InRadar(npc.transform.position, npc.Zone, center, state.zone)) continue;
                Vector2 point = WorldMap.MapPoint(npc.transform.position, area, rect);
                Color old = GUI.color;
                GUI.color = Color.black;
                GUI.DrawTexture(new(point.x - 6, point.y - 6, 12, 12), radarDot);
                GUI.color = new(0.2f, 0.6f, 1f);
                GUI.DrawTexture(new(point.x - 5, point.y - 5, 10, 10), radarDot);
                GUI.color = old;
            }
            // RotateAroundPivot changes GUI.matrix; the matrix and colour are saved and restored
            // so nothing drawn afterwards is rotated.
            Matrix4x4 matrix = GUI.matrix;
            Color color = GUI.color;
            GUIUtility.RotateAroundPivot(state.yaw, rect.center);
            GUI.color = Color.black;
            GUI.DrawTexture(new(rect.center.x - 10, rect.center.y - 10, 20, 20), radarArrow);
            GUI.color = Color.white;
            GUI.DrawTexture(new(rect.center.x - 8, rect.center.y - 8, 16, 16), radarArrow);
            GUI.color = color;
            GUI.matrix = matrix;
            Label(1598, 348, 282, 20, $"X: {center.x:0.0}    Z: {center.z:0.0}", small);
            Label(1598, 369, 282, 19, "40 m · Rojo: enemigo · Azul: NPC", small);
        }

        /// <summary>
        /// Boss health bar, shown only with no window open, in a boss zone and within the boss
        /// room, and only once a boss actor exists in that zone. Clicking it targets the boss; a
        /// strip shows the move it is casting.
        /// </summary>
        void BossHud()
        {
            GameActor player = C.Player;
            if (C.InterfaceOpen || player == null || !WorldContent.HasBoss(player.State.Value.zone)
                || !BossContent.InRoom(player.transform.position, player.State.Value.zone, 20)) return;
            GameActor boss = A.actors.Values.FirstOrDefault(a =>
                a.State.Value.Boss && a.State.Value.zone == player.State.Value.zone);
            if (boss == null) return;
            ActorState state = boss.State.Value;
            Panel(610, 116, 830, 113);
            // The form name is appended only for the species matching Rules.ArceusId.
            Label(632, 126, 600, 37, Rules.Name(state.species)
                + (state.species == Rules.ArceusId ? " · " + LegendaryContent.FormName(state.form) : "")
                + " · Boss · Nv. " + state.level, heading);
            Label(1240, 133, 184, 28, "Fases " + state.bossPhase + " / 4", small);
            Bar(632, 174, 782, 15, state.hp / state.maxHp, new(0.84f, 0.28f, 0.49f));
            Label(632, 197, 780, 26, $"{state.hp:N0} / {state.maxHp:N0} PS · Grupo de 5 jugadores", small);
            if (GUI.Button(new(610, 116, 830, 113), GUIContent.none, GUIStyle.none))
                C.Select(boss);
            if (state.attackUntil > Rules.Now)
            {
                Panel(787, 238, 475, 53);
                MoveIcon(new(794, 242, 43, 43), state.castingMove);
                Label(848, 247, 400, 36, Rules.MoveName((MoveId)state.castingMove) + " · "
                    + (state.attackUntil - Rules.Now).ToString("0.0") + " s", body);
            }
        }

        /// <summary>
        /// Return-scroll channel bar, shown while returnUntil is in the future. The fill assumes a
        /// 10 s channel: 4 s remaining shows 60 %.
        /// </summary>
        void ReturnChannel()
        {
            GameActor player = C.Player;
            if (player == null) return;
            double remaining = player.State.Value.returnUntil - Rules.Now;
            if (remaining <= 0) return;
            Panel(600, 744, 720, 94);
            ItemIcon(new(612, 756, 66, 66), "return_scroll", accent);
            Label(693, 752, 610, 35, "Regreso al refugio · " + Math.Ceiling(remaining) + " s", heading);
            Label(694, 790, 595, 24, "No te muevas, ataques ni recibas daño", small);
            Bar(694, 824, 603, 5, 1 - (float)remaining / 10, accent);
        }

        // ---------- Objetos automáticos ----------

        void AutoItemBar()
        {
            var character = C.profile; var settings = character?.autoItems;
            if (settings?.slots == null) return;
            bool enabled = GUI.enabled; GUI.enabled = enabled && !C.InterfaceOpen;
            Panel(420, 854, 1010, 62);
            for (int index = 0; index < 4; index++)
            {
                var slot = settings.slots[index]; float x = 438 + index * 153;
                // The blank button under each slot makes the whole slot a toggle.
                if (Button(x, 861, 146, 48, "")) ToggleAuto(index, !slot.enabled);
                Color oldColor = GUI.color;
                if (!settings.enabled || !slot.enabled) GUI.color = new(.5f, .5f, .5f);
                if (slot.kind >= 0) ItemIcon(new(x + 4, 865, 39, 39),
                    new ItemData { kind = (ItemKind)slot.kind });
                Label(x + 48, 864, 94, 22, AutoName(slot.kind), small);
                // Stock sums the counts of every stack of the slot's kind; an empty slot (kind <
                // 0) counts 0.
                int stock = slot.kind < 0 ? 0 : character.items.Where(item => (int)item.kind == slot.kind).Sum(item => item.count);
                Label(x + 48, 885, 96, 23, slot.kind < 0 ? "Sin objeto"
                    : !slot.enabled ? "Desactivado" : stock == 0 ? "Agotado"
                    : $"×{stock}" + (slot.kind == (int)ItemKind.Potion ? " · <" + slot.healthPercent + " %" : " · Estado"), small);
                GUI.color = oldColor;
                if (character.itemReadyAt > Rules.Now) Bar(x + 2, 906, 142, 2, (float)((character.itemReadyAt - Rules.Now)/ConsumableContent.ItemCooldown), gold);
            }
            // Master switch: slot −1 addresses the global setting.
            if (Button(1056, 862, 151, 45, settings.enabled ? "AUTO: SÍ" : "AUTO: NO", settings.enabled))
                ToggleAuto(-1, !settings.enabled);
            if (Button(1217, 862, 196, 45, "O · Configurar")) OpenAutoItems();
            GUI.enabled = enabled;
        }

        /// <summary>
        /// Toggles the settings window, closes the other windows except the quest journal, and
        /// clears the threshold buffers so they reseed from stored values.
        /// </summary>
        void OpenAutoItems()
        {
            C.autoItems = !C.autoItems;
            C.inventory=C.moves=C.map=C.characterSheet=false;
            C.shop=0;
            for(int slot=0;slot<4;slot++) autoThresholdText[slot]=null;
        }

        /// <summary>
        /// Id of the character the threshold buffers belong to; a different profile id clears them
        /// so one character's edits do not appear on another.
        /// </summary>
        string autoCharacterId;
        GUIStyle autoNumberField;
        void AutoItemsWindow()
        {
            var character = C.profile; var settings = character?.autoItems;
            if (settings?.slots == null) return;
            // Smaller field style for the three-digit threshold, created once on first draw, which
            // happens inside OnGUI.
            autoNumberField ??= new GUIStyle(field) { fontSize = 17,
                padding = new RectOffset(5, 5, 2, 2) };
            if (autoCharacterId != character.id)
            {
                autoCharacterId = character.id;
                for (int i = 0; i < 4; i++) autoThresholdText[i] = null;
            }
            Panel(425, 130, 1080, 772);
            Label(455, 159, 770, 45, "Objetos automáticos", heading);
            if (Button(1407, 149, 65, 45, "×")) C.autoItems = false;
            Label(455, 215, 1000, 60, "Cuatro ranuras independientes de las habilidades. Usan tus existencias del inventario y comparten 2 s de recarga con el uso manual.", muted);
            if (Button(455, 278, 300, 45, settings.enabled ? "Automatización activada" : "Automatización desactivada", settings.enabled))
                ToggleAuto(-1, !settings.enabled);
            Label(780, 286, 695, 33, "Prioridad: Despertar → Poción → Antídoto → Claridad", small);
            for (int index = 0; index < 4; index++)
            {
                var slot = settings.slots[index]; float y = 342 + index * 123;
                Panel(454, y, 1020, 113, true);
                if (slot.kind >= 0) ItemIcon(new(466, y + 21, 63, 63),
                    new ItemData { kind = (ItemKind)slot.kind });
                Label(545, y + 7, 600, 29, $"RANURA {index+1} · {AutoName(slot.kind)}", body);
                // The option labels pair by position with ConsumableContent.AutomaticKinds;
                // choosing one resends the kind with the slot's current threshold.
                string[] names = { "Vacío", "Claridad", "Antídoto", "Poción", "Despertar" };
                for (int option = 0; option < 5; option++)
                {
                    int kind = ConsumableContent.AutomaticKinds[option];
                    if (Button(545 + option * 133, y + 39, 126, 31, names[option], kind == slot.kind))
                    {
                        ConfigureAuto(index, kind, slot.healthPercent);
                        autoThresholdText[index] = null;
                    }
                }
                if (Button(1230, y + 10, 226, 36, slot.enabled ? "Ranura activa" : "Ranura desactivada", slot.enabled))
                    ToggleAuto(index, !slot.enabled);
                if (slot.kind == (int)ItemKind.Potion)
                {
                    Label(545, y + 78, 333, 27, "Usar cuando PS estén por debajo de", small);
                    // The buffer is seeded from the stored percentage only when null, so typing is
                    // kept across frames.
                    autoThresholdText[index] ??= slot.healthPercent.ToString();
                    autoThresholdText[index] = GUI.TextField(new(869, y + 76, 60, 29),
                        autoThresholdText[index], 3, autoNumberField);
                    Label(936, y + 80, 30, 25, "%", small);
                    bool oldState = GUI.enabled;
                    // Apply is enabled only for whole numbers from 1 to 100; the int.Parse below
                    // runs only after that check has passed.
                    GUI.enabled = oldState && int.TryParse(autoThresholdText[index], out int threshold)
                        && threshold >= 1 && threshold <= 100;
                    if (Button(975, y + 76, 159, 29, "Aplicar %"))
                        ConfigureAuto(index, slot.kind, int.Parse(autoThresholdText[index]));
                    GUI.enabled = oldState;
                }
                else
                    Label(545, y + 78, 665, 27, slot.kind < 0 ? "Esta ranura no usa objetos."
                        : "Se activa únicamente cuando tienes el estado correspondiente.", small);
                int stock = slot.kind < 0 ? 0 : character.items
                    .Where(item => (int)item.kind == slot.kind).Sum(item => item.count);
                Label(1230, y + 63, 226, 34, slot.kind < 0 ? "" : $"{stock} en el inventario", small);
            }
            Label(455, 853, 1010, 35, "Solo mientras estés vivo y conectado. Ajustes guardados por personaje. O o Escape para cerrar.", small);
        }

        /// <summary>
        /// Display name for an automatic-slot kind. Negative means empty, and any other
        /// non-negative kind that is not potion, antidote or clarity is labelled as the wake-up
        /// item.
        /// </summary>
        static string AutoName(int kind)
        {
            switch (kind)
            {
                case (int)ItemKind.Potion: return "Poción";
                case (int)ItemKind.Antidote: return "Antídoto";
                case (int)ItemKind.Clarity: return "Claridad";
                default: return kind >= 0 ? "Despertar" : "Vacío";
            }
        }

        /// <summary>
        /// Sends an enable or disable command for one slot; AutoItemBar and AutoItemsWindow pass −1
        /// for the master switch.
        /// </summary>
        void ToggleAuto(int slot, bool enabled)
        { A.Send(new ClientCommand { op = "autoToggle", slot = slot,
            enabled = enabled }); }

        /// <summary>
        /// Sends the item kind as the number and the potion threshold for one slot.
        /// </summary>
        void ConfigureAuto(int slot, int kind, int threshold)
        { A.Send(new ClientCommand { op = "autoConfigure", slot = slot,
            number = kind, threshold = threshold }); }

        // ---------- Utilidades de dibujo ----------

        static Texture2D ColorTexture(Color c){var t=new Texture2D(1,1);t.SetPixel(0,0,c);t.Apply();return t;}

        /// <summary>
        /// One-time setup. It builds the panel and card textures, the text, button and field styles
        /// sharing the ink colour, and the 16×16 radar masks. The dot is a disc of radius 7 around
        /// (7.5, 7.5). The arrow is a triangle from row 2 upward whose half-width (15−y)·0.43
        /// shrinks from about 5.6 to 0, so its tip points up in the drawn texture.
        /// </summary>
        void Init()
        {
            panel=ColorTexture(new Color(0.035f,0.065f,0.07f,.96f));
            card=ColorTexture(new Color(0.085f,0.13f,0.14f,.97f));
            accentTexture=ColorTexture(accent);
            title=Style(58,ink,FontStyle.Bold);heading=Style(28,ink,FontStyle.Bold);
            body=Style(19,ink);small=Style(15,ink);muted=Style(17,new Color(.61f,.71f,.7f));
            // Buttons use the card texture at rest and the accent texture with black text on hover
            // and press; a zero border stops the flat textures from being sliced.
            button=new GUIStyle(GUI.skin.button){fontSize=19,fontStyle=FontStyle.Bold,
                normal={background=card,textColor=ink},hover={background=accentTexture,textColor=Color.black},
                active={background=accentTexture,textColor=Color.black},
                border=new RectOffset(0,0,0,0)};
            field=new GUIStyle(GUI.skin.textField){fontSize=22,padding=new RectOffset(12,12,10,10),
                normal={background=card,textColor=ink},focused={background=card,textColor=accent}};
            radarDot=new Texture2D(16,16);radarArrow=new Texture2D(16,16);
            for(int y=0;y<16;y++)for(int x=0;x<16;x++)
            {
                radarDot.SetPixel(x,y,new Vector2(x-7.5f,y-7.5f).sqrMagnitude<49?Color.white:Color.clear);
                radarArrow.SetPixel(x,y,y>=2 && Mathf.Abs(x-7.5f)<(15-y)*.43f ? Color.white : Color.clear);
            }
            radarDot.Apply();radarArrow.Apply();
            initialized=true;
        }

        /// <summary>
        /// Label defaults to the body style when no style is given.
        /// </summary>
        void Label(float x,float y,float w,float h,string text,GUIStyle style=null)
        { GUI.Label(new Rect(x,y,w,h),text,style??body); }

        /// <summary>
        /// raised selects the lighter card colour for inner boxes drawn on a darker panel.
        /// </summary>
        void Panel(float x,float y,float w,float h,bool raised=false)
        { GUI.DrawTexture(new Rect(x,y,w,h),raised?card:panel); }

        /// <summary>
        /// bright tints the button background with accent for primary actions; the previous
        /// background colour is restored so later controls are unaffected.
        /// </summary>
        bool Button(float x,float y,float w,float h,string text,bool bright=false)
        {
            Color old=GUI.backgroundColor;
            if(bright) GUI.backgroundColor=accent;
            bool pressed=GUI.Button(new Rect(x,y,w,h),text,button);
            GUI.backgroundColor=old;
            return pressed;
        }

        /// <summary>
        /// Progress bar: a card-coloured track, then a fill whose width is clamped to 0–1, so 1.3
        /// draws full and −0.2 draws empty.
        /// </summary>
        void Bar(float x,float y,float w,float h,float ratio,Color color)
        {
            GUI.DrawTexture(new Rect(x,y,w,h),card);
            Color old=GUI.color;GUI.color=color;
            GUI.DrawTexture(new Rect(x,y,w*Mathf.Clamp01(ratio),h),Texture2D.whiteTexture);
            GUI.color=old;
        }
    }
}
