/*
 * Runs an offline rendering check when the --render-check folder argument is given on a
 * non-dedicated instance. After the scene loads, a spawned component's coroutine waits for a built
 * world and a main camera, then hides the GUI. It places the camera at seven fixed views: two of
 * the valley refuge, the other two refuges, dungeon 7's centre and a room in dungeons 8 and 14.
 * Each view is rendered offscreen at 1280x720, saved as a PNG and scanned for near-magenta pixels.
 * A JSON report is written, and the app quits with code 0 on a pass or 2 on a failure.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace Chronicles
{
    /// <summary>
    /// Rendering QA: waits until the world is built, then writes fixed camera
    /// captures and a report.
    /// </summary>
    public class WorldRenderCheck : MonoBehaviour
    {
        /// <summary>
        /// JsonUtility writes these public fields. The pixel counts accumulate over all captures,
        /// while displayMode, width and height keep the last capture's values.
        /// </summary>
        [Serializable]
        class Report
        {
            public string graphicsApi;
            public string gpu;
            public string displayMode;
            public int width;
            public int height;
            public int captures;
            public int magentaPixels;
            public int totalPixels;
            public bool passed;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Initialize()
        {
            if(GameApp.Arg("--render-check")==null||GameApp.Instance==null||GameApp.Instance.IsDedicated)return;
            new GameObject("Offline render check").AddComponent<WorldRenderCheck>();
        }

        IEnumerator Start()
        {
            // The folder is resolved to an absolute path and created before any waiting starts.
            string folder=Path.GetFullPath(GameApp.Arg("--render-check"));Directory.CreateDirectory(folder);
            GameApp app=GameApp.Instance;
            while(!app.world.Built||Camera.main==null)yield return null;
            app.GetComponent<GameUI>().enabled=false;
            Report report=new Report{graphicsApi=SystemInfo.graphicsDeviceType.ToString(),gpu=SystemInfo.graphicsDeviceName};
            Camera camera=Camera.main;
            Vector3 north=WorldContent.Refuge(WorldContent.Karakoram),desert=WorldContent.Refuge(WorldContent.Taklamakan);
            // Origins, targets and zones are parallel arrays indexed by view. The loop runs to
            // origins.Length, so all three must keep the same length.
            Vector3[] origins={GameWorld.Refuge+new Vector3(8,9,-14),GameWorld.Refuge+new Vector3(5,55,-10),north+new Vector3(15,10,-20),desert+new Vector3(15,10,-20),
                WorldContent.Dungeon(7).Center+new Vector3(0,18,-55),WorldContent.Dungeon(8).Point(WorldContent.Dungeon(8).rooms[2],0)+new Vector3(0,6,-12),WorldContent.Dungeon(14).Point(WorldContent.Dungeon(14).rooms[2],0)+new Vector3(0,6,-12)};
            Vector3[] targets={GameWorld.Refuge+new Vector3(0,0,30),GameWorld.Refuge+new Vector3(0,0,160),north+new Vector3(0,0,30),desert+new Vector3(0,0,30),
                WorldContent.Dungeon(7).Center+Vector3.up*3,WorldContent.Dungeon(8).Point(WorldContent.Dungeon(8).rooms[2],0)+Vector3.up*2,WorldContent.Dungeon(14).Point(WorldContent.Dungeon(14).rooms[2],0)+Vector3.up*2};
            int[] zones={WorldContent.Valley,WorldContent.Valley,WorldContent.Karakoram,WorldContent.Taklamakan,7,8,14};
            for(int view=0;view<origins.Length;view++)
            {
                app.world.SetMapCapture(true,zones[view]);bool outdoors=WorldContent.IsOutdoor(zones[view]);
                RenderSettings.fogColor=outdoors?new Color(.65f,.78f,.8f):new Color(.055f,.065f,.1f);
                RenderSettings.ambientSkyColor=outdoors?new Color(.64f,.75f,.85f):new Color(.28f,.3f,.38f);
                RenderSettings.ambientEquatorColor=outdoors?new Color(.48f,.55f,.45f):new Color(.19f,.22f,.3f);
                RenderSettings.ambientGroundColor=outdoors?new Color(.25f,.3f,.22f):new Color(.12f,.14f,.2f);
                camera.clearFlags=outdoors?CameraClearFlags.Skybox:CameraClearFlags.SolidColor;
                camera.backgroundColor=RenderSettings.fogColor;
                camera.transform.position=origins[view];camera.transform.LookAt(targets[view]);
                // The realtime wait lets the scene settle whatever the timeScale is. End of frame
                // is awaited before pixels are read.
                yield return new WaitForSecondsRealtime(2f);
                yield return new WaitForEndOfFrame();
                report.displayMode=Screen.fullScreenMode.ToString();report.width=Screen.width;report.height=Screen.height;
                // The camera's target and the active texture are saved so they can be restored
                // afterwards and on-screen rendering carries on.
                RenderTexture target=new RenderTexture(1280,720,24,RenderTextureFormat.ARGB32),oldTarget=camera.targetTexture,oldActive=RenderTexture.active;
                camera.targetTexture=target;camera.Render();RenderTexture.active=target;
                Texture2D image=new Texture2D(1280,720,TextureFormat.RGB24,false);
                // ReadPixels copies from RenderTexture.active, which is why the target was made
                // active first.
                image.ReadPixels(new Rect(0,0,1280,720),0,0);image.Apply();
                camera.targetTexture=oldTarget;RenderTexture.active=oldActive;target.Release();Destroy(target);
                Color32[] pixels=image.GetPixels32();report.totalPixels+=pixels.Length;
                // A pixel counts when red and blue are both above 220 and green is below 35.
                foreach(Color32 pixel in pixels)if(pixel.r>220&&pixel.b>220&&pixel.g<35)report.magentaPixels++;
                File.WriteAllBytes(Path.Combine(folder,$"terrain-{view}.png"),image.EncodeToPNG());Destroy(image);report.captures++;
            }
            app.world.SetMapCapture(false,WorldContent.Valley);
            // Seven captures of 921,600 pixels give 6,451,200 pixels, so at most 6,451 matching
            // pixels are allowed for a pass.
            report.passed=report.captures==origins.Length&&report.magentaPixels<report.totalPixels*.001f;
            File.WriteAllText(Path.Combine(folder,"report.json"),JsonUtility.ToJson(report,true));
            Debug.Log(report.passed?"WORLD RENDER CHECK PASSED":"WORLD RENDER CHECK FAILED");
            Application.Quit(report.passed?0:2);
        }
    }
}
