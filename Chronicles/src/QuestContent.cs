/*
 * Builds one fixed table of quest definitions when the type is first used, and answers questions
 * about a character's progress against it. Per-character progress lives in the character's quest
 * list as entries keyed by quest id. Normalize cleans that list, Locked gates new entries,
 * RecordKill advances hunt and boss counts, and ClaimAndSave pays out. Level and fragment quests
 * keep no stored count: Count reads the character's level or material total each time it is
 * called. Each *AndSave method changes the character first, then calls save, and undoes its change
 * if save throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace Chronicles {
/// <summary>
/// All must be declared before byId, because static initializers run in textual order and byId
/// reads All. ToDictionary throws on a repeated key, so every generated id must be unique. Get
/// returns null for a null or unknown id.
/// </summary>
public static class QuestContent{public const int MaxActive=5;public static readonly QuestDefinition[]All=Build();static readonly Dictionary<string,QuestDefinition>byId=All.ToDictionary(q=>q.id);public static QuestDefinition Get(string id){return id!=null&&byId.TryGetValue(id,out var q)?q:null;}
 public static QuestProgress Progress(CharacterData c,string id){return c?.quests?.Find(q=>q!=null&&q.id==id);}
 /// <summary>
 /// Drops null entries and entries whose quest no longer exists, then merges copies of one id. The
 /// merged entry is claimed if any copy was, and its count is the highest copy clamped to
 /// 0..amount. For example, copies with 7 and 12 kills of an 8-kill quest become one entry with
 /// count 8.
 /// </summary>
 public static void Normalize(CharacterData c){if(c.quests==null)c.quests=new List<QuestProgress>();c.quests=c.quests.Where(q=>q!=null&&Get(q.id)!=null).GroupBy(q=>q.id).Select(g=>new QuestProgress{id=g.Key,claimed=g.Any(q=>q.claimed),count=Mathf.Clamp(g.Max(q=>q.count),0,Get(g.Key).amount)}).ToList();}
 /// <summary>
 /// This expects a Normalized list, because a null entry would throw here.
 /// </summary>
 public static int Active(CharacterData c)=>c.quests.Count(p=>!p.claimed);
 /// <summary>
 /// A claimed quest reports its full amount. For example, a level-30 quest and a level-45 character
 /// give min(30, 45) = 30.
 /// </summary>
 public static int Count(CharacterData c,QuestDefinition q){if(Progress(c,q.id)?.claimed==true)return q.amount;int raw=q.kind==QuestKind.Level?c.level:q.kind==QuestKind.Fragments?FragmentCount(c):Progress(c,q.id)?.count??0;return Mathf.Min(q.amount,raw);}
 /// <summary>
 /// Summing as long and clamping to int.MaxValue keeps huge stacks from overflowing. Negative stack
 /// counts add nothing.
 /// </summary>
 public static int FragmentCount(CharacterData c)=>(int)Math.Min(int.MaxValue,c.items.Where(i=>i.kind==ItemKind.Material).Sum(i=>(long)Math.Max(0,i.count)));
 public static bool Ready(CharacterData c,QuestDefinition q)=>Progress(c,q.id)!=null&&!Progress(c,q.id).claimed&&Count(c,q)>=q.amount;
 /// <summary>
 /// Checks run in this order and the first failure is returned, so an already accepted quest
 /// reports that before any level problem. Null means the quest can be accepted.
 /// </summary>
 public static string Locked(CharacterData c,QuestDefinition q){if(Progress(c,q.id)!=null)return "Ya aceptada";if(c.level<q.level)return "Requiere nivel "+q.level;if(q.previous!=null&&Progress(c,q.previous)?.claimed!=true)return "Completa primero "+Get(q.previous).title;if(Active(c)>=MaxActive)return "Ya tienes cinco misiones activas";return null;}
 public static void AcceptAndSave(CharacterData c,string id,Action save){var q=Get(id)??throw new InvalidOperationException("Misión desconocida.");var reason=Locked(c,q);if(reason!=null)throw new InvalidOperationException(reason);var p=new QuestProgress{id=id};c.quests.Add(p);try{save();}catch{c.quests.Remove(p);throw;}}
 /// <summary>
 /// Summoned kills never count. Boss kills only feed Boss quests and other kills only feed Hunt
 /// quests, and species and region must both match. Each matching unfinished entry gains one, never
 /// past amount. The return value tells the caller whether there is anything to save.
 /// </summary>
 public static bool RecordKill(CharacterData c,int species,int region,bool boss,bool summon){if(summon)return false;bool changed=false;foreach(var p in c.quests){var q=Get(p.id);if(p.claimed||q==null||q.species!=species||q.region!=region||(boss?q.kind!=QuestKind.Boss:q.kind!=QuestKind.Hunt)||p.count>=q.amount)continue;p.count++;changed=true;}return changed;}
 /// <summary>
 /// The JSON round trip yields a separate ItemData, so the reward templates in the static table are
 /// not changed.
 /// </summary>
 static ItemData CloneItem(ItemData i)=>JsonUtility.FromJson<ItemData>(JsonUtility.ToJson(i));
 /// <summary>
 /// ulong.MaxValue minus the current gold is the headroom for new gold. The snapshot is taken
 /// before any change, so any later throw restores the whole character. Fragments are taken from
 /// material stacks in inventory order, over an array copy so stacks can be removed during the
 /// loop. Example: needing 10 with stacks of 4 and 9, the first stack is emptied and removed and
 /// the second drops to 3.
 /// </summary>
 public static void ClaimAndSave(CharacterData c,string id,Action save,int cap=300){var q=Get(id)??throw new InvalidOperationException("Misión desconocida.");if(!Ready(c,q))throw new InvalidOperationException("La misión no está completada o ya has cobrado.");if(ulong.MaxValue-c.gold<q.gold)throw new InvalidOperationException("No cabe más oro.");string snapshot=JsonUtility.ToJson(c);var p=Progress(c,id);try{if(q.kind==QuestKind.Fragments){int need=q.amount;foreach(var m in c.items.Where(i=>i.kind==ItemKind.Material).ToArray()){int d=Math.Min(need,m.count);m.count-=d;need-=d;if(m.count==0)c.items.Remove(m);if(need==0)break;}}
// Each reward gets a fresh 32-hex-digit id, so repeated claims never share item ids.
foreach(var r in q.rewards){var it=CloneItem(r);it.id=Guid.NewGuid().ToString("N");EnergyContent.UpgradeAccessory(it);Rules.AddItem(c,it);}
// Capacity is checked after the rewards are added, and the snapshot rollback then removes them and
// returns any spent fragments.
if(c.items.Count>PlayerExchange.InventorySlots)throw new InvalidOperationException("Libera espacio en el inventario para recibir las recompensas.");
 // claimed is set just before save, and a failing save also rolls back gold, XP and items.
 c.gold+=q.gold;Rules.GrantXp(c,q.xp,cap);p.claimed=true;save();}catch{JsonUtility.FromJsonOverwrite(snapshot,c);throw;}}
 /// <summary>
 /// The index is remembered so that a failed save puts the entry back in the same position.
 /// </summary>
 public static void AbandonAndSave(CharacterData c,string id,Action save){var p=Progress(c,id);if(p==null||p.claimed)throw new InvalidOperationException("No puedes abandonar esta misión.");int i=c.quests.IndexOf(p);c.quests.RemoveAt(i);try{save();}catch{c.quests.Insert(i,p);throw;}}
 /// <summary>
 /// Example: level 10, tier 2 gives stat (6 + 3) × 1.7 = 15.3, which yields hp 61, attack 15,
 /// special 18, defense 11 and speed 0.45. variant % 3 picks the name.
 /// </summary>
 static ItemData Accessory(int level,int tier,int variant){float stat=(level*0.6f+3)*(tier>=2?1.7f:1.2f);var acc=new ItemData{id="reward_preview",name=new[]{"Amuleto del explorador","Talismán de la expedición","Emblema del vencedor"}[variant%3],kind=ItemKind.Accessory,rarity=tier>=2?2:1,requiredLevel=level,enhancement=tier>=2?2:0,hp=Mathf.RoundToInt(stat*4),attack=Mathf.RoundToInt(stat),special=Mathf.RoundToInt(stat*1.2f),defense=Mathf.RoundToInt(stat*.7f),speed=.15f*(tier+1)};EnergyContent.UpgradeAccessory(acc);return acc;}
 /// <summary>
 /// Species come from the region and its dungeons, deduplicated and sorted. A species roaming the
 /// region uses the region's minimum level; otherwise it uses the lowest level of a dungeon holding
 /// it. Three chained tiers of 8, 20 and 40 kills follow, each requiring the one before. Example
 /// gold for level 10, tier 1: 20 × (200 + 150) = 7000.
 /// </summary>
 static QuestDefinition[]Build(){var quests=new List<QuestDefinition>();foreach(var region in WorldContent.Regions){var ids=region.species.Concat(WorldContent.Dungeons.Where(d=>d.region==region.id).SelectMany(d=>d.species)).Distinct().OrderBy(id=>id);foreach(int id in ids){int lv=region.species.Contains(id)?region.minLevel:WorldContent.Dungeons.Where(d=>d.region==region.id&&d.species.Contains(id)).Min(d=>d.level);for(int i=0;i<3;i++){string qid="hunt_"+region.id+"_"+id+"_"+i;int amount=new[]{8,20,40}[i];quests.Add(new QuestDefinition{id=qid,previous=i==0?null:"hunt_"+region.id+"_"+id+"_"+(i-1),title=new[]{"Primer reconocimiento: ","Control de población: ","Maestría de caza: "}[i]+Rules.Name(id),kind=QuestKind.Hunt,region=region.id,merchant=i==2?2:1,level=lv,species=id,amount=amount,gold=(ulong)(amount*(200+lv*15)),rewards=i==0?new[]{Rules.Consumable(ItemKind.Potion,3)}:i==1?new[]{Rules.Consumable(ItemKind.Potion,5),Rules.Consumable(ItemKind.MysticShard,3)}:new[]{Accessory(lv,2,id%3)}});}}
 // A three-stage material chain for each region; its gold is amount × (400 + region id).
 for(int stage=0;stage<3;stage++){int amount=new[]{10,25,60}[stage];quests.Add(new QuestDefinition{id="fragments_"+region.id+"_"+stage,previous=stage==0?null:"fragments_"+region.id+"_"+(stage-1),title="Vestigios de "+region.name+" · "+(stage+1),kind=QuestKind.Fragments,region=region.id,merchant=(int)MerchantKind.Soporte,level=region.minLevel,amount=amount,gold=(ulong)(amount*(400+region.id)),rewards=stage==2?new[]{Accessory(region.minLevel,2,2),Rules.Consumable(ItemKind.RareCandy,1)}:new[]{Rules.Consumable(ItemKind.MysticShard,3+stage*3)}});}
}
 // The boss level is read from the tuning entry at the same index as the definition. Acceptance
 // needs that level minus 5, but at least 5. Gold is level × 500 × kills.
 foreach(var boss in BossContent.Definitions)for(int i=0;i<3;i++){int target=new[]{1,3,5}[i];int lv=BossContent.DefaultTuning()[System.Array.IndexOf(BossContent.Definitions,boss)].level;quests.Add(new QuestDefinition{id="boss_"+boss.species+"_"+i,previous=i==0?null:"boss_"+boss.species+"_"+(i-1),title="Desafío de "+Rules.Name(boss.species)+" · "+(i+1),kind=QuestKind.Boss,region=WorldContent.Valley,merchant=2,level=Math.Max(5,lv-5),species=boss.species,amount=target,gold=(ulong)(lv*500*target),rewards=new[]{Accessory(lv,2,i),Rules.Consumable(ItemKind.RareCandy,i+1)}});}
 // One global chain, each step linked to the previous target level. Every step can be accepted
 // from level 5, and amount is the target level. The region is picked by the thresholds 100 and
 // 200.
 int previous=0;foreach(int level in new[]{8,16,30,36,50,65,80,90,100,120,140,160,180,200,220,240,260,280,300}){int region=level<100?WorldContent.Valley:level<200?WorldContent.Karakoram:WorldContent.Taklamakan;quests.Add(new QuestDefinition{id="level_"+level,previous=previous==0?null:"level_"+previous,title="Camino del aventurero · Nv. "+level,kind=QuestKind.Level,region=region,merchant=(int)MerchantKind.Soporte,level=5,amount=level,gold=(ulong)(level*250),rewards=level<=16?new[]{Rules.Consumable(ItemKind.Potion,5)}:new[]{Rules.Consumable(ItemKind.RareCandy,level>=65?2:1),Accessory(level,level>=50?2:1,level%3)}});previous=level;}
 // This second material chain per region reads the same material total as the first, since Count
 // does not look at the merchant.
 foreach(var region in WorldContent.Regions)for(int stage=0;stage<3;stage++){int amount=new[]{15,40,100}[stage];string qid="storage_fragments_"+region.id+"_"+stage;quests.Add(new QuestDefinition{id=qid,previous=stage==0?null:"storage_fragments_"+region.id+"_"+(stage-1),title="El tesoro de Meowth · "+(stage+1),kind=QuestKind.Fragments,merchant=(int)MerchantKind.Vault,region=region.id,level=region.minLevel,amount=amount,gold=(ulong)(amount*(600+region.minLevel*10)),rewards=stage==2?new[]{Accessory(region.minLevel,2,1),Rules.Consumable(ItemKind.RareCandy,1)}:new[]{Rules.Consumable(ItemKind.Potion,3+stage*2)}});}
 // XP is set after every quest is built: XpNeeded at the quest's level (or target level) times a
 // multiplier, and never below 1. Example: a 20-kill hunt uses 0.25 + 0.2 = 0.45.
 foreach(var q in quests){int lv=q.kind==QuestKind.Level?q.amount:q.level;float mult=q.kind==QuestKind.Level?0.2f:q.kind==QuestKind.Boss?q.amount:q.kind==QuestKind.Fragments?q.amount*0.02f:0.25f+q.amount*0.01f;q.xp=Math.Max(1,Mathf.RoundToInt(Rules.XpNeeded(lv)*mult));}
return quests.ToArray();}
 }}
