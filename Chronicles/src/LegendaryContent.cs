/*
 * Holds a static table of extra moves (Spell records) and lookups over it and related game data.
 * The table is indexed by a move's offset from MoveId.PyroCataclysm, so its entry order must
 * follow the MoveId order. Other methods answer small rules questions: which species count as
 * legendary, per-move defense factors, which moves are offensive, the name and three moves of each
 * numbered form, which species make up each phase's wave, and whether a point falls inside a flat
 * line-shaped area.
 */
using System;
using UnityEngine;
namespace Chronicles {
public static class LegendaryContent {
 /// <summary>
 /// Immutable move record; the positional parameter after color is windup (default 1.5), so the
 /// PhantomAssault entry's trailing true sets physical.
 /// </summary>
 public sealed class Spell{public readonly MoveId id;public readonly string name,icon;public readonly float power,cooldown,range,radius,windup;public readonly bool physical,support,line,critical;public readonly Color color;public Spell(MoveId id,string name,string icon,float power,float cooldown,float range,float radius,Color color,float windup=1.5f,bool physical=false,bool support=false,bool line=false,bool critical=false){this.id=id;this.name=name;this.icon=icon;this.power=power;this.cooldown=cooldown;this.range=range;this.radius=radius;this.color=color;this.windup=windup;this.physical=physical;this.support=support;this.line=line;this.critical=critical;}}
 /// <summary>
 /// Shared colors reused by several table entries; entries with one-off colors build them inline.
 /// </summary>
 static readonly Color Fire=new(1,.3f,.05f),Ice=new(.3f,.85f,1),Water=new(.1f,.55f,1),Electric=new(1,.86f,.15f),Ghost=new(.65f,.2f,1),Moon=new(.8f,.8f,1),Earth=new(.8f,.55f,.25f);

