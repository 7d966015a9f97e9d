/*
 * Draws a bobbing golden ring with a wider soft glow above an actor while its Auto Lazarus status
 * is active, as seen by the local player. Start creates both lines once; LateUpdate hides them
 * unless the actor is up, shares the local player's zone and is within 75 units, and otherwise
 * rewrites their points every frame.
 */
using UnityEngine;

namespace Chronicles
{
    /// <summary>Luz visible sobre el jugador protegido por Auto Lázaro.</summary>
    public sealed class AutoLazarusHalo : MonoBehaviour
    {
        GameActor actor;
        LineRenderer halo, glow;

        void Start()
        {
            actor = GetComponent<GameActor>();
            halo = BossBattleEffects.Line(transform, "AutoLázaro · halo", new Color(1, .83f, .24f, .95f), .045f, 65);
            glow = BossBattleEffects.Line(transform, "AutoLázaro · luz", new Color(1, .7f, .12f, .22f), .15f, 65);
        }

        void LateUpdate()
        {
            if (actor == null || halo == null) return;
            ActorState s = actor.State.Value;
            GameActor local = GameApp.Instance.client?.Player;
            bool visible = local != null && !s.Down && s.zone == local.State.Value.zone
                && s.statuses.autoLazarus > Rules.Now
                && Vector3.Distance(transform.position, local.transform.position) < 75f;
            halo.enabled = glow.enabled = visible;
            if (!visible) return;
            // Centered 0.4 above body height, bobbing ±0.06 at 2 rad/s.
            Vector3 center = transform.position + Vector3.up * (EnemyVariants.BodyHeight(s) + .4f)
                + Vector3.up * Mathf.Sin(Time.time * 2f) * .06f;
            // 65 points stepping π/32 span 64 steps = 2π, closing a circle of radius 0.42 that
            // both lines share.
            for (int i = 0; i < 65; i++)
            {
                float a = i * Mathf.PI / 32;
                Vector3 p = center + new Vector3(Mathf.Cos(a) * .42f, 0, Mathf.Sin(a) * .42f);
                halo.SetPosition(i, p); glow.SetPosition(i, p);
            }
        }
    }
}
