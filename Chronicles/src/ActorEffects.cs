/*
 * Draws client-side indicators on a networked actor from its replicated ActorState: rising poison
 * bubbles, a camera-facing confusion spiral, three spinning coraza rings and a ground ring when
 * the actor is the local target. Start builds every object once as a child of the actor and
 * attaches the aura, travel and burn, Auto Lazarus and revival guard components. LateUpdate then
 * rewrites visibility and points each frame. Nothing shows unless the local player shares the zone
 * and is within 65 units, and all but the target ring also hide while the actor is down.
 */
using UnityEngine;

namespace Chronicles
{
    /// <summary>Indicadores dibujados sobre el modelo autorizado: veneno y confusión.</summary>
    public class ActorEffects : MonoBehaviour
    {
        GameActor actor;
        Transform[] bubbles;
        LineRenderer spiral, selection;
        LineRenderer[] armor;
        Material material;

        void Start()
        {
            actor = GetComponent<GameActor>();
            material = GameApp.Instance.catalog.effectMaterial;
            bubbles = new Transform[10];
            for (int i = 0; i < bubbles.Length; i++)
            {
                var b = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                b.name = "Burbuja de veneno";
                // Without the collider, bubbles stay out of physics and raycasts.
                Destroy(b.GetComponent<Collider>());
                b.transform.SetParent(transform);
                b.transform.localScale = Vector3.one * 0.13f;
                var r = b.GetComponent<Renderer>(); r.sharedMaterial = material;
                // A property block tints each bubble purple while all of them share one material.
                var block = new MaterialPropertyBlock();
                block.SetColor("_Color", new Color(.7f, .24f, .9f, .8f)); r.SetPropertyBlock(block);
                bubbles[i] = b.transform;
            }
            spiral = Line("Espiral de confusión", new Color(1, .85f, .18f), .06f, 80);
            MagicAura.Attach(actor);
            gameObject.AddComponent<TravelAndBurnEffects>();
            gameObject.AddComponent<AutoLazarusHalo>();
            gameObject.AddComponent<RevivalGuardVisual>();
            selection = Line("Objetivo", new Color(1, .78f, .28f), .055f, 49);
            armor = new LineRenderer[3];
            for (int i = 0; i < armor.Length; i++)
                armor[i] = Line("Coraza · barrera " + i, new Color(.3f, .85f, 1, .5f), .04f, 49);
        }
        LineRenderer Line(string name, Color color, float width, int count)
        {
            var o = new GameObject(name); o.transform.SetParent(transform, false);
            // Local-space points make each line follow the actor, so LateUpdate only writes
            // offsets.
            var l = o.AddComponent<LineRenderer>(); l.sharedMaterial = material; l.useWorldSpace = false;
            l.startWidth = l.endWidth = width; l.positionCount = count;
            l.startColor = l.endColor = color; l.numCapVertices = 4; l.numCornerVertices = 4;
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; l.receiveShadows = false;
            return l;
        }
        void LateUpdate()
        {
            // Waits until the network object has spawned and its state can be read.
            if (actor == null || !actor.IsSpawned) return;
            ActorState s = actor.State.Value; float size = EnemyVariants.Size(s), h = EnemyVariants.BodyHeight(s);
            GameActor local = GameApp.Instance.client?.Player;
            bool near = local != null && local.State.Value.zone == s.zone && Vector3.Distance(local.transform.position, transform.position) < 65f;
            bool poison = near && !s.Down && s.poisonUntil > Rules.Now;
            for (int a = 0; a < armor.Length; a++)
            {
                LineRenderer barrier = armor[a];
                barrier.enabled = near && !s.Down && s.statuses.coraza > Rules.Now;
                if (!barrier.enabled) continue;
                // Rings sit 0.25 beyond the actor radius but at least 0.6 out, reaching 65% of
                // body height vertically.
                float rx = Mathf.Max(0.6f, EnemyVariants.Radius(s) + .25f), ry = h * .65f;
                // Alpha pulses between 0.2 and 0.4.
                Color c = new Color(.25f, .85f, 1, .3f + Mathf.Sin(Time.time * 2f) * .1f);
                barrier.startColor = barrier.endColor = c;
                for (int i = 0; i < 49; i++)
                {
                    // 49 points stepping π/24 give 48 steps = 2π, so the last point meets the
                    // first and closes the ring; the 0.3 rad/s term spins it.
                    float t = i * Mathf.PI / 24 + Time.time * .3f;
                    // Ring 0 lies flat at mid-height, ring 1 stands in the local XY plane, and
                    // ring 2 uses cosine for both x and z, tilting it between the other two.
                    barrier.SetPosition(i, new Vector3(Mathf.Cos(t) * rx,
                        a == 0 ? h * .5f : h * .5f + Mathf.Sin(t) * ry,
                        a == 1 ? 0 : a == 0 ? Mathf.Sin(t) * rx : Mathf.Cos(t) * rx));
                }
            }
            for (int i = 0; i < bubbles.Length; i++)
            {
                var b = bubbles[i]; b.gameObject.SetActive(poison);
                if (!poison) continue;
                // Each bubble cycles life 0 to 1 about every 1.8 seconds (rate 0.55), staggered by
                // 0.17 per index; the 2.4 rad step spreads them around the body.
                float life = Mathf.Repeat(Time.time * .55f + i * .17f, 1f), angle = i * 2.4f + Mathf.Sin(life * Mathf.PI * 4) * .5f;
                // Bubbles rise from the feet to one unit above body height while drifting outward
                // from 0.45 to 0.65 times size.
                b.localPosition = new Vector3(Mathf.Cos(angle) * (.45f + life * .2f) * size, life * (h + 1f),
                    Mathf.Sin(angle) * (.45f + life * .2f) * size);
                // Scale grows from 0.09 to 0.19 at mid-life and shrinks back, multiplied by the
                // square root of size.
                b.localScale = Vector3.one * (.09f + Mathf.Sin(life * Mathf.PI) * .1f) * Mathf.Sqrt(size);
            }
            bool confused = near && !s.Down && s.confuseUntil > Rules.Now;
            spiral.enabled = confused;
            if (confused)
            {
                spiral.transform.localPosition = Vector3.up * (h + .75f);
                // Copying the camera's world rotation keeps the spiral facing the viewer whatever
                // the actor's heading.
                if (Camera.main != null) spiral.transform.rotation = Camera.main.transform.rotation;
                spiral.startWidth = spiral.endWidth = .085f * Mathf.Sqrt(size);
                for (int i = 0; i < 80; i++)
                {
                    // 80 points over 5π make two and a half turns, radius growing from 0.08 to
                    // 0.53 times sqrt(size), spinning at 1.5 rad/s.
                    float u = i / 79f, a = u * Mathf.PI * 5f + Time.time * 1.5f, r = (.08f + u * .45f) * Mathf.Sqrt(size);
                    spiral.SetPosition(i, new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, 0));
                }
            }
            // client is dereferenced only after near is true, which already required it and its
            // Player to exist; this ring ignores Down.
            selection.enabled = near && GameApp.Instance.client.targetId == actor.NetworkObjectId;
            if (selection.enabled)
                for (int i = 0; i < 49; i++)
                {
                    // Radius is 0.35 beyond the actor radius with a minimum of 1, lifted 0.08 off
                    // the ground.
                    float a = i * Mathf.PI / 24, r = Mathf.Max(1f, EnemyVariants.Radius(s) + .35f);
                    selection.SetPosition(i, new Vector3(Mathf.Sin(a) * r, .08f, Mathf.Cos(a) * r));
                }
        }
    }
}