 // Concrete moves are the MoveIds from 51 onward, in this order.
 public static readonly Spell[] Spells=new Spell[]{
  new(MoveId.PyroCataclysm,"Piro+++","pyro_plus_plus_plus",2.2f,12,30,16,Fire,2), new(MoveId.IceCataclysm,"Hielo+++","ice_plus_plus_plus",1.8f,13,30,16,Ice,2),
  new(MoveId.AquaCataclysm,"Aqua+++","aqua_plus_plus_plus",1.9f,10,30,16,Water,1.6f), new(MoveId.ElectroCataclysm,"Electro+++","electro_plus_plus_plus",2.1f,13,30,16,Electric,2),
  new(MoveId.HydroPump,"Hidrobomba","hydro_pump",2.3f,9,38,3,Water,1.7f,line:true), new(MoveId.Thunder,"Trueno","thunder",1.8f,7,30,3,Electric,1.2f),
  new(MoveId.ShockWave,"Ondas de Choque","shock_wave",1.3f,10,28,10,Electric,1.5f), new(MoveId.MindRend,"Dominio Psíquico","mind_rend",.85f,9,25,0,Ghost,.8f),
  new(MoveId.CurePlusPlus,"Cura++","cure_plus_plus",0,8,35,0,new(.4f,1,.6f),.6f,support:true), new(MoveId.LunarBlade,"Cuchilla Lunar","lunar_blade",1.5f,9,25,0,Moon,1.2f,critical:true),
  new(MoveId.LunarRay,"Rayo Lunar","lunar_ray",1.5f,10,38,2.8f,Moon,1.7f,line:true), new(MoveId.HyperBeam,"Hiper Rayo","hyper_beam",3,14,48,4.5f,new(1,.75f,.3f),2,line:true),
  new(MoveId.PhantomAssault,"Golpe Dimensional","phantom_assault",3.2f,12,30,4,Ghost,2,true),
  new(MoveId.PhantomBreath,"Aliento Fantasmagórico","phantom_breath",1.35f,12,30,4,Ghost,1.6f,line:true), new(MoveId.SpectralCry,"Grito Espectral","spectral_cry",0,16,30,0,Ghost,.8f,support:true), new(MoveId.TimeDilation,"Estasis Temporal","time_dilation",0,25,30,0,new(.4f,.6f,1),1.2f),
  new(MoveId.Distortion,"Distorsión","distortion",2.3f,14,35,20,new(.3f,.55f,1),2.2f), new(MoveId.FlashCannon,"Foco Resplandor","flash_cannon",1.6f,9,30,0,new(.75f,.9f,1),1.2f),
  new(MoveId.SpacialRend,"Corte Vacío","spacial_rend",1.7f,12,42,3.2f,new(1,.35f,.85f),2,line:true,critical:true),
  new(MoveId.NeedleBarrage,"Mil Púas","needle_barrage",1.15f,7,18,0,new(.55f,.8f,.25f),.75f), new(MoveId.VenomDarts,"Dardos Venenosos","venom_darts",1.1f,8,14,0,new(.7f,.2f,.9f),.7f),
  new(MoveId.AncientPower,"Poder Pasado","ancient_power",1.25f,10,18,0,Earth,1), new(MoveId.CursePlus,"Maldición+","curse_plus",1,12,18,0,Ghost,1), new(MoveId.ChaosPsybeam,"Rayo Caótico","chaos_psybeam",1.2f,8,22,0,new(.95f,.3f,.8f),.9f),
  new(MoveId.TemporalMight,"Fuerza Temporal","temporal_might",0,14,50,0,Electric,.6f,support:true), new(MoveId.ZenStrike,"Impacto Psíquico","zen_strike",1.8f,7,20,0,new(1,.4f,.6f),.8f)
 };
 /// <summary>
 /// Parallel to the rows of forms: index i names the moves in forms[i].
 /// </summary>
 public static readonly string[] FormNames={"Fuego","Hielo","Agua","Eléctrico","Tierra","Fantasma"};
 /// <summary>
 /// Each form has three moves; some rows mix table moves with MoveIds outside the table.
 /// </summary>
 static readonly MoveId[][] forms={
  new[]{MoveId.PyroCataclysm,MoveId.FireTornado,MoveId.FireBlast}, new[]{MoveId.Blizzard,MoveId.IcicleRain,MoveId.IceCataclysm},
  new[]{MoveId.AquaCataclysm,MoveId.Surf,MoveId.HydroPump}, new[]{MoveId.ElectroCataclysm,MoveId.Thunder,MoveId.ShockWave},
  new[]{MoveId.Earthquake,MoveId.RockRain,MoveId.BattleCry}, new[]{MoveId.Curse,MoveId.ShadowBall,MoveId.Sleep}
 };
 /// <summary>
 /// Accepts the half-open range from PyroCataclysm up to PyroCataclysm plus the table length (26
 /// entries), so adding an entry widens the range.
 /// </summary>
 public static bool IsNew(MoveId move)=>(int)move>=(int)MoveId.PyroCataclysm&&(int)move<(int)MoveId.PyroCataclysm+Spells.Length;
 /// <summary>
 /// Returns null for any move outside the range, so callers must check before reading fields;
 /// PyroCataclysm+4 reads Spells[4], the HydroPump entry.
 /// </summary>
 public static Spell Get(MoveId move)=>IsNew(move)?Spells[(int)move-(int)MoveId.PyroCataclysm]:null; // order matches MoveIds from 51.
 /// <summary>
 /// Inclusive range check plus one extra id from Rules.
 /// </summary>
 public static bool IsLegendary(int species)=>species>=480&&species<=488||species==Rules.ArceusId;
 /// <summary>
 /// These three moves return 0.8; every other move returns 1.
 /// </summary>
 public static float DefenseFactor(MoveId move)=>move==MoveId.SolarBeam||move==MoveId.HydroPump||move==MoveId.HornStrike?.8f:1f;
 /// <summary>
 /// A move is offensive unless Rules.IsSupport reports it or it is Lazarus or BattleCry.
 /// </summary>
 public static bool Offensive(MoveId move)=>!Rules.IsSupport(move)&&move!=MoveId.Lazarus&&move!=MoveId.BattleCry;
 /// <summary>
 /// Forms are 1-based and clamped, so form 3 gives index 2 ("Agua"), while 0 or below gives the
 /// first name and 7 or above the last.
 /// </summary>
 public static string FormName(int form)=>FormNames[Mathf.Clamp(form-1,0,5)];
 public static MoveId[] FormMoves(int form)=>forms[Mathf.Clamp(form-1,0,5)];
 /// <summary>
 /// Phase 1 picks one of three species from roll: clamped to 0..1, scaled by 3, floored, capped at
 /// 2, so roll 0.5 gives index 1 and roll 1.0 still gives index 2; phases outside 0..3 return an
 /// empty array.
 /// </summary>
 public static int[] Wave(int phase,float roll){switch(phase){case 0:return new[]{480,481,482};case 1:return new[]{new[]{485,488,486}[Mathf.Min(2,Mathf.FloorToInt(Mathf.Clamp01(roll)*3))]};case 2:return new[]{487};case 3:return new[]{483,484};default:return Array.Empty<int>();}}
 /// <summary>
 /// Tests on the XZ plane: the direction is flattened, a near-zero direction returns false, the
 /// point must project between 0 and length along it, lie within 8 units vertically and within
 /// radius sideways; origin (0,0,0), endpoint (10,5,0) and point (4,2,1) give along 4 and side
 /// distance 1.
 /// </summary>
 public static bool OnLine(Vector3 point,Vector3 origin,Vector3 endpoint,float length,float radius){Vector3 d=endpoint-origin;d.y=0;if(d.sqrMagnitude<.001f)return false;d.Normalize();Vector3 rel=point-origin;float along=Vector3.Dot(new(rel.x,0,rel.z),d);return along>=0&&along<=length&&Mathf.Abs(rel.y)<=8&&(new Vector3(rel.x,0,rel.z)-d*along).sqrMagnitude<=radius*radius;}
}
}
