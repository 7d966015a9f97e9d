/*
 * Tracks per-zone weather cycles and draws them for the local player. WeatherState is a small
 * serializable timer for each zone. Its Advance method alternates a calm wait with a fixed-length
 * weather spell and reports each change, and IsActive tells whether an outdoor zone has a live
 * spell. WeatherPresentation reads the client's copy of those states every frame and fades an
 * intensity value toward on or off. It builds one particle system near the player and reshapes it
 * to match the zone.
 */
using System;
using UnityEngine;

namespace Chronicles
{
    [Serializable]
    public sealed class WeatherState
    {
        public int zone;
        /// <summary>
        /// ends is the time the current spell stops, or 0 while calm. next is when the next spell
        /// may begin, or 0 until Advance first runs.
        /// </summary>
        public double ends;
        public double next;

        /// <summary>
        /// Because ends is reset to 0 between spells, this is false for any positive now.
        /// </summary>
        public bool Active(double now) { return ends > now; }

        /// <summary>
        /// Returns false for indoor zones or a null array, skips null entries, and returns true at
        /// the first entry for this zone with a live spell.
        /// </summary>
        public static bool IsActive(WeatherState[] states, int zone, double now)
        {
            if (!WorldContent.IsOutdoor(zone) || states == null) { return false; }
            foreach (WeatherState state in states)
            {
                if (state != null && state.zone == zone && state.Active(now)) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Meant to be called repeatedly with the current time, and returns true whenever it
        /// changed a field. The first call only schedules a calm. After that, a spell that has
        /// reached ends is closed and a new calm is scheduled, and a calm that has reached next
        /// starts a spell. Calls in between change nothing.
        /// </summary>
        public bool Advance(double now, float roll)
        {
            if (next == 0) { next = now + Calm(roll); return true; }
            if (ends > 0 && now >= ends) { ends = 0; next = now + Calm(roll); return true; }
            // A spell lasts 300. For example, next = 1000 and now = 1005 give ends = 1305, and the
            // spell stays active until now reaches 1305.
            if (ends == 0 && now >= next) { ends = now + 300; return true; }
            return false;
        }

        /// <summary>
        /// Clamps roll to 0..1, so a calm lasts 1200 to 2100. A roll of 0.5 gives 1200 + 450 =
        /// 1650.
        /// </summary>
        public static double Calm(float roll) { return 1200 + 900 * Math.Max(0f, Math.Min(1f, roll)); }

        /// <summary>
        /// Any zone other than the two listed gets the default label.
        /// </summary>
        public static string Name(int zone)
        {
            switch (zone)
            {
                case WorldContent.Taklamakan: return "Tormenta de arena";
                case WorldContent.Karakoram: return "Nevada";
                default: return "Lluvia";
            }
        }
    }

    /// <summary>Cosmetic effect owned only by the local client.</summary>
    public sealed class WeatherPresentation : MonoBehaviour
    {
        private ParticleSystem particles;
        /// <summary>
        /// The zone that the particle settings were last built for. The starting value -1 forces a
        /// build on the first visible frame.
        /// </summary>
        private int shown = -1;
        /// <summary>
        /// Fade level from 0 to 1 that scales the emission rate.
        /// </summary>
        private float intensity;
        /// <summary>
        /// The material and texture are created at runtime and released in OnDestroy.
        /// </summary>
        private Material material;
        private Texture2D texture;

        /// <summary>
        /// Builds the particle child lazily, the first time weather needs drawing. Particles spawn
        /// from a flat 48 by 48 box and stay in world space, so they do not move along with the
        /// emitter when it follows the player. The material is a copy, so the catalog asset is left
        /// unchanged.
        /// </summary>
        private void Create()
        {
            GameObject child = new GameObject("Clima local");
            child.transform.SetParent(transform, false);
            particles = child.AddComponent<ParticleSystem>();
            // Stops the newly added system so it does not emit before it is configured.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = particles.main;
            main.playOnAwake = false;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 1800;
            main.startSpeed = 0;
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(48, 1, 48);
            ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            material = new Material(GameApp.Instance.catalog.effectMaterial);
            texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // The 32 by 32 texture is a soft dot with alpha (1 - d)^2, where d is the
                    // distance from the centre divided by 15.5. Pixel (15,15) has d of about 0.046
                    // and alpha of about 0.91. Pixel (0,15) has d just over 1, so its alpha is 0.
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 15.5f)) / 15.5f;
                    texture.SetPixel(x, y, new Color(1, 1, 1, Mathf.Pow(Mathf.Clamp01(1 - d), 2)));
                }
            }
            texture.Apply();
            material.mainTexture = texture;
            renderer.sharedMaterial = material;
        }

        private void LateUpdate()
        {
            GameApp app = GameApp.Instance;
            GameActor player = app?.client?.Player;
            // Drawing happens only on a client, not on dedicated or probe instances.
            if (app == null || app.IsDedicated || app.IsProbe) { return; }
            // -1 means there is no player.
            int zone = player != null ? player.State.Value.zone : -1;
            bool weatherActive = false;
            if (player != null && WorldContent.IsOutdoor(zone) && app.client.weather != null)
            {
                foreach (WeatherState state in app.client.weather)
                {
                    if (state.zone == zone && state.Active(Rules.Now)) { weatherActive = true; }
                }
            }
            // Moves by 0.25 per second, so a full fade in or out takes four seconds.
            intensity = Mathf.MoveTowards(intensity, weatherActive ? 1 : 0, Time.deltaTime * 0.25f);
            if (intensity <= 0)
            {
                // StopEmitting lets particles already in the air finish instead of vanishing.
                if (particles != null) { particles.Stop(true, ParticleSystemStopBehavior.StopEmitting); }
                return;
            }
            if (particles == null) { Create(); }
            // Rebuilds the look and motion only when the zone changes. It clears old particles so
            // that grains from one zone do not keep flying in the next. Taklamakan gets large
            // grains drifting sideways, Karakoram gets slow falling flakes, and other zones get
            // fast-falling drops that are drawn as stretched streaks only in Valley.
            if (shown != zone)
            {
                particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                shown = zone;
                ParticleSystem.MainModule main = particles.main;
                main.startLifetime = zone == WorldContent.Taklamakan ? 5 : zone == WorldContent.Karakoram ? 8 : 1.2f;
                main.startSize = zone == WorldContent.Taklamakan ? 0.9f : zone == WorldContent.Karakoram ? 0.16f : 0.065f;
                main.startColor = zone == WorldContent.Taklamakan ? new Color(.8f, .6f, .32f, .22f) : zone == WorldContent.Karakoram ? new Color(.9f, .95f, 1, .8f) : new Color(.65f, .82f, 1, .45f);
                ParticleSystem.VelocityOverLifetimeModule velocity = particles.velocityOverLifetime;
                velocity.enabled = true;
                velocity.space = ParticleSystemSimulationSpace.World;
                velocity.x = zone == WorldContent.Taklamakan ? 8 : 1;
                velocity.y = zone == WorldContent.Taklamakan ? -1 : zone == WorldContent.Karakoram ? -2 : -27;
                velocity.z = zone == WorldContent.Taklamakan ? 4 : 0;
                ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
                renderer.renderMode = zone == WorldContent.Valley ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
                renderer.lengthScale = 5;
                renderer.velocityScale = 0.08f;
            }
            // The emitter follows the player, 5 units above in Taklamakan and 18 elsewhere. If
            // there is no player while the effect fades out, it sits on this object.
            particles.transform.position = player != null ? player.transform.position + Vector3.up * (zone == WorldContent.Taklamakan ? 5 : 18) : transform.position;
            ParticleSystem.EmissionModule emission = particles.emission;
            // The rate scales with the fade. For example, Valley at intensity 0.5 emits 1100 × 0.5
            // = 550 per second.
            emission.rateOverTime = (zone == WorldContent.Karakoram ? 180 : zone == WorldContent.Valley ? 1100 : 130) * intensity;
            if (!particles.isPlaying) { particles.Play(); }
        }

        /// <summary>
        /// Destroying the GameObject does not free the runtime-made material and texture, so they
        /// are destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            if (material != null) { Destroy(material); }
            if (texture != null) { Destroy(texture); }
        }
    }
}
