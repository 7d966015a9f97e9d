/*
 * Client-side presentation helpers: a camera-facing billboard, the mapping from items to icon
 * keys, textures and tints, a routine that swaps in a bundled launcher, and short-lived battle
 * visuals for world bosses. ItemArt.Key turns an item into a string whose position in Keys indexes
 * catalog.itemIcons, so the order of Keys and the order of the icon array must match.
 * LauncherClientBridge is created once after scene load on a Windows client. A coroutine then
 * copies a hash-checked bundled launcher over the installed one. LegendaryBattleEffects.Play
 * filters events by zone and distance and spawns one GameObject per effect. Initialize builds its
 * line renderers and shards, and Update animates them each frame until progress reaches 1.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using System.IO;

namespace Chronicles
{
    /// <summary>
    /// Copies the main camera's rotation after all Update calls, so the object lies parallel to the
    /// view plane every frame.
    /// </summary>
    public class WorldBillboard : MonoBehaviour
    {
        void LateUpdate()
        {
            // Camera.main is null when no camera is tagged MainCamera, and the rotation then stays
            // as it was.
            if (Camera.main != null)
                transform.rotation = Camera.main.transform.rotation;
        }
    }

    public static class ItemArt
    {
        /// <summary>
        /// Order matters: Icon uses the index into catalog.itemIcons, and the fallback in Key
        /// indexes the first five entries by the ItemKind value.
        /// </summary>
        public static readonly string[] Keys = new string[] { "potion", "antidote", "clarity", "phoenix", "material", "gold", "amulet5", "talisman5", "amulet15", "talisman15", "amulet30", "talisman30", "moss", "ancestral", "mystic_shard", "return_scroll", "awakening", "rare_candy", "speed_scroll", "speed_scroll_premium", "venusaurite", "charizardite_x", "charizardite_y", "blastoisinite", "gardevoirite", "banettite", "beedrillite", "door_to_tomorrow" };

        /// <summary>
        /// Checks run in order: specific kinds first, then mega stones through MegaContent, then
        /// accessories by a known shop SKU, then accessory rarity, and finally the kind as an index
        /// clamped to 0..4. A null item gives "gold", while an unmatched kind of value 7 clamps to
        /// 4 and gives "material".
        /// </summary>
        public static string Key(ItemData item)
        {
            if (item == null) return "gold";
            if (item.kind == ItemKind.DoorToTomorrow) return "door_to_tomorrow";
            if (MegaContent.IsStone(item.kind)) return MegaContent.Key(item.kind);
            if (item.kind == ItemKind.RareCandy) return "rare_candy";
            if (item.kind == ItemKind.SpeedScroll) return "speed_scroll";
            if (item.kind == ItemKind.PremiumSpeedScroll) return "speed_scroll_premium";
            if (item.kind == ItemKind.ReturnScroll) return "return_scroll";
            if (item.kind == ItemKind.Awakening) return "awakening";
            if (item.kind == ItemKind.MysticShard) return "mystic_shard";
            // An accessory whose shopSku is itself a key, such as "talisman15", uses that icon
            // directly; unknown SKUs fall through to the rarity choice.
            if (item.kind == ItemKind.Accessory && !string.IsNullOrEmpty(item.shopSku) && Array.IndexOf(Keys, item.shopSku) >= 0) return item.shopSku;
            // Accessory rarity 2 gives "ancestral", rarity 1 gives "amulet5" and any other rarity
            // gives "moss".
            return item.kind == ItemKind.Accessory
                ? (item.rarity == 2 ? "ancestral" : item.rarity == 1 ? "amulet5" : "moss")
                : Keys[Mathf.Clamp((int)item.kind, 0, 4)];
        }

        public static Texture2D Icon(GameCatalog catalog, ItemData item)
        {
            return Icon(catalog, Key(item));
        }

        /// <summary>
        /// Returns null when the key is not in Keys, the catalog has no icon array, or the array is
        /// shorter than the index. The catalog itself must be non-null.
        /// </summary>
        public static Texture2D Icon(GameCatalog catalog, string key)
        {
            int index = Array.IndexOf(Keys, key);
            return catalog.itemIcons == null || index < 0 || index >= catalog.itemIcons.Length ? null : catalog.itemIcons[index];
        }

        /// <summary>
        /// A null item gets a gold tint and a non-accessory gets teal. Accessories are purple at
        /// rarity 2 or more or at level 30 or more, blue at rarity 1 or level 15 or more, and green
        /// otherwise. For example, rarity 0 at level 20 gives blue.
        /// </summary>
        public static Color RarityColor(ItemData item)
        {
            if (item == null) return new Color(1f, 0.8f, 0.35f);
            if (item.kind != ItemKind.Accessory) return new Color(0.5f, 0.75f, 0.8f);
            if (item.rarity >= 2 || item.requiredLevel >= 30) return new Color(0.78f, 0.5f, 1f);
            return item.rarity == 1 || item.requiredLevel >= 15 ? new Color(0.4f, 0.7f, 1f) : new Color(0.5f, 0.85f, 0.55f);
        }
    }

    // One-time, local, hash-checked bridge that upgrades an older launcher without user
    // action; once the launcher is 2026092101 it removes itself.
    public sealed class LauncherClientBridge:MonoBehaviour{
        /// <summary>
        /// Runs once after the first scene loads. It is skipped outside the Windows standalone
        /// player, when no GameApp instance exists, and on dedicated or probe instances.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Initialize(){
            if(Application.platform!=RuntimePlatform.WindowsPlayer||GameApp.Instance==null||GameApp.Instance.IsDedicated||GameApp.Instance.IsProbe)return;
            new GameObject("Migración del launcher").AddComponent<LauncherClientBridge>();
        }
        /// <summary>
        /// Expects the game folder to be named WindowsClient, with the installed launcher in its
        /// parent and a bundled copy under Updater. It stops if either file is missing, if the
        /// installed version already reaches LauncherBundleInfo.Version, or if the bundle hash
        /// differs.
        /// </summary>
        System.Collections.IEnumerator Start(){
            string clientFolder=Path.GetFullPath(Path.Combine(Application.dataPath,".."));if(!string.Equals(Path.GetFileName(clientFolder),"WindowsClient",StringComparison.OrdinalIgnoreCase)){Destroy(gameObject);yield break;}
            string root=Path.GetDirectoryName(clientFolder);string target=Path.Combine(root,"PokemonChroniclesLauncher.exe");string bundle=Path.Combine(clientFolder,"Updater","PokemonChroniclesLauncher.exe");
            if(!File.Exists(target)||!File.Exists(bundle)||Version(target)>=LauncherBundleInfo.Version){Destroy(gameObject);yield break;}
            if(Hash(bundle)!=LauncherBundleInfo.Sha256){Debug.LogWarning("El launcher incluido no supera la comprobación de integridad.");Destroy(gameObject);yield break;}
            // The state folder beside the launcher holds the staged copy and the backup that
            // File.Replace writes.
            string state=Path.Combine(root,".updates");string stage=Path.Combine(state,"launcher-migration.exe");string backup=Path.Combine(state,"launcher-before-migration.exe");Directory.CreateDirectory(state);
            // Makes up to 20 attempts, one real-time second apart, so timeScale does not affect
            // the delay. Each attempt rechecks the version, stages a copy, verifies the copy's
            // hash and swaps it in while keeping the previous file as a backup. An IOException,
            // such as a locked file or a hash mismatch, leads to another attempt, while
            // UnauthorizedAccessException ends the loop.
            bool installed=false;for(int attempt=0;attempt<20&&!installed;attempt++){yield return new WaitForSecondsRealtime(1);try{if(Version(target)>=LauncherBundleInfo.Version)break;File.Copy(bundle,stage,true);if(Hash(stage)!=LauncherBundleInfo.Sha256)throw new IOException("Launcher copy hash mismatch");File.Replace(stage,target,backup);installed=true;Debug.Log("CHRONICLES LAUNCHER MIGRATION COMPLETE "+LauncherBundleInfo.Version);}catch(IOException){}catch(UnauthorizedAccessException){break;}}
            // Every path ends by destroying the GameObject, so the bridge lasts for one run only.
            Destroy(gameObject);
        }
        static int Version(string path){try{System.Diagnostics.FileVersionInfo info=System.Diagnostics.FileVersionInfo.GetVersionInfo(path);return checked(info.FileMajorPart*1000000+info.FileMinorPart*10000+info.FileBuildPart*100+info.FilePrivatePart);}catch{return 0;}}
        /// <summary>
        /// Produces lowercase hex without separators, the form compared against
        /// LauncherBundleInfo.Sha256.
        /// </summary>
        static string Hash(string path){using(var sha=System.Security.Cryptography.SHA256.Create())using(var stream=File.OpenRead(path))return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();}
    }

    // Battle storytelling for the world bosses.
    public class LegendaryBattleEffects:MonoBehaviour
    {
        /// <summary>
        /// Holds the last warning deadline per source actor, shared by all instances, so a repeated
        /// warning event for the same cast is dropped.
        /// </summary>
        static readonly Dictionary<ulong,double> warnings=new Dictionary<ulong,double>();
        readonly List<LineRenderer> lines=new List<LineRenderer>();
        readonly List<Transform> shards=new List<Transform>();
        /// <summary>
        /// direction is the horizontal unit vector from the source to the target, and side is its
        /// perpendicular on the ground; both feed the line, crescent and dart layouts.
        /// </summary>
        EffectEvent effect;LegendaryContent.Spell spell;float born,duration;Color color;Vector3 direction,side;
        ParticleSystem glowSystem;ParticleSystem.Particle[] motes;Material glowMaterial;Texture2D glowTexture;
        Mesh iceMesh;
        /// <summary>
        /// Dimension fields and apex changes are always handled here, while warnings and impacts
        /// are handled only when LegendaryContent.IsNew accepts the move.
        /// </summary>
        public static bool Handles(EffectEvent data){return data.kind==EffectEvent.DimensionField||data.kind==EffectEvent.ApexChange||((data.kind==EffectEvent.LegendaryWarning||data.kind==EffectEvent.BossImpact)&&LegendaryContent.IsNew((MoveId)data.move));}
        public static void Play(EffectEvent data)
        {
            GameApp app=GameApp.Instance;GameActor local=app?.client?.Player;
            // Plays only when the local player is in the event's zone and within 125 units of the
            // target point; probe instances skip it.
            if(app==null||app.IsProbe||local==null||local.State.Value.zone!=data.zone||Vector3.Distance(local.transform.position,data.to)>125f)return;
            if(data.kind==EffectEvent.LegendaryWarning)
            {
                // Include the cast deadline: the next legendary queued inside this boss's
                // delay reuses the source id but needs its own distinct warning.
                if(warnings.TryGetValue(data.source,out double end)&&end==data.until)return;
                warnings[data.source]=data.until;
            }
            GameObject obj=new GameObject("Magia legendaria");
            obj.AddComponent<LegendaryBattleEffects>().Initialize(data);
        }
        /// <summary>
        /// Delegates creation to BossBattleEffects.Line with the current color, so color must be
        /// set first. It also registers the line for the per-frame tint in Update.
        /// </summary>
        LineRenderer Line(string name,int points,float width)
        {LineRenderer line=BossBattleEffects.Line(transform,name,color,width,points);lines.Add(line);return line;}
        void Initialize(EffectEvent data)
        {
            effect=data;spell=LegendaryContent.Get((MoveId)data.move);born=Time.time;
            // A warning lasts until the server deadline, with at least 0.05 s. An apex change
            // lasts 2 s, a dimension field 4 s and anything else 1.8 s.
            duration=data.kind==EffectEvent.LegendaryWarning?Mathf.Max(.05f,(float)(data.until-Rules.Now)):data.kind==EffectEvent.ApexChange?2f:data.kind==EffectEvent.DimensionField?4f:1.8f;
            // Without a spell, an apex change picks one of six colors by amount clamped to 1..6,
            // so amount 3 takes the third entry. Other cases default to violet.
            color=spell!=null?spell.color:(data.kind==EffectEvent.ApexChange?new Color[]{new Color(1,.3f,.05f),new Color(.3f,.8f,1),new Color(.1f,.45f,1),new Color(1,.85f,.1f),new Color(.8f,.6f,.25f),new Color(.7f,.25f,1)}[Mathf.Clamp(data.amount-1,0,5)]:new Color(.75f,.15f,1));
            // The vector is flattened onto the ground plane. A near-zero length falls back to
            // world forward so that normalizing stays defined.
            direction=data.to-data.from;direction.y=0;if(direction.sqrMagnitude<.001f)direction=Vector3.forward;direction.Normalize();side=Vector3.Cross(Vector3.up,direction);
            if(data.kind==EffectEvent.LegendaryWarning)
            {
                // Dense enough to be oriented at a glance.
                Line("Zona de peligro",spell.line?5:97,.2f);
                return;
            }
            if(data.kind==EffectEvent.DimensionField||data.kind==EffectEvent.ApexChange)
            {
                // Builds five loops of 97 points with widths from 0.13 up to 0.33.
                for(int i=0;i<5;i++)Line(data.kind==EffectEvent.DimensionField?"Brecha dimensional":"Cambio de tipo",97,.13f+i*.05f);
                return;
            }
            // Adds the particle glow only for spells with radius 16 or more, or for Thunder.
            if(spell.radius>=16||spell.id==MoveId.Thunder)PrepareGlow();
            if(spell.id==MoveId.ElectroCataclysm||spell.id==MoveId.Thunder)
            {
                // Lines alternate wide and thin, and each pair i/2 shares one path in Update.
                // Thunder gets 18 lines (9 bolts) and ElectroCataclysm gets 64 lines (32 bolts).
                for(int i=0;i<(spell.id==MoveId.Thunder?18:64);i++)Line("Rayo descendente",12,i%2==0?.27f:.065f);
                return;
            }
            if(spell.line)
            {
                if(spell.id==MoveId.SpacialRend)for(int i=0;i<4;i++)Line("Corte del espacio",49,.22f+i*.12f);
                else for(int i=0;i<7;i++)Line("Haz penetrante",33,i==0?spell.radius*.75f:.12f);
                return;
            }
            if(spell.id==MoveId.LunarBlade){Line("Cuchilla lunar",49,.45f);return;}
            // Area spells (radius above 0) get four shock rings and point spells get two.
            int rings=spell.radius>0?4:2;for(int i=0;i<rings;i++)Line("Onda de impacto",97,.15f+i*.14f);
            // Shard counts are 24 for IceCataclysm, none for other spells with radius 16 or more,
            // 32 for NeedleBarrage and 16 for the rest.
            int count=spell.id==MoveId.IceCataclysm?24:spell.radius>=16?0:spell.id==MoveId.NeedleBarrage?32:16;
            for(int i=0;i<count;i++)
            {
                // This scale applies only to the primitive shards; ice shards get their scale
                // every frame in Update.
                Vector3 scale=spell.id==MoveId.IceCataclysm?new Vector3(.5f,3,.5f):spell.id==MoveId.NeedleBarrage?new Vector3(.06f,.06f,1.2f):Vector3.one*.7f;
                if(spell.id==MoveId.IceCataclysm)
                {
                    // One shared asymmetric crystal; each shard transform is scaled
                    // independently to keep the per-shard height variation.
                    if(iceMesh==null)
                    {
                        // The apex sits at height 1, a short point sits below, and four rim
                        // vertices sit at 0.4. Eight triangles form a double pyramid colored per
                        // vertex.
                        iceMesh=new Mesh{name="Hielo legendario facetado"};
                        iceMesh.vertices=new[]{Vector3.up,new Vector3(0,-.3f,0),Vector3.left*.4f,Vector3.forward*.4f,Vector3.right*.4f,Vector3.back*.4f};
                        iceMesh.triangles=new[]{0,3,2,0,4,3,0,5,4,0,2,5,1,2,3,1,3,4,1,4,5,1,5,2};
                        iceMesh.colors=new[]{Color.white,new Color(.05f,.15f,.5f),new Color(.2f,.6f,1),new Color(.8f,1,1),new Color(.12f,.4f,.8f),new Color(.5f,.85f,1)};
                        iceMesh.RecalculateNormals();
                    }
                    GameObject shard=new GameObject("Cristal de hielo legendario");shard.transform.SetParent(transform);
                    shard.AddComponent<MeshFilter>().sharedMesh=iceMesh;
                    // The catalog material is shared and is not destroyed here; only the mesh
                    // belongs to this effect.
                    shard.AddComponent<MeshRenderer>().sharedMaterial=GameApp.Instance.catalog.effectMaterial;
                    shards.Add(shard.transform);
                }
                else shards.Add(BossBattleEffects.Piece(transform,spell.id==MoveId.NeedleBarrage?PrimitiveType.Cube:PrimitiveType.Sphere,scale,color));
            }
        }
        /// <summary>
        /// The particle system has emission off and loop off, and DrawGlow writes all 144 particles
        /// directly each frame. The texture's alpha is (1−d)² at normalized distance d from the
        /// center at 15.5, so the center gives 1 and the edge gives 0. The material copy and the
        /// texture belong to this effect and are freed in OnDestroy.
        /// </summary>
        void PrepareGlow()
        {
            // A single-material impact glow that neither casts nor receives shadows.
            glowSystem=gameObject.AddComponent<ParticleSystem>();glowSystem.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            var main=glowSystem.main;main.loop=false;main.playOnAwake=false;main.maxParticles=144;
            main.simulationSpace=ParticleSystemSimulationSpace.World;
            var emission=glowSystem.emission;emission.enabled=false;
            motes=new ParticleSystem.Particle[144];
            glowTexture=new Texture2D(32,32,TextureFormat.RGBA32,false);
            glowTexture.wrapMode=TextureWrapMode.Clamp;
            for(int y=0;y<32;y++)for(int x=0;x<32;x++)
            {
                float distance=Vector2.Distance(new Vector2(x,y),new Vector2(15.5f,15.5f))/15.5f;
                glowTexture.SetPixel(x,y,new Color(1,1,1,Mathf.Pow(Mathf.Clamp01(1-distance),2)));
            }
            glowTexture.Apply();
            glowMaterial=new Material(GameApp.Instance.catalog.effectMaterial);
            glowMaterial.mainTexture=glowTexture;
            ParticleSystemRenderer renderer=glowSystem.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial=glowMaterial;
            renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows=false;glowSystem.Play();
        }
        void DrawGlow(float progress)
        {
            // alphaScale stays at 1 until progress reaches 0.5, then falls to 0 at 1; the disc
            // radius is at least 2.
            if(glowSystem==null)return;bool heat=spell.id==MoveId.PyroCataclysm;bool spark=spell.id==MoveId.ElectroCataclysm||spell.id==MoveId.Thunder;float alphaScale=Mathf.Clamp01((1-progress)*2);float radius=Mathf.Max(2,spell.radius);
            for(int i=0;i<motes.Length;i++)
            {
                // Steps of about 2.399 rad (the golden angle) with radius growing as sqrt(u)
                // spread the motes evenly over a disc. Even and odd motes turn in opposite
                // directions.
                float u=(i+.5f)/motes.Length;float angle=i*2.399f+progress*(i%2==0?1:-1);
                // The disc reaches its full radius after the first third of the effect.
                float distance=radius*Mathf.Sqrt(u)*Mathf.Clamp01(progress*3);
                float wave=spark?.1f:Mathf.Sin(progress*Mathf.PI)*(heat?10:6)*(1-u*.7f);
                Color c=heat?Color.Lerp(new Color(1,.12f,.01f),new Color(1,.94f,.4f),i%3==0?.9f:.4f):Color.Lerp(color,Color.white,i%3==0?.9f:.45f);
                c.a=alphaScale*(spark?.8f:.9f);
                motes[i].position=effect.to+new Vector3(Mathf.Cos(angle)*distance,wave+i%4*.35f,Mathf.Sin(angle)*distance);
                motes[i].startColor=c;
                motes[i].startSize=(spark?1.1f:heat?4.5f:2.4f)*alphaScale*(.7f+u*.5f);
                // Lifetime is reset to 1 every frame, so particles stay alive between SetParticles
                // calls.
                motes[i].startLifetime=motes[i].remainingLifetime=1;
            }
            glowSystem.SetParticles(motes,motes.Length);
        }
        void Update()
        {
            float age=Time.time-born;float p=age/duration;GameApp app=GameApp.Instance;GameActor local=app?.client?.Player;
            // The effect ends when progress reaches 1, or when the local player is gone or in
            // another zone.
            if(p>=1||local==null||local.State.Value.zone!=effect.zone){Destroy(gameObject);return;}
            DrawGlow(p);
            if(effect.kind==EffectEvent.LegendaryWarning)
            {
                // Disappear as soon as the boss is down or the delayed legendary has been
                // resolved on the server.
                if(!app.actors.TryGetValue(effect.source,out GameActor boss)||boss.State.Value.Down||boss.State.Value.attackUntil<effect.until-.01){Destroy(gameObject);return;}
            }
            // Warnings pulse alpha between 0.45 and 0.95 at 14 rad/s, while other effects fade
            // from 1 to 0.15.
            foreach(LineRenderer line in lines)line.startColor=line.endColor=new Color(color.r,color.g,color.b,effect.kind==EffectEvent.LegendaryWarning?.7f+.25f*Mathf.Sin(age*14):1-p*.85f);
            if(effect.kind==EffectEvent.LegendaryWarning)
            {
                if(spell.line)
                {
                    // Line spells show a five-point outline of the affected strip.
                    Vector3 start=effect.from;start.y=effect.to.y+.12f;Vector3 end=start+direction*spell.range;Vector3 offset=side*spell.radius;
                    // The strip is spell.range long and twice the radius wide, and repeating the
                    // first corner closes the outline.
                    lines[0].SetPositions(new[]{start-offset,start+offset,end+offset,end-offset,start-offset});
                }
                else Ring(lines[0],effect.to+Vector3.up*.12f,spell.radius,0);
                return;
            }
            if(effect.kind==EffectEvent.DimensionField||effect.kind==EffectEvent.ApexChange)
            {
                // Each line traces a full loop, since j*π/48 covers 0..2π over 97 points, and
                // neighbouring lines turn in opposite directions. The width factor w swells and
                // shrinks with sin(pπ).
                for(int ring=0;ring<lines.Count;ring++)for(int j=0;j<97;j++)
                {
                    float a=j*Mathf.PI/48+age*(ring%2==0?2:-2),w=Mathf.Sin(p*Mathf.PI);
                    Vector3 point=effect.kind==EffectEvent.DimensionField?new Vector3(Mathf.Cos(a)*(3+ring*.2f)*w,5+Mathf.Sin(a)*(6+ring*.3f),Mathf.Sin(a*3+age*4)*.25f):new Vector3(Mathf.Cos(a)*(4+ring*.5f)*w,1+ring*1.5f+Mathf.Sin(a*3+age*3),Mathf.Sin(a)*(4+ring*.5f)*w);
                    lines[ring].SetPosition(j,effect.to+point);
                }
                return;
            }
            if(spell.id==MoveId.ElectroCataclysm||spell.id==MoveId.Thunder)
            {
                // Blink the bolt geometry instead of its whole GameObject.
                for(int i=0;i<lines.Count;i++)
                {
                    // Both lines of a bolt share one flash phase, offset by k*0.137, and are
                    // visible for 62% of each quarter-second cycle.
                    int k=i/2;float flash=Mathf.Repeat(age*4+k*.137f,1);lines[i].enabled=flash<.62f;
                    if(i%2==1)lines[i].startColor=lines[i].endColor=new Color(1,1,.92f,1-p*.7f);
                    // Bolts land on a golden-angle spiral within spell.radius; lines.Count/2 is
                    // the bolt count.
                    float angle=k*2.399f;float distance=spell.radius*Mathf.Sqrt((k+.5f)/(lines.Count/2));
                    Vector3 ground=effect.to+new Vector3(Mathf.Cos(angle)*distance,0,Mathf.Sin(angle)*distance);
                    for(int j=0;j<12;j++)
                    {
                        // The top point starts 23 units up, the jitter shrinks toward the ground,
                        // and the last point sits exactly on the ground.
                        float n=j/11f;Vector3 jitter=new Vector3(Mathf.Sin(k*3+j*19+age*70),0,Mathf.Cos(j*23+age*50))*(j==11?0:1-n)*1.6f;
                        lines[i].SetPosition(j,ground+Vector3.up*(1-n)*23+jitter);
                    }
                }
                return;
            }
            if(spell.line)
            {
                Vector3 start=effect.from+Vector3.up*1.2f;
                if(spell.id==MoveId.SpacialRend)
                {
                    // The crescent covers the full range by p ≈ 0.56.
                    Vector3 moving=start+direction*spell.range*Mathf.Clamp01(p*1.8f);
                    for(int ring=0;ring<lines.Count;ring++)Crescent(lines[ring],moving,spell.radius+ring*.25f,p,ring*.1f);
                }
                else for(int ring=0;ring<lines.Count;ring++)for(int j=0;j<33;j++)
                {
                    float s=j/32f,a=s*25-age*10+ring*Mathf.PI/3,rx=ring==0?0:spell.radius*.7f*Mathf.Sin(p*Mathf.PI);
                    lines[ring].SetPosition(j,start+direction*spell.range*s+(side*Mathf.Cos(a)+Vector3.up*Mathf.Sin(a))*rx);
                }
                return;
            }
            // A single crescent travels from the source to the target during the first half of the
            // effect.
            if(spell.id==MoveId.LunarBlade){Crescent(lines[0],Vector3.Lerp(effect.from,effect.to,Mathf.Clamp01(p*2)),2,p,0);return;}
            // Area spells center on the target. Point spells travel from the source to the target
            // over the first third with a fixed radius of 1.8.
            float radius=spell.radius>0?spell.radius:1.8f;Vector3 center=spell.radius>0?effect.to:Vector3.Lerp(effect.from,effect.to,Mathf.Clamp01(p*3));
            // Each ring expands a little slower than the one before it (factor 3 − 0.4·ring) and
            // rises with sin(pπ).
            for(int ring=0;ring<lines.Count;ring++)Ring(lines[ring],center+Vector3.up*(.2f+ring*.6f*Mathf.Sin(p*Mathf.PI)),radius*Mathf.Clamp01(p*(3-ring*.4f)),age+ring);
            for(int i=0;i<shards.Count;i++)
            {
                float a=i*2.399f;float d=radius*Mathf.Sqrt((i+.5f)/shards.Count)*Mathf.Clamp01(p*3);
                if(spell.id==MoveId.NeedleBarrage||spell.id==MoveId.VenomDarts)
                {
                    // Needles and darts fly along the path, each one 0.025 of progress behind the
                    // previous, weaving sideways by up to 0.8.
                    shards[i].position=Vector3.Lerp(effect.from,effect.to,Mathf.Clamp01(p*3-i*.025f))+side*Mathf.Sin(i*2.3f)*.8f;
                    shards[i].rotation=Quaternion.LookRotation(direction);
                }
                else
                {
                    shards[i].position=center+new Vector3(Mathf.Cos(a)*d,Mathf.Sin(p*Mathf.PI)*(spell.radius>=16?3+i%5:1.5f),Mathf.Sin(a)*d);
                    if(spell.id==MoveId.IceCataclysm)
                    {
                        shards[i].rotation=Quaternion.Euler(Mathf.Sin(a)*35,a*Mathf.Rad2Deg,Mathf.Cos(a)*35);
                        // This scale replaces the one set at creation: heights run from 4 to 7 by
                        // index and grow and shrink with sin(pπ).
                        shards[i].localScale=new Vector3(1.1f,4+i%4,1.1f)*Mathf.Sin(p*Mathf.PI);
                    }
                    else shards[i].localScale=Vector3.one*(.3f+Mathf.Sin(p*Mathf.PI)*(spell.id==MoveId.PyroCataclysm?3:1.3f));
                }
            }
        }
        /// <summary>
        /// Draws an arc of ±0.72π in the side/up plane, bowed along direction by cos(a)*0.7 plus
        /// offset. It relies on side and direction, so Initialize must have run first.
        /// </summary>
        void Crescent(LineRenderer line,Vector3 center,float radius,float progress,float offset)
        {
            for(int i=0;i<line.positionCount;i++){float a=-Mathf.PI*.72f+i/(line.positionCount-1f)*Mathf.PI*1.44f;line.SetPosition(i,center+side*Mathf.Sin(a)*radius+Vector3.up*Mathf.Cos(a)*radius+direction*(Mathf.Cos(a)*.7f+offset));}
        }
        /// <summary>
        /// Draws a horizontal circle whose first and last points coincide, closing the loop; phase
        /// spins it.
        /// </summary>
        static void Ring(LineRenderer line,Vector3 center,float radius,float phase)
        {for(int i=0;i<line.positionCount;i++){float a=i/(line.positionCount-1f)*Mathf.PI*2+phase;line.SetPosition(i,center+new Vector3(Mathf.Cos(a)*radius,0,Mathf.Sin(a)*radius));}}
        /// <summary>
        /// Frees only the assets created at runtime; the shared catalog material is left alone.
        /// </summary>
        void OnDestroy()
        {
            if(glowMaterial!=null)Destroy(glowMaterial);
            if(glowTexture!=null)Destroy(glowTexture);
            if(iceMesh!=null)Destroy(iceMesh);
        }
    }
}
