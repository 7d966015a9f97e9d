/*
 * Draws a client-side fire charge around an actor. Play filters the effect event by the local
 * player's zone and distance, then creates a host object whose Initialize builds seven flame
 * lines, a translucent core sphere, five trails and two particle systems, all sized from the
 * actor's body height. Each frame LateUpdate moves the rig onto the actor and bends the flame
 * lines around the dash direction while the charge lasts. Once the event's end time passes or the
 * actor is down, it switches every part off. The object destroys itself when its lifetime runs out
 * or the actor is gone, and the flames, trails and particles share one lazily built material.
 */
using UnityEngine;

namespace Chronicles
{
    /// Visual único del Envite Ígneo: un bólido al frente y una estela de fuego
    /// persistente que muere cuando termina o se consume la carga.
    public sealed class FireDashVisual : MonoBehaviour
    {
        /// <summary>
        /// The event this visual was built for: its from and to set the flame direction, and until
        /// decides when sustaining stops.
        /// </summary>
        private EffectEvent effect;
        private GameActor actor;
        /// <summary>
        /// Local Time.time at Initialize, used only for lifetime and animation phase; the charge's
        /// end is checked separately against Rules.Now.
        /// </summary>
        private float started;
        private float lifetime;
        private float height;
        private float radius;
        private LineRenderer[] flames;
        private TrailRenderer[] trails;
        private Transform core;
        private ParticleSystem embers;
        private ParticleSystem fire;

        /// <summary>
        /// Built on first use and cached in a static field, so every FireDashVisual shares one
        /// texture and material.
        /// </summary>
        private static Material flameMaterial;
        private static Material FlameMaterial()
        {
            if (flameMaterial != null) return flameMaterial;
            const int W = 64;
            const int H = 64;
            var texture = new Texture2D(W, H, TextureFormat.RGBA32, false)
            {
                name = "Llama suave procedural",
                wrapMode = TextureWrapMode.Clamp
            };
            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    // Texture rows run along the flame's length, from row 0 to row 63, and columns
                    // run across its width, mapped to -1..1.
                    float longitudinal = y / (float)(H - 1);
                    float lateral = x / (float)(W - 1) * 2f - 1f;
                    // Half-width shrinks from 0.9 at row 0 to 0.08 at row 63, so the flame tapers
                    // toward the far end of the texture.
                    float width = 0.08f + 0.82f * (1f - longitudinal);
                    // Alpha is a Gaussian across the width times a sine along the length, so both
                    // ends fade to zero; at the centre of row 32 alpha is about 1.
                    float alpha = Mathf.Exp(-lateral * lateral / (width * width) * 3f)
                        * Mathf.Pow(Mathf.Sin(longitudinal * Mathf.PI), 0.7f);
                    // Colour fades from yellow (1, 0.9, 0.25) at row 0 to deep red (1, 0.12, 0) at
                    // row 63.
                    texture.SetPixel(x, y, new Color(1f, Mathf.Lerp(0.9f, 0.12f, longitudinal),
                        Mathf.Lerp(0.25f, 0f, longitudinal), alpha));
                }
            }
            // Pixels written by SetPixel reach the GPU only after Apply.
            texture.Apply();

