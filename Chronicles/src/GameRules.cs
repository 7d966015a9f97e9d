/*
 * Defines the game's serializable data: server rules, items, characters, accounts, client commands
 * and server replies, effect events, and the networked actor snapshot. GameRules.Validate migrates
 * and repairs a loaded rule set in place. It upgrades older stored values once per version field,
 * aligns the boss table with the defaults, then clamps every tunable into its range. ItemData
 * scales its stats by enhancement level and builds its description from its kind. ActorState sends
 * all of its fields over Netcode in a fixed order and compares them in Equals.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Chronicles {
  [Serializable] public class GameRules {
    public int maxPlayers = 32; public int maxCharacters = 6; public int maxLevel = 300; public int playerLimitVersion; public int tickRate = 20; public int maxEnemies = 90; public ushort port = 7777; public bool statusApiEnabled = true; public int statusApiPort; public string statusApiBind = ""; public bool upnpEnabled; public int upnpExternalPort;
    public float poisonDuration = 12; public float confusionDuration = 8; public float poisonInterval = 2; public float poisonChance = .25f; public float selfHitChance = .33f; public float defeatedSeconds = 120; public float reviveRange = 8; public float reviveChannel = 3; public float reviveHealth = .35f; public float lazarusCooldown = 60; public float lootReservation = 8; public float lootLifetime = 180; public float enemyRespawn = 35; public float dropChance = .65f; public float championChance = .2f; public float giantChance = .08f; public int expansionBalanceVersion; public int partyExpansionVersion;
  public float waveChampionChance = .30f; public float waveGiantChance = .15f; public int supportBalanceVersion = 1;
    public BossTuning[] bosses = BossContent.DefaultTuning(); public float bossRespawnSeconds = BossContent.RespawnSeconds; public float bossResetSeconds = BossContent.ResetSeconds; public int giantMinLevel = 5;
    public float walkSpeed = 4; public float runSpeed = 7; public float flightSpeed = 12; public float energyRegen = 7; public float viewDistance = 150; public float enemyPhysicalCooldown = 2f; public float enemySpecialCooldown = 6; public float enemyAttackRecovery = 1.25f;
    public float enemyPatrolRadius = 8; public float enemyAggroRange = 12; public float enemyLeashRange = 42;
    public void Validate() {
      // A fresh instance also starts these version fields at 0, so the checks run on first
      // validation too. They only rewrite values that match the exact older limits: maxPlayers 5
      // becomes 32, while any other value is kept and only clamped later.
      if (playerLimitVersion < 1) { if (maxPlayers == 5) maxPlayers = 32; playerLimitVersion = 1; }
      if (partyExpansionVersion < 1) { if (maxCharacters == 4) maxCharacters = 6; if (maxLevel == 100) maxLevel = 300; partyExpansionVersion = 1; }
      upnpExternalPort = Mathf.Clamp(upnpExternalPort, 0, 65535);
      BossTuning[] defaults = BossContent.DefaultTuning();
      if (expansionBalanceVersion < 1) {
        if (bosses != null && bosses.Length == 6) foreach (var boss in bosses) if (boss != null) { boss.health *= 3; boss.attack*=1.25f; boss.special*=1.25f; }
        if (Mathf.Approximately(championChance, .1f)) championChance = .2f;
        if (Mathf.Approximately(giantChance, .03f)) giantChance = .08f;
        expansionBalanceVersion = 1;
      }
      if (supportBalanceVersion < 1) {
        // A new instance has supportBalanceVersion 1, so this runs only on loaded values of 0 or
        // less. An old file passing both blocks gets health ×3 then ×2, which is ×6, and attack
        // ×1.25×1.2 = ×1.5.
        if (bosses != null) foreach (var boss in bosses) if (boss != null) { boss.health *= 2f; boss.attack *= 1.2f; boss.special *= 1.2f; boss.defense *= 1.15f; }
        supportBalanceVersion = 1;
      }
      // Array.Resize cuts extra entries or pads with nulls. The loop then replaces each null with
      // the matching default and checks each entry against its default.
      if (bosses == null) bosses = defaults; else Array.Resize(ref bosses, defaults.Length);
      for (int i = 0; i < defaults.Length; i++) { if (bosses[i] == null) bosses[i] = defaults[i]; bosses[i].Validate(defaults[i]); }
      waveChampionChance = float.IsNaN(waveChampionChance) ? .3f : Mathf.Clamp01(waveChampionChance);
      waveGiantChance = float.IsNaN(waveGiantChance) ? .15f : Mathf.Clamp01(waveGiantChance);
      // The giant chance wins when the two overflow. For example, 0.9 and 0.3 leave giant at 0.3
      // and champion at 0.7.
      if (waveChampionChance+waveGiantChance>1f) waveChampionChance = 1f-waveGiantChance;
      if (float.IsNaN(bossRespawnSeconds)||float.IsInfinity(bossRespawnSeconds)) bossRespawnSeconds=BossContent.RespawnSeconds;
      if (float.IsNaN(bossResetSeconds)||float.IsInfinity(bossResetSeconds)) bossResetSeconds=BossContent.ResetSeconds;
    // Non-finite values were already reset above, so the clamps here only bound finite input:
    // respawn 10 s to one day, reset 5 to 120 s.
    bossRespawnSeconds=Mathf.Clamp(bossRespawnSeconds, 10, 86400);bossResetSeconds=Mathf.Clamp(bossResetSeconds, 5, 120);
    maxPlayers=Mathf.Clamp(maxPlayers, 1, 64);maxEnemies=Mathf.Clamp(maxEnemies, 10, 500);tickRate=Mathf.Clamp(tickRate, 10, 60);maxCharacters=Mathf.Clamp(maxCharacters, 1, 6);maxLevel=Mathf.Clamp(maxLevel, 36, 300);
    // Zero or negative cooldowns and ranges fall back to the field defaults before the range
    // clamps below.
    if (enemyPhysicalCooldown <= 0) enemyPhysicalCooldown = 2f;
    if (enemySpecialCooldown <= 0) enemySpecialCooldown = 6;if (enemyAttackRecovery <= 0) enemyAttackRecovery = 1.25f;
    if (enemyPatrolRadius <= 0) enemyPatrolRadius = 8;
    if (enemyAggroRange <= 0) enemyAggroRange = 12;
    if (enemyLeashRange <= 0) enemyLeashRange = 42;
    enemyPatrolRadius = Mathf.Clamp(enemyPatrolRadius, 2, 20);
    // The leash always sits at least 5 units beyond the patrol radius. For example, patrol 20 with
    // leash 12 becomes leash 25. The patrol cap of 20 keeps this lower bound under 100.
    enemyLeashRange = Mathf.Clamp(enemyLeashRange, enemyPatrolRadius + 5, 100);
    // Unlike the wave chances, NaN here becomes 0 rather than the default.
    championChance = float.IsNaN(championChance) ? 0 : Mathf.Clamp01(championChance);
    giantChance = float.IsNaN(giantChance) ? 0 : Mathf.Clamp01(giantChance);
    // These are scaled in proportion rather than trimmed. For example, 0.8 and 0.6 sum to 1.4 and
    // become about 0.571 and 0.429.
    float sum = championChance + giantChance; if (sum > 1) { championChance /= sum; giantChance /= sum; }
    giantMinLevel = Mathf.Clamp(giantMinLevel, 5, 300);
    }
  }
  [Serializable] public class ItemData {
    /// <summary>
    /// Fields use defaults of count 1 and requiredLevel 5.
    /// </summary>
    public string id, name, shopSku; public ItemKind kind; public int rarity, hp, attack, special, defense, energy, count = 1, requiredLevel = 5, slot=-1,enhancement;
    /// <summary>
    /// Enhancement is clamped to 0–10, so the multiplier runs from 1.0 to 2.0. At +3 it is 1.3.
    /// </summary>
    public float speed; public float EnhancementMultiplier => 1f+0.1f*Mathf.Clamp(enhancement,0,10);
    /// <summary>
    /// An energy value of 0 or less falls back to EnergyContent.LegacyBonus before scaling. For
    /// example, energy 12 at +3 gives round(15.6) = 16.
    /// </summary>
    public int EffectiveEnergy => Mathf.RoundToInt((energy>0?energy:EnergyContent.LegacyBonus(this))*EnhancementMultiplier);
    public int EffectiveHp => Mathf.RoundToInt(hp*EnhancementMultiplier); public int EffectiveAttack => Mathf.RoundToInt(attack*EnhancementMultiplier); public int EffectiveSpecial => Mathf.RoundToInt(special*EnhancementMultiplier); public int EffectiveDefense => Mathf.RoundToInt(defense*EnhancementMultiplier); public float EffectiveSpeed => speed*EnhancementMultiplier;
    /// <summary>
    /// Only accessories show the "+n" suffix, and only when the enhancement level is above 0.
    /// </summary>
    public string DisplayName => name+(kind==ItemKind.Accessory && enhancement>0?" +"+enhancement:"");
    /// <summary>
    /// The description is chosen by kind in this order. Mega stones defer to MegaContent,
    /// accessories list their enhancement-scaled effective stats, and any kind not matched gets the
    /// generic material text.
    /// </summary>
    public string Description => kind==ItemKind.DoorToTomorrow ? "Material exclusivo para mejorar movimientos hasta +10 en Alakazam. Valor de venta: 20.000 pokédólares."
      : MegaContent.IsStone(kind) ? MegaContent.Description(kind)
      : kind==ItemKind.RareCandy ? "Otorga la experiencia que falta para subir exactamente un nivel. No se consume en el nivel máximo."
      : kind==ItemKind.SpeedScroll ? "Velocidad +125 % (×2,25) durante 30 minutos. El tiempo continúa al desconectarse."
      : kind==ItemKind.PremiumSpeedScroll ? "Velocidad +250 % (×3,5) durante 30 minutos. Sustituye al pergamino normal; no se acumulan."
      : kind==ItemKind.ReturnScroll ? "Regresa al refugio tras 10 s. Moverse, atacar o recibir daño cancela el regreso; se consume solo al completarlo."
      : kind==ItemKind.Awakening ? "Cura el sueño" : kind==ItemKind.Accessory ? $"Nv. {requiredLevel} · PS +{EffectiveHp} · EN +{EffectiveEnergy} · ATQ +{EffectiveAttack} · ESP +{EffectiveSpecial} · DEF +{EffectiveDefense} · VEL +{EffectiveSpeed:0.00}"
      : kind==ItemKind.Potion ? "Recupera el 45 % de PS" : kind==ItemKind.Phoenix ? "Revive al instante a un aliado derrotado a 8 m, incluso en combate. Recarga propia de 2 s; interrumpe tu habilidad en preparación. Disponible para cualquier personaje."
      : kind==ItemKind.Antidote ? "Cura el veneno" : kind==ItemKind.Clarity ? "Cura la confusión" : kind==ItemKind.MysticShard ? "Material de alquimia. Alakazam lo usa para mejorar accesorios hasta +10." : "Material encontrado explorando";
  }
  [Serializable] public class CharacterData {
    /// <summary>
    /// Species comes from the starter and the current level rather than being stored. A health or
    /// energy below 0 means not yet set; the actor starts full.
    /// </summary>
    public string id, name; public int starter, xp, zone, equippedMove; public int[] equippedMoves; public int[] skillUpgrades; public int loadoutVersion; public AutoItemSettings autoItems; public List<QuestProgress> quests = new List<QuestProgress>(); public int Species => Rules.Species(starter, level); public int level = 5; public float health = -1, energy = -1; public double speedBuffUntil; public double itemReadyAt, featherReadyAt;
    /// <summary>
    /// Works together with speedBuffUntil, which holds when the current buff tier expires.
    /// </summary>
    public int speedBuffTier;
    /// <summary>
    /// Cooldowns are indexed by move id, with MoveCount entries allocated up front.
    /// </summary>
    public double[] cooldowns = new double[Rules.MoveCount]; public List<ItemData> items = new List<ItemData>(); public ulong gold; public int worldVersion; public int refugeRegion;
    /// <summary>
    /// megaUntil holds the end of the active form, and megaReadyAt holds when it can be used again.
    /// </summary>
    public int megaForm; public double megaUntil, megaReadyAt;
    /// <summary>
    /// The Until fields are absolute times, the same kind of value as ServerReply.serverTime.
    /// </summary>
    public Vector3 position; public CombatStatuses statuses; public double downUntil, poisonUntil, confuseUntil, revitaliaUntil, revitaliaTick; public float revitaliaPercent;
  }
  [Serializable] public class AccountData {
    /// <summary>
    /// New accounts start with schema 1, 210000 iterations, an empty character list and an empty
    /// vault.
    /// </summary>
    public string username, salt, passwordHash; public int schema=1, iterations=210000; public List<CharacterData> characters = new List<CharacterData>();
    public VaultData vault = new VaultData();
  }
  /// <summary>
  /// One flat shape carries every client request. The op string names the request, and any fields
  /// that request leaves unset stay at their defaults.
  /// </summary>
  [Serializable] public class ClientCommand { public string op, username, password, name, itemId, token, amount; public int number, slot, threshold; public bool enabled; public ulong target; public Vector3 direction; public bool run, register; }
  /// <summary>
  /// maxCharacters defaults to 6, the same as GameRules.maxCharacters, unless the sender sets it.
  /// </summary>
  [Serializable] public class ServerReply { public double serverTime; public string op, message; public CharacterData[] characters; public CharacterData character; public ulong actor; public int merchant; public int maxCharacters=6; public AlchemyQuote alchemy; public VaultData vault; public TradeView trade; public WeatherState[] weather; public StatusRuleInfo statusRules;
  }
  [Serializable] public class EffectEvent { public int kind, move, amount, zone; public bool critical; public float scale; public Vector3 from, to; public ulong source, target; public double until;
    /// <summary>
    /// These constants expose EffectKind values as ints so they compare directly with the int kind
    /// field.
    /// </summary>
    public const int LegendaryWarning = (int)EffectKind.Telegraph, BossImpact = (int)EffectKind.Impact, ApexChange = (int)EffectKind.ArceusType, DimensionField = (int)EffectKind.DimensionalArena; }
  public struct ActorState : Unity.Netcode.INetworkSerializable, IEquatable<ActorState> {
    public Vector3 position, attackPoint; public float yaw, hp, maxHp, energy, maxEnergy; public double poisonUntil, confuseUntil, downUntil, castUntil, defeatedAt, spawnedAt, revitaliaUntil; public CombatStatuses statuses; public double returnUntil, attackUntil,speedBuffUntil,megaUntil, formUntil,dimensionUntil;
    public int species, level, zone, flags, animation, actionSequence, rank, bossPhase, castingMove,form,speedBuffTier; public float revitaliaPercent; public FixedString64Bytes label;
    /// <summary>
    /// Down depends on hp alone: an actor counts as down whenever hp is 0 or less, whatever
    /// downUntil holds.
    /// </summary>
    public bool Player => (flags & (int)ActorFlags.Player) != 0; public bool Down => hp<=0; public bool Flying => (flags & 2) != 0;
    public bool EncounterActive => (flags & (int)ActorFlags.Awakened) != 0; public bool Boss => ((flags & (int)ActorFlags.Boss) != 0); public bool Summon => ((flags & (int)ActorFlags.Summon) != 0);
    /// <summary>
    /// An actor with both the boss or player flag and the party flag is never counted as Party.
    /// </summary>
    public bool Party => !Boss && !Player && ((flags & PartyContent.Flag) != 0);
    /// <summary>
    /// A status counts as active only while its end time is later than now, so a timer equal to now
    /// has already expired.
    /// </summary>
    public bool HasHarmful(double now) => poisonUntil>now || confuseUntil>now || statuses.HasHarmful(now);
    /// <summary>
    /// Only poison, confusion and the harmful statuses are cleared. The downed, revive and buff
    /// timers are left as they are.
    /// </summary>
    public void ClearHarmful() { poisonUntil=confuseUntil=0; statuses.ClearHarmful(); }
    /// <summary>
    /// Reader and writer run this same sequence, so any new field must go in the same place for
    /// both sides. Reordering fields changes the wire layout.
    /// </summary>
    public void NetworkSerialize<T>(Unity.Netcode.BufferSerializer<T> s) where T:Unity.Netcode.IReaderWriter {
      s.SerializeValue(ref position); s.SerializeValue(ref yaw); s.SerializeValue(ref hp); s.SerializeValue(ref maxHp); s.SerializeValue(ref energy); s.SerializeValue(ref maxEnergy); s.SerializeValue(ref poisonUntil); s.SerializeValue(ref confuseUntil); s.SerializeValue(ref downUntil); s.SerializeValue(ref castUntil); s.SerializeValue(ref defeatedAt);
      s.SerializeValue(ref species); s.SerializeValue(ref level); s.SerializeValue(ref zone); s.SerializeValue(ref flags); s.SerializeValue(ref animation); s.SerializeValue(ref label); s.SerializeValue(ref actionSequence); s.SerializeValue(ref rank); s.SerializeValue(ref spawnedAt); s.SerializeValue(ref revitaliaUntil); s.SerializeValue(ref speedBuffUntil); s.SerializeValue(ref speedBuffTier); s.SerializeValue(ref statuses); s.SerializeValue(ref returnUntil); s.SerializeValue(ref attackUntil);
      s.SerializeValue(ref bossPhase); s.SerializeValue(ref castingMove); s.SerializeValue(ref attackPoint);
      s.SerializeValue(ref form); s.SerializeValue(ref megaUntil); s.SerializeValue(ref formUntil); s.SerializeValue(ref dimensionUntil); s.SerializeValue(ref revitaliaPercent);
    }
    /// <summary>
    /// Every field is compared. Float fields use exact equality, but Unity's Vector3 == allows a
    /// small tolerance, so tiny position or attackPoint shifts count as equal.
    /// </summary>
    public bool Equals(ActorState x) => position==x.position && yaw==x.yaw && hp==x.hp && energy==x.energy && maxEnergy==x.maxEnergy && maxHp==x.maxHp && poisonUntil==x.poisonUntil && confuseUntil==x.confuseUntil && downUntil==x.downUntil && castUntil==x.castUntil && defeatedAt==x.defeatedAt &&
      spawnedAt==x.spawnedAt && rank==x.rank && species==x.species && level==x.level && zone==x.zone && flags==x.flags && animation==x.animation && actionSequence==x.actionSequence && revitaliaUntil==x.revitaliaUntil && speedBuffUntil==x.speedBuffUntil && speedBuffTier==x.speedBuffTier && statuses.Equals(x.statuses) && returnUntil==x.returnUntil && attackUntil==x.attackUntil &&
      bossPhase==x.bossPhase && castingMove==x.castingMove && attackPoint==x.attackPoint && form==x.form && megaUntil==x.megaUntil && formUntil==x.formUntil && dimensionUntil==x.dimensionUntil && revitaliaPercent==x.revitaliaPercent && label.Equals(x.label);
  }
}
