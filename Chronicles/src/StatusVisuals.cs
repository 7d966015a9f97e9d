/*
 * Shows status effects over an actor: an ice crystal while frozen, a camera-facing quad while
 * asleep, and a spinning ring while a return is pending. Start builds all three hidden, creating
 * its own mesh and material instances. LateUpdate toggles each one from the actor's status
 * timestamps against Rules.Now, and only when the local player is in the same zone within 75 m and
 * the actor isn't down. It also replays a telegraph effect for non-player area or Sleep casts.
 * OnDestroy frees the mesh and materials Start made.
 */
using UnityEngine;

namespace Chronicles
{
    public class StatusVisuals : MonoBehaviour
    {
        GameActor actor; GameObject ice, sleep, recall; Transform[] frost; LineRenderer iceEdges, returnRing; Material iceMaterial, sleepMaterial; Mesh iceMesh;
        void Start()
        {
            actor = GetComponent<GameActor>();
            ice = new GameObject("Iceberg de congelación"); ice.transform.SetParent(transform, false);
            Vector3[] vertices = new Vector3[13]; int[] triangles = new int[54];
            // Builds a hexagonal prism: vertices 0–5 form the base ring at y 0 and 6–11 the top
            // ring at y 0.8. Each side uses 9 indices, two triangles for the wall and one fan
            // triangle to the apex, so 6 × 9 = 54 indices. No base cap is emitted.
            for (int i = 0; i < 6; i++) { float angle = i * Mathf.PI / 3; vertices[i] = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)); vertices[i + 6] = new Vector3(Mathf.Cos(angle), .8f, Mathf.Sin(angle)); int nextIndex = (i + 1) % 6, triangle = i * 9; triangles[triangle] = i; triangles[triangle + 1] = i + 6; triangles[triangle + 2] = nextIndex; triangles[triangle + 3] = nextIndex; triangles[triangle + 4] = i + 6; triangles[triangle + 5] = nextIndex + 6; triangles[triangle + 6] = i + 6; triangles[triangle + 7] = 12; triangles[triangle + 8] = nextIndex + 6; }
            // Vertex 12 is the apex at 1.2, above the top ring.
            vertices[12] = Vector3.up * 1.2f; Mesh mesh = iceMesh = new Mesh { name = "Cristal de hielo" }; mesh.vertices = vertices; mesh.triangles = triangles; mesh.RecalculateNormals(); ice.AddComponent<MeshFilter>().sharedMesh = mesh; MeshRenderer iceRenderer = ice.AddComponent<MeshRenderer>(); iceMaterial = new Material(GameApp.Instance.catalog.effectMaterial); iceMaterial.color = new Color(.3f, .8f, 1, .3f); iceRenderer.sharedMaterial = iceMaterial;
            // Each side traces base, top, apex and top again (4 points × 6 = 24), and point 24
            // returns to vertex 0. Local space lets the edges scale with the crystal.
            iceEdges = BossBattleEffects.Line(ice.transform, "Aristas de hielo", new Color(.6f, .92f, 1, .9f), .035f, 25); iceEdges.useWorldSpace = false; int edge = 0; for (int i = 0; i < 6; i++) { iceEdges.SetPosition(edge++, vertices[i]); iceEdges.SetPosition(edge++, vertices[i + 6]); iceEdges.SetPosition(edge++, vertices[12]); iceEdges.SetPosition(edge++, vertices[i + 6]); } iceEdges.SetPosition(24, vertices[0]);
            frost = new Transform[8]; for (int i = 0; i < frost.Length; i++) frost[i] = BossBattleEffects.Piece(ice.transform, PrimitiveType.Sphere, Vector3.one * .12f, new Color(.75f, .94f, 1, .32f));
            sleep = GameObject.CreatePrimitive(PrimitiveType.Quad); sleep.name = "Sueño"; sleep.transform.SetParent(transform, false); Destroy(sleep.GetComponent<Collider>()); sleepMaterial = new Material(GameApp.Instance.catalog.effectMaterial); sleepMaterial.mainTexture = AbilityArt.Status(GameApp.Instance.catalog, 3); sleep.GetComponent<Renderer>().sharedMaterial = sleepMaterial;
            recall = new GameObject("Canalización de retorno"); recall.transform.SetParent(transform, false); returnRing = BossBattleEffects.Line(recall.transform, "Runas de retorno", new Color(.3f, 1, .9f), .055f, 65);
            ice.SetActive(false); sleep.SetActive(false); recall.SetActive(false);
        }
        void LateUpdate()
        {
            // A null ice means Start has not built the visuals yet.
            if (actor == null || !actor.IsSpawned || ice == null) return;
            ActorState state = actor.State.Value; GameActor local = GameApp.Instance.client?.Player; bool visible = local != null && local.State.Value.zone == state.zone && !state.Down && Vector3.Distance(local.transform.position, transform.position) < 75;
            ice.SetActive(visible && state.statuses.freeze > Rules.Now); sleep.SetActive(visible && state.statuses.sleep > Rules.Now); recall.SetActive(visible && state.returnUntil > Rules.Now);
            if (ice.activeSelf)
            {
                // For bounds of 1 × 2 × 1, height is 2.4 and radius is 0.6 × √2 + 0.2 ≈ 1.05.
                Bounds bounds = actor.ModelBounds; float height = bounds.size.y + .4f, radius = .6f * Mathf.Sqrt(bounds.size.x * bounds.size.x + bounds.size.z * bounds.size.z) + .2f;
                ice.transform.position = new Vector3(bounds.center.x, bounds.min.y - .08f, bounds.center.z);
                // Each frost sphere cycles its phase 0→1 about every 2.6 s and rises from 0.5 to
                // 1.5 in local units. Its size peaks at 0.22 mid-cycle and falls back to 0.08.
                ice.transform.localScale = new Vector3(radius, height, radius); for (int i = 0; i < frost.Length; i++) { float phase = Mathf.Repeat(Time.time * .38f + i * .17f, 1); frost[i].localPosition = new Vector3(Mathf.Cos(i * 2.4f + phase) * .85f, .5f + phase, Mathf.Sin(i * 2.4f + phase) * .85f); frost[i].localScale = Vector3.one * (.08f + Mathf.Sin(phase * Mathf.PI) * .14f); }
            }
            // The sleep quad bobs ±0.08 above the body. It copies the camera's rotation so it
            // faces the view.
            if (sleep.activeSelf) { sleep.transform.localPosition = Vector3.up * (EnemyVariants.BodyHeight(state) + .9f + Mathf.Sin(Time.time * 2) * .08f); sleep.transform.localScale = Vector3.one * Mathf.Sqrt(EnemyVariants.Size(state)); if (Camera.main != null) sleep.transform.rotation = Camera.main.transform.rotation; }
            // The step is π/32, so point 64 lands a full turn after point 0 and closes the loop.
            // The Sin(3·angle) term waves the ring up and down.
            if (recall.activeSelf) for (int i = 0; i < 65; i++) { float angle = i * Mathf.PI / 32 + Time.time; returnRing.SetPosition(i, transform.position + new Vector3(Mathf.Cos(angle) * 1.1f, .15f + Mathf.Sin(angle * 3 + Time.time) * .12f, Mathf.Sin(angle) * 1.1f)); }
            // This fires on every frame the cast is active. The radius is sent in hundredths, so
            // 3.5 m becomes 350.
            if (visible && !state.Player && state.attackUntil > Rules.Now && (Rules.IsArea((MoveId)state.castingMove) || state.castingMove == (int)MoveId.Sleep)) BossBattleEffects.Play(new EffectEvent { kind = (int)EffectKind.Telegraph, move = state.castingMove, source = actor.NetworkObjectId, zone = state.zone, from = actor.transform.position, to = state.attackPoint, until = state.attackUntil, amount = Mathf.RoundToInt(EnemyMoves.Radius(state, (MoveId)state.castingMove) * 100) });
        }
        void OnDestroy() { if (iceMaterial != null) Destroy(iceMaterial); if (sleepMaterial != null) Destroy(sleepMaterial); if (iceMesh != null) Destroy(iceMesh); }
    }
}
