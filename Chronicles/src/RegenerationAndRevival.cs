/*
 * Runs a timed heal over time on ActorState. revitaliaUntil marks its end, revitaliaPercent is the
 * share of maxHp healed per tick, and the caller-owned nextTick is the time the next tick is due.
 * ApplyPower and Apply start or extend it, and Advance performs the ticks that are due.
 * RevivalGuardVisual spins three rings around an actor while its revival protection is active and
 * the local player is in the same zone.
 */
using System;
using UnityEngine;
namespace Chronicles {
public static class Regeneration{
 public const double Duration=12,Interval=2;
 /// <summary>
 /// A weaker power never replaces a stronger running one. An equal percent keeps the later end, and
 /// a stronger or new power sets the end to now + duration. The 0.00001 tolerance absorbs float
 /// error. While it is running, the tick schedule is kept, so a refresh does not delay the next
 /// heal.
 /// </summary>
 public static bool ApplyPower(ref ActorState state,ref double nextTick,double now,float duration,float percent){
  if(state.Down||duration<=0||percent<=0)return false;bool active=state.revitaliaUntil>now;float current=state.revitaliaPercent>0?state.revitaliaPercent:.05f;
  if(active&&current>percent+.00001f)return false;bool same=active&&Math.Abs(current-percent)<.00001f;
  if(!active||nextTick<=0)nextTick=now+Interval;
  state.revitaliaUntil=same?Math.Max(state.revitaliaUntil,now+duration):now+duration;
  state.revitaliaPercent=percent;return true;
 }
 public static void Apply(ref ActorState state,ref double nextTick,double now){
  if(state.Down)return;
  // Recomenzar el primer tick evita que un estado cercano a expirar cause una ráfaga enorme.
  if(state.revitaliaUntil<=now||nextTick<=0)nextTick=now+Interval;
  // Base regeneration heals 5 percent; a stronger running power keeps its percent and its end.
  state.revitaliaPercent=state.revitaliaUntil>now?Math.Max(state.revitaliaPercent,.05f):.05f;
  state.revitaliaUntil=Math.Max(state.revitaliaUntil,now+Duration);
 }
 /// <summary>
 /// Example: maxHp 200, percent 0.05, now 7, nextTick 2, end 12. Ticks at 2, 4 and 6 each heal 10,
 /// so it returns 30 and nextTick becomes 8. At most 12 ticks run per call. Ticks due at or before
 /// the end run before the state is cleared.
 /// </summary>
 public static float Advance(ref ActorState state,ref double nextTick,double now){
  if(state.Down){state.revitaliaUntil=0;nextTick=0;return 0;}
  float before=state.hp;int guard=0;
  while(nextTick>0&&nextTick<=now&&nextTick<=state.revitaliaUntil&&guard++<12){
   float percent=state.revitaliaPercent>0?state.revitaliaPercent:.05f;
   state.hp=Math.Min(state.maxHp,state.hp+state.maxHp*percent);nextTick+=Interval;
  }
  if(now>=state.revitaliaUntil){state.revitaliaUntil=0;nextTick=0;}
  return state.hp-before;
 }
}
public sealed class RevivalGuardVisual:MonoBehaviour{
 GameActor actor;LineRenderer[]rings;
 void Start(){actor=GetComponent<GameActor>();rings=new LineRenderer[3];for(int i=0;i<rings.Length;i++){rings[i]=BossBattleEffects.Line(transform,"Protección de resurrección",new Color(1,.88f,.46f,.85f),.075f,65);rings[i].enabled=false;}}
 void LateUpdate(){
  if(actor==null||rings==null)return;var state=actor.State.Value;var player=GameApp.Instance.client?.Player;
  bool visible=player!=null&&player.State.Value.zone==state.zone&&RevivalProtection.Active(state,Rules.Now);
  foreach(var ring in rings)ring.enabled=visible;if(!visible)return;
  float height=EnemyVariants.BodyHeight(state),radius=Mathf.Max(.6f,height*.4f);Vector3 center=transform.position+Vector3.up*height*.5f;
  // k·π/32 over 65 points spans 0 to 2π, so each ring closes, and Time.time × 2 turns it. Ring 0
  // is horizontal, while rings 1 and 2 stand vertically and are stretched to 0.6 of the body
  // height.
  for(int r=0;r<rings.Length;r++)for(int k=0;k<65;k++){float a=k*Mathf.PI/32+Time.time*2;Vector3 local=r==0?new Vector3(Mathf.Cos(a)*radius,0,Mathf.Sin(a)*radius):r==1?new Vector3(Mathf.Cos(a)*radius,Mathf.Sin(a)*height*.6f,0):new Vector3(0,Mathf.Sin(a)*height*.6f,Mathf.Cos(a)*radius);rings[r].SetPosition(k,center+local);}
 }
}
}
