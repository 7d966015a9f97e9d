/*
 * Holds the static world data: three outdoor regions placed side by side in world space and
 * nineteen dungeons, each tied to one region. Zone ids share one integer space: 0, 100 and 200 are
 * the outdoor regions and 1 to 19 index Dungeons. Query methods map any zone to its parent region,
 * name and required level, and NormalizeAccess uses them to repair a character's zone and refuge.
 * GroundHeight mixes Perlin noise with flattening near roads, refuges and gates and a raised rim
 * at region edges. It takes road distances from RoadDistance, which builds each region's road
 * segments once and keeps them in roadSegments.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Chronicles
{
    public static class WorldContent
    {
        public const int Valley = 0;
        public const int Karakoram = 100;
        public const int Taklamakan = 200;
        public const int WorldVersion = 2;

        static Vector2 P(float x,float z){return new Vector2(x,z);}
        /// <summary>
        /// Reads the flat list as x,z pairs; a trailing odd value is dropped because Length/2
        /// truncates.
        /// </summary>
        static Vector2[] Rooms(params float[] points){var result=new Vector2[points.Length/2];for(int i=0;i<result.Length;i++)result[i]=P(points[i*2],points[i*2+1]);return result;}
        /// <summary>
        /// The level argument is used only for Valley dungeons. Karakoram dungeons get
        /// 120+(id-8)*12, so id 8 gives 120 and id 13 gives 180. Taklamakan dungeons get
        /// 220+(id-14)*12, so id 14 gives 220 and id 19 gives 280. Species follow the region, and a
        /// null branches becomes an empty array.
        /// </summary>
        static DungeonDefinition D(int id,int region,string name,Vector2 entrance,int level,int style,bool boss,Vector2[] rooms,Vector2 chamber,int[] branches=null)=>new(id,region,name,entrance,region==Taklamakan?(220+(id-14)*12):region==Karakoram?(120+(id-8)*12):level,style,boss,rooms,chamber,branches??new int[0],region==Karakoram?SnowSpecies:region==Taklamakan?DesertSpecies:AuroraSpecies);
        /// <summary>
        /// Bounds use Rect.y as world z. Karakoram sits 1100 to the north and Taklamakan 1100 to
        /// the east, so each is 100 units from the valley; InTunnel bridges those gaps.
        /// </summary>
        public static readonly RegionDefinition[] Regions={
            new(Valley,"Valle Aurora",new Rect(0,0,1000,1000),new Vector2(500,110),5,35,"jangan_field",new[]{23,24,95,167,168}),
            new(Karakoram,"Karakoram",new Rect(0,1100,1000,1000),new Vector2(500,110),100,120,"karakoram_field",new[]{220,221,615}),
            new(Taklamakan,"Taklamakan",new Rect(1100,0,1000,1000),new Vector2(110,500),200,220,"taklamakan_field",new[]{331,332,451,452})};
        /// <summary>
        /// These arrays must stay declared above Dungeons: static fields initialize in text order,
        /// and D reads them while Dungeons is built.
        /// </summary>
        static readonly int[] AuroraSpecies={92,93,41,42,95,355,356,304,305};
        static readonly int[] SnowSpecies={361,362,95,355,356,478,109,110};
        static readonly int[] DesertSpecies={343,344,562,563,561};
        /// <summary>
        /// Dungeon(id) reads Dungeons[id-1], so the entry at position n must have id n.
        /// </summary>
        public static readonly DungeonDefinition[] Dungeons={
            D(1,Valley,"Gruta del Rocío",P(170,310),8,0,true,Rooms(0,28,-28,85,22,144,65,200,18,258,-38,312,-64,380,-12,441,24,498),P(0,593),new[]{1,4,4,7}),
            D(2,Valley,"Ruinas del Colmillo",P(815,300),15,1,true,Rooms(0,30,0,95,-65,150,-65,235,0,280,68,235,68,350,0,410,-45,465,0,525),P(0,621),new[]{1,5,4,7}),
            D(3,Valley,"Cripta del Eco",P(210,610),22,2,true,Rooms(0,26,52,75,52,152,-34,152,-75,225,-24,292,56,300,82,373,20,438,-40,491),P(-40,589),new[]{0,3,4,6,6,8}),
            D(4,Valley,"Santuario Umbrío",P(780,610),29,3,true,Rooms(0,28,-58,91,0,151,58,207,0,269,-58,327,0,387,58,447,0,509),P(0,605),new[]{1,5,3,7}),
            D(5,Valley,"Abismo de Ónice",P(380,860),36,4,true,Rooms(0,26,0,98,70,154,90,235,25,300,-48,352,-85,435,-20,493,40,555),P(40,651),new[]{1,4,4,7}),
            D(6,Valley,"Necrópolis Astral",P(770,890),43,5,true,Rooms(0,30,-62,90,-62,166,0,210,65,165,65,282,0,337,-67,390,0,451,65,511),P(0,607),new[]{0,4,3,6,6,8}),
            D(7,Valley,"Templo del Origen",P(110,870),75,6,true,Rooms(0,30,0,111,-75,177,-75,261,0,320,75,261,75,411,0,477,0,550),P(0,676),new[]{1,5,2,4,4,7}),
            D(8,Karakoram,"Cavernas del Viento Blanco",P(175,320),34,7,false,Rooms(0,26,58,87,95,160,38,225,-32,279,-82,356,-30,425,45,486),P(45,579),new[]{1,3,4,6}),
            D(9,Karakoram,"Galerías de Escarcha",P(820,290),38,8,false,Rooms(0,28,-60,88,0,145,62,201,62,287,-8,342,-72,405,-8,471,58,532),P(58,628),new[]{0,2,2,5,5,7}),
            D(10,Karakoram,"Cripta del Deshielo",P(220,570),42,9,false,Rooms(0,26,-35,82,-90,150,-90,232,-30,293,45,279,100,349,40,410,-30,469),P(-30,565),new[]{1,4,4,7}),
            D(11,Karakoram,"Bastión de la Ventisca",P(760,590),46,10,false,Rooms(0,30,0,106,-78,165,-78,254,0,303,78,250,78,395,0,445,0,514),P(0,610),new[]{1,5,4,7}),
            D(12,Karakoram,"Laberinto del Glaciar",P(345,845),50,11,false,Rooms(0,26,65,75,100,145,35,196,-45,196,-96,264,-40,338,30,393,90,455,20,520),P(20,616),new[]{1,3,4,6,6,9}),
            D(13,Karakoram,"Santuario de la Aurora",P(795,860),54,12,false,Rooms(0,30,-55,97,-12,162,62,216,12,280,-62,341,-18,403,60,466,0,530),P(0,628),new[]{0,2,2,4,4,6,6,8}),
            D(14,Taklamakan,"Tumba de las Dunas",P(340,200),58,13,false,Rooms(0,30,-66,85,-66,169,0,215,66,170,66,297,0,351,-60,413,0,477),P(0,574),new[]{0,4,3,6}),
            D(15,Taklamakan,"Catacumbas del Sol",P(730,170),62,14,false,Rooms(0,26,45,85,95,154,45,224,-20,278,-90,339,-20,405,48,470,0,535),P(0,631),new[]{1,3,4,6,6,8}),
            D(16,Taklamakan,"Ruinas del Escorpión",P(525,420),66,15,false,Rooms(0,26,-65,78,-103,153,-45,226,34,222,98,290,52,369,-22,420,-79,492),P(-79,588),new[]{0,3,3,6,6,8}),
            D(17,Taklamakan,"Pirámide del Ocaso",P(820,535),70,16,false,Rooms(0,30,0,101,76,160,76,248,0,300,-76,248,-76,393,0,449,0,517),P(0,613),new[]{1,5,4,7}),
            D(18,Taklamakan,"Galerías del Espejismo",P(365,800),74,17,false,Rooms(0,25,60,88,15,158,-59,222,-105,295,-40,363,33,353,94,427,29,494),P(29,590),new[]{0,2,3,5,5,8}),
            D(19,Taklamakan,"Sepulcro de las Estrellas",P(815,875),78,18,false,Rooms(0,28,-57,96,0,160,65,211,65,301,0,349,-65,402,0,465,65,527),P(0,623),new[]{0,2,2,5,5,7})
        };
        public static bool IsOutdoor(int zone)=>zone==Valley||zone==Karakoram||zone==Taklamakan;
        public static RegionDefinition Region(int id)=>Regions.FirstOrDefault(r=>r.id==id);
        /// <summary>
        /// Region ids 0, 100 and 200 fall outside 1..Length and give null here.
        /// </summary>
        public static DungeonDefinition Dungeon(int id)=>id>0&&id<=Dungeons.Length?Dungeons[id-1]:null;
        /// <summary>
        /// A zone that is neither outdoor nor a dungeon counts as the Valley.
        /// </summary>
        public static int ParentRegion(int zone)=>IsOutdoor(zone)?zone:(Dungeon(zone)?.region??Valley);
        public static string Name(int zone)=>Region(zone)?.name??Dungeon(zone)?.name??"Valle Aurora";
        public static bool HasBoss(int zone)=>Dungeon(zone)?.boss==true;
        public static bool ValidZone(int zone)=>IsOutdoor(zone)||Dungeon(zone)!=null;
        /// <summary>
        /// The region constants double as level thresholds. Dungeon 10 has parent Karakoram, so it
        /// needs level 100; Valley zones and unknown zones need 5.
        /// </summary>
        public static int RequiredLevel(int zone)=>ParentRegion(zone)==Karakoram?Karakoram:ParentRegion(zone)==Taklamakan?Taklamakan:5;
        public static bool CanAccess(int zone,int level)=>ValidZone(zone)&&level>=RequiredLevel(zone);
        public static void NormalizeAccess(CharacterData character)
        {
            // An outdoor zone is re-derived from position first, so a character standing in a
            // different region than the one saved is checked against the region they actually
            // stand in.
            if(IsOutdoor(character.zone))character.zone=RegionAt(character.position);
            if(!IsOutdoor(character.refugeRegion)||!CanAccess(character.refugeRegion,character.level))character.refugeRegion=Valley;
            // Example: a level 150 character standing in Taklamakan fails the 200 requirement and
            // is moved to the Valley refuge.
            if(!CanAccess(character.zone,character.level)){character.zone=Valley;character.position=Refuge(Valley);character.refugeRegion=Valley;}
        }
        /// <summary>
        /// Points that are in neither region, including the gaps and the tunnels between regions,
        /// count as Valley. For example, (500,0,1060) is Karakoram and (1050,0,1050) is Valley.
        /// </summary>
        public static int RegionAt(Vector3 point)=>point.z>=1050&&point.x>=0&&point.x<=1000?Karakoram:point.x>=1050&&point.z>=0&&point.z<=1000?Taklamakan:Valley;
        /// <summary>
        /// There are two strips 36 units wide, along x=500 and along z=500. Each spans 970..1130,
        /// so it reaches 30 units into the regions at both ends.
        /// </summary>
        public static bool InTunnel(Vector3 point)=>Mathf.Abs(point.x-500)<18&&point.z>=970&&point.z<=1130||Mathf.Abs(point.z-500)<18&&point.x>=970&&point.x<=1130;
        public static bool InOutdoorWorld(Vector3 point)=>Regions.Any(r=>r.bounds.Contains(new Vector2(point.x,point.z)))||InTunnel(point);
        /// <summary>
        /// A point outside the outdoor world gives the fallback; only players may stand in the tunnels.
        /// </summary>
        public static Vector3 ClampOutdoor(Vector3 point,Vector3 fallback,bool player)=>InOutdoorWorld(point)&&(player||!InTunnel(point))?point:fallback;

        /// <summary>
        /// The roads use region-local coordinates from 0 to 1000. Road returns northRoad for every
        /// region except Taklamakan, so the Valley and Karakoram share this road.
        /// </summary>
        static readonly Vector2[] northRoad={P(500,10),P(500,110),P(500,290),P(490,490),P(480,700),P(500,900),P(500,990)};
        static readonly Vector2[] desertRoad={P(10,500),P(110,500),P(310,500),P(500,500),P(710,540),P(830,770)};
        /// <summary>
        /// Gates maps Valley to the first entry, which has its north and east gates. Karakoram gets
        /// its south gate and Taklamakan gets its west gate. These points line up with the tunnel
        /// mouths.
        /// </summary>
        static readonly Vector2[][] gates={new[]{P(500,1000),P(1000,500)},new[]{P(500,0)},new[]{P(0,500)}};
        /// <summary>
        /// Each Vector4 packs one segment: x,y is the start and z,w is the end.
        /// </summary>
        static readonly Dictionary<int,Vector4[]> roadSegments=new Dictionary<int,Vector4[]>();
        public static Vector2[] Road(int region)=>region==Taklamakan?desertRoad:northRoad;
        public static float RoadDistance(int region,Vector2 local)
        {
            Vector4[] segments;
            if(!roadSegments.TryGetValue(region,out segments))
            {
                // The cache is built on the first call for a region. It holds the consecutive road
                // legs, one spur from the road to each dungeon entrance of the region, and for the
                // Valley an extra spur to its east gate.
                Vector2[] path=Road(region);List<Vector4> result=new List<Vector4>();
                for(int i=1;i<path.Length;i++)result.Add(new Vector4(path[i-1].x,path[i-1].y,path[i].x,path[i].y));
                foreach(DungeonDefinition d in Dungeons.Where(d=>d.region==region))
                {
                    // The spur starts at the nearest road vertex, not the nearest point on a leg.
                    // OrderBy is stable, so ties go to the earlier vertex.
                    Vector2 p=path.OrderBy(p=>(p-d.entrance).sqrMagnitude).First();
                    result.Add(new Vector4(p.x,p.y,d.entrance.x,d.entrance.y));
                }
                if(region==Valley)result.Add(new Vector4(500,490,1000,500));
                roadSegments[region]=segments=result.ToArray();
            }
            float best=float.MaxValue;
            foreach(Vector4 s in segments)best=Mathf.Min(best,GameWorld.SegmentDistance(local,new Vector2(s.x,s.y),new Vector2(s.z,s.w)));
            return best;
        }
        public static float GroundHeight(float x,float z)
        {
            // Tunnels sit flat at height 2, the same base the terrain formula starts from.
            Vector3 p=new Vector3(x,0,z);if(InTunnel(p))return 2;
            RegionDefinition r=Region(RegionAt(p));Vector2 local=r.Local(p);
            // Border rises from 0 at 65 units inside any edge to 1 at the edge. At local x=13 it
            // is 0.8, which adds 0.64*30=19.2 to the height.
            float border=Mathf.Clamp01((65-Mathf.Min(new[]{local.x,local.y,1000-local.x,1000-local.y}))/65);
            float scale=r.id==Karakoram?13:r.id==Taklamakan?10:7,offset=r.id*0.07f;
            float v=Mathf.PerlinNoise(local.x*.006f+12+offset,local.y*.006f+23)*scale+Mathf.PerlinNoise(local.x*.018f,local.y*.018f)*2f;
            // Noise is fully suppressed within 6 units of any road segment and returns fully by 28
            // units.
            float road=Mathf.SmoothStep(0,1,Mathf.Clamp01((RoadDistance(r.id,local)-6)/22));
            // This also flattens the ground within 22 units of the refuge, fading out by 42 units.
            road*=Mathf.SmoothStep(0,1,Mathf.Clamp01((Vector2.Distance(local,r.refuge)-22)/20));
            // Within 45 units of a gate both the noise and the border rim drop to zero, so the
            // ground meets the tunnel at height 2. They ramp back to full strength at 100 units.
            foreach(Vector2 gate in Gates(r.id)){float d=Vector2.Distance(local,gate);if(d<100){float f=Mathf.SmoothStep(0,1,Mathf.InverseLerp(45,100,d));border*=f;road*=f;}}
            return 2+v*road+border*border*30;
        }
        public static Vector2[] Gates(int region)=>region==Karakoram?gates[1]:region==Valley?gates[0]:gates[2];
        /// <summary>
        /// An unknown region falls back to the first region. The point is lifted 0.12 above the
        /// ground.
        /// </summary>
        public static Vector3 Refuge(int region){Vector2 p=(Region(region)??Regions[0]).RefugePoint;return new Vector3(p.x,GroundHeight(p.x,p.y)+.12f,p.y);}
        public static bool InBossRoom(Vector3 position,int zone,float margin=0)
        {
            DungeonDefinition d=Dungeon(zone);if(d==null)return false;
            // The test uses horizontal distance only, so height is ignored. The margin widens the
            // chamber radius.
            Vector3 delta=position-d.Center;float radius=d.chamberRadius+margin;
            return delta.x*delta.x+delta.z*delta.z<=radius*radius;
        }
        public static Vector2 Entrance(int zone)
        {
            DungeonDefinition d=Dungeon(zone);
            // A dungeon entrance is stored in region-local coordinates and converted here. A zone
            // that is not a dungeon gets the first region's refuge point.
            return d==null?Regions[0].RefugePoint:Region(d.region).ToWorld(d.entrance);
        }
    }
}
