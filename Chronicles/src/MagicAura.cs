/*
 * Draws two looping magic visuals with one component. One is a green ring with rising motes around
 * an actor while its Revitalia lasts; the other is a fire tornado at an effect's target point.
 * Attach parents the aura to the actor so it follows it. Tornado places a free-standing object
 * after the same local-player, zone and 100 m checks used for spell effects. Initialize builds a
 * ring line and a particle system placed by hand, plus three spiral ribbons for the tornado.
 * LateUpdate decides each frame to show, hide or destroy, then places everything around the
 * object's position.
 */
using Unity.Netcode;
using UnityEngine;

namespace Chronicles
{
    public class MagicAura : MonoBehaviour
    {
        GameActor actor; EffectEvent storm; ParticleSystem particles; ParticleSystem.Particle[] motes;
        LineRenderer ring; LineRenderer[] ribbons; Material material; Texture2D glow; bool tornado;
        public static void Attach(GameActor target) {
            var go = new GameObject("Aura de Revitalia"); go.transform.SetParent(target.transform, false);
            // Parenting with worldPositionStays false puts the aura at the actor's own origin. The
            // aura is then moved along with the actor.
            var aura = go.AddComponent<MagicAura>(); aura.actor = target; aura.Initialize(false);
        }
        public static void Tornado(EffectEvent effect) {
            var app = GameApp.Instance; var player = app.client?.Player;
            if (app.IsProbe || player == null || player.State.Value.zone != effect.zone || Vector3.Distance(player.transform.position, effect.to) > 100f) return;
            // The tornado is not parented to the caster. It stays where the effect landed.
            var go = new GameObject("Tornado de Fuego") { transform = { position = effect.to } };
            var aura = go.AddComponent<MagicAura>(); aura.storm = effect; aura.Initialize(true);
        }
        void Initialize(bool isTornado) {
            tornado = isTornado;
            // The tornado uses 180 motes, arranged as 60 heights with three motes each; the aura
            // uses 24.
            var catalog = GameApp.Instance.catalog; int count = tornado ? 180 : 24;
            particles = gameObject.AddComponent<ParticleSystem>(); particles.Stop(true);
            var main = particles.main; main.loop = true; main.maxParticles = count;
            main.startLifetime = 1; main.simulationSpace = ParticleSystemSimulationSpace.World; main.playOnAwake = false;
            var emission = particles.emission; emission.enabled = false;
            // Silueta suave para que el aura tenga un volumen definido, sin necesitar una textura de archivo.
            glow = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++) {
                float radial = Vector2.Distance(new Vector2(x, y), new Vector2(15.5f,15.5f)) / 15.5f;
                glow.SetPixel(x, y, new Color(1, 1, 1, Mathf.Pow(Mathf.Clamp01(1 - radial), 1.25f)));
            }
            glow.Apply();
            // The tornado textures its particles from AbilityArt.Move, while the aura uses the
            // generated glow. Either way the material is a copy, destroyed in OnDestroy.
            material = new Material(catalog.effectMaterial); material.mainTexture = tornado ? AbilityArt.Move(catalog, 1) : glow;
            var rend = GetComponent<ParticleSystemRenderer>(); rend.sharedMaterial = material;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; rend.receiveShadows = false;
            motes = new ParticleSystem.Particle[count]; particles.Play();
            var ringObject = new GameObject("Anillo de aura"); ringObject.transform.SetParent(transform, false);
            ring = ringObject.AddComponent<LineRenderer>(); ring.sharedMaterial = catalog.effectMaterial;
            // The ring uses 65 points so the last one lands back on the first.
            ring.useWorldSpace = true; ring.positionCount = 65; ring.startWidth = ring.endWidth = tornado ? .07f : .055f;
            ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; ring.receiveShadows = false;
            if (tornado) {
                ribbons = new LineRenderer[3];
                for (int l = 0; l < ribbons.Length; l++) {
                    var child = new GameObject("Espiral de llamas"); child.transform.SetParent(transform, false);
                    var line = child.AddComponent<LineRenderer>(); line.sharedMaterial = GameApp.Instance.catalog.effectMaterial;
                    // Ribbons widen from 0.18 at the ground to 0.6 at the top, matching the
                    // funnel's spread.
                    line.useWorldSpace = true; line.positionCount = 129; line.startWidth = .18f; line.endWidth = .6f;
                    line.numCornerVertices = 2; line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
                    ribbons[l] = line;
                }
            }
        }
        /// <summary>
        /// Running in LateUpdate places the aura after the actor has moved this frame.
        /// </summary>
        void LateUpdate() {
            var app = GameApp.Instance; var player = app?.client?.Player;
            // With no local player, an aura is hidden but kept; a tornado ends, as when the player
            // leaves its zone.
            if (player == null) { if (tornado) { Destroy(gameObject); return; } particles.SetParticles(motes, 0); ring.enabled = false; return; }
            bool show; Vector3 center = transform.position; float height = 2.2f, radius = .8f, intensity = 1f;
            if (tornado) {
                // The tornado ends for good once its time is up. It also ends when the player or
                // caster leaves its zone, or when the caster is missing or down.
                if (Rules.Now >= storm.until || player.State.Value.zone != storm.zone || !app.actors.TryGetValue(storm.source, out var caster) || caster.State.Value.Down || caster.State.Value.zone != storm.zone) { Destroy(gameObject); return; }
                // Intensity fades in over 0.25 s from until − 4 and fades out over the last third
                // of a second. For example, 3.9 s before the end it is 0.4, and 2 s before the end
                // it is 1.
                height = 12; radius = 8; intensity = Mathf.Clamp01((float)(storm.until - Rules.Now) * 3) * Mathf.Clamp01((float)(Rules.Now - (storm.until - 4)) * 4); show = true;
            } else show = actor != null && actor.IsSpawned && !actor.State.Value.Down && actor.State.Value.revitaliaUntil > Rules.Now && player.State.Value.zone == actor.State.Value.zone && Vector3.Distance(player.transform.position, center) < 65f;
            // Setting zero particles clears any motes left from the last shown frame.
            ring.enabled = show; if (!show) { particles.SetParticles(motes, 0); return; }
            var ringColor = tornado ? new Color(1, .42f, .05f, .65f * intensity) : new Color(.35f, 1, .55f, .65f);
            ring.startColor = ring.endColor = ringColor;
            for (int i = 0; i < 65; i++) { float a = i * Mathf.PI / 32; ring.SetPosition(i, center + new Vector3(Mathf.Cos(a) * radius, .12f, Mathf.Sin(a) * radius)); }
            if (tornado) for (int l = 0; l < ribbons.Length; l++) {
                ribbons[l].startColor = new Color(1,.8f,.13f,.8f * intensity); ribbons[l].endColor = new Color(1,.25f,.02f,.25f * intensity);
                for (int i = 0; i < 129; i++) {
                    // Each ribbon turns four times on its way up, rotates at 4 rad/s and is offset
                    // a third of a turn from the others. Its radius widens from 0.6 to 6.6 m as
                    // t^0.6.
                    float t = i / 128f, angle = t * Mathf.PI * 8 + Time.time * 4 + l * Mathf.PI * 2 / 3, r = .6f + Mathf.Pow(t, .6f) * 6;
                    ribbons[l].SetPosition(i, center + new Vector3(Mathf.Cos(angle) * r, t * height, Mathf.Sin(angle) * r));
                }
            }
            for (int i = 0; i < motes.Length; i++) {
                // For the tornado, i / 3 is integer division, so each triple shares one height.
                // Each mote in a triple (i % 3) takes one ribbon's phase and rides that spiral.
                // The aura instead spreads its 24 motes around a circle that wobbles about 15 %
                // from its radius.
                float rise = Mathf.Repeat((tornado ? i / 3 / 60f : (float)i / motes.Length) + Time.time * (tornado ? .44f : .38f), 1), angle = tornado ? rise * Mathf.PI * 8 + Time.time * 4 + i % 3 * Mathf.PI * 2 / 3 : i * 2.399f + Time.time * 1.8f + rise * 10, r = tornado ? .6f + Mathf.Pow(rise, .6f) * 6 : radius * (.8f + Mathf.Sin(rise * 6) * .15f);
                motes[i].position = center + new Vector3(Mathf.Cos(angle) * r, rise * height, Mathf.Sin(angle) * r);
                // Tornado motes grow from 1.1 to 2.5 as they rise.
                motes[i].startLifetime = motes[i].remainingLifetime = 1; motes[i].startSize = tornado ? 1.1f + rise * 1.4f : .12f + Mathf.Sin(rise * Mathf.PI) * .09f;
                // Rotation follows the spiral angle, so each tornado sprite turns with its path.
                if (tornado) motes[i].rotation = -angle * Mathf.Rad2Deg - 30;
                // Alpha follows sin(riseπ), so motes fade out at both the bottom and the top of their
                // cycle.
                var color = tornado ? Color.Lerp(new Color(1, .75f, .4f), Color.white, (i % 3) / 2f) : new Color(.35f, 1, .6f); color.a = Mathf.Sin(rise * Mathf.PI) * intensity * (tornado ? .85f : .8f); motes[i].startColor = color;
            }
            particles.SetParticles(motes, motes.Length);
        }
        /// <summary>
        /// Only the material copy and the generated texture are destroyed here. The ring and
        /// ribbons are children and go with the object.
        /// </summary>
        void OnDestroy() { if (material != null) Destroy(material); if (glow != null) Destroy(glow); }
    }
}
