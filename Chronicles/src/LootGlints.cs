/*
 * Builds a looping particle emitter of small gold motes under the given transform, configures its
 * modules, starts it and returns its GameObject for the caller to toggle or destroy.
 */
using UnityEngine;
namespace Chronicles {
/// <summary>Subtle, client-only motes around loot.</summary>
public static class LootGlints {
 public static GameObject Create(Transform parent) {
  GameObject go = new("Brillos dorados del cofre"); go.transform.SetParent(parent, false); go.transform.localPosition = Vector3.up * .35f;
  // Halts and clears the new system so its modules are set up before any particle emits; Play at
  // the end restarts it.
  ParticleSystem ps = go.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
  var main = ps.main; main.loop = true; main.startLifetime = new ParticleSystem.MinMaxCurve(1.4f,2.2f);
  main.startSpeed = new ParticleSystem.MinMaxCurve(.35f,.65f); main.startSize = new ParticleSystem.MinMaxCurve(.035f,.08f);
  main.startColor = new Color(1,.78f,.2f,.9f); main.maxParticles = 32; main.simulationSpace = ParticleSystemSimulationSpace.Local;
  var emission = ps.emission; emission.rateOverTime = 9f; var shape = ps.shape;
  // A thin box rotated -90 degrees on X, so motes start spread across the top of the loot.
  shape.shapeType = ParticleSystemShapeType.Box; shape.scale = new Vector3(.75f,.1f,.55f); shape.rotation = new Vector3(-90,0,0);
  // Constant upward drift added to each mote's start speed.
  var vel = ps.velocityOverLifetime; vel.enabled = true; vel.space = ParticleSystemSimulationSpace.Local; vel.y = .45f;
  var col = ps.colorOverLifetime; col.enabled = true;
  // Gold with a little white at the highlights.
  var gradient = new Gradient();
  gradient.SetKeys(new[] { new GradientColorKey(new Color(1,.65f,.12f),0), new GradientColorKey(new Color(1,.94f,.6f),.5f), new GradientColorKey(new Color(1,.72f,.25f),1) },
   new[] { new GradientAlphaKey(0,0), new GradientAlphaKey(.9f,.15f), new GradientAlphaKey(0,1) });
  col.color = gradient;
  // Size eases from full to zero over each mote's life.
  var size = ps.sizeOverLifetime; size.enabled = true; size.size = new ParticleSystem.MinMaxCurve(1, AnimationCurve.EaseInOut(0,1,1,0));
  // Uses the catalog's shared effect material and neither casts nor receives shadows.
  var renderer = ps.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial = GameApp.Instance.catalog.effectMaterial; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
  ps.Play(); return go;
 }
}
}
