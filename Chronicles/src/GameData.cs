/*
 * Combat status timers, consumable rules, automatic item choice, drop rolls, and two visual
 * behaviours for a boss arena and a dispel burst. CombatStatuses stores each status as an absolute
 * expiry time that counts as active while it is greater than `now`. Apply sets those times, Expire
 * zeroes the ones that have lapsed, and the multiplier methods read them. ConsumableContent
 * combines speed scrolls, statuses and the mega state into a movement multiplier, and picks
 * automatic items by a fixed priority. DimensionalArena polls for a living boss and derives a
 * 20-second platform cycle from its spawn time. DispelEffects plays a short fading ring burst near
 * the local player.
 */
using System;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Chronicles {
/// <summary>
/// Every double field is an expiry timestamp, not a duration. The float strength fields are
/// fractions that Amount turns into the effective modifier.
/// </summary>
[Serializable] public struct CombatStatuses:INetworkSerializable,IEquatable<CombatStatuses>{
 public double dragonDance,harden,stealth,autoLazarus,reviveGuard;public float autoLazarusHeal;
 public double sleep,freeze,slow,defenseDown,specialDown,attackUp,coraza,attackDown,specialUp,ancientPower,bleed,burn,burnTick;public float slowStrength,defenseDownStrength,specialDownStrength,attackUpStrength,attackDownStrength,specialUpStrength;
 /// <summary>
 /// Each amount falls back when its stored strength is unset. For example, slowStrength 0 gives
 /// 0.3, and slowStrength 2 is clamped to 0.95.
 /// </summary>
 public float SlowAmount=>Amount(slowStrength,0.3f);public float DefenseDownAmount=>Amount(defenseDownStrength,0.2f);public float SpecialDownAmount=>Amount(specialDownStrength,0.2f);public float AttackDownAmount=>Amount(attackDownStrength,0.2f);public float AttackUpAmount=>Amount(attackUpStrength,0.1f);public float SpecialUpAmount=>Amount(specialUpStrength,0.2f);
 /// <summary>
 /// Non-finite or non-positive values take the fallback. Other values are capped at 0.95, so a
 /// reduction never drives a multiplier to zero.
 /// </summary>
 static float Amount(float value,float fallback)=>float.IsNaN(value)||float.IsInfinity(value)||value<=0?fallback:Mathf.Clamp(value,0,0.95f);
 /// <summary>
 /// burnTick is not checked here; only the burn expiry counts.
 /// </summary>
 public bool HasHarmful(double now)=>sleep>now||freeze>now||slow>now||defenseDown>now||specialDown>now||attackDown>now||bleed>now||burn>now;
 public bool Rooted(double now)=>sleep>now||freeze>now;
 /// <summary>
 /// Active modifiers multiply together. For example, attackUp at 0.1 with ancientPower active gives
 /// 1.1 × 1.2 = 1.32.
 /// </summary>
 public float AttackMultiplier(double now)=>(attackUp>now?1+AttackUpAmount:1)*(attackDown>now?1-AttackDownAmount:1)*(ancientPower>now?1.2f:1);
 /// <summary>
 /// For example, defenseDown at 0.2 with coraza and harden active gives 0.8 × 1.5 × 1.7 = 2.04.
 /// </summary>
 public float DefenseMultiplier(double now)=>(defenseDown>now?1-DefenseDownAmount:1)*(coraza>now?1.5f:1)*(harden>now?1.7f:1)*(ancientPower>now?1.2f:1);
 public float SpecialMultiplier(double now)=>(specialDown>now?1-SpecialDownAmount:1)*(specialUp>now?1+SpecialUpAmount:1)*(ancientPower>now?1.2f:1);
 public float SpeedMultiplier(double now)=>(slow>now?1-SlowAmount:1)*(ancientPower>now?1.2f:1);
 /// <summary>
 /// burnTick is reset as well, so a later Burn schedules a fresh first tick. Positive statuses are
 /// left untouched.
 /// </summary>
 public void ClearHarmful(){sleep=freeze=slow=defenseDown=specialDown=attackDown=bleed=burn=burnTick=0;slowStrength=defenseDownStrength=specialDownStrength=attackDownStrength=0;}
 public void ClearPositive(){attackUp=specialUp=coraza=ancientPower=dragonDance=harden=stealth=autoLazarus=reviveGuard=0;autoLazarusHeal=0;attackUpStrength=specialUpStrength=0;}
 /// <summary>
 /// Only physical damage ends sleep; freeze is kept.
 /// </summary>
 public void OnDamage(DamageKind kind){ if(kind==DamageKind.Physical)sleep=0; }
 /// <summary>
 /// A weaker application while the status is active is ignored. An equal strength keeps the later
 /// of the two expiries, and a stronger one replaces the expiry outright. Example with slow 0.5
 /// running until now+10: 0.3 for 20s is ignored, 0.5 for 5s keeps now+10, and 0.7 for 5s sets
 /// now+5 at 0.7.
 /// </summary>
 static void ApplyStrength(ref double expiry,ref float intensity,double now,float seconds,float strength,float fallback){
  strength=Amount(strength,fallback);
  if(expiry>now&&Amount(intensity,fallback)>strength)return;
  bool refreshSameTier=expiry>now&&Mathf.Approximately(Amount(intensity,fallback),strength);
  expiry=refreshSameTier?Math.Max(expiry,now+seconds):now+seconds;
  intensity=strength;
 }
 /// <summary>
 /// Non-positive or non-finite durations do nothing. Plain timers such as Sleep, Freeze and Bleed
 /// are overwritten with now+seconds, which can shorten a longer one. `strength` is only read by
 /// the scaled statuses.
 /// </summary>
 public void Apply(CombatStatus kind,double now,float seconds,float strength=0){
  if(seconds<=0||float.IsNaN(seconds)||float.IsInfinity(seconds))return;
  switch(kind){
   case CombatStatus.Sleep:sleep=now+seconds;break;case CombatStatus.Freeze:freeze=now+seconds;break;
   case CombatStatus.Slow:ApplyStrength(ref slow,ref slowStrength,now,seconds,strength,0.3f);break;case CombatStatus.DefenseDown:ApplyStrength(ref defenseDown,ref defenseDownStrength,now,seconds,strength,0.2f);break;
   case CombatStatus.SpecialDown:ApplyStrength(ref specialDown,ref specialDownStrength,now,seconds,strength,0.2f);break;case CombatStatus.AttackDown:ApplyStrength(ref attackDown,ref attackDownStrength,now,seconds,strength,0.2f);break;
   case CombatStatus.AttackUp:ApplyStrength(ref attackUp,ref attackUpStrength,now,seconds,strength,0.1f);break;case CombatStatus.SpecialUp:ApplyStrength(ref specialUp,ref specialUpStrength,now,seconds,strength,0.2f);break;
   case CombatStatus.Coraza:coraza=now+seconds;break;case CombatStatus.AncientPower:ancientPower=now+seconds;break;case CombatStatus.Bleed:bleed=now+seconds;break;
   // The first tick is scheduled only when no burn is running or no tick is pending. Reapplying an
   // active burn therefore extends it without delaying the next tick.
   case CombatStatus.Burn:if(burn<=now||burnTick<=0)burnTick=now+FireAndDispel.BurnInterval;burn=now+seconds;break;
  }
 }
 /// <summary>
 /// Lapsed timers are set to zero and their strengths cleared. reviveGuard and autoLazarus are also
 /// cleared when non-finite. An expired burn is cleared only once its pending tick lies after its
 /// end, so a tick due at or before the end can still be processed.
 /// </summary>
 public void Expire(double now){
  if(reviveGuard<=now||double.IsNaN(reviveGuard)||double.IsInfinity(reviveGuard))reviveGuard=0;
  if(autoLazarus<=now||double.IsNaN(autoLazarus)||double.IsInfinity(autoLazarus)){autoLazarus=0;autoLazarusHeal=0;}
  if(dragonDance<=now)dragonDance=0;if(harden<=now)harden=0;if(stealth<=now)stealth=0;if(sleep<=now)sleep=0;if(freeze<=now)freeze=0;
  if(slow<=now){slow=0;slowStrength=0;}if(defenseDown<=now){defenseDown=0;defenseDownStrength=0;}if(specialDown<=now){specialDown=0;specialDownStrength=0;}
  if(attackUp<=now){attackUp=0;attackUpStrength=0;}if(coraza<=now)coraza=0;if(attackDown<=now){attackDown=0;attackDownStrength=0;}
  if(specialUp<=now){specialUp=0;specialUpStrength=0;}if(ancientPower<=now)ancientPower=0;if(bleed<=now)bleed=0;if(burn<=now&&burnTick>burn)burn=burnTick=0;
 }
 /// <summary>
 /// The field order here is the wire format. Both ends must serialize the same sequence, and a new
 /// field must be added here and in Equals.
 /// </summary>
 public void NetworkSerialize<T>(BufferSerializer<T> s) where T:IReaderWriter{
  s.SerializeValue(ref reviveGuard);s.SerializeValue(ref autoLazarus);s.SerializeValue(ref autoLazarusHeal);
  s.SerializeValue(ref dragonDance);s.SerializeValue(ref harden);s.SerializeValue(ref stealth);
  s.SerializeValue(ref sleep);s.SerializeValue(ref freeze);s.SerializeValue(ref slow);s.SerializeValue(ref defenseDown);s.SerializeValue(ref specialDown);
  s.SerializeValue(ref attackUp);s.SerializeValue(ref coraza);s.SerializeValue(ref attackDown);s.SerializeValue(ref specialUp);s.SerializeValue(ref ancientPower);
  s.SerializeValue(ref bleed);s.SerializeValue(ref burn);s.SerializeValue(ref burnTick);
  s.SerializeValue(ref slowStrength);s.SerializeValue(ref defenseDownStrength);s.SerializeValue(ref specialDownStrength);s.SerializeValue(ref attackUpStrength);s.SerializeValue(ref attackDownStrength);s.SerializeValue(ref specialUpStrength);
 }
 /// <summary>
 /// Compares exact values of every field. A NaN field makes a value unequal to itself.
 /// </summary>
 public bool Equals(CombatStatuses x)=>reviveGuard==x.reviveGuard&&autoLazarus==x.autoLazarus&&autoLazarusHeal==x.autoLazarusHeal&&
  dragonDance==x.dragonDance&&harden==x.harden&&stealth==x.stealth&&
  sleep==x.sleep&&freeze==x.freeze&&slow==x.slow&&defenseDown==x.defenseDown&&specialDown==x.specialDown&&
  attackUp==x.attackUp&&coraza==x.coraza&&attackDown==x.attackDown&&specialUp==x.specialUp&&ancientPower==x.ancientPower&&
  bleed==x.bleed&&burn==x.burn&&burnTick==x.burnTick&&
  slowStrength==x.slowStrength&&defenseDownStrength==x.defenseDownStrength&&specialDownStrength==x.specialDownStrength&&attackUpStrength==x.attackUpStrength&&attackDownStrength==x.attackDownStrength&&specialUpStrength==x.specialUpStrength;
}
/// <summary>
/// kind -1 marks an empty slot. healthPercent is the Potion threshold.
/// </summary>
[Serializable] public class AutoItemSlot{public int kind=-1;public int healthPercent=50;public bool enabled=true;}
[Serializable] public class AutoItemSettings{
 public bool enabled;public AutoItemSlot[] slots;
 /// <summary>
 /// Any array whose length is not exactly 4 is replaced with the default four slots. Null slots
 /// become empty ones, unknown kinds become -1, and thresholds are clamped to 1–100.
 /// </summary>
 public void Normalize(){
  if(slots==null||slots.Length!=4)slots=new[]{new AutoItemSlot{kind=(int)ItemKind.Clarity},new AutoItemSlot{kind=(int)ItemKind.Antidote},new AutoItemSlot{kind=(int)ItemKind.Potion},new AutoItemSlot{kind=(int)ItemKind.Awakening}};
  for(int s=0;s<4;s++){if(slots[s]==null)slots[s]=new AutoItemSlot();
   if(!ConsumableContent.AutomaticKind(slots[s].kind))slots[s].kind=-1;
   slots[s].healthPercent=Mathf.Clamp(slots[s].healthPercent,1,100);}
 }
}
public static class ConsumableContent{
 /// <summary>
 /// -1 is listed so that empty slots pass AutomaticKind.
 /// </summary>
 public static readonly int[] AutomaticKinds={-1,(int)ItemKind.Clarity,(int)ItemKind.Antidote,(int)ItemKind.Potion,(int)ItemKind.Awakening};
 public static bool AutomaticKind(int kind)=>System.Array.IndexOf(AutomaticKinds,kind)>=0;
 /// <summary>
 /// 30 minutes in seconds.
 /// </summary>
 public const double SpeedDuration=30*60.0;public const double ItemCooldown=2.0;
 public static int SpeedTier(ItemKind kind)=>kind==ItemKind.PremiumSpeedScroll?2:kind==ItemKind.SpeedScroll?1:0;
 /// <summary>
 /// Tier 2 gives 3.5× and tier 1 gives 2.25× until `until`. After that, or for tier 0, the result
 /// is 1×.
 /// </summary>
 public static float SpeedMultiplier(int tier,double until,double now)=>until<=now?1f:tier==2?3.5f:tier==1?2.25f:1f;
 public static float MovementMultiplier(ActorState state,double now)=>SpeedMultiplier(state.speedBuffTier,state.speedBuffUntil,now)*state.statuses.SpeedMultiplier(now)*(MegaContent.Active(state,now)?MegaContent.SpeedMultiplier:1f);
 /// <summary>
 /// Blocks only a regular scroll over an active premium one. Same-tier and upgrade uses are
 /// allowed.
 /// </summary>
 public static bool CanApplySpeed(ActorState state,ItemKind kind,double now)=>SpeedTier(kind)>0&&!(state.speedBuffUntil>now&&state.speedBuffTier==2&&SpeedTier(kind)==1);
 /// <summary>
 /// Grants exactly the experience still missing for the next level. Returns 0 for null or capped
 /// characters.
 /// </summary>
 public static int RareCandyExperience(CharacterData c,int cap)=>c!=null&&c.level<cap?Math.Max(0,Rules.XpNeeded(c.level)-c.xp):0;
 /// <summary>
 /// While asleep only an Awakening slot can fire. The maxHp guard keeps the Potion ratio from
 /// dividing by zero. Example: hp 40, maxHp 100, threshold 50 gives 40 &lt; 50, so a potion is
 /// needed.
 /// </summary>
 public static bool NeedsAutomatic(ActorState state,AutoItemSlot slot,double now){
  if(slot==null||!slot.enabled||state.Down||state.maxHp<=0)return false;var kind=(ItemKind)slot.kind;
  if(state.statuses.sleep>now)return kind==ItemKind.Awakening;
  switch(kind){
   case ItemKind.Clarity:return state.confuseUntil>now;
   case ItemKind.Antidote:return state.poisonUntil>now;
   case ItemKind.Potion:return state.hp<state.maxHp&&state.hp/state.maxHp*100f<slot.healthPercent;default:return false;}
 }
 /// <summary>
 /// Walks kinds in priority order and returns the first one that some enabled slot needs and that
 /// the character holds with count &gt; 0. If a needed kind is out of stock, the search moves on to
 /// the next priority.
 /// </summary>
 public static ItemData AutomaticItem(CharacterData c,ActorState state,double now){
  if(c?.autoItems==null||!c.autoItems.enabled||c.autoItems.slots==null||state.Down)return null;
  ItemKind[] priority={ItemKind.Awakening,ItemKind.Potion,ItemKind.Antidote,ItemKind.Clarity};
  for(int p=0;p<priority.Length;p++){var kind=priority[p];
   if(c.autoItems.slots.Any(slot=>slot!=null&&slot.kind==(int)kind&&NeedsAutomatic(state,slot,now))){
    var item=c.items.Find(i=>i.kind==kind&&i.count>0);if(item!=null)return item;}}
  return null;
 }
 /// <summary>
 /// For example, a rank-3 enemy gives 0.35 for a regular scroll and 0.1 for a premium one. Ranks
 /// other than 2, 3 or boss give 0.
 /// </summary>
 public static float ScrollDropChance(ActorState enemy,bool premium)=>enemy.Boss?(premium?.25f:1f):enemy.rank==3?(premium?.1f:.35f):enemy.rank==2?(premium?.05f:.2f):0;
 public static float TalismanDropChance(ActorState enemy)=>enemy.Boss?1:enemy.rank==3?.4f:enemy.rank==2?.2f:0;
 /// <summary>
 /// Chances of 1 or more succeed whatever the roll. Otherwise the roll must be strictly below the
 /// chance.
 /// </summary>
 public static bool ExtraDropSucceeds(float chance,float roll)=>chance>=1||chance>0&&roll<chance;
 public static ItemData TalismanDrop(ActorState enemy,float enhancementRoll){
  // Picks the highest accessory level not above the enemy's. Max throws InvalidOperationException
  // when no such product exists.
  int tier=Economy.Products.Where(p=>p.kind==ItemKind.Accessory&&p.level<=enemy.level).Max(p=>p.level);
  // A product with sku "talisman" plus that level must exist, or First throws.
  var template=Economy.Products.First(p=>p.sku=="talisman"+tier);var item=template.Create(1);
  // For example, rank 3 scales energy 10 to RoundToInt(17.5) = 18.
  float boost=enemy.Boss?2f:enemy.rank==3?1.75f:1.5f;
  item.name=template.name+" raro";item.rarity=2;item.energy=Mathf.RoundToInt(item.energy*boost);item.hp=Mathf.RoundToInt(item.hp*boost);
  item.attack=Mathf.RoundToInt(item.attack*boost);item.special=Mathf.RoundToInt(item.special*boost);item.defense=Mathf.RoundToInt(item.defense*boost);item.speed*=boost;
  // Boss talismans get enhancement 3–5: the clamped roll is scaled by 3, truncated and capped at
  // 2. Roll 0.5 gives 4, and roll 1.0 gives 5.
  item.enhancement=enemy.Boss?3+Mathf.Min(2,(int)(Mathf.Clamp01(enhancementRoll)*3)):Alchemy.RollEnhancement(2,enhancementRoll);
  return item;}
}

public class DimensionalArena:MonoBehaviour{
 public bool Active{get;private set;}public Phase Current{get;private set;}
 GameWorld world;LineRenderer[] outlines;Light arenaLight;double nextCheck;
 /// <summary>
 /// Every 20 seconds the pair of platforms shifts by 3 modulo 8, and the two stay 4 apart. Example
 /// at 45s: cycle 2 and phase 5 give first 7, second 3, warning true and gravity 4. Gravity is 4
 /// before 6s, −35 until 12s, then −22.
 /// </summary>
 public static Phase Evaluate(double now,double start){double d=Math.Max(0,now-start);int cycle=(int)(d/20);float phase=(float)(d%20);
  return new Phase{first=(cycle*3+1)%8,second=(cycle*3+5)%8,warning=phase>=4&&phase<7,missing=phase>=7&&phase<12,gravity=phase<6?4:phase<12?-35:-22};}
 /// <summary>
 /// On the server only the world is stored, so the outline and light null checks in Update skip all
 /// visuals.
 /// </summary>
 public void Initialize(GameWorld world,bool server){this.world=world;if(server)return;
  // Each outline is written at indices 0–34: two 17-point arcs plus a closing point.
  outlines=new LineRenderer[8];for(int i=0;i<8;i++)outlines[i]=BossBattleEffects.Line(transform,"Grieta de plataforma "+i,new Color(.85f,.2f,1),.3f,35);
  var lightObject=new GameObject("Luz de la dimensión");lightObject.transform.SetParent(transform);lightObject.transform.position=WorldContent.Dungeon(7).Center+Vector3.up*16;
  arenaLight=lightObject.AddComponent<Light>();arenaLight.type=LightType.Point;arenaLight.color=new Color(.65f,.15f,1);arenaLight.range=130;arenaLight.intensity=0;arenaLight.shadows=LightShadows.None;}
 /// <summary>
 /// Throttled to one evaluation every 0.05 seconds of Rules.Now.
 /// </summary>
 void Update(){var app=GameApp.Instance;if(app==null||world==null||Rules.Now<nextCheck)return;nextCheck=Rules.Now+.05;
  // The arena counts as active while a spawned species 487 actor in zone 7 is not down.
  var boss=app.actors.Values.FirstOrDefault(a=>a!=null&&a.IsSpawned&&a.State.Value.species==487&&a.State.Value.zone==7&&!a.State.Value.Down);Active=boss!=null;
  Current=Active?Evaluate(Rules.Now,boss.State.Value.spawnedAt):default;
  bool inArena=!app.IsDedicated&&app.client?.Player!=null&&app.client.Player.State.Value.zone==7;
  var c=WorldContent.Dungeon(7).Center;
  for(int i=0;i<8;i++){bool focus=Active&&(i==Current.first||i==Current.second);
   // The two focused platforms are hidden only during the missing window. Every platform is shown
   // while the arena is inactive.
   var platform=world.dimensionalPlatforms[i];if(platform!=null)platform.SetActive(!focus||!Current.missing);
   // Outlines appear only for a local player in zone 7, during the warning or missing window.
   if(outlines!=null){var o=outlines[i];o.enabled=inArena&&focus&&(Current.warning||Current.missing);
    // Warning flashes between orange and white, while missing is solid violet. Platform i covers
    // the 45° sector starting at i·π/4.
    if(o.enabled){o.startColor=o.endColor=Current.missing?new Color(.65f,.2f,1):Color.Lerp(new Color(1,.65f,.1f),Color.white,(Mathf.Sin(Time.time*12)+1)*.4f);float start=i*Mathf.PI/4;
     // The outer arc runs at radius 56 in 16 steps of π/64. The inner arc then runs back at radius
     // 18, and index 34 closes the loop.
     for(int p=0;p<=16;p++){float a=start+p*Mathf.PI/64;o.SetPosition(p,c+new Vector3(Mathf.Cos(a)*56,.15f,Mathf.Sin(a)*56));}
     for(int p=0;p<=16;p++){float a=start+(16-p)*Mathf.PI/64;o.SetPosition(17+p,c+new Vector3(Mathf.Cos(a)*18,.15f,Mathf.Sin(a)*18));}
     o.SetPosition(34,o.GetPosition(0));}}
  }
  if(arenaLight!=null)arenaLight.intensity=inArena&&Active?2+Mathf.Sin(Time.time*1.5f)*.4f:0;
 }
 /// <summary>
 /// Outside an active arena, zone 7 or the boss room, gravity is −22.
 /// </summary>
 public float Gravity(ActorState actor,Vector3 position)=>!Active||actor.zone!=7||!WorldContent.InBossRoom(position,7)?-22:Current.gravity;
 public struct Phase{public int first,second;public bool warning,missing;public float gravity;}
}

public sealed class DispelEffects:MonoBehaviour{
 LineRenderer[] rings;float started;
 /// <summary>
 /// Plays only on a client that is not a probe, with a player in the event's zone within 100 units
 /// of e.to.
 /// </summary>
 public static void Play(EffectEvent e){var app=GameApp.Instance;var p=app.client?.Player;if(app.IsProbe||p==null||p.State.Value.zone!=e.zone||Vector3.Distance(p.transform.position,e.to)>100)return;
  new GameObject("Antimagia · sello quebrado"){transform={position=e.to}}.AddComponent<DispelEffects>();}
 /// <summary>
 /// Creates two 97-point seal rings and twelve 9-point aura fragments.
 /// </summary>
 void Start(){started=Time.time;rings=new LineRenderer[14];
  for(int i=0;i<rings.Length;i++){var o=new GameObject(i<2?"Sello violeta":"Fragmento de aura");o.transform.SetParent(transform,false);var l=o.AddComponent<LineRenderer>();l.useWorldSpace=false;l.sharedMaterial=GameApp.Instance.catalog.effectMaterial;l.positionCount=i<2?97:9;l.startWidth=l.endWidth=i<2?.1f:.17f;l.numCapVertices=3;l.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;l.receiveShadows=false;rings[i]=l;}}
 /// <summary>
 /// Each burst lasts 1.25 seconds and its alpha fades as 1−t. The seals reach radii 6 and 4.7
 /// during the first fifth of that time. Each fragment is offset by r·π/6, spans 0.3 radians,
 /// spreads outward as 1.8+5t, and rises to 3.4 at mid-life.
 /// </summary>
 void Update(){float t=(Time.time-started)/1.25f;if(t>=1){Destroy(gameObject);return;}
  for(int r=0;r<rings.Length;r++){var l=rings[r];var color=r<2?new Color(.8f,.25f,1,1-t):new Color(.35f,1,1,1-t);l.startColor=l.endColor=color;for(int p=0;p<l.positionCount;p++){float f=(float)p/(l.positionCount-1);float angle=r<2?f*Mathf.PI*2:r*Mathf.PI/6+f*.3f;float radius=r<2?(r==0?6:4.7f)*Mathf.Min(1,t*5):1.8f+t*5;
    l.SetPosition(p,new Vector3(Mathf.Cos(angle)*radius,r<2?.15f:1.4f+Mathf.Sin(t*Mathf.PI)*2,Mathf.Sin(angle)*radius));}}}
}
}
