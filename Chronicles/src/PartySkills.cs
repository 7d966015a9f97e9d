/*
 * Holds static game rules for party skills and player classes, transfers of items and gold between
 * a character, the account vault and another character, and the Unity-side display of an actor.
 * PartySkills maps a MoveId onto the All table by its offset from DragonClaw and answers per-move
 * questions: self use, heal share, radius and learn level per starter. PlayerClasses turns species
 * and starter numbers into roles, movement and stat multipliers. PlayerExchange applies each
 * transfer to cloned lists, then swaps them onto the live objects and puts the old references back
 * if the save callback throws. PokemonPresentation picks an animation clip and an opacity from an
 * ActorState each frame, and its LateUpdate pushes that opacity to every renderer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Chronicles
{
    public static class PartySkills
    {
        /// <summary>
        /// Get indexes this array by the move's offset from MoveId.DragonClaw, so entry order must
        /// follow consecutive MoveId values starting there; inserting or reordering an entry shifts
        /// every later move onto the wrong skill.
        /// </summary>
        public static readonly PartySkill[] All =
        {
            new PartySkill("Garra Dragón", "dragon_claw", 1.75f, 2, 12, 2.8f,
                "Potente zarpazo físico a corta distancia.", true),
            new PartySkill("Puño Fuego", "fire_punch", 1.85f, 4, 18, 4f,
                "Golpe físico de fuego a 4 m. Puede quemar; recuperas un 10 % de tus PS máximos al impactar.", true),
            new PartySkill("Envite Ígneo", "flare_blitz", 2.8f, 6, 25, 25f,
                "Carga física de hasta 25 m, envuelto en llamas y dejando una estela de fuego. Te detienes frente al enemigo o ante una pared. Puede quemar.", true),
            new PartySkill("Danza Dragón", "dragon_dance", 0, 30, 20, 0,
                "Ataque y Especial +30 % y recargas de movimientos −40 % durante 15 s.", self: true),
            new PartySkill("Cura+", "cure_plus", 0, 4, 25, 12,
                "Cura un 42,5 % de los PS máximos del aliado vivo seleccionado."),
            new PartySkill("Señuelo", "taunt", 0, 12, 20, 20,
                "Atrae hacia ti a los enemigos en 20 m durante 6 s, incluidos bosses. No hace daño.", self: true),
            new PartySkill("Rompecoraza", "armor_break", 1.1f, 2, 18, 18,
                "Daño mágico; 80 % de reducir Defensa un 20 % durante 10 s. Banette: área de 6 m."),
            new PartySkill("Rompebrazo", "attack_break", 1.1f, 2, 18, 18,
                "Daño mágico; 80 % de reducir Ataque un 20 % durante 10 s. Banette: área de 6 m."),
            new PartySkill("Rompemagia", "magic_break", 1.1f, 2, 18, 18,
                "Daño mágico; 80 % de reducir Especial un 20 % durante 10 s. Banette: área de 6 m."),
            new PartySkill("Rompetodo", "break_all", 1.7f, 4, 32, 18,
                "Explosión de 6 m. Cada reducción de Ataque/Defensa/Especial/Velocidad se aplica con 80 % de probabilidad: −20 % durante 10 s."),
            new PartySkill("Comesueños", "dream_eater", 2, 6, 25, 18,
                "Solo afecta a un enemigo dormido. Hace daño mágico y recuperas un 20 % de tus PS máximos al impactar."),
            new PartySkill("Fortaleza", "harden", 0, 15, 12, 0,
                "Tu Defensa aumenta un 70 % durante 10 s.", self: true),
            new PartySkill("Dobleataque", "twin_needle", 0.85f, 2, 12, 8,
                "Dos dardos físicos: cada uno tiene 70 % de envenenar y 15 % de confundir.", true),
            new PartySkill("Sigilo", "stealth", 0, 45, 20, 0,
                "Invisible para los enemigos durante 20 s. Requiere 8 s fuera de combate. Atacar termina el sigilo.", self: true),
            new PartySkill("Cuchillada", "slash", 2, 3, 16, 2.8f,
                "Golpe físico siempre crítico; 80 % de aplicar Sangrado durante 10 s.", true),
            new PartySkill("Multicuchilla", "multi_slash", 0.7f, 5, 24, 2.8f,
                "Cuatro golpes físicos consecutivos; cada uno tiene 30 % de ser crítico.", true),
            new PartySkill("Aguijón infernal", "infernal_sting", 2.5f, 7, 30, 2.8f,
                "Siempre crítico. Daño adicional ×2 si se inicia desde Sigilo. Defensa del rival −20 % durante 10 s.", true),
            new PartySkill("Gas tóxico", "toxic_gas", 1.2f, 8, 22, 12,
                "Nube de 4 m que envenena y reduce la Defensa un 20 % durante 10 s.")
        };
        /// <summary>
        /// Moves before DragonClaw give a negative index and moves past the last entry give an
        /// index of at least All.Length; both return null. For example, DragonClaw gives index 0
        /// and ToxicGas, the eighteenth entry, gives 17.
        /// </summary>
        public static PartySkill Get(MoveId move) { int i = (int)move - (int)MoveId.DragonClaw; return i < 0 || i >= All.Length ? null : All[i]; }
        /// <summary>
        /// True only for moves that have an entry in All, found through the same offset lookup as
        /// Get.
        /// </summary>
        public static bool New(MoveId move) => Get(move) != null;
        /// <summary>
        /// The null-conditional read makes a move with no entry count as not self, instead of
        /// throwing.
        /// </summary>
        public static bool Self(MoveId move) => (Get(move)?.self) == true;
        public static bool Healing(MoveId move) => move == MoveId.Cure || move == MoveId.CurePlus
            || move == MoveId.CurePlusPlus;
        /// <summary>
        /// Any move other than CurePlusPlus or CurePlus gets 0.35, including moves for which
        /// Healing is false.
        /// </summary>
        public static float HealPercent(MoveId move) => move == MoveId.CurePlusPlus ? 0.5f
            : move == MoveId.CurePlus ? 0.425f : 0.35f;
        public static bool Critical(MoveId move) => move == MoveId.Slash || move == MoveId.InfernalSting;
        /// <summary>
        /// Checks run in order: Taunt 20, ToxicGas 4, BreakAll 6; the three single break moves get
        /// a 6 m area only when the actor's species is 354. Every other case returns 0.
        /// </summary>
        public static float Radius(ActorState state, MoveId move) => move == MoveId.Taunt ? 20f
            : move == MoveId.ToxicGas ? 4f : move == MoveId.BreakAll ? 6f
            : state.species == 354 && move is MoveId.ArmorBreak or MoveId.AttackBreak or MoveId.MagicBreak ? 6f : 0f;
        /// <summary>Int32.MaxValue significa que aún no se aprende.</summary>
        public static int LearnLevel(int starter, MoveId move)
        {
            // Starters 1 and 280 share the healing thresholds. CurePlus opens at 24, and
            // CurePlusPlus, the only other Healing move besides Cure, opens at 48. Cure and any
            // other move fall through, and since no later branch tests 1 or 280 they reach the
            // final MaxValue.
            if (starter == 1 || starter == 280)
            {
                if (move == MoveId.CurePlus) return 24;
                if (Healing(move) && move != MoveId.Cure) return 48;
            }
            if (starter == 4) return move switch { MoveId.DragonClaw => 36, MoveId.FirePunch => 42,
                MoveId.FlareBlitz => 48, MoveId.DragonDance => 54, _ => int.MaxValue };
            if (starter == 7) return move == MoveId.Taunt ? 36 : move == MoveId.HydroPump ? 48 : int.MaxValue;
            // Only the starter number is tested, so an evolved species number such as 354 passed
            // here gets MaxValue for every move.
            if (starter == 353) return move switch { MoveId.Curse => 5, MoveId.ArmorBreak => 8,
                MoveId.AttackBreak => 14, MoveId.MagicBreak => 20, MoveId.BreakAll => 37,
                MoveId.Sleep => 42, MoveId.DreamEater => 48, _ => int.MaxValue };
            // For starter 13, a Slash query returns 20; moves outside the switch return MaxValue.
            if (starter == 13) return move switch { MoveId.PoisonSting => 5, MoveId.Harden => 7,
                MoveId.TwinNeedle => 10, MoveId.Stealth => 16, MoveId.Slash => 20,
                MoveId.MultiSlash => 25, MoveId.InfernalSting => 30, _ => int.MaxValue };
            return int.MaxValue;
        }
    }

    public static class PlayerClasses
    {
        public static bool Warlock(int species) => species == 353 || species == 354;
        public static bool Rogue(int species) => species >= 13 && species <= 15;
        public static bool CanFly(int species) => species == 6 || species == 15;
        /// <summary>
        /// Any starter not listed, including the 13 used by LearnLevel, is reported as Rogue;
        /// Description below uses the same fallback.
        /// </summary>
        public static string Role(int starter) => starter switch { 353 => "Warlock", 280 => "Mago",
            7 => "Tanque", 4 => "Guerrero", 1 => "Sanador", _ => "Rogue" };
        public static string Description(int starter) => starter switch
        {
            353 => "Mago resistente que debilita a los enemigos con maldiciones, sueño y reducciones de estadísticas.",
            280 => "Domina explosiones elementales y magia de apoyo. Mucho Especial, pero vulnerable en primera línea.",
            7 => "Resiste los golpes, refuerza la defensa de aliados y atrae a los enemigos con Señuelo.",
            4 => "Combina fuego y golpes físicos. Charizard puede volar y cargar envuelto en llamas.",
            1 => "Cura, resucita y protege a sus compañeros. Controla grupos con hojas y Antimagia.",
            _ => "Atacante físico veloz: veneno, críticos, sangrado y emboscadas desde el sigilo."
        };
        /// <summary>
        /// Rogues gain 0.15 % per level above 5, clamped to 295 levels. Level 105 gives 1 + 0.0015
        /// × 100 = 1.15, and any level from 300 up gives the cap of 1.4425. Level 5 or lower, and
        /// every other species, gives 1.
        /// </summary>
        public static float Movement(int species, int level) => Rogue(species)
            ? 1 + .0015f * Mathf.Clamp(level - 5, 0, 295) : 1;
        /// <summary>
        /// The three species ranges (7–9, 353–354, 13–15) do not overlap, so at most one block
        /// scales the values the caller passes by ref. Species 7 uses index 0, for example hp ×
        /// 1.35 and defense × 1.4.
        /// </summary>
        public static void Stats(int species, ref float hp, ref float attack, ref float special, ref float defense)
        {
            if (species is >= 7 and <= 9) // Blastoise, Wartortle y Squirtle son tanques.
            {
                int i = species - 7;
                hp *= new[] { 1.35f, 1.55f, 1.8f }[i];
                defense *= new[] { 1.4f, 1.7f, 2f }[i];
                attack *= new[] { .9f, .81f, .75f }[i];
                special *= new[] { .85f, .78f, .7f }[i];
            }
            if (Warlock(species)) { hp *= 1.1f; attack *= .65f; special *= 1.15f; defense *= .85f; }
            if (Rogue(species)) { hp *= 1.2f; attack *= 1.4f; special *= .5f; defense *= .8f; }
        }
    }

    [Serializable]
    public sealed class TradeItem { public string id; public int count; }
    [Serializable]
    public sealed class TradeView
    {
        public string token;
        public string otherName;
        public int revision;
        public bool invited, pending, mineAccepted, otherAccepted;
        public double expires;
        public ulong mineGold, otherGold;
        public ItemData[] mineItems, otherItems;
    }

    public static class PlayerExchange
    {
        /// <summary>
        /// Limits are counts of list entries, not of stacked units, so merging into an existing
        /// stack never uses a new slot.
        /// </summary>
        public const int VaultSlots = 200, InventorySlots = 100, TradeSlots = 20;
        public static ulong Amount(string text)
        {
            // At most 20 characters, and digits only, so signs, spaces and separators are
            // rejected. TryParse with NumberStyles.None still refuses a 20-digit value above
            // ulong.MaxValue. Leading zeros are accepted, so "007" gives 7.
            if (string.IsNullOrEmpty(text) || text.Length > 20 || !text.All(c => c is >= '0' and <= '9')
                || !ulong.TryParse(text, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out ulong result))
                throw new InvalidOperationException("Escribe una cantidad entera de oro válida, sin separadores.");
            return result;
        }
        /// <summary>
        /// Copies each item through a JsonUtility round trip, so later edits to the copies do not
        /// touch the caller's objects.
        /// </summary>
        public static List<ItemData> Clone(IEnumerable<ItemData> items) => items
            .Select(i => JsonUtility.FromJson<ItemData>(JsonUtility.ToJson(i))).ToList();
        /// <summary>
        /// Creates the vault and its list when missing, and marks every vault item as unequipped
        /// with slot -1 before each transfer.
        /// </summary>
        public static void Normalize(AccountData account)
        {
            account.vault ??= new VaultData();
            account.vault.items ??= new List<ItemData>();
            foreach (var i in account.vault.items)
            {
                i.slot = -1;
                EnergyContent.UpgradeAccessory(i);
            }
        }
        private static void Add(List<ItemData> items, ItemData item)
        {
            // Matching is by kind alone, never by id, and accessories never merge. Adding 3 of a
            // kind where 5 already exist gives one entry of 8, and the incoming entry's id is
            // dropped. checked makes a sum past int.MaxValue throw OverflowException.
            var existing = items.Find(i => i.kind == item.kind && i.kind != ItemKind.Accessory);
            if (existing == null) items.Add(item); else existing.count = checked(existing.count + item.count);
        }
        // El objeto se retira completo; si solo se transfiere parte, el resto conserva su identidad y mejoras.
        private static ItemData Take(List<ItemData> items, string id, int amount)
        {
            var item = items.Find(entry => entry.id == id)
                ?? throw new InvalidOperationException("El objeto ya no está disponible.");
            // Items with slot 0 or higher are equipped and cannot move. Accessories can only move
            // one at a time.
            if (item.slot >= 0) throw new InvalidOperationException("Desequipa el objeto antes de transferirlo.");
            if (amount < 1 || amount > item.count || item.kind == ItemKind.Accessory && amount != 1)
                throw new InvalidOperationException("Cantidad de objetos inválida.");
            // Taking 3 from a stack of 10 leaves the original entry at 7 with its id, and returns
            // a copy of 3 under a new GUID. Taking all 10 removes the entry and keeps the id on
            // the returned copy.
            var result = Clone(new[] { item })[0];
            result.count = amount; result.slot = -1;
            if (amount == item.count) items.Remove(item);
            else { item.count -= amount; result.id = Guid.NewGuid().ToString("N"); }
            return result;
        }
        /// <summary>
        /// Moves either one item or gold between character and vault, never both. All work happens
        /// on clones and local gold values, so any throw before the swap leaves the account
        /// unchanged.
        /// </summary>
        public static void VaultAndSave(AccountData account, CharacterData c, bool deposit,
            string itemId, int count, ulong gold, Action save)
        {
            Normalize(account);
            if (!account.characters.Contains(c))
                throw new InvalidOperationException("El personaje no pertenece a esta cuenta.");
            var items = Clone(c.items); var vault = Clone(account.vault.items);
            ulong characterGold = c.gold, vaultGold = account.vault.gold;
            if (itemId != null)
            {
                if (gold != 0) throw new InvalidOperationException("Transfiere oro y objetos en operaciones separadas.");
                Add(deposit ? vault : items, Take(deposit ? items : vault, itemId, count));
            }
            else
            {
                if (gold == 0) throw new InvalidOperationException("Indica cuánto oro quieres transferir.");
                if (deposit)
                {
                    // Subtracting first avoids an overflowing sum: the deposit fails if it exceeds
                    // the character's gold or would push the vault past ulong.MaxValue. Withdrawal
                    // mirrors this.
                    if (gold > characterGold || ulong.MaxValue - vaultGold < gold)
                        throw new InvalidOperationException("No se puede depositar esa cantidad.");
                    characterGold -= gold;
                    vaultGold += gold;
                }
                else
                {
                    if (gold > vaultGold || ulong.MaxValue - characterGold < gold)
                        throw new InvalidOperationException("No se puede retirar esa cantidad.");
                    vaultGold -= gold;
                    characterGold += gold;
                }
            }
            // Capacity is checked after the move, because a merged stack adds no entry while a new
            // one does.
            if (vault.Count > VaultSlots || items.Count > InventorySlots)
                throw new InvalidOperationException("No hay espacio para el objeto.");
            // The old references are kept so that a throwing save can put every field back before
            // the exception is rethrown to the caller.
            var oldItems = c.items; var oldVault = account.vault; var oldGold = c.gold;
            c.items = items; c.gold = characterGold;
            account.vault = new VaultData { items = vault, gold = vaultGold };
            try { save(); }
            catch { c.items = oldItems; account.vault = oldVault; c.gold = oldGold; throw; }
        }
        /// <summary>
        /// A null entry fails the same way as a repeated id, because the duplicate test runs first.
        /// Ids are compared ordinally and case-sensitively. Each entry must name an unequipped item
        /// with a count between 1 and the held count, and exactly 1 for accessories.
        /// </summary>
        public static void ValidateOffer(CharacterData c, TradeOffer offer)
        {
            if (offer == null || offer.items == null || offer.items.Count > TradeSlots || offer.gold > c.gold)
                throw new InvalidOperationException("La oferta supera tus objetos u oro disponibles.");
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in offer.items)
            {
                if (entry == null || !seen.Add(entry.id))
                    throw new InvalidOperationException("Objeto repetido en la oferta.");
                var item = c.items.Find(i => i.id == entry.id);
                if (item == null || item.slot >= 0 || entry.count < 1 || entry.count > item.count
                    || item.kind == ItemKind.Accessory && entry.count != 1)
                    throw new InvalidOperationException("Un objeto de la oferta ya no está disponible.");
            }
        }
        /// <summary>
        /// Builds display copies carrying the offered counts and leaves the character's items
        /// untouched. It does not validate, so it relies on ValidateOffer having passed.
        /// </summary>
        public static ItemData[] Preview(CharacterData c, TradeOffer offer) => offer.items.Select(entry =>
        {
            var i = Clone(new[] { c.items.Find(item => item.id == entry.id) });
            i[0].count = entry.count;
            return i[0];
        }).ToArray();
        public static void TradeAndSave(CharacterData a, TradeOffer offerA,
            CharacterData b, TradeOffer offerB, Action save)
        {
            if (a == b || a.id == b.id) throw new InvalidOperationException("No puedes intercambiar contigo mismo.");
            ValidateOffer(a, offerA); ValidateOffer(b, offerB);
            // ValidateOffer has already capped each offer at its owner's gold, so only the
            // addition can overflow, and checked turns that into an OverflowException before
            // anything changes.
            ulong goldA = checked(a.gold - offerA.gold + offerB.gold), goldB = checked(b.gold - offerB.gold + offerA.gold);
            var itemsA = Clone(a.items); var itemsB = Clone(b.items);
            // ToArray runs every Take here, once, so any failure throws before items are added to
            // the other list.
            var sentByA = offerA.items.Select(e => Take(itemsA, e.id, e.count)).ToArray();
            var sentByB = offerB.items.Select(e => Take(itemsB, e.id, e.count)).ToArray();
            foreach (var item in sentByA) Add(itemsB, item);
            foreach (var item in sentByB) Add(itemsA, item);
            // Both inventories are checked after the exchange, because receiving unmergeable items
            // can push one side past the limit.
            if (itemsA.Count > InventorySlots || itemsB.Count > InventorySlots)
                throw new InvalidOperationException("Uno de los inventarios no tiene espacio.");
            var oldA = a.items; var oldB = b.items; var oldGoldA = a.gold; var oldGoldB = b.gold;
            a.items = itemsA; b.items = itemsB; a.gold = goldA; b.gold = goldB;
            try { save(); }
            catch { a.items = oldA; b.items = oldB; a.gold = oldGoldA; b.gold = oldGoldB; throw; }
        }
    }

    /// <summary>Dimensiones de los Pokémon en su pose actual de la animación.</summary>
    public static class PokemonModelGeometry
    {
        public static Bounds PosedBounds(GameObject root)
        {
            // With no skinned renderers or no vertices, the result is a zero-size box at the root
            // position. Plain MeshRenderers are ignored.
            var bounds = new Bounds(root.transform.position, Vector3.zero);
            bool initialized = false;
            foreach (var renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                var mesh = new Mesh();
                // Bakes the current animated pose without scale. The vertices are in renderer-local
                // space, so TransformPoint converts them to world space and applies the scale once.
                renderer.BakeMesh(mesh, false);
                foreach (var vertex in mesh.vertices)
                {
                    var point = renderer.transform.TransformPoint(vertex);
                    if (!initialized) { bounds = new Bounds(point, Vector3.zero); initialized = true; }
                    else bounds.Encapsulate(point);
                }
                // Destroy is used in play mode and DestroyImmediate in the editor, since Destroy
                // is not allowed in edit mode; without either, a mesh would leak per renderer per
                // call.
                if (Application.isPlaying) UnityEngine.Object.Destroy(mesh);
                else UnityEngine.Object.DestroyImmediate(mesh);
            }
            return bounds;
        }
    }

    /// <summary>Presentación Unity; toda la simulación vive en la representación compartida.</summary>
    public class PokemonPresentation : MonoBehaviour
    {
        /// <summary>
        /// state.animation indexes this array. Index 6 is the fall clip used while down, and 8 is
        /// the hurt clip.
        /// </summary>
        static readonly string[] Clips = { "bd_wait00", "bd_walk", "bd_run", "bd_attack", "bd_special",
            "bd_confuse", "bd_fall", "bd_charge", "bd_damage" };
        Animator animator;
        Renderer[] renderers;
        MaterialPropertyBlock block;
        /// <summary>
        /// shown holds the last clip index played, and -1 forces the next Present to play again.
        /// shownSequence holds the last action sequence seen, so a new attack restarts its clip.
        /// </summary>
        int shown = -1, shownSequence;
        bool wasDown;
        double hitUntil;
        float opacity = 1;

        /// <summary>
        /// Present and LateUpdate do nothing until this has run, because the animator and property
        /// block are still null. Rebind and Update(0) apply the new controller at once, and
        /// renderers include inactive children.
        /// </summary>
        public void Initialize(RuntimeAnimatorController controller)
        {
            block = new MaterialPropertyBlock();
            animator = GetComponentInChildren<Animator>();
            if (animator != null)
            {
                if (controller != null) animator.runtimeAnimatorController = controller;
                animator.applyRootMotion = false; animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animator.Rebind(); animator.Update(0);
            }
            renderers = GetComponentsInChildren<Renderer>(true);
        }
        /// <summary>
        /// The window uses Rules.Now, while Present compares it with the now it receives, so both
        /// must read the same clock.
        /// </summary>
        public void Hurt() { hitUntil = Rules.Now + .33; }
        public void Present(ActorState state, double now)
        {
            if (animator == null) return;
            if (state.Down)
            {
                // While down, the animator is frozen and the fall clip is scrubbed to fall /
                // FallSeconds. Players stay opaque. Enemies fade linearly once the fall ends, so
                // halfway through EnemyFadeSeconds their opacity is 0.5.
                float fall = Mathf.Max(0, (float)(now - state.defeatedAt));
                animator.speed = 0;
                animator.Play("bd_fall", 0, Mathf.Clamp01(fall / Rules.FallSeconds)); animator.Update(0);
                shown = 6; wasDown = true; opacity = state.Player ? 1 : 1 - Mathf.Clamp01((fall - Rules.FallSeconds) / Rules.EnemyFadeSeconds);
                return;
            }
            opacity = EnemyVariants.Opacity(state, now) * (state.statuses.stealth > now ? .5f : 1);
            // On the first frame after recovering, shown is cleared so the current clip replays,
            // and any pending hurt flash is dropped.
            bool recovered = wasDown; wasDown = false; if (recovered) { shown = -1; hitUntil = 0; }
            animator.speed = 1;
            // The hurt clip only replaces the first three clips (idle, walk, run), so attacks and
            // other actions are never cut off by a hit.
            int clipIndex = now < hitUntil && state.animation < 3 ? 8
                : Mathf.Clamp(state.animation, 0, 8);
            bool attack = shownSequence != state.actionSequence
                && (clipIndex == 3 || clipIndex == 4 || clipIndex == 5);
            shownSequence = state.actionSequence;
            if (clipIndex == shown && !attack) return;
            // shown records the requested index even when the fallback clip plays, so a missing
            // state is not retried every frame.
            shown = clipIndex; string clip = Clips[clipIndex];
            if (!animator.HasState(0, Animator.StringToHash(clip))) clip = "bd_wait00";
            // Los ataques se reinician; Run y Slow Walk permanecen estables.
            if (attack) animator.Play(clip, 0, 0f);
            else animator.CrossFadeInFixedTime(clip, .1f, 0, 0);
        }
        void LateUpdate()
        {
            if (renderers == null || block == null) return;
            // GetPropertyBlock first keeps whatever other properties each renderer already has. At
            // zero opacity, drawing is switched off entirely.
            foreach (var r in renderers)
            {
                r.forceRenderingOff = opacity <= 0;
                r.GetPropertyBlock(block); block.SetFloat("_ChroniclesOpacity", opacity);
                r.SetPropertyBlock(block);
            }
        }
    }
}
