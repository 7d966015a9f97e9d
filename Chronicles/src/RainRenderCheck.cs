using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
namespace Chronicles {
public sealed class RainRenderCheck:MonoBehaviour{
 [Serializable] sealed class Result { public bool passed,rainLoop,loopStopped,particles,restored,graySky; public float clearBrightness,rainBrightness; }
 [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] static void Initialize(){ if(GameApp.Arg("--rain-render-check")!=null&&GameApp.Instance!=null&&!GameApp.Instance.IsDedicated)new GameObject("Validación de lluvia").AddComponent<RainRenderCheck>(); }
 IEnumerator Start(){
  var folder=Path.GetFullPath(GameApp.Arg("--rain-render-check"));
  Directory.CreateDirectory(folder);
  var app=GameApp.Instance;
  while(!app.world.Built||Camera.main==null) yield return null;
  // The client and UI components are switched off and nothing here switches them back on before
  // quitting.
  app.client.enabled=false;app.GetComponent<GameUI>().enabled=false;
  var actor=new GameObject("Jugador visual de prueba").AddComponent<GameActor>();
  actor.transform.position=GameWorld.Refuge;
  actor.State.Value=new ActorState{flags=(int)ActorFlags.Player,species=15,zone=WorldContent.Valley,hp=100,maxHp=100,position=GameWorld.Refuge};
  const ulong actorId=ulong.MaxValue-5;app.actors[actorId]=actor;app.client.actorId=actorId;
  var camera=Camera.main;camera.transform.position=GameWorld.Refuge+new Vector3(8,6,-14);camera.transform.LookAt(GameWorld.Refuge+new Vector3(0,5,40));
  app.world.SetMapCapture(true,WorldContent.Valley);
  var result=new Result();
  // A single weather entry with ends 0 serves the clear phase. Setting ends 60 s ahead starts
  // rain, and setting it back to 0 ends it.
  app.client.weather=new[]{new WeatherState{zone=WorldContent.Valley}};
  app.world.ApplyAtmosphere(WorldContent.Valley,0);yield return new WaitForSecondsRealtime(1);
  result.clearBrightness=Capture(camera,folder,"clear");
  app.client.weather[0].ends=Rules.Now+60;app.world.ApplyAtmosphere(WorldContent.Valley,1);yield return new WaitForSecondsRealtime(6);
  result.rainBrightness=Capture(camera,folder,"rain");
  // LoadImage resizes the 2×2 texture to the saved frame, so the check reads exactly what was
  // written to disk.
  var visualSample=new Texture2D(2,2);visualSample.LoadImage(File.ReadAllBytes(Path.Combine(folder,"rain.png")));
  // The strip is 1180×40 pixels starting at row 650. Texture rows count from the bottom, so it
  // lies near the top of the 720-row frame.
  var skyPixels=visualSample.GetPixels(50,650,1180,40);float skyBrightness=skyPixels.Average(c=>c.grayscale);
  float skyVariation=skyPixels.Average(c=>Mathf.Max(c.r,c.g,c.b)-Mathf.Min(c.r,c.g,c.b));
  // The sky counts as gray when its mean brightness is between 0.25 and 0.8 and the average gap
  // between the strongest and weakest channel is under 0.16.
  result.graySky=skyBrightness>.25f&&skyBrightness<.8f&&skyVariation<.16f;Destroy(visualSample);
  var source=app.GetComponents<AudioSource>().FirstOrDefault(s=>s.clip==app.catalog.rainSound);result.rainLoop=source!=null&&source.loop&&source.isPlaying&&source.volume>0;
  result.particles=app.GetComponentsInChildren<ParticleSystem>().Any(p=>p.name=="Clima local"&&p.particleCount>0);
  app.client.weather[0].ends=0;app.world.ApplyAtmosphere(WorldContent.Valley,0);yield return new WaitForSecondsRealtime(6);
  float cleared=Capture(camera,folder,"restored");
  // The scene counts as restored when the cleared frame's brightness is within 0.03 of the first
  // clear frame.
  result.loopStopped=source!=null&&!source.isPlaying;result.restored=Mathf.Abs(cleared-result.clearBrightness)<.03f;
  // It also requires the rain frame to be at least 10% darker than the clear one.
  result.passed=result.rainLoop&&result.loopStopped&&result.particles&&result.restored&&result.graySky&&result.rainBrightness<result.clearBrightness*.9f;
  app.actors.Remove(actorId);app.client.actorId=ulong.MaxValue;Destroy(actor.gameObject);app.world.SetMapCapture(false,WorldContent.Valley);
  File.WriteAllText(Path.Combine(folder,"report.json"),JsonUtility.ToJson(result,true));
  Application.Quit(result.passed?0:2);
 }
 static float Capture(Camera camera,string folder,string name){
  // The current target and active texture are saved so they can be put back after the off-screen
  // render.
  RenderTexture old=camera.targetTexture,active=RenderTexture.active;var target=new RenderTexture(1280,720,24);
  camera.targetTexture=target;camera.Render();RenderTexture.active=target;
  var image=new Texture2D(1280,720,TextureFormat.RGB24,false);image.ReadPixels(new Rect(0,0,1280,720),0,0);image.Apply();
  // This is the mean grayscale of the whole frame, from 0 to 1, which the pass rules compare.
  float average=image.GetPixels().Average(c=>c.grayscale);
  File.WriteAllBytes(Path.Combine(folder,name+".png"),image.EncodeToPNG());
  camera.targetTexture=old;RenderTexture.active=active;target.Release();Destroy(target);Destroy(image);return average;
 }
}}
