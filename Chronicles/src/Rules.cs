/*
 * Static game rules shared by client and server: the species catalog and evolution by level, move
 * learn levels, attack range, cooldown, windup, cost and power, stat calculation, XP levelling and
 * inventory and loadout upkeep. Most move lookups first ask the content tables (SupportExpansion,
 * PartySkills, MageContent, EnemyMoves, LegendaryContent, BossContent) and use built-in values
 * only when no table claims the move, so the order of those checks decides which value wins.
 * NormalizeCharacter repairs loaded characters with LearnLevel and Learned, and EquipMove then
 * keeps the four-slot loadout consistent; both copy slot 1 into equippedMove. Timestamps are
 * compared against Now.
 */
using System;using System.Collections;using System.Collections.Generic;using UnityEngine;
namespace Chronicles{public static class Rules{
public const float FallSeconds=.5f,EnemyFadeSeconds=1f;
public const int ArceusId=493;
/// <summary>
/// Species uses these IDs as the base of each evolution chain, and ValidStarter accepts only them.
/// </summary>
public static readonly int[] Starters={1,4,7,280,353,13};
/// <summary>Catálogo válido de apariciones silvestres y jefes narrativos.</summary>
public static readonly int[] SpeciesIds={1,2,3,4,5,6,7,8,9,23,24,41,42,92,93,95,94,477,144,383,150,248,169,355,167,356,168,200,429,361,220,221,362,615,473,322,328,323,329,330,374,577,375,578,579,376,304,74,305,75,76,306,280,281,282,493,480,481,482,485,488,486,487,483,484,478,331,332,451,452,343,344,562,563,561,353,354,13,14,15,109,110};
/// <summary>Movimientos implementados.</summary>
public const int MoveCount=99;
/// <summary>
/// Name finds an ID's index in SpeciesIds and reads Names at the same position, so the two arrays
/// must stay in the same order; an unknown ID yields "Pokémon".
/// </summary>
public static readonly string[] Names={"Bulbasaur","Ivysaur","Venusaur","Charmander","Charmeleon","Charizard","Squirtle","Wartortle","Blastoise","Ekans","Arbok","Zubat","Golbat","Gastly","Haunter","Onix","Gengar","Dusknoir","Articuno","Groudon","Mewtwo","Tyranitar","Crobat","Duskull","Spinarak","Dusclops","Ariados","Misdreavus","Mismagius","Snorunt","Swinub","Piloswine","Glalie","Cryogonal","Mamoswine","Numel","Trapinch","Camerupt","Vibrava","Flygon","Beldum","Solosis","Metang","Duosion","Reuniclus","Metagross","Aron","Geodude","Lairon","Graveler","Golem","Aggron","Ralts","Kirlia","Gardevoir","Arceus","Uxie","Mesprit","Azelf","Heatran","Cresselia","Regigigas","Giratina","Dialga","Palkia","Froslass","Cacnea","Cacturne","Skorupi","Drapion","Baltoy","Claydol","Yamask","Cofagrigus","Sigilyph","Shuppet","Banette","Weedle","Kakuna","Beedrill","Koffing","Weezing"};
public static bool ValidStarter(int id)=>Array.IndexOf(Starters,id)>=0;
/// <summary>Alcance y cadencias compartidos por el cliente servidor: no dependen de GameObjects ni de Input.</summary>
public static float AttackRange(ActorState actor,MoveId move)=>!actor.Player&&!PartySkills.New(move)?(!EnemyMoves.New(move)?(actor.Boss&&move!=MoveId.Physical?20:move==MoveId.RockRain?14:move==MoveId.PoisonSting?4:move==MoveId.Physical?(actor.species!=95?2:4):10):EnemyMoves.Range(move)):Range(move);
/// <summary>
/// Players use plain Cooldown. For a non-boss, physical is at least 1 s and special is the larger
/// of the rule value and the move's own cooldown. A boss special is max(5, Cooldown) times the zone
/// multiplier, so Curse (4) with a 1.5 multiplier gives 7.5 s.
/// </summary>
public static float AttackCooldown(ActorState actor,MoveId move,GameRules rules)=>actor.Player?Cooldown(move,rules):(!actor.Boss?(move==MoveId.Physical?Mathf.Max(1,rules.enemyPhysicalCooldown):Mathf.Max(rules.enemySpecialCooldown,Cooldown(move,rules))):(move==MoveId.Physical?BossContent.Tuning(rules,actor.zone).physicalCooldown:Mathf.Max(5,Cooldown(move,rules))*BossContent.Tuning(rules,actor.zone).specialCooldownMultiplier));
/// <summary>Tiempo de canalización por actor.</summary>
public static float AttackWindup(ActorState actor,MoveId move)
{
// Legendary and magic windups take precedence over the generic timings below.
if(LegendaryContent.IsNew(move))return LegendaryContent.Get(move).windup;
if(MageContent.IsMagic(move))return MageContent.CastTime(move);
// Players, and enemies using single-target moves other than Sleep, get 1.3 s for RockRain, then
// 0.45/0.65 s for enemies or 0.25/0.5 s for players, physical first. Enemy area moves and Sleep
// take 1.5 s.
return actor.Player||(!IsArea(move)&&move!=MoveId.Sleep)?(move==MoveId.RockRain?1.3f:!actor.Player?(move==MoveId.Physical?.45f:.65f):(move==MoveId.Physical?.25f:.5f)):1.5f;
}
/// <summary>
/// Unix time in seconds, with the milliseconds as the fraction.
/// </summary>
public static double UtcNow=>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()/1000d;
/// <summary>
/// Non-dedicated instances add serverClockOffset to move onto the server clock; a dedicated server
/// or a missing GameApp uses raw UTC.
/// </summary>
public static double Now=>UtcNow+(GameApp.Instance!=null&&!GameApp.Instance.IsDedicated?GameApp.Instance.serverClockOffset:0);
public static string Name(int id){int i=Array.IndexOf(SpeciesIds,id);return i>=0?Names[i]:"Pokémon";}
/// <summary>
/// Evolution stage from level: 280 changes at 20 and 30, 13 at 7 and 10, 353 once at 37. The rest
/// add 0, 1 or 2 to the starter ID at 16 and then 32 (starter 1) or 36, so starter 4 at level 20
/// gives 5. This relies on each chain having consecutive IDs.
/// </summary>
public static int Species(int starter,int level){if(starter==280)return level<20?280:level<30?281:282;if(starter==13){return level<7?13:level<10?14:15;}if(starter==353)return level<37?353:354;int th=starter==1?32:36;return starter+(level<16?0:level<th?1:2);}
public static bool CanFeather(int species)=>true;
/// <summary>
/// Class checks come first (Rogue, then Warlock, then mage); after that, ID ranges decide, so
/// species 5 gets Fire.
/// </summary>
public static MoveId Special(int species)=>PlayerClasses.Warlock(species)||MageContent.Species(species)||PlayerClasses.Rogue(species)?(PlayerClasses.Rogue(species)?MoveId.PoisonSting:PlayerClasses.Warlock(species)?MoveId.Curse:MoveId.Pyro):species<=3?MoveId.Leaves:species<=6?MoveId.Fire:species<=9?MoveId.Water:species==23||species==24?MoveId.PoisonSting:(species==41||species==42)?MoveId.Confuse:species==95?MoveId.RockRain:MoveId.Curse;
/// <summary>
/// int.MaxValue means "never learnable", so Learned is false for it at any level. Physical and the
/// special of the starter ID, not the evolved form, unlock at 5.
/// </summary>
public static int LearnLevel(int starter,MoveId move){int supportLevel=SupportExpansion.LearnLevel(starter,move);if(supportLevel!=int.MaxValue)return supportLevel;int partyLevel=PartySkills.LearnLevel(starter,move);if(partyLevel!=int.MaxValue)return partyLevel;return move==MoveId.Physical||move==Special(starter)?5:starter==280?MageContent.LearnLevel(move):starter==1?move switch{MoveId.Cure=>6,MoveId.Esna=>10,MoveId.LeafStorm=>12,MoveId.Revitalia=>16,MoveId.Dispel=>32,MoveId.Lazarus=>8,_=>int.MaxValue}:
starter==4?move switch{MoveId.HeatWave=>12,MoveId.FireBlast=>20,MoveId.FireTornado=>36,MoveId.PyroPlusPlus=>36,_=>int.MaxValue}:starter==7?move switch{MoveId.WaterPulse=>8,MoveId.Coraza=>16,MoveId.Surf=>12,MoveId.AquaPlusPlus=>36,MoveId.IcePlusPlus=>40,_=>int.MaxValue}:int.MaxValue;}
/// <summary>
/// Also rejects move IDs outside 0..MoveCount-1 before any table lookup.
/// </summary>
public static bool Learned(CharacterData c,MoveId m)=>c!=null&&(int)m>=0&&(int)m<MoveCount&&c.level>=LearnLevel(c.starter,m);
/// <summary>Normaliza un personaje frente a tablas y datos heredados. Los movimientos previos a las ranuras pasan en orden.</summary>
public static void NormalizeCharacter(CharacterData c){SkillUpgrades.Normalize(c);MegaContent.Normalize(c,Now);QuestContent.Normalize(c);if(c.items==null)c.items=new List<ItemData>();if(c.autoItems==null)c.autoItems=new AutoItemSettings();c.autoItems.Normalize();
// A buff that is non-finite, expired against Now or outside tiers 1–2 is dropped, and both fields
// are reset together.
if(double.IsNaN(c.speedBuffUntil)||double.IsInfinity(c.speedBuffUntil)||c.speedBuffUntil<=Now||c.speedBuffTier<1||c.speedBuffTier>2){c.speedBuffUntil=0;c.speedBuffTier=0;}
// Non-accessory enhancement is forced to 0 and accessories are clamped to 0..10. Cooldowns are
// resized to MoveCount so indexing by move ID stays in range; Array.Resize keeps the existing
// entries.
if(double.IsNaN(c.featherReadyAt)||double.IsInfinity(c.featherReadyAt))c.featherReadyAt=0;if(double.IsNaN(c.itemReadyAt)||double.IsInfinity(c.itemReadyAt))c.itemReadyAt=0;foreach(ItemData item in c.items){item.enhancement=item.kind==ItemKind.Accessory?Mathf.Clamp(item.enhancement,0,10):0;EnergyContent.UpgradeAccessory(item);}if(c.cooldowns==null)c.cooldowns=new double[MoveCount];else if(c.cooldowns.Length!=MoveCount)Array.Resize(ref c.cooldowns,MoveCount);
// Read before loadoutVersion is set to 1, so the later backfill still runs for this call.
bool legacy=c.loadoutVersion<1;
// Slot 0 gets move 0. A three-slot loadout shifts into slots 1–3, with non-positive entries left
// empty. Otherwise the single equippedMove fills slot 1 if it is positive and learned, or else the
// starter's special does. A non-legacy loadout of the wrong shape becomes all empty.
if(legacy){var old=c.equippedMoves;c.equippedMoves=new[]{0,-1,-1,-1};if(old!=null&&old.Length==3)for(int i=0;i<3;i++)c.equippedMoves[i+1]=old[i]>0?old[i]:-1;else
c.equippedMoves[1]=Learned(c,(MoveId)c.equippedMove)&&c.equippedMove>0?c.equippedMove:(int)Special(c.starter);c.loadoutVersion=1;} else if(c.equippedMoves==null||c.equippedMoves.Length!=4)c.equippedMoves=new[]{-1,-1,-1,-1};
var seen=new HashSet<int>();
// Clears negative, unlearned and duplicate entries, and seen keeps only the entries that stay. For
// legacy characters the loop below then fills free slots with moves by ascending learn level from
// 5 to min(level,300), lower IDs first, until no -1 slot remains.
for(int i=0;i<4;i++)if(c.equippedMoves[i]<0||!Learned(c,(MoveId)c.equippedMoves[i])||!seen.Add(c.equippedMoves[i]))c.equippedMoves[i]=-1;
// Antiguos jugadores sincronizan sin perder movimientos ya aprendidos por nivel.
if(legacy)
for(int l=5;l<=Math.Min(c.level,300);l++)
for(int i=1;i<MoveCount;i++)if(LearnLevel(c.starter,(MoveId)i)==l&&!seen.Contains(i))
{int empty=Array.IndexOf(c.equippedMoves,-1);if(empty<0)break;c.equippedMoves[empty]=i;seen.Add(i);}
// Slot 1 is mirrored into the single-move field.
c.equippedMove=c.equippedMoves[1];}
public static bool EquipMove(CharacterData c,int slot,int move){
// -1 vacía la ranura; los IDs desconocidos no entran. Los duplicados intercambian ranuras.
if(c==null||c.equippedMoves==null||c.equippedMoves.Length!=4||slot<0||slot>=4||move<-1||move>=MoveCount||(move>=0&&!Learned(c,(MoveId)move)))return false;
// If the move already sits in another slot, that slot takes this slot's old content. For example,
// {0,7,-1,3} with move 3 into slot 1 becomes {0,3,-1,7}. Empty (-1) is never searched, so several
// slots can stay empty.
int previous=move>=0?Array.IndexOf(c.equippedMoves,move):-1;if(previous>=0)c.equippedMoves[previous]=c.equippedMoves[slot];c.equippedMoves[slot]=move;c.equippedMove=c.equippedMoves[1];return true;}
/// <summary>
/// SolarBeam is the one SupportExpansion move not treated as support.
/// </summary>
public static bool IsSupport(MoveId m)=>(SupportExpansion.New(m)&&m!=MoveId.SolarBeam)||PartySkills.Self(m)||m==MoveId.CurePlus||(LegendaryContent.Get(m)?.support??false)||m==MoveId.Cure||m==MoveId.Esna||m==MoveId.Revitalia||m==MoveId.Coraza;
/// <summary>
/// Used by the windup, power, cooldown, cost, range-independent description and targeting checks,
/// so adding a move here changes all of those defaults.
/// </summary>
public static bool IsArea(MoveId m)=>m==MoveId.Dispel||MageContent.Radius(m)>0||EnemyMoves.Area(m)||m==MoveId.RockRain||m==MoveId.HeatWave||m==MoveId.Surf||m==MoveId.LeafStorm||m==MoveId.FireTornado;
/// <summary>
/// Area moves other than RockRain get 1.05, and remaining single-target moves get 1.
/// </summary>
public static float Power(MoveId m)=>SupportExpansion.New(m)?SupportExpansion.Get(m).power:PartySkills.New(m)?PartySkills.Get(m).power:m==MoveId.Dispel?0:MageContent.IsMagic(m)?MageContent.Power(m):EnemyMoves.New(m)?EnemyMoves.Power(m):m==MoveId.FireTornado?1.5f:m==MoveId.WaterPulse?1.4f:m==MoveId.FireBlast?1.8f:IsArea(m)&&m!=MoveId.RockRain?1.05f:1;
/// <summary>
/// Quadratic curve; level 10 needs 50+4·100 = 450 XP.
/// </summary>
public static int XpNeeded(int level)=>50+level*level*4;
/// <summary>
/// The sum is in long so large grants can't overflow, and negative values count as 0. Several
/// levels can pass in one call: level 1 plus 200 XP pays 54 and then 66, ending at level 3 with 80
/// XP. At the cap XP is zeroed, and the result reports whether the level changed.
/// </summary>
public static bool GrantXp(CharacterData c,int amount,int cap=300){if(c.level>=cap){c.xp=0;return false;}long xp=Math.Max(0,(long)c.xp)+Math.Max(0,amount);int start=c.level;while(c.level<cap&&xp>=XpNeeded(c.level)){xp-=XpNeeded(c.level);c.level++;}c.xp=c.level==cap?0:(int)xp;return c.level!=start;}
/// <summary>
/// Built-in moves are named from the local array indexed by the numeric move ID.
/// </summary>
public static string MoveName(MoveId m)=>SupportExpansion.New(m)?SupportExpansion.Get(m).name:PartySkills.New(m)?PartySkills.Get(m).name:m==MoveId.Dispel?"Antimagia":m==MoveId.Coraza?"Coraza":MageContent.IsMagic(m)?MageContent.Name(m):EnemyMoves.New(m)?EnemyMoves.Name(m):new[]{"Golpe físico","Lanzallamas","Hoja afilada","Pistola agua","Picotazo venenoso","Confusión","Maldición","Lluvia de rocas","Lázaro","Onda Ígnea","Llamarada","Pulso de Agua","Surf","Cura","Esna","Tormenta de Hojas","Tornado de Fuego","Revitalia"}[(int)m];
/// <summary>
/// FireTornado (12) and Lazarus (from rules) are checked before the generic area value of 8, and
/// physical is 0.8 s.
/// </summary>
public static float Cooldown(MoveId m,GameRules r)=>SupportExpansion.New(m)?SupportExpansion.Get(m).cooldown:PartySkills.New(m)?PartySkills.Get(m).cooldown:m==MoveId.Dispel?10:m==MoveId.Coraza?5:MageContent.IsMagic(m)?MageContent.Cooldown(m):EnemyMoves.New(m)?EnemyMoves.Cooldown(m):m==MoveId.Revitalia?20:m==MoveId.FireTornado?12:m==MoveId.Lazarus?r.lazarusCooldown:m==MoveId.Physical?.8f:IsArea(m)?8:m==MoveId.Cure?3:m==MoveId.Curse?4:m==MoveId.Esna?6:m==MoveId.FireBlast?5:m==MoveId.Fire||m==MoveId.Leaves||m==MoveId.Water?2:4;
/// <summary>
/// Legendary moves cost 25 if support, 35 with a radius of 16 or more, and otherwise 22.
/// </summary>
public static float Cost(MoveId m)=>SupportExpansion.New(m)?SupportExpansion.Get(m).energy:PartySkills.New(m)?PartySkills.Get(m).energy:m==MoveId.Dispel?25:LegendaryContent.IsNew(m)?(LegendaryContent.Get(m).support?25:LegendaryContent.Get(m).radius>=16?35:22):m==MoveId.Coraza?20:MageContent.IsMagic(m)?MageContent.Cost(m):m==MoveId.Revitalia?35:m==MoveId.FireTornado?40:m==MoveId.Esna?15:m==MoveId.Cure?20:m==MoveId.Lazarus?45:m==MoveId.Physical?0:m==MoveId.WaterPulse?22:m==MoveId.RockRain||m==MoveId.Curse||m==MoveId.FireBlast?28:IsArea(m)?30:18;
/// <summary>
/// Fallback reach is 12 for support moves and 18 for the rest.
/// </summary>
public static float Range(MoveId m)=>SupportExpansion.New(m)?SupportExpansion.Get(m).range:PartySkills.New(m)?PartySkills.Get(m).range:m==MoveId.Dispel?18:m==MoveId.Coraza?30:EnemyMoves.New(m)?EnemyMoves.Range(m):m==MoveId.Revitalia?20:m==MoveId.Lazarus?8:m==MoveId.Physical?2.8f:(IsSupport(m)?12:18);
/// <summary>
/// Curse and PoisonSting text is built from the rules, using default GameRules when none are
/// passed.
/// </summary>
public static string MoveDescription(MoveId m,GameRules rules=null)=>SupportExpansion.New(m)?SupportExpansion.Get(m).description:m==MoveId.Curse||m==MoveId.PoisonSting?MoveDetails.StatusAttack(m,rules??new GameRules(),1):PartySkills.New(m)?PartySkills.Get(m).description:m==MoveId.CurePlusPlus?"Cura un 50 % de PS máximos a ti y a los aliados vivos en 30 m. Sin seleccionar objetivo. Mesprit conserva su curación individual.":m==MoveId.Dispel?"Elimina todos los buffs positivos de enemigos en 6 m alrededor del objetivo, incluidos bosses. Alcance 18 m.":m==MoveId.HydroPump?"Rayo de agua que afecta a todos los enemigos alineados e ignora un 20 % de Defensa.":LegendaryContent.IsNew(m)?"Movimiento exclusivo de enemigos":m==MoveId.Coraza?"Defensa +50 % durante 60 s para ti y todos los aliados vivos en un radio de 30 m. No requiere objetivo. No se acumula.":MageContent.IsMagic(m)?MageContent.Description(m):m==MoveId.Revitalia?"Tú y aliados a 20 m: +5 % PS cada 2 s durante 12 s. Sin acumular.":m==MoveId.FireTornado?"Tornado fijo de 8 m: 4 golpes, uno por segundo (150 % ESP cada uno)":m==MoveId.Esna?"Elimina todos los estados perjudiciales del jugador seleccionado":m==MoveId.Cure?"Cura 35 % de PS máximos al jugador seleccionado":m==MoveId.Lazarus?"Revive a un aliado derrotado tras canalizar 3 s":IsArea(m)?"Daña enemigos en 4 m alrededor del objetivo":m==MoveId.WaterPulse?"Pulso de agua concentrada":m==MoveId.FireBlast?"Ataque de fuego de gran potencia":"Ataque al enemigo seleccionado";
public static void Stats(int species,int level,CharacterData c,out float hp,out float attack,out float special,out float defense,out float speed){
// Growth multiplier: 1.12 for middle stages and 1.28 for final stages.
float b=species==2||species==5||species==8||species==281||species==14?1.12f:species==3||species==6||species==9||species==282||species==354||species==15?1.28f:1;
// Level 10 Bulbasaur: hp 185, attack 34, special 45, defense 16; base speed is 0.
hp=(65+level*12)*b;attack=(10+level*2.4f)*b;special=(15+level*3)*b;defense=(4+level*1.2f)*b;speed=0;
// Applied before the boss, mage and class modifiers, so those scale this bonus too.
if(species==95){hp*=1.8f;defense*=1.5f;}
BossContent.SpeciesStats(species,ref hp,ref attack,ref special,ref defense);
if(MageContent.Species(species)){hp*=.85f;attack*=.7f;special*=1.4f;defense*=.75f;}
PlayerClasses.Stats(species,ref hp,ref attack,ref special,ref defense);
// Only equipped items (slot ≥ 0) whose required level is met add stats. Speed comes only from
// items and is clamped to 0..4.
if(c!=null)foreach(var it in c.items)if(it.slot>=0&&it.requiredLevel<=level){hp+=it.EffectiveHp;attack+=it.EffectiveAttack;special+=it.EffectiveSpecial;defense+=it.EffectiveDefense;speed+=it.EffectiveSpeed;}speed=Mathf.Clamp(speed,0,4);}
/// <summary>
/// Each item gets a fresh 32-hex-digit GUID id. Named kinds are checked first, and the rest index
/// the name array by kind value.
/// </summary>
public static ItemData Consumable(ItemKind kind,int count=1){var item=new ItemData{id=Guid.NewGuid().ToString("N"),kind=kind,count=count};item.name=kind==ItemKind.DoorToTomorrow?"Puerta al mañana":MegaContent.IsStone(kind)?MegaContent.Name(kind):kind==ItemKind.PremiumSpeedScroll?"Pergamino de Velocidad Premium":kind==ItemKind.SpeedScroll?"Pergamino de Velocidad":kind==ItemKind.RareCandy?"Caramelo Raro":kind==ItemKind.Awakening?"Despertar":kind==ItemKind.ReturnScroll?"Pergamino de retorno":kind==ItemKind.MysticShard?"Fragmento Místico":new[]{"Poción","Antídoto","Remedio de claridad","Pluma de fénix","Fragmento antiguo"}[(int)kind];return item;}
/// <summary>
/// Non-accessory items merge into an existing stack of the same kind, and the passed object is then
/// discarded. checked turns a count overflow into an OverflowException, and accessories are always
/// added as separate entries.
/// </summary>
public static void AddItem(CharacterData c,ItemData item){if(item==null||item.count<=0)throw new InvalidOperationException("Cantidad de objeto inválida.");var existing=c.items.Find(i=>i.kind==item.kind&&i.kind!=ItemKind.Accessory);if(existing!=null){existing.count=checked(existing.count+item.count);return;}c.items.Add(item);}
/// <summary>
/// The prior count is captured before AddItem so that a failed save can restore it, or remove a
/// newly added item, before rethrowing.
/// </summary>
public static void AddItemAndSave(CharacterData c,ItemData item,Action save){var existing=c.items.Find(i=>i.kind==item.kind&&i.kind!=ItemKind.Accessory);int old=existing?.count??0;AddItem(c,item);try{save();}catch{if(existing!=null)existing.count=old;else c.items.Remove(item);throw;}}
}}
