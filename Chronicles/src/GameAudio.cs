/*
 * Drives client-side audio from the replicated game state each frame, using three sources: looping
 * music, one-shot effects and looping weather. Music picks a boss track when a qualifying boss
 * fight is in the player's room, otherwise it uses ambient music for the zone. Track changes fade
 * the old clip out completely before swapping and fading the new one in. Effect sounds come from
 * server effect events passed to Play.
 */
using Unity.Netcode;
using UnityEngine;

namespace Chronicles
{
    public class GameAudio : MonoBehaviour
    {
        private AudioSource music;
        private AudioSource effects;
        private AudioSource rain;
        /// <summary>
        /// NetworkObjectId of the boss whose music is playing; ulong.MaxValue means no boss.
        /// </summary>
        private ulong musicBoss = ulong.MaxValue;
        private AudioClip desired;
        /// <summary>
        /// Latched finale flag: once set it stays on until the tracked boss changes or disappears,
        /// so music does not drop back if hp rises again.
        /// </summary>
        private bool arceusFinale;

        /// <summary>
        /// Effect kind numbers compared directly against EffectEvent.kind.
        /// </summary>
        public const int ChestDrop = 6, GoldDrop = 7, PotionDrink = 8;

        /// <summary>
        /// True only when both sides are alive, the encounter is active, they share a positive
        /// zone, and the player stands inside that zone's boss room.
        /// </summary>
        public static bool BossMusicActive(ActorState player, ActorState boss)
        {
            return player.Player && !player.Down && boss.Boss && !boss.Down && boss.EncounterActive
                && player.zone == boss.zone && player.zone > 0 && BossContent.InRoom(player.position, player.zone);
        }

        public static AudioClip BossTrack(GameCatalog catalog, ActorState boss, bool finaleReached = false)
        {
            if (boss.species != Rules.ArceusId)
                return catalog.bossMusic;
            // The finale is reached by the latch, by phase 3 or higher, or at 40% hp or less. For
            // example, maxHp 1000 triggers it at hp 400; maxHp 0 never triggers the hp test.
            bool finale = finaleReached || boss.bossPhase >= 3 ||
                boss.maxHp > 0 && boss.hp <= boss.maxHp * 0.4f;
            // When a finale or Rules.ArceusId track asset is missing, this falls back to the next
            // available clip and finally to bossMusic.
            return finale && catalog.arceusFinalMusic != null
                ? catalog.arceusFinalMusic
                : catalog.arceusMusic != null ? catalog.arceusMusic : catalog.bossMusic;
        }

        void Awake()
        {
            music = gameObject.AddComponent<AudioSource>();
            music.playOnAwake = false;
            music.loop = true;
            music.spatialBlend = 0;
            music.volume = 0;
            effects = gameObject.AddComponent<AudioSource>();
            effects.playOnAwake = false;
            effects.spatialBlend = 0;
            rain = gameObject.AddComponent<AudioSource>();
            rain.playOnAwake = false;
            rain.loop = true;
            rain.spatialBlend = 0;
            rain.volume = 0;
        }

