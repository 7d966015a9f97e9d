/*
 * Draws speed-buff and burn visuals around an actor. Start creates local-space child lines and
 * trails. LateUpdate rebuilds them each frame from the actor's state and measured movement, once
 * the local player shares the zone within 65 m and the actor isn't down. Speed shows as three
 * spinning wind rings with trails, and burning as nine rising flame lines. Visibility from the
 * previous frame is kept so trails are cleared after the effect reappears.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Chronicles
{
    public sealed class TravelAndBurnEffects : MonoBehaviour
    {
        GameActor actor; LineRenderer[] wind, embers; TrailRenderer[] trails; Vector3 previous; bool wasVisible; float visualRadius, nextBounds;
        LineRenderer Line(string name, int count, float width)
        {
            // The width tapers to 12 % at the end, and local space makes the points follow the
            // actor.
            GameObject child = new GameObject(name); child.transform.SetParent(transform, false); LineRenderer line = child.AddComponent<LineRenderer>(); line.sharedMaterial = GameApp.Instance.catalog.effectMaterial; line.useWorldSpace = false; line.positionCount = count; line.startWidth = width; line.endWidth = width * .12f; line.numCapVertices = 3; line.shadowCastingMode = ShadowCastingMode.Off; line.receiveShadows = false; return line;
        }
        void Start()
        {
            actor = GetComponent<GameActor>(); previous = transform.position; wind = new LineRenderer[3]; embers = new LineRenderer[9]; trails = new TrailRenderer[3];
            // Trails start not emitting; LateUpdate turns them on and sets their lifetime.
            for (int i = 0; i < wind.Length; i++) { wind[i] = Line("Corriente de velocidad", 21, .07f); GameObject child = new GameObject("Estela de velocidad"); child.transform.SetParent(transform, false); TrailRenderer trail = child.AddComponent<TrailRenderer>(); trail.sharedMaterial = GameApp.Instance.catalog.effectMaterial; trail.time = .35f; trail.minVertexDistance = .08f; trail.startWidth = .11f; trail.endWidth = 0; trail.emitting = false; trail.shadowCastingMode = ShadowCastingMode.Off; trail.receiveShadows = false; trails[i] = trail; }
            for (int i = 0; i < embers.Length; i++) embers[i] = Line("Llama de quemadura", 9, .13f);
        }
        void LateUpdate()
        {
            if (actor == null) return; ActorState state = actor.State.Value; GameActor local = GameApp.Instance?.client?.Player;
            bool visible = actor.IsSpawned && local != null && !state.Down && state.zone == local.State.Value.zone && Vector3.Distance(local.transform.position, transform.position) < 65;
            // Moves under about 5.5 mm per frame count as standing still. Moves of 10 m or more
            // are treated as jumps, not movement.
            Vector3 delta = transform.position - previous; previous = transform.position; bool moving = delta.sqrMagnitude > .000030f && delta.sqrMagnitude < 100;
            bool swift = visible && state.speedBuffUntil > Rules.Now; float height = EnemyVariants.BodyHeight(state), time = Time.time;
            // Model bounds are resampled every 0.5 s. The half-width is capped at 0.8 × body
            // height, then padded by 0.2.
            if (visible && time >= nextBounds) { nextBounds = time + .5f; Bounds bounds = actor.ModelBounds; visualRadius = Mathf.Min(Mathf.Max(bounds.extents.x, bounds.extents.z), height * .8f) + .2f; }
            // The radius never falls below 0.55. Tier 2 switches the wind from cyan to violet.
            float radius = Mathf.Max(.55f, Mathf.Max(EnemyVariants.Radius(state), visualRadius)); Color windColor = state.speedBuffTier == 2 ? new Color(.75f, .6f, 1, .7f) : new Color(.3f, .95f, 1, .55f);
            for (int ring = 0; ring < wind.Length; ring++)
            {
                LineRenderer line = wind[ring]; line.enabled = swift; line.startColor = windColor; line.endColor = new Color(windColor.r, windColor.g, windColor.b, 0);
                // The rings are offset by a third of a turn each. Every line spans an arc of 20 ×
                // 0.045 = 0.9 rad and spins at 5 rad/s while moving, 2 otherwise.
                if (swift) for (int i = 0; i < 21; i++) { float angle = time * (moving ? 5 : 2) + ring * Mathf.PI * 2 / 3 + i * .045f; line.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius * 1.3f, .2f + ring * height * .25f + Mathf.Sin(angle) * .15f, Mathf.Sin(angle) * radius * 1.3f)); }
                // Trails sit at −radius, 0 and +radius across the actor. They are cleared on buff
                // loss, after re-entry into view, or after a jump, so no streak spans the gap.
                TrailRenderer trail = trails[ring]; trail.transform.localPosition = new Vector3((ring - 1) * radius, height * (.3f + ring * .18f), 0); trail.startColor = windColor; trail.endColor = new Color(windColor.r, windColor.g, windColor.b, 0); trail.time = state.speedBuffTier == 2 ? .48f : .3f; trail.emitting = swift && moving; if (!swift || !wasVisible || delta.sqrMagnitude > 100) trail.Clear();
            }
            bool burning = visible && state.statuses.burn > Rules.Now;
            for (int flame = 0; flame < embers.Length; flame++)
            {
                // Flames are spread around the circle by a fixed angle step. Each one loops its
                // rise about every 1.1 s with staggered phases.
                LineRenderer line = embers[flame]; line.enabled = burning; if (!burning) continue; float rise = Mathf.Repeat(time * .9f + flame * .117f, 1), angle = flame * 2.399f; Vector3 start = new Vector3(Mathf.Cos(angle) * radius, rise * height * .7f, Mathf.Sin(angle) * radius);
                // The alpha rises and falls with the cycle, peaking at 0.85 halfway.
                line.startColor = new Color(1, .7f, .08f, Mathf.Sin(rise * Mathf.PI) * .85f); line.endColor = new Color(1, .15f, .02f, 0);
                // Each flame climbs at least 0.4 and wiggles sideways as it rises.
                for (int point = 0; point < 9; point++) { float amount = point / 8f; line.SetPosition(point, start + new Vector3(Mathf.Sin(amount * 7 + time * 6 + flame) * .12f, amount * Mathf.Max(.4f, height * .35f), Mathf.Cos(amount * 6 + flame) * .08f)); }
            }
            // Stored last, so the next frame's trail clearing sees this frame's visibility.
            wasVisible = visible;
        }
    }
}
