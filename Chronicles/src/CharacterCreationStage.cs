/*
 * Builds an off-screen portrait rig for each starter species. Each model is placed far below the
 * world 30 units apart, scaled to fit, and moved to layer 31. Its own orthographic camera and
 * point light there render it into the RenderTexture in views at the starter's index. Initialize
 * runs once with the catalog, and OnDestroy frees the textures.
 */
using UnityEngine;

namespace Chronicles;

public sealed class CharacterCreationStage : MonoBehaviour
{
    /// <summary>
    /// A slot stays null when its starter has no prefab or no renderers.
    /// </summary>
    public readonly RenderTexture[] views = new RenderTexture[6];

    public void Initialize(GameCatalog catalog)
    {
        for (int i = 0; i < Rules.Starters.Length; i++)
        {
            int species = Rules.Starters[i];
            GameObject stage = new($"Vista de {Rules.Name(species)}");
            stage.transform.SetParent(transform, false); stage.transform.position = new(i * 30, -1200, 0);
            GameObject prefab = catalog.Pokemon(species); if (prefab == null) continue;
            GameObject model = Object.Instantiate(prefab, stage.transform);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.Euler(0, 155, 0);
            Renderer[] rs = model.GetComponentsInChildren<Renderer>();
            if (rs.Length == 0) continue;
            Bounds bounds = rs[0].bounds; foreach (Renderer r in rs) bounds.Encapsulate(r.bounds);
            // Fits the larger of height and width to 2 units, with sizes floored at .1; a model 4
            // tall and 1 wide gets min(.5, 2) = .5.
            float scale = Mathf.Min(2f / Mathf.Max(.1f, bounds.size.y), 2 / Mathf.Max(.1f, bounds.size.x));
            // Measured before scaling, while the model sits at the stage origin, so scaling the
            // offset moves the bounds centre back onto the origin, and Vector3.up lifts it to
            // where the camera aims.
            Vector3 pivotOffset = bounds.center - stage.transform.position;
            model.transform.localScale *= scale;
            model.transform.localPosition = -pivotOffset * scale + Vector3.up;
            // Layer 31 matches the camera and light culling masks below, so each rig lights and
            // films only these models.
            foreach (var transform in model.GetComponentsInChildren<Transform>(true)) transform.gameObject.layer = 31;
            foreach (var collider in model.GetComponentsInChildren<Collider>()) collider.enabled = false;
            foreach (var renderer in rs) { renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false; }
            Animator animator = model.GetComponentInChildren<Animator>();
            // AlwaysAnimate keeps the idle playing though the model is only seen through the
            // render texture; Rebind applies the new controller before Play.
            if (animator != null) { animator.runtimeAnimatorController = catalog.AnimationController(species); animator.applyRootMotion = false; animator.cullingMode = AnimatorCullingMode.AlwaysAnimate; animator.Rebind(); animator.Play("bd_wait00", 0, 0); }

            GameObject camObj = new("Cámara de retrato"); camObj.transform.SetParent(stage.transform, false);
            // Aims at one unit above the stage origin, the height where the model's centre was
            // placed.
            camObj.transform.localPosition = new(0, 1.3f, -5); camObj.transform.LookAt(stage.transform.position + Vector3.up);
            // An orthographic size of 1.35 shows 2.7 units vertically, leaving a margin around the
            // 2-unit fit.
            Camera cam = camObj.AddComponent<Camera>(); cam.cullingMask = 1 << 31; cam.orthographic = true; cam.orthographicSize = 1.35f;
            cam.nearClipPlane = .1f; cam.farClipPlane = 10; cam.clearFlags = CameraClearFlags.SolidColor; cam.backgroundColor = new(.045f, .09f, .11f, 1);
            // The low depth makes these cameras render before cameras with higher depth; each
            // texture is 320 by 272 with a 16-bit depth buffer.
            cam.allowHDR = false; cam.allowMSAA = false; cam.depth = -10; views[i] = new(320, 272, 16, RenderTextureFormat.ARGB32){ name = $"Inicial {species}" };
            views[i].Create(); cam.targetTexture = views[i];
            Light light = new GameObject("Luz del retrato").AddComponent<Light>(); light.transform.SetParent(stage.transform,false); light.type=LightType.Point;
            light.transform.localPosition = new(-2, 4, -3); light.range = 10; light.intensity = 2.5f; light.cullingMask = 1 << 31; light.shadows = LightShadows.None;
        }
    }

    private void OnDestroy()
    {
        // Release frees the GPU memory and Destroy removes the texture object itself.
        foreach (var view in views) if (view != null) { view.Release(); Destroy(view); }
    }
}