            // The catalog material is copied so that setting this texture leaves the catalog
            // material, which the core sphere also uses, unchanged.
            flameMaterial = new Material(GameApp.Instance.catalog.effectMaterial);
            flameMaterial.mainTexture = texture;
            return flameMaterial;
        }

        public static void Play(EffectEvent e)
        {
            GameApp app = GameApp.Instance;
            var player = app.client?.Player;
            // Probe instances, clients without a player, players in another zone and players more
            // than 100 units from the dash start get no visual.
            if (app.IsProbe || player == null || player.State.Value.zone != e.zone ||
                Vector3.Distance(player.transform.position, e.from) > 100f)
                return;
            GameObject effectObject = new GameObject("Envite Ígneo · bólido y estela");
            effectObject.AddComponent<FireDashVisual>().Initialize(e);
        }

        public void Initialize(EffectEvent e)
        {
            effect = e;
            started = Time.time;
            // Remaining charge time is clamped to 0.2..1 s and 0.65 s of fade-out is added: 0.5 s
            // left gives a lifetime of 1.15 s, and an event already past gives 0.85 s.
            float realRemaining = Mathf.Clamp((float)(e.until - Rules.Now), 0.2f, 1f);
            lifetime = realRemaining + 0.65f;
            // On a miss, actor stays null, and LateUpdate then destroys the visual on its first
            // frame.
            GameApp.Instance.actors.TryGetValue(e.source, out actor);
            height = actor != null ? EnemyVariants.BodyHeight(actor.State.Value) : 2.4f;
            // With the default height of 2.4 the radius is 1.032; bodies shorter than about 1.51
            // units use the 0.65 floor.
            radius = Mathf.Max(0.65f, height * 0.43f);
            transform.position = e.from + Vector3.up * height * 0.48f;

            flames = new LineRenderer[7];
            for (int i = 0; i < flames.Length; i++)
            {
                // LateUpdate writes indices 0 to 40 on each line, so this 41 and that loop must
                // stay in step.
                flames[i] = BossBattleEffects.Line(transform, "Lengua de fuego",
                    new Color(1f, 0.7f, 0.15f, 0.65f), 0.4f, 41);
                flames[i].sharedMaterial = FlameMaterial();
            }

            core = GameObject.CreatePrimitive(PrimitiveType.Sphere).transform;
            core.name = "Fuego transparente";
            // Removing the collider leaves the sphere purely visual.
            Destroy(core.GetComponent<Collider>());
            core.SetParent(transform, false);
            core.localScale = new Vector3(radius * 1.9f, height * 0.85f, radius * 1.9f);
            var coreRenderer = core.GetComponent<Renderer>();
            coreRenderer.sharedMaterial = GameApp.Instance.catalog.effectMaterial;
            // A property block tints this renderer alone without touching the shared catalog
            // material.
            var coreProperties = new MaterialPropertyBlock();
            coreProperties.SetColor("_Color", new Color(1f, 0.4f, 0.03f, 0.085f));
            coreRenderer.SetPropertyBlock(coreProperties);
            coreRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            coreRenderer.receiveShadows = false;

            trails = new TrailRenderer[5];
            for (int i = 0; i < trails.Length; i++)
            {
                var trailObject = new GameObject("Estela persistente " + i);
                trailObject.transform.SetParent(transform, false);
                // With radius 1.032 the trails sit at x = -0.70, -0.35, 0, 0.35 and 0.70, and the
                // odd-numbered ones are raised by 13% of the height.
                trailObject.transform.localPosition = new Vector3((i - 2) * radius * 0.34f,
                    (i % 2) * height * 0.13f, 0f);
                var trail = trailObject.AddComponent<TrailRenderer>();
                trail.sharedMaterial = FlameMaterial();
                trail.time = 0.7f;
                trail.minVertexDistance = 0.06f;
                // Index 2 is the centre trail, as wide as the body radius and more yellow than the
                // outer four.
                trail.startWidth = i == 2 ? radius : 0.32f;
                trail.endWidth = 0.015f;
                trail.startColor = i == 2
                    ? new Color(1f, 0.8f, 0.08f, 0.75f)
                    : new Color(1f, 0.18f, 0.01f, 0.8f);
                trail.endColor = new Color(0.8f, 0.03f, 0f, 0f);
                trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                trail.receiveShadows = false;
                trail.numCornerVertices = 4;
                trails[i] = trail;
            }

            var emberObject = new GameObject("Chispas de la carga");
            emberObject.transform.SetParent(transform, false);
            embers = emberObject.AddComponent<ParticleSystem>();
            var emberMain = embers.main;
            emberMain.loop = true;
            emberMain.startLifetime = 0.55f;
            emberMain.startSpeed = 1.3f;
            emberMain.startSize = 0.12f;
            emberMain.startColor = new Color(1f, 0.65f, 0.05f, 0.9f);
            // World simulation leaves sparks behind as the charge moves, whereas the body flames
            // below simulate locally and travel with the actor.
            emberMain.simulationSpace = ParticleSystemSimulationSpace.World;
            emberMain.maxParticles = 140;
            // A negative gravity modifier makes the particles drift upward.
            emberMain.gravityModifier = -0.12f;
            var emberEmission = embers.emission;
            emberEmission.rateOverTime = 85f;
            var emberShape = embers.shape;
            emberShape.shapeType = ParticleSystemShapeType.Sphere;
            emberShape.radius = radius * 0.75f;
            embers.GetComponent<ParticleSystemRenderer>().sharedMaterial = FlameMaterial();

            var fireObject = new GameObject("Llamas sobre el cuerpo");
            fireObject.transform.SetParent(transform, false);
            fire = fireObject.AddComponent<ParticleSystem>();
            var fireMain = fire.main;
            fireMain.loop = true;
            fireMain.startLifetime = 0.4f;
            fireMain.startSpeed = 0.65f;
            fireMain.startSize = new ParticleSystem.MinMaxCurve(0.5f, 1.05f);
            fireMain.startColor = new Color(1f, 1f, 1f, 0.65f);
            fireMain.simulationSpace = ParticleSystemSimulationSpace.Local;
            fireMain.maxParticles = 90;
            fireMain.gravityModifier = -0.1f;
            var fireEmission = fire.emission;
            fireEmission.rateOverTime = 150f;
            var fireShape = fire.shape;
            fireShape.shapeType = ParticleSystemShapeType.Sphere;
            fireShape.radius = radius * 0.9f;
            // A thickness of 0.15 spawns the flames in the outer shell of the sphere rather than
            // throughout it.
            fireShape.radiusThickness = 0.15f;
            var fireColor = fire.colorOverLifetime;
            fireColor.enabled = true;
            var gradient = new Gradient();
            // Alpha rises from 0 to 0.7 in the first fifth of a particle's life and falls to 0 by
            // the end, while the colour shifts from white to orange.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.4f, 0.04f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.7f, 0.2f), new GradientAlphaKey(0f, 1f) });
            fireColor.color = gradient;
            fire.GetComponent<ParticleSystemRenderer>().sharedMaterial = FlameMaterial();
        }

        private void LateUpdate()
        {
            // Unity's null comparison also catches an actor whose object has been destroyed.
            if (actor == null || Time.time - started >= lifetime)
            {
                Destroy(gameObject);
                return;
            }

            // The rig follows the actor's current position, not the event's endpoints.
            transform.position = actor.transform.position + Vector3.up * height * 0.48f;
            float t = Time.time - started;
            // The charge holds while game time is before the event's until and the actor is not
            // down.
            bool sustaining = Rules.Now < effect.until && !actor.State.Value.Down;
            // Turning off emitting stops new trail points, but drawn segments keep fading for
            // their 0.7 s, which the extra 0.65 s of lifetime roughly covers.
            foreach (var trail in trails) trail.emitting = sustaining;
            // StopEmitting lets live particles finish their lifetimes; checking isEmitting issues
            // the stop only once.
            if (!sustaining && embers.isEmitting)
                embers.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            if (!sustaining && fire.isEmitting)
                fire.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            core.gameObject.SetActive(sustaining);
            for (int f = 0; f < flames.Length; f++)
            {
                var flame = flames[f];
                flame.enabled = sustaining;
                if (!sustaining) continue;
                // forward points along the dash direction, flattened to the ground plane; if from and
                // to share x and z it becomes zero and the flames collapse to the centre.
                Vector3 forward = effect.to - effect.from;
                forward.y = 0f;
                forward.Normalize();
                Vector3 side = Vector3.Cross(Vector3.up, forward);
                // The seven flames are spaced 2π/7 (about 0.9 rad) around the dash axis and all
                // rotate at 3 rad/s.
                float phase = f * Mathf.PI * 2f / flames.Length + t * 3f;
                for (int i = 0; i < 41; i++)
                {
                    float unit = i / 40f;
                    float arc = unit * Mathf.PI;
                    // The radius wobbles by ±15% at a fast rate that differs per point and per
                    // flame, so the flame edge flickers.
                    float r = radius * (1f + 0.15f * Mathf.Sin(i * 0.7f + t * 23f + f));
                    // At i = 0 the point is r ahead along forward, at i = 20 it lies 0.9 behind
                    // and out on the ring set by phase, and at i = 40 it is r + 1.8 behind, so
                    // each line arcs from a tip in front, over the body, to a tail.
                    Vector3 point = forward * (Mathf.Cos(arc) * r - unit * 1.8f) +
                        (side * Mathf.Cos(phase) * r + Vector3.up * Mathf.Sin(phase) * height * 0.52f) * Mathf.Sin(arc);
                    flame.SetPosition(i, transform.position + point);
                }
            }
        }
    }
}
