/*
 * Draws a short-lived solar beam for an effect event as nine line renderers: one wide straight
 * core and eight thin strands spiralling around it. Play spawns the object only for a local player
 * in the event's zone within 100 m of the origin. Update then rebuilds every point each frame from
 * the elapsed time, and the object destroys itself after 1.1 s or once the local player leaves the
 * zone.
 */
using UnityEngine;

namespace Chronicles
{
    public sealed class SolarBeamEffect : MonoBehaviour
    {
        EffectEvent effect;
        LineRenderer[] beams;
        float born;
        public static void Play(EffectEvent e)
        {
            GameActor player = GameApp.Instance.client?.Player;
            if (player == null || player.State.Value.zone != e.zone || Vector3.Distance(player.transform.position, e.from) > 100f) return;
            SolarBeamEffect beam = new GameObject("Rayo Solar").AddComponent<SolarBeamEffect>(); beam.effect = e; beam.born = Time.time;
            // Index 0 is the core and the rest are strands; each line gets 49 points, matching the
            // loop bound in Update.
            beam.beams = new LineRenderer[9]; for (int i = 0; i < 9; i++) beam.beams[i] = BossBattleEffects.Line(beam.transform, "Luz solar " + i, i == 0 ? new Color(1, 1, .75f, .85f) : new Color(.6f, 1, .2f, .65f), i == 0 ? 1.5f : .12f, 49);
        }
        void Update()
        {
            // The 1.1 s lifetime is also the pulse period below, so widths reach zero just as the
            // object is destroyed.
            float age = Time.time - born; if (age > 1.1f) { Destroy(gameObject); return; }
            GameActor player = GameApp.Instance.client?.Player; if (player == null || player.State.Value.zone != effect.zone) { Destroy(gameObject); return; }
            Vector3 direction = effect.to - effect.from; direction.y = 0; direction.Normalize();
            // Scale is floored at 1. The pulse runs 0 → 1 → 0: at age 0.55 s it is sin(π/2) = 1,
            // giving a core width of 2.4 × scale.
            Vector3 sideways = Vector3.Cross(Vector3.up, direction); float scale = Mathf.Max(1, effect.scale); float pulse = Mathf.Sin(age * Mathf.PI / 1.1f);
            for (int b = 0; b < beams.Length; b++)
            {
                // These widths overwrite the widths given at creation on every frame.
                beams[b].startWidth = beams[b].endWidth = (b == 0 ? 2.4f : .10f) * scale * pulse;
                for (int i = 0; i < 49; i++)
                {
                    // Strands are offset by a quarter turn each (b·π/4), and the -age·12 term
                    // rotates the spiral over time; the core stays straight. Points run over 24 m
                    // times scale.
                    float amount = i / 48f, angle = amount * 15f - age * 12f + b * Mathf.PI / 4; Vector3 spiral = b == 0 ? Vector3.zero : (sideways * Mathf.Cos(angle) + Vector3.up * Mathf.Sin(angle)) * 1.3f * scale * pulse;
                    // Point 48 gives amount 1, so the far end sits 24 × scale along the flattened
                    // direction.
                    beams[b].SetPosition(i, effect.from + direction * amount * 24f * scale + spiral);
                }
            }
        }
    }
}