        void Update()
        {
            var app = GameApp.Instance;
            if (app == null || app.IsDedicated || app.IsProbe)
                return;
            var player = app.client?.Player;
            int zone = player == null ? -1 : player.State.Value.zone;
            GameActor boss = null;
            // The scan runs only in zones with a boss while the player is up. The first actor that
            // passes BossMusicActive is chosen.
            if (player != null && WorldContent.HasBoss(zone) && !player.State.Value.Down)
            {
                foreach (var candidate in app.actors.Values)
                {
                    var state = candidate.State.Value;
                    if (!BossMusicActive(player.State.Value, state))
                        continue;
                    boss = candidate;
                    break;
                }
            }
            ulong id = boss == null ? ulong.MaxValue : boss.NetworkObjectId;
            if (id != musicBoss || boss == null)
            {
                musicBoss = id;
                arceusFinale = false;
            }
            if (boss != null && boss.State.Value.species == Rules.ArceusId)
            {
                var state = boss.State.Value;
                arceusFinale |= state.bossPhase >= 3 || state.maxHp > 0 &&
                    state.hp <= state.maxHp * 0.4f;
            }
            // No player means no ambient music. For indoor zones with a boss, the zone number
            // indexes BossContent.Definitions from 1; outdoor zones use their region's music, or
            // the default outdoor track.
            var ambient = zone < 0 ? null
                : !WorldContent.IsOutdoor(zone) ? WorldContent.HasBoss(zone) && zone <= BossContent.Definitions.Length &&
                    BossContent.Definitions[zone - 1].species == Rules.ArceusId
                    ? app.catalog.arceusDungeonMusic ?? app.catalog.dungeonMusic
                    : app.catalog.dungeonMusic
                : app.catalog.Region(zone)?.music ?? app.catalog.outdoorMusic;
            desired = boss == null ? ambient : BossTrack(app.catalog, boss.State.Value, arceusFinale) ?? ambient;
            // While the current clip differs, the target volume is 0. The old track fades at 0.8
            // per second and is swapped only once nearly silent; for example, from volume 1 that
            // takes about 1.25 seconds.
            bool clipReady = this.music.clip == desired;
            float target = clipReady && desired != null ? ClientSettings.MusicVolume : 0;
            this.music.volume = Mathf.MoveTowards(this.music.volume, target,
                Time.unscaledDeltaTime * 0.8f);
            if (!clipReady && this.music.volume <= 0.001f)
            {
                this.music.Stop();
                this.music.clip = desired;
                if (desired != null)
                    this.music.Play();
            }
            effects.volume = ClientSettings.EffectsVolume;
            // Loop weather only while the shared client mirror reports an
            // authoritative active period.
            var weatherClip = WeatherClip(app.catalog, zone);
            // The zone's weather sound plays only while WeatherState reports the client's weather
            // mirror as active.
            bool weatherActive = weatherClip != null && WeatherState.IsActive(app.client.weather, zone, Rules.Now);
            // A different weather clip restarts from silence instead of continuing at the old
            // volume.
            if (rain.clip != weatherClip)
            {
                rain.Stop();
                rain.volume = 0;
                rain.clip = weatherClip;
            }
            // Weather fades at 0.5 per second towards 70% of the effects volume and stops only
            // once faded out.
            rain.volume = Mathf.MoveTowards(rain.volume,
                weatherActive ? ClientSettings.EffectsVolume * 0.7f : 0, Time.unscaledDeltaTime * 0.5f);
            if (weatherActive && !rain.isPlaying)
                rain.Play();
            if (!weatherActive && rain.volume <= 0.001f && rain.isPlaying)
                rain.Stop();
        }

        public static AudioClip WeatherClip(GameCatalog catalog, int zone)
        {
            return zone == WorldContent.Taklamakan ? catalog.sandStormSound : zone == WorldContent.Valley ? catalog.rainSound : null;
        }

        public void Play(EffectEvent effect)
        {
            var app = GameApp.Instance;
            var player = app.client?.Player;
            // Events from other zones are ignored. LevelUp, Evolve and potion events play only for
            // the player's own actor, at full volume.
            if (player == null || effect.zone != player.State.Value.zone) return;
            bool personal = effect.kind == (int)EffectKind.LevelUp || effect.kind == (int)EffectKind.Evolve || effect.kind == PotionDrink;
            if (personal && effect.target != player.NetworkObjectId)
                return;
            float distance = Vector3.Distance(player.transform.position, effect.to);
            // Other sounds are dropped beyond 35 units and scaled by 1 - distance/40. For example,
            // at 20 units the volume is 0.5 and at 35 units it is 0.125.
            if (!personal && distance > 35f) return;
            var clip = effect.kind == ChestDrop ? app.catalog.chestDropSound
                : effect.kind == GoldDrop ? app.catalog.goldDropSound
                : effect.kind == PotionDrink ? app.catalog.potionDrinkSound
                : effect.kind == (int)EffectKind.LevelUp || effect.kind == (int)EffectKind.Evolve ? app.catalog.levelUpSound : null;
            if (clip != null)
                effects.PlayOneShot(clip, personal ? 1 : Mathf.Clamp01(1 - distance / 40f));
        }
    }
}
