/*
 * Runs the authoritative server simulation for a networked Unity game. Update consumes frame time
 * in fixed Tick steps; each Tick advances weather, trades, boss rooms, every spawned actor and the
 * queued delayed effects, and a separate once-per-second SpawnNearby keeps wild enemies around
 * players. Client messages enter through Command, which rate-limits each session, requires login
 * and dispatches to handlers for combat, items, trading, vault, quests and shops. Several of these
 * handlers change the replicated State and the CharacterData, save through Save, and restore the
 * in-memory values if the save throws. Attacks run in two phases: TryAttack validates and
 * schedules a pending move, and ResolvePending applies it after the windup through a chain of
 * resolvers that ends in Hit and Damage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Chronicles {
    /// <summary>
    /// Holds all world state that is not on the actors themselves: sessions, encounters, trades and
    /// the lists of delayed effects declared at the end of the class. Tick and the command handlers
    /// both read and write these collections, so any new delayed effect needs its own tick pass as
    /// well.
    /// </summary>
    public class GameServer : MonoBehaviour {
        /// <summary>
        /// Time of the next forced weather broadcast; TickWeather moves it 5 s ahead after each
        /// send, even when nothing changed.
        /// </summary>
        private double weatherSyncAt;
        private AccountStore store;
        private GameApp app;
        /// <summary>
        /// Time of the next periodic SaveAll; Initialize sets it 10 s after start and Update moves
        /// it 10 s forward after each save.
        /// </summary>
        private double saveAt;
        /// <summary>
        /// Time of the next SpawnNearby pass; it starts at 0, so the first server Update spawns at
        /// once, and then it repeats every second.
        /// </summary>
        private double spawnAt;
        /// <summary>
        /// Frame time in seconds not yet consumed by fixed ticks in Update.
        /// </summary>
        private float accumulator;
        /// <summary>
        /// Number of account checks running on background tasks; Login refuses new attempts while
        /// two are in flight, and the main-thread callback decrements it.
        /// </summary>
        private int authJobs;
        /// <summary>
        /// Rolls Burn on a target hit by a fire move, with probability FireAndDispel.BurnChance.
        /// Missing, despawned, downed, revival-protected, home-returning or dimension-shifted
        /// targets are skipped, as are non-fire moves. The duration is BurnDuration times scale, so
        /// an upgraded move with scale 1.5 burns 50 % longer.
        /// </summary>
        private void TryBurn(GameActor target,MoveId move,float scale=1) {
            if(target==null||!target.IsSpawned||target.State.Value.Down||RevivalProtection.Active(target.State.Value,Now)||target.returning||target.State.Value.dimensionUntil>Now||!FireAndDispel.IsFire(move)||UnityEngine.Random.value>=FireAndDispel.BurnChance)return;
            var state=target.State.Value;
            state.statuses.Apply(CombatStatus.Burn,Now,FireAndDispel.BurnDuration*scale,0);
            // The edited local state is assigned back to State.Value; every state change in this
            // class follows this read, edit and assign pattern.
            target.State.Value=state;
        }
        /// <summary>
        /// Deals the burn ticks that have come due, catching up after a slow frame but capped at
        /// six per call. A tick needs burnTick set, not past the burn end time, and reached.
        /// Example: burnTick 10, interval 1 and Now 12.5 give ticks at 10, 11 and 12, leaving
        /// burnTick at 13.
        /// </summary>
        private void TickBurn(GameActor actor) {
            var state=actor.State.Value;
            var executed=0;
            while(state.statuses.burn>0&&state.statuses.burnTick>0&&state.statuses.burnTick<=state.statuses.burn&&Now>=state.statuses.burnTick&&executed++<6) {
                state.statuses.burnTick+=FireAndDispel.BurnInterval;
                actor.State.Value=state;
                Damage(actor,null,FireAndDispel.BurnDamage(state),true,DamageKind.Periodic,false);
                // Damage may knock the actor down, so the loop stops when it is no longer a live
                // target. Otherwise the state is read again because Damage changed hp.
                if(actor==null||!actor.IsSpawned||actor.State.Value.Down)return;
                state=actor.State.Value;
            }
        }
        /// <summary>
        /// Resolves Dispel at the point stored when it was cast. Each opponent inside the
        /// upgrade-scaled radius and in sight is passed to FireAndDispel.Dispel. Only actors it
        /// reports as changed get their revitaliaTick reset, turn to target the caster and list the
        /// caster's client for quest credit. The area effect is broadcast even when nothing was
        /// hit.
        /// </summary>
        private void ResolveDispel(GameActor source) {
            var point=source.pendingPoint;
            // ToArray snapshots the actor table, so actors despawned or spawned by the work inside
            // the loop do not break the iteration.
            foreach(var actor in app.actors.Values.ToArray()) {
                if(!Opponents(source,actor)||Vector3.Distance(actor.transform.position,point)>FireAndDispel.DispelRadius*SkillUpgrades.Scale(source.character,MoveId.Dispel)||!Sight(source,actor))continue;
                var state=actor.State.Value;
                if(!FireAndDispel.Dispel(ref state))continue;
                actor.revitaliaTick=0;
                actor.State.Value=state;
                actor.target=source.NetworkObjectId;
                if(source.session!=null)actor.questParticipants.Add(source.OwnerClientId);
            }
            app.Effect(new EffectEvent{kind=20,move=(int)MoveId.Dispel,source=source.NetworkObjectId,to=point,zone=source.State.Value.zone,scale=SkillUpgrades.Scale(source.character,MoveId.Dispel)});
        }
        /// <summary>
        /// Stores a quote for the chosen item on the session, and PerformAlchemy later acts on
        /// exactly that stored quote. The player must be within trading reach of the support
        /// merchant; otherwise the InvalidOperationException becomes a chat notice in Command. A
        /// missing item id is passed to Alchemy.Quote as null.
        /// </summary>
        void QuoteAlchemy(Session s,string id) {
            if(!Economy.CanTrade(s.actor.State.Value,(int)MerchantKind.Soporte))throw new InvalidOperationException("Acércate a Alakazam (4 m).");
            s.alchemy=Chronicles.Alchemy.Quote(s.actor.character.items.Find(i=>i.id==id),Now);
            app.Reply(s.id,new ServerReply{op="alchemyQuote",alchemy=s.alchemy});
        }
        /// <summary>
        /// Attempts the upgrade in the stored quote, passing the client token, a random source and
        /// a save callback to AttemptAndSave. The result picks one of three messages: item
        /// destroyed, success with the new level from the quote, or failure that keeps the previous
        /// level. The profile is resent afterwards so the client sees the changed inventory.
        /// </summary>
        void PerformAlchemy(Session s,string token) {
            if(!Economy.CanTrade(s.actor.State.Value,(int)MerchantKind.Soporte))throw new InvalidOperationException("Acércate a Alakazam (4 m).");
            var result=Chronicles.Alchemy.AttemptAndSave(s.actor.character,s.alchemy,token,Now,()=>UnityEngine.Random.value,()=>Save(s));
            var message=result==AlchemyResult.Destroyed?"La alquimia falló y el accesorio se rompió.":result==AlchemyResult.Success?"¡Alquimia exitosa! El accesorio ahora es +"+s.alchemy.target+".":"La alquimia falló. El accesorio conserva su mejora anterior.";
            app.Reply(s.id,new ServerReply{op="alchemyResult",message=message}); Profile(s);
        }
        /// <summary>
        /// Restores boss respawn times from bosses.json during Initialize. With no file, every
        /// encounter keeps readyAt 0 and is ready at once. Each loaded time is clamped to between 0
        /// and Now+86400, and only as many entries as both arrays hold are read. Read or parse
        /// errors are logged as warnings and the defaults stay.
        /// </summary>
        void LoadBossSchedule() {
            var file=System.IO.Path.Combine(app.dataPath,"bosses.json");
            if(!System.IO.File.Exists(file))return;
            try {
                var saved=JsonUtility.FromJson<BossSchedule>(System.IO.File.ReadAllText(file));
                if(saved?.readyAt!=null)for(var i=0;i<Math.Min(encounters.Length,saved.readyAt.Length);i++)encounters[i].readyAt=Math.Min(Now+86400,Math.Max(0,saved.readyAt[i]));
            } catch(Exception error) { Debug.LogWarning("Could not read boss respawns: "+error.Message); }
        }
        /// <summary>
        /// Writes the respawn times to a .tmp file first and then swaps it in with File.Replace, or
        /// File.Move when no file exists yet, so an interrupted write leaves the previous
        /// bosses.json whole.
        /// </summary>
        void SaveBossSchedule() {
            string file=System.IO.Path.Combine(app.dataPath,"bosses.json"),temporary=file+".tmp";
            System.IO.File.WriteAllText(temporary,JsonUtility.ToJson(new BossSchedule{readyAt=encounters.Select(e=>e.readyAt).ToArray()},true));
            if(System.IO.File.Exists(file))System.IO.File.Replace(temporary,file,null);else System.IO.File.Move(temporary,file);
        }
        /// <summary>
        /// Runs each boss room once per tick; index i belongs to zone i+1. Per room it clears adds
        /// left after a kill, spawns the boss when it is due and a player is near, wakes it, resets
        /// it after the room stays empty, and then drives form changes, transformation and waves.
        /// </summary>
        void TickEncounters() {
            for(var i=0;i<encounters.Length;i++) {
                var zone=i+1;var encounter=encounters[i];
                // players holds living actors in this zone; inside narrows them to those within
                // the room bounds with no margin.
                var players=sessions.Values.Where(s=>s.actor!=null&&!s.actor.State.Value.Down&&s.actor.State.Value.zone==zone).Select(s=>s.actor).ToArray();
                var inside=players.Where(p=>BossContent.InRoom(p.transform.position,zone,0)).ToArray();
                // After a kill, adds are despawned once nobody has been inside for 60 s; any
                // player entering restarts that wait.
                if(encounter.defeated){if(inside.Length==0){if(encounter.emptySince==0)encounter.emptySince=Now;if(Now-encounter.emptySince>=60)ClearAdds(encounter);}else encounter.emptySince=0;}
                if(encounter.boss==null||!encounter.boss.IsSpawned) {
                    // The respawn waits until readyAt and until some player in the zone is within
                    // 150 units of the room center, so a room nobody visits stays without a boss.
                    if(Now<encounter.readyAt||!players.Any(p=>Vector3.Distance(p.transform.position,BossContent.Center(zone))<150))continue;
                    var definition=BossContent.Definitions[i];
                    var scaling=BossContent.Tuning(R,zone);
                    encounter.boss=NewActor(definition.species,scaling.level,zone,BossContent.Center(zone),Rules.Name(definition.species),rank:0,boss:true);
                    // A fresh boss starts a clean fight: phase 0, lowestHealth 1 (full health),
                    // not engaged and not defeated, and nextWave set to now so the first wave can
                    // fire as soon as its threshold is reached.
                    encounter.boss.encounterZone=zone;encounter.phase=0;encounter.lowestHealth=1;encounter.engaged=false;encounter.defeated=false;encounter.emptySince=0;encounter.nextWave=Now;
                    encounter.formChangeAt=Now+25;
                    // The zone 7 boss starts in form 1 rather than 0; ChangeArceusForm later
                    // cycles it through forms 1 to 6.
                    if(zone==7){var form=encounter.boss.State.Value;form.form=1;encounter.boss.State.Value=form;}
                }
                // A downed boss is skipped here; the per-actor tick despawns it 1.5 s after
                // defeat, and BossDefeated has already set the respawn time.
                if(encounter.boss.State.Value.Down)continue;
                if(!encounter.engaged) {
                    // The boss wakes when any player has damaged it, or when a non-stealthed
                    // player inside the room comes within 25 units of it.
                    var contribution=encounter.boss.contributions.Count>0;
                    var seesPlayer=inside.Any(p=>p.State.Value.statuses.stealth<=Now&&Vector3.Distance(p.transform.position,encounter.boss.transform.position)<25);
                    if(contribution||seesPlayer) {
                        encounter.engaged=true;
                        encounter.formChangeAt=Now+25;
                        encounter.boss.nextAttack=Now+2;
                        // Sets the Awakened bit in the boss's replicated flags; the 2 s attack
                        // delay and the form timer restart from the moment it wakes.
                        var state=encounter.boss.State.Value;state.flags|=(int)ActorFlags.Awakened;encounter.boss.State.Value=state;
                    }
                }
                if(!encounter.engaged)continue;
                // An engaged room with nobody inside resets after R.bossResetSeconds of continuous
                // absence, despawning the boss and its adds.
                if(inside.Length==0) {
                    if(encounter.emptySince==0)encounter.emptySince=Now;
                    if(Now-encounter.emptySince>=R.bossResetSeconds)ResetEncounter(zone);
                    continue;
                }
                encounter.emptySince=0;
                if(zone==7&&Now>=encounter.formChangeAt)ChangeArceusForm(encounter);
                // lowestHealth only ever falls, so healing the boss never undoes a phase already
                // reached; Damage also lowers it at the moment of each hit.
                encounter.lowestHealth=Mathf.Min(encounter.lowestHealth,encounter.boss.State.Value.hp/encounter.boss.State.Value.maxHp);
                // At or below half health, a boss of a transforming species still in form 0
                // switches to the Transformed form. Recalculate rebuilds its stats, the pending
                // attack is dropped, and both animation and next attack wait out the 2 s form
                // time.
                if(encounter.lowestHealth<=.5f&&encounter.boss.State.Value.form==0&&EnemyForms.TransformingBoss(encounter.boss.State.Value.species)) {
                    var boss=encounter.boss;var state=boss.State.Value;state.form=EnemyFormStyle.Transformed;state.formUntil=Now+2;state.attackUntil=0;state.animation=(int)ActorAnimation.Form;boss.Recalculate(ref state);boss.pendingAt=0;boss.animationUntil=state.formUntil;boss.nextAttack=state.formUntil;boss.State.Value=state;
                    app.Effect(new EffectEvent{kind=(int)EffectKind.Evolve,source=boss.NetworkObjectId,target=boss.NetworkObjectId,@from=boss.transform.position,to=boss.transform.position,zone=zone,scale=3});
                }
                // A wave fires when lowestHealth reaches the PhaseThresholds entry for the current
                // phase, for at most four phases and at least 2 s apart. Example: one hit past the
                // first two thresholds spawns wave 0 now and wave 1 two seconds later.
                if(encounter.phase<4&&encounter.lowestHealth<=BossContent.PhaseThresholds[encounter.phase]&&Now>=encounter.nextWave) {
                    SpawnWave(zone,encounter.phase);
                    encounter.phase++;encounter.nextWave=Now+2;
                    // The new phase number is copied into the boss state's bossPhase field.
                    var bossState=encounter.boss.State.Value;bossState.bossPhase=encounter.phase;encounter.boss.State.Value=bossState;
                }
            }
        }
        /// <summary>
        /// Cycles the zone 7 boss through forms 1 to 6, since form%6+1 turns 6 back into 1, and
        /// schedules the next change 25 s later. The boss stops attacking during a 2 s form
        /// animation, and moveCursor is reset so ChooseEnemyAttack starts the new form's move list
        /// from its first entry.
        /// </summary>
        void ChangeArceusForm(Encounter encounter) {
            var boss=encounter.boss;var state=boss.State.Value;
            state.form=state.form%6+1;
            state.formUntil=Now+2;
            state.attackUntil=0;state.animation=(int)ActorAnimation.Form;
            boss.pendingAt=0;boss.animationUntil=state.formUntil;
            boss.nextAttack=state.formUntil;
            boss.moveCursor=0;
            boss.State.Value=state;
            encounter.formChangeAt=Now+25;
            app.Effect(new EffectEvent{kind=(int)EffectKind.ArceusType,source=boss.NetworkObjectId,target=boss.NetworkObjectId,amount=state.form,zone=state.zone,to=boss.transform.position,until=state.formUntil});
        }
        /// <summary>
        /// Spawns one phase's adds in a ring of radius 19 around the room center. Zone 7 draws its
        /// wave from LegendaryContent using a random value; other zones spawn each listed species
        /// twice. Adds take the boss's level, wait 2 s before attacking and are kept in
        /// encounter.adds for later cleanup.
        /// </summary>
        void SpawnWave(int zone,int phase) {
            var encounter=encounters[zone-1];var definition=BossContent.Definitions[zone-1];
            var wave=zone==7?LegendaryContent.Wave(phase,UnityEngine.Random.value):definition.waves[phase].Concat(definition.waves[phase]).ToArray();
            var level=encounter.boss.State.Value.level;
            for(var i=0;i<wave.Length;i++) {
                // The ring turns by 0.7 radians per phase so successive waves do not stand on the
                // same spots. Example: 6 adds in phase 1 sit at 0.7 rad, 0.7+π/3 rad and so on.
                var angle=2*Mathf.PI*i/wave.Length+phase*.7f;
                var p=BossContent.Center(zone)+new Vector3(Mathf.Cos(angle)*19,0,Mathf.Sin(angle)*19);
                var roll=UnityEngine.Random.value;
                // Zone 7 and phase 3 always use rank 3. Otherwise one roll gives rank 2 below
                // waveGiantChance, rank 1 below the sum of both chances, and rank 0 above that.
                // With chances 0.1 and 0.2, a roll of 0.15 gives rank 1.
                var rank=(zone==7||phase==3)?3:roll<R.waveGiantChance?2:roll<R.waveGiantChance+R.waveChampionChance?1:0;
                var add=NewActor(wave[i],level,zone,p,Rules.Name(wave[i]),summon:true,rank:rank);
                add.encounterZone=zone;add.nextAttack=Now+2;add.patrolAt=Now+60;
                encounter.adds.Add(add);
                // An add of species 487 opens the dimensional arena effect as it appears.
                if(wave[i]==487) StartDimensionalArena(add);
            }
            // For boss species 150 and 248, phase 3 also adds one transformed extra, species 376
            // or 306, placed 24 units behind the center. Its hp is set to float.MaxValue before
            // Recalculate, the same step NewActor uses for a full-health start.
            if(phase==3&&(definition.species==150||definition.species==248)) {
                var mega=definition.species==150?376:306;var p=BossContent.Center(zone)+new Vector3(0,0,-24);
                var add=NewActor(mega,level,zone,p,"Mega "+Rules.Name(mega),summon:true,rank:3);
                var state=add.State.Value;state.form=EnemyFormStyle.Transformed;state.hp=float.MaxValue;add.Recalculate(ref state);add.State.Value=state;
                add.encounterZone=zone;add.nextAttack=Now+2;add.patrolAt=Now+60;encounter.adds.Add(add);
                app.Effect(new EffectEvent{kind=(int)EffectKind.Evolve,source=add.NetworkObjectId,target=add.NetworkObjectId,from=p,to=p,zone=zone,scale=2});
            }
            app.Effect(new EffectEvent{kind=(int)EffectKind.BossWave,amount=phase+1,source=encounter.boss.NetworkObjectId,to=encounter.boss.transform.position,zone=zone});
        }
        /// <summary>
        /// Despawns every add that is still spawned and empties the list; entries already destroyed
        /// or despawned are skipped.
        /// </summary>
        void ClearAdds(Encounter e) { foreach(var a in e.adds)if(a!=null&&a.IsSpawned)a.NetworkObject.Despawn(); e.adds.Clear(); }
        /// <summary>
        /// Puts a room back to idle once its players left: adds and boss despawn and readyAt is 2 s
        /// away, after which TickEncounters spawns a new boss when a player comes near.
        /// </summary>
        void ResetEncounter(int zone) {
            var encounter=encounters[zone-1];ClearAdds(encounter);
            if(encounter.boss!=null&&encounter.boss.IsSpawned)encounter.boss.NetworkObject.Despawn();
            encounter.boss=null;encounter.engaged=false;encounter.defeated=false;encounter.phase=0;encounter.emptySince=0;
            encounter.readyAt=Now+2;
        }
        /// <summary>
        /// Called from KillEnemy for boss-flagged enemies; any that is not the current boss of its
        /// room is ignored. It schedules the respawn R.bossRespawnSeconds ahead and writes
        /// bosses.json at once, so a restart keeps the wait.
        /// </summary>
        void BossDefeated(GameActor boss) {
            var encounter=encounters[boss.State.Value.zone-1];
            if(encounter.boss!=boss)return;
            encounter.readyAt=Now+R.bossRespawnSeconds;
            encounter.engaged=false;
            encounter.defeated=true;
            encounter.emptySince=0;
            SaveBossSchedule();
        }
        /// <summary>
        /// AI for bosses and their adds. The actor stands still while the room is idle, for 1.1 s
        /// after spawning, while asleep or during a form animation. Support moves come first.
        /// Otherwise it takes a taunting player, or else the visible player inside the room who
        /// dealt it the most damage, the nearest winning ties.
        /// </summary>
        void ThinkEncounter(GameActor a,float dt) {
            var s=a.State.Value;var encounter=encounters[a.encounterZone-1];
            // By operator precedence the first test is (!engaged && !defeated), so adds left after
            // a kill still fight the players in the room.
            if(!encounter.engaged&&!encounter.defeated||Now<s.spawnedAt+1.1||s.statuses.sleep>Now||s.formUntil>Now) { a.Move(Vector3.zero,false,dt); return; }
            if(ChooseEnemySupport(a,dt)) return;
            var players=sessions.Values.Where(x=>x.actor!=null&&!x.actor.State.Value.Down&&x.actor.State.Value.zone==a.encounterZone&&x.actor.State.Value.statuses.stealth<=Now).Select(x=>x.actor).Where(p=>BossContent.InRoom(p.transform.position,a.encounterZone,0));
            var target=ForcedTarget(a)??players.OrderByDescending(p=>a.contributions.TryGetValue(p.OwnerClientId,out var c)?c:0).ThenBy(p=>(p.transform.position-a.transform.position).sqrMagnitude).FirstOrDefault();
            if(target==null) { a.target=0;a.pendingAt=0;a.Move(Vector3.zero,false,dt); return; }
            a.target=target.NetworkObjectId;
            ChooseEnemyAttack(a,target);
            var distance=a.CombatDistance(target);
            // It chases only while no attack is pending and the target is farther than physical
            // range minus 0.3, the same margin wild enemies use in Think.
            if(a.pendingAt==0&&distance>Rules.AttackRange(s,MoveId.Physical)-0.3f) a.Move(a.FollowPath(target.transform.position),true,dt); else a.Move(Vector3.zero,false,dt);
            a.Face(target.transform.position);
            // An actor more than 2 units outside its room is put back at the room center.
            if(!BossContent.InRoom(a.transform.position,a.encounterZone,2)) a.Place(BossContent.Center(a.encounterZone));
        }
        /// <summary>
        /// Picks the next usable move in round-robin order starting at moveCursor. Support moves
        /// are skipped, as are moves on cooldown, too costly, a Battle Cry while its buff lasts,
        /// and moves that cannot reach. The first move TryAttack actually schedules moves the
        /// cursor past it. If none starts, a physical attack is tried when in range and off its
        /// cooldown.
        /// </summary>
        void ChooseEnemyAttack(GameActor a,GameActor target) {
            if(a.pendingAt>0||Now<a.nextAttack||a.State.Value.statuses.sleep>Now)return;
            var state=a.State.Value;var distance=a.CombatDistance(target);
            var attacks=state.species==Rules.ArceusId?LegendaryContent.FormMoves(state.form):BossContent.Moves(state.species);
            for(int step=0;step<attacks.Length;step++) {
                // Example: with 4 moves and moveCursor 3, indices 3, 0, 1 and 2 are checked in
                // that order.
                var index=(a.moveCursor+step)%attacks.Length;
                var move=attacks[index];
                // Battle Cry is exempt from the range test because TryAttack aims it at its
                // caster.
                if(Rules.IsSupport(move)||Now<a.enemyCooldowns[(int)move]||state.energy<Rules.Cost(move)||(move==MoveId.BattleCry&&state.statuses.attackUp>Now)||(EnemyMoves.CenterOnCaster(move)&&distance>EnemyMoves.Radius(state,move)||distance>Rules.AttackRange(state,move)&&move!=MoveId.BattleCry))continue;
                TryAttack(a,target.NetworkObjectId,move);
                if(a.pendingAt>0) { a.moveCursor=(index+1)%attacks.Length; return; }
            }
            if(distance<=Rules.AttackRange(state,MoveId.Physical)&&Now>=a.nextPhysical) TryAttack(a,target.NetworkObjectId,MoveId.Physical);
        }
        /// <summary>
        /// Switches the character to the stone's mega form for MegaContent.Duration and starts both
        /// the mega cooldown and the shared item cooldown. The stone itself is not consumed here.
        /// If the save throws, form, cooldown and item timer are restored and resynced before
        /// rethrowing, so memory matches the last saved data.
        /// </summary>
        void UseMegaStone(GameActor actor,ItemData stone) {
            var error=MegaContent.Unavailable(actor.character,stone.kind,Now);
            if(error!=null){Notify(actor.session,error);return;}
            var oldState=actor.State.Value;var oldReady=actor.character.megaReadyAt;var oldItemAt=actor.session.itemAt;
            var state=oldState;state.form=MegaContent.Form(stone.kind);state.megaUntil=Now+MegaContent.Duration;actor.State.Value=state;
            actor.character.megaReadyAt=Now+MegaContent.Cooldown;actor.session.itemAt=Now+ConsumableContent.ItemCooldown;
            try{Save(actor.session);}catch{actor.State.Value=oldState;actor.character.megaReadyAt=oldReady;actor.session.itemAt=oldItemAt;SyncCharacter(actor);throw;}
            app.Effect(new EffectEvent{kind=(int)EffectKind.Evolve,from=actor.transform.position,to=actor.transform.position,zone=state.zone,target=actor.NetworkObjectId});
            Profile(actor.session);
        }
        /// <summary>
        /// Edits the four automatic item slots. autoToggle with slot -1 switches the whole feature,
        /// and slots 0 to 3 switch one slot; autoConfigure gives a slot an item kind and a health
        /// threshold of 1 to 100. The settings are serialized first so a failed save can restore
        /// them with FromJsonOverwrite.
        /// </summary>
        void ConfigureAutoItems(GameActor actor,ClientCommand command) {
            var settings=actor.character.autoItems;
            if(settings==null)return;
            var before=JsonUtility.ToJson(settings);
            if(command.op=="autoToggle") {
                if(command.slot==-1)settings.enabled=command.enabled;
                else if(command.slot>=0&&command.slot<4)settings.slots[command.slot].enabled=command.enabled;
                else return;
            } else {
                if(command.slot<0||command.slot>=4||!ConsumableContent.AutomaticKind(command.number)||command.threshold<1||command.threshold>100)return;
                var slot=settings.slots[command.slot];
                // Keeps kinds unique across slots: another slot already holding the requested kind
                // receives this slot's old kind, so the two swap. A negative kind skips the swap.
                if(command.number>=0)for(var i=0;i<4;i++)if(i!=command.slot&&settings.slots[i].kind==command.number)settings.slots[i].kind=slot.kind;
                slot.kind=command.number;slot.healthPercent=command.threshold;
            }
            try{Save(actor.session);}catch{JsonUtility.FromJsonOverwrite(before,settings);throw;}
            Profile(actor.session);
        }
        /// <summary>
        /// Uses the item ConsumableContent picks for the current state, but only once the item
        /// cooldown has passed and while the client is still connected. If UseItem throws, the
        /// cooldown starts anyway, so a failing save is retried once per cooldown rather than every
        /// tick, and the player is told they keep the item.
        /// </summary>
        void TickAutoItems(GameActor actor) {
            if(actor.session==null||Now<actor.session.itemAt||!app.net.ConnectedClients.ContainsKey(actor.OwnerClientId))return;
            var item=ConsumableContent.AutomaticItem(actor.character,actor.State.Value,Now);
            if(item==null)return;
            try{UseItem(actor,item.id,actor.NetworkObjectId);}
            catch(Exception e){actor.session.itemAt=Now+ConsumableContent.ItemCooldown;Debug.LogException(e);Notify(actor.session,"No se pudo guardar el uso automático; conservas el objeto.");}
        }
        /// <summary>Sincroniza estadísticas derivadas tras un cambio de nivel o evolución.</summary>
        void RefreshLevel(GameActor actor) {
            // After Recalculate, hp and energy rise by as much as their maxima grew, capped at the
            // new maxima, while a downed actor keeps its values. Example: maxHp going from 100 to
            // 120 with hp 50 gives hp 70.
            Rules.NormalizeCharacter(actor.character);var state=actor.State.Value;var hp=state.maxHp;var energy=state.maxEnergy;
            state.level=actor.character.level;state.species=actor.character.Species;actor.Recalculate(ref state);
            if(!state.Down){state.hp=Mathf.Min(state.maxHp,state.hp+state.maxHp-hp);state.energy=Mathf.Min(state.maxEnergy,state.energy+Mathf.Max(0,state.maxEnergy-energy));}
            actor.State.Value=state;
        }
        /// <summary>Informa de la evolución o del nuevo nivel y de los movimientos aprendidos.</summary>
        void NotifyLevelChange(GameActor actor,int previousLevel,int previousSpecies) {
            // Reads the already refreshed state, so the caller must run RefreshLevel before this
            // and pass the level and species from before the change.
            var state=actor.State.Value;
            // The evolve effect is chosen when the species changed, otherwise the level-up effect.
            app.Effect(new EffectEvent{kind=previousSpecies!=state.species?(int)EffectKind.Evolve:(int)EffectKind.LevelUp,from=actor.transform.position,to=actor.transform.position,zone=state.zone,target=actor.NetworkObjectId});
            // Lists moves whose learn level lies above previousLevel and at or below the new
            // level, scanning move ids 1 to 98. A jump from level 9 to 12 reports moves learned at
            // 10, 11 and 12.
            var learned=string.Join(", ",Enumerable.Range(1,98).Where(m=>Rules.LearnLevel(actor.character.starter,(MoveId)m)>previousLevel&&Rules.LearnLevel(actor.character.starter,(MoveId)m)<=state.level).Select(m=>Rules.MoveName((MoveId)m)));
            Notify(actor.session,(previousSpecies!=state.species?"¡Has evolucionado a "+Rules.Name(state.species)+"!":"¡Nivel "+state.level+"!")+(learned.Length>0?" Has aprendido: "+learned+".":""));
        }
        /// <summary>Concede la experiencia de un Caramelo Raro y lo consume; revierte todo si el guardado falla.</summary>
        void UseRareCandy(GameActor actor,ItemData item) {
            // Zero experience means the level cap is already reached, so the candy is kept and
            // nothing is saved.
            var experience=ConsumableContent.RareCandyExperience(actor.character,R.maxLevel);
            if(experience<=0){Notify(actor.session,"Ya has alcanzado el nivel máximo; conservas el Caramelo Raro.");return;}
            // Snapshots character JSON, replicated state and item timer. The catch restores all
            // three, recalculates stats for the restored state and resyncs before rethrowing.
            var beforeCharacter=JsonUtility.ToJson(actor.character);var beforeState=actor.State.Value;var beforeItemAt=actor.session.itemAt;
            try{
                Rules.GrantXp(actor.character,experience,R.maxLevel);RefreshLevel(actor);Consume(actor.character,item);actor.session.itemAt=Now+ConsumableContent.ItemCooldown;Save(actor.session);
            } catch{JsonUtility.FromJsonOverwrite(beforeCharacter,actor.character);var restored=beforeState;actor.Recalculate(ref restored);actor.State.Value=restored;actor.session.itemAt=beforeItemAt;SyncCharacter(actor);throw;}
            // Notices go out only after a successful save, compared against the level and species
            // from before the candy.
            NotifyLevelChange(actor,beforeState.level,beforeState.species);
            Profile(actor.session);
        }
        /// <summary>Consume el objeto, aplica su efecto y lo revierte si el guardado falla.</summary>
        void CommitConsumable(GameActor actor,ItemData item,ActorState after) {
            // Keeps the item's list index and count so a failed save can put a fully used item
            // back at its old position with its old count.
            var beforeState=actor.State.Value;var index=actor.character.items.IndexOf(item);var oldCount=item.count;var beforeItemAt=actor.session.itemAt;
            // The caller passes the already edited state in after; it is applied together with the
            // consumption, so in memory both happen or, after a failed save, neither does.
            Consume(actor.character,item);actor.State.Value=after;actor.session.itemAt=Now+ConsumableContent.ItemCooldown;
            try{Save(actor.session);}catch{item.count=oldCount;if(!actor.character.items.Contains(item))actor.character.items.Insert(index,item);actor.State.Value=beforeState;actor.session.itemAt=beforeItemAt;SyncCharacter(actor);throw;}
            Profile(actor.session);
        }
        /// <summary>Reparto aleatorio adicional; cada éxito es un ítem normal con propiedad individual.</summary>
        void ExtraConsumableDrops(ActorState enemy,Session owner) {
            // DoorDrops can return several doors, placed 1.4 units apart along x. The two scroll
            // rolls and the talisman roll are independent, each with its own random value, and
            // each pile has a fixed offset so they do not overlap.
            var doors=EmberBalance.DoorDrops(enemy,UnityEngine.Random.value);
            for(var i=0;i<doors;i++)SpawnDrop(enemy,owner,Rules.Consumable(ItemKind.DoorToTomorrow,1),0,new Vector3(i*1.4f,0,3.4f),null,0);
            if(ConsumableContent.ExtraDropSucceeds(ConsumableContent.ScrollDropChance(enemy,false),UnityEngine.Random.value))SpawnDrop(enemy,owner,Rules.Consumable(ItemKind.SpeedScroll,1),0,new Vector3(-2.4f,0,1.8f),null,0);
            if(ConsumableContent.ExtraDropSucceeds(ConsumableContent.ScrollDropChance(enemy,true),UnityEngine.Random.value))SpawnDrop(enemy,owner,Rules.Consumable(ItemKind.PremiumSpeedScroll,1),0,new Vector3(2.4f,0,1.8f),null,0);
            if(ConsumableContent.ExtraDropSucceeds(ConsumableContent.TalismanDropChance(enemy),UnityEngine.Random.value))SpawnDrop(enemy,owner,ConsumableContent.TalismanDrop(enemy,UnityEngine.Random.value),0,new Vector3(0,0,-3.4f),null,0);
        }
        /// <summary>Programa la onda futura de Voltorb o Electrode sin bloquear el ciclo de simulación.</summary>
        void QueueDeathExplosion(GameActor enemy) {
            // Only species 109 and 110 explode, with radius 8 and 12. Power is 4.5 times the
            // enemy's effective special stat, taken now, and the blast is due 1 s later, the same
            // moment as the warning effect's until time.
            var state=enemy.State.Value;if(state.species!=109&&state.species!=110)return;
            var radius=state.species==109?8f:12f;
            deathExplosions.Add(new DeathExplosion{source=enemy,center=enemy.transform.position,zone=state.zone,radius=radius,power=enemy.EffectiveSpecial*4.5f,at=Now+1});
            app.Effect(new EffectEvent{kind=(int)EffectKind.DeathExplosion,source=enemy.NetworkObjectId,to=enemy.transform.position,zone=state.zone,scale=radius,until=Now+1});
        }
        /// <summary>
        /// Each due explosion is removed before it is applied, so it fires only once. It is dropped
        /// without damage if its source has since despawned. Victims are living players in its zone
        /// within radius and sight, taking power minus 45 % of their defense, at least 1. Example:
        /// power 90 and defense 40 deal 72.
        /// </summary>
        void TickDeathExplosions() {
            foreach(var explosion in deathExplosions.ToArray()) {
                if(Now<explosion.at)continue;
                deathExplosions.Remove(explosion);
                if(explosion.source==null||!explosion.source.IsSpawned)continue;
                foreach(var session in sessions.Values.ToArray()) {
                    var victim=session.actor;if(victim==null||victim.State.Value.Down||victim.State.Value.zone!=explosion.zone||Vector3.Distance(victim.transform.position,explosion.center)>explosion.radius||!Sight(explosion.source,victim))continue;
                    Damage(victim,explosion.source,Mathf.Max(1,explosion.power-victim.EffectiveDefense*.45f),false,DamageKind.Special);
                }
            }
        }
        /// <summary>
        /// A session takes part in at most one exchange; TradeCommand refuses a request when either
        /// side already has one.
        /// </summary>
        Exchange ExchangeFor(Session s) => exchanges.Find(t=>t.a==s||t.b==s);
        /// <summary>
        /// Only an opened (joined) exchange freezes the player; a pending invitation does not.
        /// </summary>
        bool IsTrading(Session s) => s!=null&&ExchangeFor(s)?.open==true;
        /// <summary>Bloquea el intercambio si el jugador recibió daño o ataca, o si un monstruo vivo lo persigue todavía.</summary>
        bool InCombat(GameActor a) {
            // Besides the 8 s since lastCombatAt, which Damage and Taunt update, a null or downed
            // actor counts as in combat, as do a pending attack, a revive channel, a return in
            // progress, or any living non-player not returning home that targets this actor.
            return a==null||a.State.Value.Down||Now-a.lastCombatAt<8||a.pendingAt>0||a.castTarget!=0||a.returnItem!=null
                || app.actors.Values.Any(e=>!e.State.Value.Player&&!e.State.Value.Down&&!e.returning&&e.target==a.NetworkObjectId);
        }

        /// <summary>
        /// Both sessions must differ, be logged in to different accounts, have actors in the same
        /// zone within 8 units, and neither be in combat. This is checked on request, on every
        /// later trade command and on every tick.
        /// </summary>
        bool ExchangeAllowed(Session a,Session b) {
            return a!=b && a.account!=null && b.account!=null && a.account.username != b.account.username && a.actor!=null && b.actor!=null &&
                a.actor.State.Value.zone==b.actor.State.Value.zone &&
                Vector3.Distance(a.actor.transform.position,b.actor.transform.position)<=8 && !InCombat(a.actor) && !InCombat(b.actor);
        }

        /// <summary>
        /// Any op other than plain vault moves goods between the character and the account vault.
        /// An empty itemId means gold, using the parsed amount; otherwise the item with count
        /// c.number is moved. Normalize runs first, and the vault contents are sent back in every
        /// case.
        /// </summary>
        void VaultCommand(Session s,ClientCommand c) {
            if(!Economy.CanTrade(s.actor.State.Value,(int)MerchantKind.Vault))throw new InvalidOperationException("Acércate a Meowth para usar el almacén.");
            PlayerExchange.Normalize(s.account);
            if(c.op!="vault") PlayerExchange.VaultAndSave(s.account,s.actor.character,c.op=="vaultDeposit",string.IsNullOrEmpty(c.itemId)?null:c.itemId,c.number,string.IsNullOrEmpty(c.itemId)?PlayerExchange.Amount(c.amount):0,()=>Save(s));
            app.Reply(s.id,new ServerReply{op="vault",vault=s.account.vault});Profile(s);
        }

        /// <summary>
        /// Runs the trade state machine. tradeRequest, one per 3 s, creates a pending exchange
        /// lasting 30 s; the invited player's tradeJoin opens it for 180 s. While open, tradeOffer
        /// replaces the sender's offer and clears both acceptances, and tradeAccept records
        /// consent. When both have accepted, goods swap and both accounts save together. Later
        /// commands must carry the exchange token.
        /// </summary>
        void TradeCommand(Session s,ClientCommand c) {
            var trade=ExchangeFor(s);
            if(c.op=="tradeRequest") {
                if(Now<s.tradeRequestAt)throw new InvalidOperationException("Espera antes de solicitar otro intercambio.");
                // The request cooldown is set before validation, so failed requests also count
                // against it.
                s.tradeRequestAt=Now+3;var other=sessions.Values.FirstOrDefault(p=>p.actor!=null&&p.actor.NetworkObjectId==c.target);
                if(trade!=null||other==null||ExchangeFor(other)!=null||!ExchangeAllowed(s,other))throw new InvalidOperationException("Selecciona un jugador disponible a 8 m, ambos vivos y fuera de combate.");
                trade=new Exchange{a=s,b=other,expires=Now+30};exchanges.Add(trade);SendExchange(trade);return;
            }
            // Commands with a wrong or missing token are dropped silently, so a stale client
            // cannot act on a newer exchange. Either side may cancel at any stage.
            if(trade==null||c.token!=trade.token)return;
            if(c.op=="tradeCancel") {CloseExchange(trade,"Intercambio cancelado.");return;}
            // Distance and combat are rechecked on every command, and a violation closes the
            // exchange.
            if(!ExchangeAllowed(trade.a,trade.b)) {CloseExchange(trade,"Intercambio cancelado: distancia o combate.");return;}
            // Only side b can join. Both players' movement input is zeroed when the exchange
            // opens.
            if(c.op=="tradeJoin") { if(trade.open||trade.b!=s)return; trade.open=true;trade.expires=Now+180;trade.a.actor.input=trade.b.actor.input=Vector3.zero;SendExchange(trade);return; }
            if(!trade.open)return;
            // The revision stops a player from accepting an offer they have not seen: every offer
            // change bumps it, and a mismatch resends the current view and throws.
            if(c.number!=trade.revision) { SendExchange(trade);throw new InvalidOperationException("La oferta ha cambiado. Revísala antes de aceptar."); }
            var first=trade.a==s;var offer=first?trade.offerA:trade.offerB;
            if(c.op=="tradeOffer") {
                // A deep copy of the offer is edited so the stored offer stays unchanged if
                // validation throws.
                var changed=new TradeOffer{gold=offer.gold,items=offer.items.Select(i=>new TradeItem{id=i.id,count=i.count}).ToList()};
                if(string.IsNullOrEmpty(c.itemId))changed.gold=PlayerExchange.Amount(c.amount);
                else {
                    // An item line is replaced: lines with that id are removed and re-added with
                    // the count carried in c.slot when it is positive. A count of 0 removes the
                    // item and a negative count throws.
                    changed.items.RemoveAll(i=>i.id==c.itemId);
                    if(c.slot<0)throw new InvalidOperationException("Cantidad de objetos inválida.");
                    if(c.slot>0)changed.items.Add(new TradeItem{id=c.itemId,count=c.slot});
                }
                PlayerExchange.ValidateOffer(s.actor.character,changed);
                if(first)trade.offerA=changed;else trade.offerB=changed;
                // Any change clears both acceptances, so after an edit by either side both players
                // must accept again, and the expiry moves 180 s ahead.
                trade.revision++;trade.acceptedA=trade.acceptedB=false;trade.expires=Now+180;
                SendExchange(trade);return;
            }
            if(c.op!="tradeAccept")return;
            if(first)trade.acceptedA=true;else trade.acceptedB=true;
            if(!trade.acceptedA||!trade.acceptedB){SendExchange(trade);return;}
            // Both characters are synced from live state first so the joint save stores current
            // positions and stats together with the exchanged goods.
            SyncCharacter(trade.a.actor);SyncCharacter(trade.b.actor);
            // If TradeAndSave or the save throws, both acceptances are cleared and the revision is
            // bumped, forcing both players to review and accept again.
            try{PlayerExchange.TradeAndSave(trade.a.actor.character,trade.offerA,trade.b.actor.character,trade.offerB,()=>store.SaveMany(new[]{trade.a.account,trade.b.account}));}
            catch{trade.acceptedA=trade.acceptedB=false;trade.revision++;SendExchange(trade);throw;}
            CloseExchange(trade,"Intercambio completado.");Profile(trade.a);Profile(trade.b);
        }

        /// <summary>Envía una vista concreta a cada participante sin exponer datos ajenos ni el personaje local.</summary>
        void SendExchange(Exchange trade) {
            // Each participant gets a view from their own side: 'mine' fields describe their offer
            // and acceptance, 'other' fields the partner's. invited is true only for side b before
            // the exchange opens, and item previews are resolved against the offering character's
            // inventory.
            foreach(var session in new[]{trade.a,trade.b}) {
                var mine=session==trade.a;
                app.Reply(session.id,new ServerReply{op="trade",trade=new TradeView{
                    token=trade.token,revision=trade.revision,invited=!trade.open&&!mine,pending=!trade.open,otherName=(mine?trade.b:trade.a).actor.character.name,expires=trade.expires,
                    mineAccepted=mine?trade.acceptedA:trade.acceptedB,otherAccepted=mine?trade.acceptedB:trade.acceptedA,
                    mineGold=(mine?trade.offerA:trade.offerB).gold,otherGold=(mine?trade.offerB:trade.offerA).gold,
                    mineItems=PlayerExchange.Preview(session.actor.character,mine?trade.offerA:trade.offerB),
                    otherItems=PlayerExchange.Preview((mine?trade.b:trade.a).actor.character,mine?trade.offerB:trade.offerA)
                }});
            }
        }

        /// <summary>
        /// Removes the exchange and notifies each side whose session still exists; a player who
        /// already disconnected gets nothing.
        /// </summary>
        void CloseExchange(Exchange trade,string message) {
            exchanges.Remove(trade);
            foreach(var session in new[]{trade.a,trade.b})if(sessions.ContainsKey(session.id))app.Reply(session.id,new ServerReply{op="tradeClosed",message=message});
        }

        /// <summary>Cancela solo el intercambio del jugador desconectado o que cambia de personaje.</summary>
        void CancelTrade(Session s,string message) {
            // Closes only the exchange this session is part of; others keep running.
            var trade=ExchangeFor(s);
            if(trade!=null)CloseExchange(trade,message);
        }

        /// <summary>
        /// Closes exchanges that expired, whose players moved apart, or where either entered
        /// combat.
        /// </summary>
        void TickExchanges() {
            foreach(var trade in exchanges.ToArray())if(Now>=trade.expires||!ExchangeAllowed(trade.a,trade.b))CloseExchange(trade,"Intercambio cancelado: tiempo, distancia o combate.");
        }

        /// <summary>
        /// Tells a player whether their level lets them enter a region. Each session gets at most
        /// one such message per 8 s, and calls in between are ignored.
        /// </summary>
        public void NotifyGuardian(GameActor player,int region,bool allowed) {
            var s=player.session;if(s==null||Now<s.guardianAt)return;s.guardianAt=Now+8;
            var message=allowed?"Tu nivel es suficiente. Puedes pasar a "+WorldContent.Name(region)+".":"Para entrar en "+WorldContent.Name(region)+" necesitas nivel "+WorldContent.RequiredLevel(region)+". Tu nivel actual es "+player.State.Value.level+". Regresa cuando estés preparado.";
            app.Reply(s.id,new ServerReply{op="guardian",message=message});
        }

        /// <summary>
        /// Only broadcasts a 4 s arena effect in zone 7 at the given actor; no state is changed.
        /// </summary>
        void StartDimensionalArena(GameActor giratina) {
            app.Effect(new EffectEvent{kind=(int)EffectKind.DimensionalArena,source=giratina.NetworkObjectId,target=giratina.NetworkObjectId,to=giratina.transform.position,zone=7,until=Now+4});
        }

        /// <summary>
        /// Called by Tick when an actor in zone 7 falls below y = -8. It is placed 2 units above
        /// the room center, and a living player loses 15 % of max hp as environment damage marked
        /// as self, so no opponent check applies.
        /// </summary>
        void RecoverDimensionalFall(GameActor actor) {
            actor.Place(BossContent.Center(7)+Vector3.up*2);
            if(actor.State.Value.Player&&!actor.State.Value.Down)
                Damage(actor,null,actor.State.Value.maxHp*.15f,true,DamageKind.Environment,false);
            if(actor.session!=null)Notify(actor.session,"La grieta te devuelve al centro de la sala (−15 % PS).");
        }

        /// <summary>Ten en cuenta solo aliados generados por el mismo jefe, nunca alcance a salvajes.</summary>
        bool EnemyAlly(GameActor source,GameActor other) {
            // Two actors are allies only when the other is spawned, alive, non-player and in the
            // same zone, and both belong to the same boss room; wild enemies never qualify. An
            // actor counts as its own ally.
            return other!=null&&other.IsSpawned&&!other.State.Value.Player&&!other.State.Value.Down
                && source.State.Value.zone==other.State.Value.zone && source.encounterZone>0
                && source.encounterZone==other.encounterZone;
        }

        /// <summary>Elige un apoyo enemigo útil dentro de la sala; un 'false' deja avanzar al combate normal.</summary>
        bool ChooseEnemySupport(GameActor actor,float dt) {
            // Returns true when the actor spent this think on support, whether walking toward an
            // ally or casting, so ThinkEncounter skips its attack logic. While a move is pending
            // it returns whether that move is a support move. TrySupportAction fails on cooldown
            // or low energy, walks toward a target out of range or sight, and otherwise returns
            // whether TryAttack scheduled the move.
            var state=actor.State.Value;
            if(actor.pendingAt>0)return Rules.IsSupport(actor.pendingMove);
            if(Now<actor.nextAttack||state.statuses.sleep>Now)return false;
            bool TrySupportAction(MoveId move,GameActor target) {
                if(target==null||Now<actor.enemyCooldowns[(int)move]||state.energy<Rules.Cost(move))return false;
                // The range is reduced by 1 so the caster stops close enough to pass TryAttack's
                // own range check.
                if(Vector3.Distance(actor.transform.position,target.transform.position)>Rules.Range(move)-1||!Sight(actor,target)) {
                    actor.Move(actor.FollowPath(target.transform.position),true,dt);actor.Face(target.transform.position);
                    return true;
                }
                TryAttack(actor,target.NetworkObjectId,move);
                actor.Move(Vector3.zero,false,dt);
                return actor.pendingAt>0;
            }
            var allies=app.actors.Values.Where(a=>EnemyAlly(actor,a)).ToArray();
            // Species 481 only supports: it heals the ally with the lowest hp fraction under 95 %,
            // or casts Revitalia or Coraza when some ally lacks it, and otherwise stands still.
            // Every path here returns true, so when it can act it never falls through to attacks.
            if(state.species==481){
                var ally=allies.Where(a=>a.State.Value.hp/a.State.Value.maxHp<.95f).OrderBy(a=>a.State.Value.hp/a.State.Value.maxHp).FirstOrDefault();
                if(TrySupportAction(MoveId.CurePlusPlus,ally))return true;
                if(allies.Any(a=>a.State.Value.revitaliaUntil<=Now)&&TrySupportAction(MoveId.Revitalia,actor))return true;
                if(allies.Any(a=>a.State.Value.statuses.coraza<=Now+5)&&TrySupportAction(MoveId.Coraza,actor))return true;
                actor.Move(Vector3.zero,false,dt);
                return true;
            }
            // Species 488 heals itself below 70 % hp and casts Revitalia on itself below 95 % when
            // that is not active; if neither applies it may still attack.
            if(state.species==488) {
                if(state.hp<state.maxHp*.7f&&TrySupportAction(MoveId.Cure,actor))return true;
                if(state.hp<state.maxHp*.95f&&state.revitaliaUntil<=Now&&TrySupportAction(MoveId.Revitalia,actor))return true;
            }
            if(state.species==487&&state.statuses.specialUp<=Now&&TrySupportAction(MoveId.SpectralCry,actor))return true;
            // Species 483 boosts the room's Rules.ArceusId ally when that ally's attack buff has
            // lapsed. Species 484 casts Coraza when itself, a 483 or that ally has less than 5 s
            // of Coraza left.
            if(state.species==483) {
                var target=allies.FirstOrDefault(a=>a.State.Value.species==Rules.ArceusId&&a.State.Value.statuses.attackUp<=Now);
                if(TrySupportAction(MoveId.TemporalMight,target))return true;
            }
            if(state.species==484&&allies.Any(a=>(a==actor||a.State.Value.species==483||a.State.Value.species==Rules.ArceusId)&&a.State.Value.statuses.coraza<=Now+5)&&TrySupportAction(MoveId.Coraza,actor))return true;
            return false;
        }
        /// <summary>
        /// Applies an enemy support move when its windup ends. The stored target must still be a
        /// room ally. Revitalia and Coraza reach every room ally within 35 units, narrowed to the
        /// caster alone for 488 and to itself, 483 and the Rules.ArceusId species for 484. Other
        /// moves affect only the target, after a fresh range and sight check.
        /// </summary>
        void ResolveEnemySupport(GameActor caster,MoveId move) {
            if(!app.actors.TryGetValue(caster.pendingTarget,out var target)||!EnemyAlly(caster,target))return;
            if(move==MoveId.Revitalia||move==MoveId.Coraza) {
                foreach(var ally in app.actors.Values.ToArray()) {
                    if(!EnemyAlly(caster,ally)||Vector3.Distance(caster.transform.position,ally.transform.position)>35)continue;
                    if(caster.State.Value.species==488&&ally!=caster)continue;
                    if(caster.State.Value.species==484&&ally!=caster&&ally.State.Value.species!=483&&ally.State.Value.species!=Rules.ArceusId)continue;
                    var s=ally.State.Value;
                    if(move==MoveId.Revitalia) {
                        Regeneration.Apply(ref s,ref ally.revitaliaTick,Now);
                        s.revitaliaPercent=s.Boss?.01f:.05f;
                    }
                    else s.statuses.Apply(CombatStatus.Coraza,Now,60,0);
                    ally.State.Value=s;
                    SupportEffect(caster,ally,move,0);
                }
                return;
            }
            if(Vector3.Distance(caster.transform.position,target.transform.position)>Rules.Range(move)||!Sight(caster,target))return;
            var t=target.State.Value;var old=t.hp;
            switch(move) {
                case MoveId.Cure:t.hp=Mathf.Min(t.maxHp,t.hp+t.maxHp*.35f);break;
                // CurePlusPlus heals bosses 5 %, other allies 10 % when the caster is species 481,
                // and 50 % of max hp otherwise.
                case MoveId.CurePlusPlus:t.hp=Mathf.Min(t.maxHp,t.hp+t.maxHp*(t.Boss?.05f:caster.State.Value.species==481?.1f:.5f));break;
                case MoveId.SpectralCry:t.statuses.Apply(CombatStatus.AttackUp,Now,10,.2f);t.statuses.Apply(CombatStatus.SpecialUp,Now,10,.2f);break;
                case MoveId.TemporalMight:t.statuses.Apply(CombatStatus.AttackUp,Now,10,.2f);break;
            }
            // The amount reported is the hp actually gained after the cap, so a target at full
            // health shows a status effect instead of a heal.
            target.State.Value=t;SupportEffect(caster,target,move,t.hp-old);
        }
        /// <summary>
        /// Sends a heal effect with the amount rounded up when healed is above 0, otherwise a plain
        /// status effect at the target.
        /// </summary>
        void SupportEffect(GameActor source,GameActor target,MoveId move,float healed) { app.Effect(new EffectEvent{kind=healed>0?(int)EffectKind.Heal:(int)EffectKind.Status,move=(int)move,amount=Mathf.CeilToInt(healed),source=source.NetworkObjectId,target=target.NetworkObjectId,from=source.transform.position,to=target.transform.position+Vector3.up,zone=target.State.Value.zone}); }
        /// <summary>Resuelve alcance y efectos de los movimientos legendarios; el resultado indica si el movimiento quedó resuelto.</summary>
        bool ResolveLegendary(GameActor actor,MoveId move) {
            // Returns false for moves LegendaryContent does not define, and also for legendary
            // moves that are not line moves; ResolvePendingAction then resolves those as normal
            // area or single hits. Only line moves are fully handled here.
            var spell=LegendaryContent.Get(move);if(spell==null)return false;
            // PhantomAssault ends the caster's dimension shift that TryAttack started, and moves
            // it to the stored point when BossContent.InRoom accepts that point with margin -5.
            if(move==MoveId.PhantomAssault) {
                var state=actor.State.Value;
                state.dimensionUntil=0;
                actor.State.Value=state;
                var point=actor.pendingPoint;
                if(BossContent.InRoom(point,actor.encounterZone,-5))actor.Place(point);
            }
            // HyperBeam pushes the caster's next attack at least 2 s ahead.
            if(move==MoveId.HyperBeam)actor.nextAttack=Math.Max(actor.nextAttack,Now+2);
            // Line moves hit every opponent in sight on the segment from the caster toward the
            // stored point; both the length and the width are multiplied by the upgrade scale.
            if(spell.line){foreach(var other in app.actors.Values.ToArray())if(Opponents(actor,other)&&LegendaryContent.OnLine(other.transform.position,actor.transform.position,actor.pendingPoint,spell.range*SkillUpgrades.Scale(actor.character,move),spell.radius*SkillUpgrades.Scale(actor.character,move))&&Sight(actor,other))Hit(actor,other,move);return true;}
            // AncientPower gives its caster a 10 s AncientPower status 30 % of the time; the move
            // still resolves as a normal hit afterwards because this returns false.
            if(move==MoveId.AncientPower&&UnityEngine.Random.value<.3f){var s=actor.State.Value;s.statuses.Apply(CombatStatus.AncientPower,Now,10,0);actor.State.Value=s;SupportEffect(actor,actor,move,0);}
            return false;
        }
        /// <summary>
        /// Adds the secondary effects of legendary and boss moves to a state the caller holds.
        /// ApplyEnemyStatus calls it after each Hit on a live, unprotected target and writes the
        /// result back. Freeze lasts 2 s on bosses and 5 s otherwise.
        /// </summary>
        void LegendaryStatus(GameActor source,GameActor target,MoveId move,ref ActorState state) {
            switch(move){
                case MoveId.IceCataclysm:if(UnityEngine.Random.value<.5f)state.statuses.Apply(CombatStatus.Freeze,Now,state.Boss?2:5,0);break;
                case MoveId.ShockWave:state.statuses.Apply(CombatStatus.DefenseDown,Now,10,.2f);break;
                case MoveId.MindRend:state.confuseUntil=Now+R.confusionDuration;state.statuses.Apply(CombatStatus.AttackDown,Now,10,.2f);state.statuses.Apply(CombatStatus.DefenseDown,Now,10,.2f);state.statuses.Apply(CombatStatus.SpecialDown,Now,10,.2f);break;
                case MoveId.TimeDilation:state.statuses.Apply(CombatStatus.Slow,Now,20,.8f);break;
                case MoveId.FlashCannon:state.statuses.Apply(CombatStatus.SpecialDown,Now,15,.3f);break;
                case MoveId.SpacialRend:state.statuses.Apply(CombatStatus.DefenseDown,Now,15,.3f);state.statuses.Apply(CombatStatus.Bleed,Now,10,0);break;
                case MoveId.LunarRay:state.statuses.Apply(CombatStatus.DefenseDown,Now,10,.2f);break;
                case MoveId.PhantomBreath:state.statuses.Apply(CombatStatus.AttackDown,Now,10,.2f);state.statuses.Apply(CombatStatus.DefenseDown,Now,10,.2f);state.statuses.Apply(CombatStatus.SpecialDown,Now,10,.2f);state.statuses.Apply(CombatStatus.Slow,Now,10,.5f);break;
                case MoveId.NeedleBarrage:state.statuses.Apply(CombatStatus.Bleed,Now,10,0);break;
                // The poison tick time lives on the actor, not in the state, so it is set on
                // target directly.
                case MoveId.VenomDarts:state.poisonUntil=Now+R.poisonDuration;target.poisonTick=Now+R.poisonInterval;state.statuses.Apply(CombatStatus.DefenseDown,Now,10,.2f);break;
                case MoveId.CursePlus:state.poisonUntil=Now+R.poisonDuration;target.poisonTick=Now+R.poisonInterval;state.confuseUntil=Now+R.confusionDuration;state.statuses.Apply(CombatStatus.DefenseDown,Now,10,.2f);state.statuses.Apply(CombatStatus.SpecialDown,Now,10,.2f);break;
                // ChaosPsybeam picks one of five outcomes with equal chance: 0 to 3 index the
                // debuff array and 4 confuses.
                case MoveId.ChaosPsybeam:var effect=UnityEngine.Random.Range(0,5);if(effect==4)state.confuseUntil=Now+R.confusionDuration;else state.statuses.Apply(new[]{CombatStatus.DefenseDown,CombatStatus.AttackDown,CombatStatus.Slow,CombatStatus.SpecialDown}[effect],Now,10,.2f);break;
                // ShadowBall and MeteorPunch add their extra effect only when cast by the named
                // species.
                case MoveId.ShadowBall:if(source.State.Value.species==Rules.ArceusId&&UnityEngine.Random.value<.35f)state.statuses.Apply(CombatStatus.DefenseDown,Now,10,.2f);break;
                case MoveId.MeteorPunch:if(source.State.Value.species==486&&UnityEngine.Random.value<.35f)state.confuseUntil=Now+R.confusionDuration;break;
            }
        }
        /// <summary>Envía el efecto visual de un proyectil mágico.</summary>
        void MagicEffect(GameActor caster,GameActor target,MoveId move,Vector3 from,Vector3 to,int hop=0) {
            // The bounce number travels in the effect's amount field; the target id is 0 for area
            // bolts.
            app.Effect(new EffectEvent{kind=(int)EffectKind.MagicProjectile,move=(int)move,scale=SkillUpgrades.Scale(caster.character,move),source=caster.NetworkObjectId,target=target==null?0:target.NetworkObjectId,from=from,to=to,amount=hop,zone=caster.State.Value.zone});
        }
        /// <summary>Resuelve una magia directa, de área o una cadena acotada entre enemigos cercanos.</summary>
        void ResolveMagic(GameActor caster,MoveId move) {
            // Resolves a magic move in one of three shapes: an area around the stored point, a
            // single bolt, or, for electric moves, a chain that jumps between nearby opponents.
            if(caster.character!=null) {
                // TryAttack set a cooldown that already included cast time; for players it is
                // restarted here from the moment of resolution and the profile is resent.
                caster.character.cooldowns[(int)move]=Now+SkillUpgrades.Cooldown(caster.character,caster.State.Value,move,R);
                Profile(caster.session);
            }
            if(MageContent.Radius(move)>0) {
                MagicEffect(caster,null,move,caster.transform.position+Vector3.up,caster.pendingPoint);
                foreach(var target in app.actors.Values.ToArray()) if(target!=null&&target.IsSpawned&&Opponents(caster,target)&&Vector3.Distance(target.transform.position,caster.pendingPoint)<=SkillUpgrades.Radius(caster.character,caster.State.Value,move)&&Sight(caster,target))Hit(caster,target,move);
                return;
            }
            // The first target gets 2 units of range beyond SkillUpgrades.Range, allowing for
            // movement during the cast.
            if(!app.actors.TryGetValue(caster.pendingTarget,out var first)||!Opponents(caster,first)||!Sight(caster,first)||caster.CombatDistance(first)>SkillUpgrades.Range(caster.character,caster.State.Value,move)+2)return;
            if(MageContent.Element(move)!=(int)PkElement.Electric) {
                MagicEffect(caster,first,move,caster.transform.position+Vector3.up,first.transform.position+Vector3.up);
                Hit(caster,first,move);
                return;
            }
            var visited=new HashSet<ulong>();var from=caster.transform.position+Vector3.up;
            // The chain hits the first target and then up to Bounces more, each jump to the
            // nearest unvisited opponent within 6 units (scaled) and in sight of the last target,
            // lower network id first on ties. BouncePower(hop) sets each hit's multiplier.
            // Example: Bounces 2 can hit three actors, at hops 0, 1 and 2.
            for(var hop=0;hop<=MageContent.Bounces(move)&&first!=null;hop++) {
                visited.Add(first.NetworkObjectId);var point=first.transform.position;
                var next=app.actors.Values.Where(e=>!visited.Contains(e.NetworkObjectId)&&Opponents(caster,e)&&Vector3.Distance(point,e.transform.position)<=6*SkillUpgrades.Scale(caster.character,move)&&Sight(first,e)).OrderBy(e=>(point-e.transform.position).sqrMagnitude).ThenBy(e=>e.NetworkObjectId).FirstOrDefault();
                MagicEffect(caster,first,move,from,point+Vector3.up,hop);Hit(caster,first,move,MageContent.BouncePower(hop));
                // The chain stops early when no candidate is found or the next one stopped being a
                // live opponent; visited keeps any actor from being hit twice.
                from=point+Vector3.up;first=next!=null&&next.IsSpawned&&Opponents(caster,next)?next:null;
            }
        }
        /// <summary>Comprueba los requisitos previos de Sigilo, Comesueños y la embestida ígnea.</summary>
        bool CanStartPartySkill(GameActor actor,GameActor target,MoveId move) {
            // Runs inside TryAttack before energy or cooldown is spent. Moves other than these
            // three always pass, and the reason for a failure is sent to the player's session when
            // there is one.
            string error=null;
            if(move==MoveId.Stealth&&(InCombat(actor)||actor.State.Value.HasHarmful(Now)))error="Sigilo requiere 8 s fuera de combate, sin perseguidores ni estados perjudiciales.";
            if(move==MoveId.DreamEater&&target.State.Value.statuses.sleep<=Now)error="Comesueños requiere un enemigo dormido.";
            if(move==MoveId.FlareBlitz&&actor.State.Value.statuses.Rooted(Now))error="No puedes embestir mientras estás inmovilizado.";
            if(error!=null&&actor.session!=null)Notify(actor.session,error);
            return error==null;
        }
        void PartyEffect(GameActor actor,GameActor target,MoveId move,Vector3 point,float scale=1,double until=0,int kind=(int)EffectKind.MoveHit) {
            // Shared effect sender for party moves; target id 0 means no target.
            app.Effect(new EffectEvent{kind=kind,move=(int)move,source=actor.NetworkObjectId,target=target==null?0:target.NetworkObjectId,from=actor.transform.position,to=point,zone=actor.State.Value.zone,scale=scale,until=until});
        }
        void HealPlayer(GameActor source,GameActor target,MoveId move,float amount) {
            // Heals a living target up to max hp, credits the healer on enemies the target is
            // fighting, and saves and refreshes the target's account at once.
            if(target.State.Value.Down)return;
            var s=target.State.Value;var old=s.hp;s.hp=Mathf.Min(s.maxHp,s.hp+amount);target.State.Value=s;RegisterQuestSupport(source,target);
            SupportEffect(source,target,move,s.hp-old);
            if(target.session!=null){Save(target.session);Profile(target.session);}
        }
        /// <summary>Aplica los movimientos de grupo con la escala de mejora del personaje actual.</summary>
        bool ResolvePartySkill(GameActor actor,MoveId move) {
            // Returns true whenever the move belongs to this resolver, even if it fizzled, so
            // ResolvePendingAction stops. Player heals go to the stored target; self moves apply
            // buffs; area moves hit around the stored point; targeted moves hit once, with Flare
            // Blitz starting a dash and multi-hit moves queuing follow-ups.
            var scale=SkillUpgrades.Scale(actor.character,move);
            if(actor.State.Value.Player&&PartySkills.Healing(move)) {
                if(app.actors.TryGetValue(actor.pendingTarget,out var healTarget)&&SupportTargetValid(actor,healTarget,move))HealPlayer(actor,healTarget,move,healTarget.State.Value.maxHp*PartySkills.HealPercent(move)*scale);
                return true;
            }
            if(!PartySkills.New(move))return false;
            var state=actor.State.Value;
            if(PartySkills.Self(move)) {
                switch(move) {
                    case MoveId.DragonDance:state.statuses.Apply(CombatStatus.AttackUp,Now,15*scale,.3f);state.statuses.Apply(CombatStatus.SpecialUp,Now,15*scale,.3f);state.statuses.dragonDance=Now+15*scale;break;
                    case MoveId.Harden:state.statuses.harden=Now+10*scale;break;
                    // Stealth is checked again at resolution; if combat began during the windup,
                    // the move is spent without effect.
                    case MoveId.Stealth:if(InCombat(actor)||state.HasHarmful(Now))return true;state.statuses.stealth=Now+20*scale;break;
                    // Taunt forces each opponent within 20 units (scaled) and in sight to target
                    // the caster for 6 s (scaled), dropping its pending attack and patrol. Enemies
                    // from a boss room are only taunted while the caster stands in that room, and
                    // every taunt marks the caster as in combat.
                    case MoveId.Taunt:foreach(var other in app.actors.Values.ToArray())if(Opponents(actor,other)&&Vector3.Distance(actor.transform.position,other.transform.position)<=20*scale&&Sight(actor,other)){
                        if(other.encounterZone>0&&!BossContent.InRoom(actor.transform.position,other.encounterZone,0))continue;
                        other.forcedTarget=actor.NetworkObjectId;other.forcedUntil=Now+6*scale;other.target=actor.NetworkObjectId;other.patrolling=false;other.pathAt=0;other.pendingAt=0;var otherState=other.State.Value;otherState.attackUntil=0;other.State.Value=otherState;other.questParticipants.Add(actor.OwnerClientId);actor.lastCombatAt=Now;
                    }break;
                }
                actor.State.Value=state;PartyEffect(actor,actor,move,actor.transform.position,scale);
                if(actor.session!=null){Save(actor.session);Profile(actor.session);}
                return true;
            }
            var radius=SkillUpgrades.Radius(actor.character,state,move);
            if(radius>0){PartyEffect(actor,null,move,actor.pendingPoint,radius);foreach(var target in app.actors.Values.ToArray())if(Opponents(actor,target)&&Vector3.Distance(actor.pendingPoint,target.transform.position)<=radius&&Sight(actor,target))PartyHit(actor,target,move);return true;}
            // The move fizzles, still returning true, when the target is gone, out of sight or
            // beyond range plus 0.5.
            if(!app.actors.TryGetValue(actor.pendingTarget,out var enemy)||!Opponents(actor,enemy)||!Sight(actor,enemy)||actor.CombatDistance(enemy)>SkillUpgrades.Range(actor.character,state,move)+.5f)return true;
            if(move==MoveId.DreamEater&&enemy.State.Value.statuses.sleep<=Now)return true;
            if(move==MoveId.FlareBlitz) {
                var direction=enemy.transform.position-actor.transform.position;direction.y=0;
                // The dash stops short by both body radii plus 0.4 and never exceeds the move's
                // range. Example: distance 10, radii 0.6 and 1 and range 8 give min(10-2, 8) = 8
                // units of travel.
                var stopShort=EnemyVariants.Radius(state)+EnemyVariants.Radius(enemy.State.Value)+.4f;
                var range=SkillUpgrades.Range(actor.character,state,move);
                var destination=actor.transform.position+direction.normalized*Mathf.Clamp(direction.magnitude-stopShort,0,range);destination.y=actor.transform.position.y;
                var distance=Vector3.Distance(destination,actor.transform.position);
                // Duration is distance/12 clamped to 0.2–0.85 s, and speed is distance over
                // duration. An 8-unit dash takes 0.667 s at 12 units/s; a 12-unit dash is held to
                // 0.85 s, about 14.1 units/s.
                var duration=Mathf.Clamp(distance/12f,.2f,.85f);
                actor.input=Vector3.zero;actor.Face(destination);actor.animationUntil=Now+duration;
                state=actor.State.Value;state.animation=(int)ActorAnimation.Dash;actor.State.Value=state;
                fireDashes.Add(new FireDash{source=actor,target=enemy,destination=destination,until=Now+duration,speed=distance/duration,zone=state.zone});
                PartyEffect(actor,enemy,move,destination,scale,Now+duration);
                return true;
            }
            PartyEffect(actor,enemy,move,enemy.transform.position,scale);
            PartyHit(actor,enemy,move);
            // MultiSlash hits 4 times and TwinNeedle twice in all: the first hit now and the rest
            // queued 0.16 s apart.
            var followups=move==MoveId.MultiSlash?4:move==MoveId.TwinNeedle?2:1;
            for(var hit=1;hit<followups;hit++)followupHits.Add(new FollowupHit{source=actor,target=enemy,move=move,at=Now+hit*0.16});
            return true;
        }
        /// <summary>Resuelve daño, curación propia y estados de un golpe de movimiento de grupo.</summary>
        void PartyHit(GameActor source,GameActor target,MoveId move) {
            // Applies the hit first, then self-heal and debuffs. FirePunch heals the attacker 10 %
            // and DreamEater 20 % of max hp (scaled), only if the target's hp actually fell.
            // InfernalSting deals double power when the attacker was stealthed at cast time, as
            // recorded in pendingStealth.
            var scale=SkillUpgrades.Scale(source.character,move);
            // Moves flagged by PartySkills.Critical always crit; MultiSlash crits on 30 % of its
            // hits.
            var critical=PartySkills.Critical(move)||(move==MoveId.MultiSlash&&UnityEngine.Random.value<.3f);
            var power=move==MoveId.InfernalSting&&source.pendingStealth?2:1;
            var oldHealth=target.State.Value.hp;
            Hit(source,target,move,power,critical);
            if(target.State.Value.hp<oldHealth&&!source.State.Value.Down&&(move==MoveId.FirePunch||move==MoveId.DreamEater))
                HealPlayer(source,source,move,source.State.Value.maxHp*(move==MoveId.FirePunch?.1f:.2f)*scale);
            // Debuffs are skipped when the hit killed, despawned or protected the target.
            if(target==null||!target.IsSpawned||target.State.Value.Down||RevivalProtection.Active(target.State.Value,Now))return;
            var state=target.State.Value;
            if((move==MoveId.ArmorBreak||move==MoveId.AttackBreak||move==MoveId.MagicBreak)&&UnityEngine.Random.value<.8f)state.statuses.Apply(move==MoveId.AttackBreak?CombatStatus.AttackDown:move==MoveId.ArmorBreak?CombatStatus.DefenseDown:CombatStatus.SpecialDown,Now,10*scale,.2f);
            if(move==MoveId.BreakAll)foreach(var status in new[]{CombatStatus.AttackDown,CombatStatus.DefenseDown,CombatStatus.SpecialDown,CombatStatus.Slow})if(UnityEngine.Random.value<.8f)state.statuses.Apply(status,Now,10*scale,.2f);
            if(move==MoveId.Slash&&UnityEngine.Random.value<.8f)state.statuses.Apply(CombatStatus.Bleed,Now,10*scale,0);
            if(move==MoveId.InfernalSting||move==MoveId.ToxicGas)state.statuses.Apply(CombatStatus.DefenseDown,Now,10*scale,.2f);
            // By operator precedence this is ToxicGas always, or TwinNeedle with a 70 % chance.
            if(move==MoveId.ToxicGas||move==MoveId.TwinNeedle&&UnityEngine.Random.value<.7f){state.poisonUntil=Now+R.poisonDuration*scale;target.poisonTick=Now+R.poisonInterval;}
            if(move==MoveId.TwinNeedle&&UnityEngine.Random.value<.15f)state.confuseUntil=Now+R.confusionDuration*scale;
            target.State.Value=state;
        }
        /// <summary>Resuelve los golpes encadenados pendientes y avanza las embestidas en curso.</summary>
        void TickPartySkills(float dt) {
            // Due follow-up hits are removed before they run, then dropped if the source is down
            // or asleep, or lost the target, sight or range plus 0.5. Dashes move the attacker
            // each tick and end on timeout, when blocked, or within 0.2 units of the destination
            // on the ground plane; they then hit a visible target within 2.8 units.
            foreach(var hit in followupHits.ToArray()) {
                if(Now<hit.at)continue;followupHits.Remove(hit);
                if(hit.source==null||!hit.source.IsSpawned||hit.source.State.Value.Down||hit.source.State.Value.statuses.sleep>Now||hit.target==null||!hit.target.IsSpawned||!Opponents(hit.source,hit.target)||!Sight(hit.source,hit.target)||hit.source.CombatDistance(hit.target)>SkillUpgrades.Range(hit.source.character,hit.source.State.Value,hit.move)+.5f)continue;
                PartyEffect(hit.source,hit.target,hit.move,hit.target.transform.position,SkillUpgrades.Scale(hit.source.character,hit.move));PartyHit(hit.source,hit.target,hit.move);
            }
            foreach(var dash in fireDashes.ToArray()) {
                var actor=dash.source;
                // A dash is dropped without a hit when the attacker dies, despawns, is rooted or
                // changes zone.
                if(actor==null||!actor.IsSpawned||actor.State.Value.Down||actor.State.Value.statuses.Rooted(Now)||actor.State.Value.zone!=dash.zone){fireDashes.Remove(dash);continue;}
                var state=actor.State.Value;
                var from=actor.transform.position;
                var destination=new Vector3(dash.destination.x,from.y,dash.destination.z);
                var next=Vector3.MoveTowards(from,destination,dash.speed*dt);
                actor.DashStep(next);
                state=actor.State.Value;state.position=actor.transform.position;state.animation=(int)ActorAnimation.Dash;actor.State.Value=state;
                // A step shorter than about 0.032 units (squared length under 0.001) counts as
                // blocked by geometry.
                var blocked=(actor.transform.position-from).sqrMagnitude<.001f;
                if(Now>=dash.until||blocked||Vector2.Distance(new Vector2(actor.transform.position.x,actor.transform.position.z),new Vector2(dash.destination.x,dash.destination.z))<.2f) {
                    fireDashes.Remove(dash);
                    if(dash.target!=null&&dash.target.IsSpawned&&Opponents(actor,dash.target)&&actor.CombatDistance(dash.target)<=2.8f&&Sight(actor,dash.target))PartyHit(actor,dash.target,MoveId.FlareBlitz);
                }
            }
        }
        /// <summary>Devuelve el objetivo impuesto por Provocación mientras siga siendo válido.</summary>
        GameActor ForcedTarget(GameActor enemy) {
            // A taunt holds while it has time left and the taunter is alive, unstealthed and in
            // the same zone, and is either inside the enemy's room for room enemies or a valid
            // aggro target for wild ones. Any failure clears forcedUntil, ending the taunt for
            // good.
            if(enemy.forcedUntil>Now&&app.actors.TryGetValue(enemy.forcedTarget,out var source)&&!source.State.Value.Down&&source.State.Value.zone==enemy.State.Value.zone&&source.State.Value.statuses.stealth<=Now&&(enemy.encounterZone>0?BossContent.InRoom(source.transform.position,enemy.encounterZone,0):ValidAggro(enemy,source)))return source;
            enemy.forcedUntil=0;return null;
        }
        /// <summary>Mejora un movimiento junto a Alakazam y guarda el resultado.</summary>
        void ImproveSkill(Session session,ClientCommand command) {
            // Passes command.number as the move and command.slot unchanged to ImproveAndSave,
            // which performs the change and the save; the notice is sent only if that call returns
            // normally.
            if(!Economy.CanTrade(session.actor.State.Value,(int)MerchantKind.Soporte))throw new InvalidOperationException("Acércate a Alakazam para mejorar movimientos.");
            SkillUpgrades.ImproveAndSave(session.actor.character,(MoveId)command.number,command.slot,()=>Save(session));
            Profile(session);Notify(session,"Movimiento mejorado: "+SkillUpgrades.Name(session.actor.character,(MoveId)command.number));
        }
        /// <summary>Procesa aceptación y entrega solo con distancia, NPC correcto y confirmación del comando.</summary>
        void QuestCommand(Session session,ClientCommand command) {
            // Abandoning works anywhere. Accepting and claiming require the player in the quest's
            // region and within trading reach of its giver. A claim may grant experience, so
            // RefreshLevel runs inside the save callback; on failure the old state is recalculated
            // and restored before rethrowing, and a level change is announced afterwards.
            var actor=session.actor;
            var quest=QuestContent.Get(command.itemId)??throw new InvalidOperationException("Misión desconocida.");
            if(command.op=="questAbandon"){QuestContent.AbandonAndSave(actor.character,quest.id,()=>Save(session));Profile(session);return;}
            if(actor.State.Value.zone!=quest.region||!Economy.CanTrade(actor.State.Value,(int)quest.merchant))throw new InvalidOperationException("Habla con "+quest.Giver+" para aceptar o entregar esta misión.");
            if(command.op=="questAccept")QuestContent.AcceptAndSave(actor.character,quest.id,()=>Save(session));
            else {
                var before=actor.State.Value;
                try{QuestContent.ClaimAndSave(actor.character,quest.id,()=>{RefreshLevel(actor);Save(session);},R.maxLevel);}
                catch{actor.Recalculate(ref before);actor.State.Value=before;throw;}
                if(actor.character.level!=before.level)NotifyLevelChange(actor,before.level,before.species);
            }
            Profile(session);Notify(session,command.op=="questAccept"?"Misión aceptada: "+quest.title:"Misión completada: "+quest.title+". Recompensas recibidas.");
        }
        /// <summary>Registra el apoyo en los enemigos cercanos con los que el aliado ya está combatiendo.</summary>
        void RegisterQuestSupport(GameActor source,GameActor ally) {
            // Helping an ally counts as joining its fights. Every living enemy in the same zone
            // within 90 units that the ally damaged, is listed on, or is targeted by adds the
            // supporter's client to questParticipants and marks the supporter as in combat. Both
            // sides must be players with sessions.
            if(source.session==null||ally.session==null)return;
            foreach(var enemy in app.actors.Values) {
                if(enemy.State.Value.Player)continue;
                bool acted=enemy.contributions.ContainsKey(ally.OwnerClientId)||enemy.questParticipants.Contains(ally.OwnerClientId)||enemy.target==ally.NetworkObjectId;
                if(!acted||enemy.State.Value.Down||enemy.State.Value.zone!=source.State.Value.zone||Vector3.Distance(source.transform.position,enemy.transform.position)>=90)continue;
                enemy.questParticipants.Add(source.OwnerClientId);source.lastCombatAt=Now;
            }
        }
        void AwardQuestKill(GameActor enemy) {
            // Summons give no quest credit. Every client that dealt damage or was listed as a
            // participant gets the kill if it is still connected, in the same zone and within 90
            // units; only characters whose quests changed are saved.
            var state=enemy.State.Value;
            if(state.Summon)return;
            foreach(var id in enemy.contributions.Keys.Concat(enemy.questParticipants).Distinct().ToArray()) {
                if(!sessions.TryGetValue(id,out var session)||session.actor==null||session.actor.State.Value.zone!=state.zone||Vector3.Distance(session.actor.transform.position,enemy.transform.position)>=90)continue;
                bool changed=QuestContent.RecordKill(session.actor.character,state.species,WorldContent.ParentRegion(state.zone),state.Boss,false);
                if(changed)Save(session);if(changed)Profile(session);
            }
        }
        /// <summary>
        /// Repairs a stored position before spawning. A refuge that is not an outdoor region
        /// becomes 0; an invalid zone or non-finite position sends the character to its refuge; a
        /// character saved under an older world version inside a dungeon moves to its start; and a
        /// dungeon position outside the layout also moves to the start.
        /// </summary>
        public static void MigrateWorldPosition(CharacterData character) {
            if(!WorldContent.IsOutdoor(character.refugeRegion))character.refugeRegion=0;
            if(!WorldContent.ValidZone(character.zone)||!Finite(character.position)){character.zone=character.refugeRegion;character.position=WorldContent.Refuge(character.zone);}
            if(character.worldVersion<WorldContent.WorldVersion) { if(!WorldContent.IsOutdoor(character.zone))character.position=GameWorld.DungeonStart(character.zone);character.worldVersion=WorldContent.WorldVersion; }
            if(!WorldContent.IsOutdoor(character.zone)&&!DungeonLayout.Get(character.zone).Contains(character.position))character.position=GameWorld.DungeonStart(character.zone);
        }
        /// <summary>
        /// Sets the return point to the current outdoor region, only while alive and within 5 units
        /// of that region's refuge; the old value is restored if the save throws.
        /// </summary>
        void SetRefuge(GameActor actor) {
            var state=actor.State.Value;
            if(state.Down||!WorldContent.IsOutdoor(state.zone)||Vector3.Distance(actor.transform.position,WorldContent.Refuge(state.zone))>5)return;
            var old=actor.character.refugeRegion;
            actor.character.refugeRegion=state.zone;
            try{Save(actor.session);}catch{actor.character.refugeRegion=old;throw;}
            Profile(actor.session);Notify(actor.session,"Punto de retorno establecido en el refugio de "+WorldContent.Name(state.zone)+".");
        }
        /// <summary>
        /// Records each eligible player by username and character id, so their share of the gold
        /// can be credited even after they log off.
        /// </summary>
        LootBeneficiary[] CaptureBeneficiaries(Session[] players) {
            return players.Select(s=>new LootBeneficiary{username=s.account.username,characterId=s.actor.character.id}).ToArray();
        }
        /// <summary>
        /// Credits a gold pile. Without beneficiaries the collector takes it all. Otherwise
        /// accounts load once per username, ignoring case, preferring the live session's account
        /// after syncing its character. All shares are checked for overflow before any is added,
        /// then all accounts save together; if that throws, every balance reverts and the pile
        /// stays.
        /// </summary>
        bool CollectSharedGold(GameActor collector,LootChest chest) {
            if(chest.collected)return false;var beneficiaries=chest.beneficiaries;
            if(beneficiaries==null||beneficiaries.Length==0) {
                Economy.CreditAndSave(collector.character,chest.Gold.Value,()=>Save(collector.session));chest.collected=true;return true;
            }
            var accounts=new Dictionary<string,AccountData>(StringComparer.OrdinalIgnoreCase);
            var targets=new List<(CharacterData Character,ulong Old,ulong Delta)>();
            for(var i=0;i<beneficiaries.Length;i++) {
                var recipient=beneficiaries[i];
                if(!accounts.TryGetValue(recipient.username,out var account)) {
                    var live=sessions.Values.FirstOrDefault(s=>s.account!=null&&string.Equals(s.account.username,recipient.username,StringComparison.OrdinalIgnoreCase));
                    account=live?.account??store.LoadForSettlement(recipient.username);
                    accounts.Add(recipient.username,account);
                    // Sincroniza el personaje conectado antes de sumar el oro compartido.
                    if(live?.actor!=null)SyncCharacter(live.actor);
                }
                var character=account.characters.Find(c=>c.id==recipient.characterId);
                if(character==null)throw new InvalidOperationException("No se encuentra un personaje beneficiario del oro.");
                // Each beneficiary's share depends on its index and the pile's shareStart, which
                // SpawnGold rotates from pile to pile.
                var delta=PartyContent.Share(chest.Gold.Value,beneficiaries.Length,i,chest.shareStart);
                // Written as MaxValue - gold < delta so the overflow test itself cannot overflow.
                if(ulong.MaxValue-character.gold<delta)throw new InvalidOperationException("Un beneficiario no puede guardar más oro; la pila permanece en el suelo.");
                targets.Add((character,character.gold,delta));
            }
            foreach(var target in targets)target.Character.gold+=target.Delta;
            try{store.SaveMany(accounts.Values);}
            catch{foreach(var target in targets)target.Character.gold=target.Old;throw;}
            chest.collected=true;
            foreach(var s in sessions.Values.Where(s=>s.account!=null&&accounts.ContainsKey(s.account.username)&&s.actor!=null))Profile(s);
            return true;
        }
        /// <summary>
        /// Starts a 10 s channel toward the refuge. The scroll is only remembered by id here and is
        /// consumed when TickReturn finishes. It is refused while down, rooted, already returning,
        /// attacking or reviving.
        /// </summary>
        void StartReturn(GameActor a,ItemData item) {
            var state=a.State.Value;
            if(state.Down||state.statuses.Rooted(Now)||state.returnUntil>Now||a.pendingAt>0||a.castTarget!=0)return;
            a.returnItem=item.id;a.returnStart=a.transform.position;
            state.returnUntil=Now+10;state.animation=(int)ActorAnimation.Form;
            a.animationUntil=state.returnUntil;
            a.State.Value=state;
            a.input=Vector3.zero;Notify(a.session,"Regresando al refugio en 10 s. No te muevas ni ataques.");
        }
        void CancelReturn(GameActor a,string message) {
            // Does nothing when no return is in progress; a null message cancels silently.
            if(a.returnItem==null)return;
            a.returnItem=null;var state=a.State.Value;state.returnUntil=0;state.animation=(int)ActorAnimation.None;a.animationUntil=0;
            a.State.Value=state;if(message!=null&&a.session!=null)Notify(a.session,message);
        }
        void TickReturn(GameActor a) {
            // Cancels when the player dies, is rooted or moves more than 0.12 units from the start
            // point. At completion it looks the scroll up again, consumes it, moves the player to
            // the refuge and saves; if the save throws, the scroll, state and position are all put
            // back.
            var state=a.State.Value;
            if(state.Down||state.statuses.Rooted(Now)||Vector3.Distance(a.returnStart,a.transform.position)>.12f) {CancelReturn(a,"Regreso interrumpido.");return;}
            if(Now<state.returnUntil)return;
            var item=a.character.items.Find(i=>i.id==a.returnItem&&i.kind==ItemKind.ReturnScroll&&i.count>0);
            if(item==null) { CancelReturn(a,"El pergamino ya no está disponible.");return; }
            var index=a.character.items.IndexOf(item);var oldCount=item.count;var oldState=state;var oldFrom=a.transform.position;
            Consume(a.character,item);CancelReturn(a,null);WorldContent.NormalizeAccess(a.character);
            // flags is reset to Player alone, dropping any other flag bits.
            state=a.State.Value;state.zone=a.character.refugeRegion;state.flags=(int)ActorFlags.Player;state.animation=(int)ActorAnimation.None;state.attackUntil=0;state.returnUntil=0;a.State.Value=state;
            a.input=Vector3.zero;a.Place(WorldContent.Refuge(a.character.refugeRegion));
            try{Save(a.session);}catch(Exception e) { item.count=oldCount;if(!a.character.items.Contains(item))a.character.items.Insert(index,item);oldState.returnUntil=0;oldState.animation=(int)ActorAnimation.None;a.State.Value=oldState;a.Place(oldFrom);SyncCharacter(a);Debug.LogException(e);Notify(a.session,"No se pudo guardar el regreso; conservas el pergamino.");Profile(a.session);return; }
            a.session.itemAt=Now+ConsumableContent.ItemCooldown;Profile(a.session);
            app.Effect(new EffectEvent{kind=(int)EffectKind.Revive,source=a.NetworkObjectId,target=a.NetworkObjectId,to=a.transform.position,zone=a.State.Value.zone});
        }
        void ApplyEnemyStatus(GameActor source,GameActor target,MoveId move) {
            // Applies per-move status chances, then legendary statuses, to the target;
            // revival-protected targets are skipped entirely. Afterwards a root cancels a return
            // in progress, and sleep cancels any pending attack and revive channel.
            var s=target.State.Value;
            if(RevivalProtection.Active(s,Now))return;
            switch(move){
                case MoveId.Sleep:s.statuses.sleep=Now+10*SkillUpgrades.Scale(source.character,move);break;
                case MoveId.Web:if(UnityEngine.Random.value<.4f)s.statuses.Apply(CombatStatus.Slow,Now,10,.3f);break;
                case MoveId.IceBeam:case MoveId.Blizzard:if(UnityEngine.Random.value<.15f)s.statuses.freeze=Now+5;break;
                case MoveId.WitheringWave:case MoveId.DragonBreath:if(UnityEngine.Random.value<.35f)s.statuses.Apply(CombatStatus.DefenseDown,Now,10,.2f);break;
                case MoveId.Psybeam:if(UnityEngine.Random.value<.3f)s.statuses.Apply(CombatStatus.SpecialDown,Now,10,.2f);break;
                case MoveId.PsychicWave:case MoveId.PsychicBurst:if(UnityEngine.Random.value<.3f)s.confuseUntil=Now+R.confusionDuration;break;
            }
            LegendaryStatus(source,target,move,ref s);
            target.State.Value=s;
            if(s.statuses.Rooted(Now))CancelReturn(target,"Regreso interrumpido por un estado alterado.");
            if(s.statuses.sleep>Now) { target.pendingAt=0;var sleeping=target.State.Value;sleeping.attackUntil=0;sleeping.animation=(int)ActorAnimation.None;target.State.Value=sleeping;if(target.castTarget!=0)CancelRevive(target,"Resurrección interrumpida por sueño."); }
        }
        void Telegraph(GameActor a,MoveId move) {
            // Warns of enemy area moves and Sleep at the stored point until the hit lands. The
            // radius is sent in hundredths in amount, so 2.5 becomes 250.
            if(a.State.Value.Player||(!Rules.IsArea(move)&&move!=MoveId.Sleep))return;
            app.Effect(new EffectEvent{kind=(int)EffectKind.Telegraph,move=(int)move,source=a.NetworkObjectId,to=a.pendingPoint,from=a.transform.position,zone=a.State.Value.zone,until=a.pendingAt,amount=Mathf.RoundToInt(EnemyMoves.Radius(a.State.Value,move)*100)});
        }
        void Impact(GameActor a,MoveId move) {
            // Sends the landing effect for moves EnemyMoves marks as new and for enemy area moves.
            if(!EnemyMoves.New(move)&&(a.State.Value.Player||!Rules.IsArea(move)))return;
            app.Effect(new EffectEvent{kind=(int)EffectKind.Impact,move=(int)move,source=a.NetworkObjectId,target=a.pendingTarget,to=a.pendingPoint,from=a.transform.position+Vector3.up,zone=a.State.Value.zone,amount=Mathf.RoundToInt(EnemyMoves.Radius(a.State.Value,move)*100)});
        }
        void ApplyRevitalia(GameActor caster,MoveId move) {
            // Gives regeneration to every living player within 20 units (scaled) of the caster in
            // its zone, at 15 % for RevitaliaPlusPlus or 5 % otherwise, times scale, over 12 s
            // times scale. Only players whose state ApplyPower reports changed get the effect,
            // quest credit and a save.
            foreach(var a in app.actors.Values.ToArray()) {
                var state=a.State.Value;
                var scale=SkillUpgrades.Scale(caster.character,move);
                if(!state.Player||state.Down||state.zone!=caster.State.Value.zone||Vector3.Distance(caster.transform.position,a.transform.position)>20*scale)continue;
                if(Regeneration.ApplyPower(ref state,ref a.revitaliaTick,Now,12*scale,(move==MoveId.RevitaliaPlusPlus?.15f:.05f)*scale)) {
                    a.State.Value=state;RegisterQuestSupport(caster,a);app.Effect(new EffectEvent{kind=(int)EffectKind.Status,move=(int)move,target=a.NetworkObjectId,source=caster.NetworkObjectId,to=state.position,zone=state.zone});Save(a.session);Profile(a.session);
                }
            }
        }
        void TickRevitalia(GameActor actor) {
            // Regeneration.Advance applies any healing that has come due; a heal effect is sent
            // only when something was healed.
            var state=actor.State.Value;
            if(state.revitaliaUntil<=0)return;
            var healed=Regeneration.Advance(ref state,ref actor.revitaliaTick,Now);actor.State.Value=state;
            if(healed>0)app.Effect(new EffectEvent{kind=(int)EffectKind.Heal,move=(int)MoveId.Revitalia,amount=Mathf.CeilToInt(healed),target=actor.NetworkObjectId,to=state.position+Vector3.up,zone=state.zone});
        }
        void StartTornado(GameActor caster) {
            // Creates a fire tornado at the stored point lasting round(4·scale) seconds, with one
            // damage tick per second starting 1 s after the cast; its power is fixed from the
            // caster's special stat now. Example: scale 1.2 gives round(4.8) = 5 ticks over radius
            // 9.6.
            var scale=SkillUpgrades.Scale(caster.character,MoveId.FireTornado);
            var seconds=Mathf.RoundToInt(4*scale);
            var tornado=new Tornado{source=caster,center=caster.pendingPoint,zone=caster.State.Value.zone,next=Now+1,until=Now+seconds,power=caster.EffectiveSpecial*Rules.Power(MoveId.FireTornado),scale=scale,radius=8*scale,totalTicks=seconds};
            tornadoes.Add(tornado);
            app.Effect(new EffectEvent{kind=(int)EffectKind.Area,move=(int)MoveId.FireTornado,source=caster.NetworkObjectId,to=tornado.center,zone=tornado.zone,until=tornado.until,scale=scale});
        }
        void TickTornadoes() {
            // Runs every missed second in a loop, so a slow frame loses no ticks. Each tick hits
            // opponents inside the horizontal radius, within radius vertically and not behind
            // geometry on layer 1, then rolls a burn. A tornado ends when all ticks ran or when
            // its caster dies, despawns or leaves the zone.
            foreach(var tornado in tornadoes.ToArray()) {
                var caster=tornado.source;
                if(caster==null||!caster.IsSpawned||caster.State.Value.Down||caster.State.Value.zone!=tornado.zone) { tornadoes.Remove(tornado);continue; }
                while(tornado.ticks<tornado.totalTicks&&Now>=tornado.next) {
                    tornado.ticks++;tornado.next+=1;
                    foreach(var target in app.actors.Values.ToArray()) {
                        if(!Opponents(caster,target))continue;var flat=target.transform.position-tornado.center;
                        if(flat.x*flat.x+flat.z*flat.z>tornado.radius*tornado.radius||Mathf.Abs(flat.y)>tornado.radius||Physics.Linecast(tornado.center+Vector3.up,target.transform.position+Vector3.up,1,QueryTriggerInteraction.Ignore))continue;
                        // Damage is (power − 0.3375·defense)·scale, at least 1; power 100, defense
                        // 80 and scale 1 give 73.
                        Damage(target,caster,Mathf.Max(1,(tornado.power-target.EffectiveDefense*.3375f)*tornado.scale),false,DamageKind.Special);TryBurn(target,MoveId.FireTornado,tornado.scale);
                    }
                }
                if(tornado.ticks>=tornado.totalTicks)tornadoes.Remove(tornado);
            }
        }

        /// <summary>Resuelve los movimientos de apoyo ampliados; devuelve si el movimiento quedó resuelto.</summary>
        bool ResolveSupportExpansion(GameActor caster,MoveId move) {
            // For player casters, Cure++ heals every living player within 30 units by 50 %
            // (scaled). Coraza raises nearby players' shield to at least 60 s·scale from now
            // without shortening a longer one. AutoLazarus blesses one valid target, and SolarBeam
            // hits opponents on a 24-unit line of width 1.5, both scaled.
            var scale=SkillUpgrades.Scale(caster.character,move);
            if(move==MoveId.CurePlusPlus&&caster.State.Value.Player) {
                foreach(var target in app.actors.Values.ToArray()) {
                    var state=target.State.Value;
                    if(state.Player&&!state.Down&&state.zone==caster.State.Value.zone&&Vector3.Distance(caster.transform.position,target.transform.position)<=30*scale)
                        HealPlayer(caster,target,move,target.State.Value.maxHp*.5f*scale);
                }
                return true;
            }
            if(move==MoveId.RevitaliaPlusPlus) { ApplyRevitalia(caster,move);return true; }
            if(move==MoveId.Coraza) {
                foreach(var target in app.actors.Values.ToArray()) {
                    var state=target.State.Value;
                    if(!state.Player||state.Down||state.zone!=caster.State.Value.zone||Vector3.Distance(caster.transform.position,target.transform.position)>30*scale)continue;
                    state.statuses.coraza=Math.Max(state.statuses.coraza,Now+60*scale);target.State.Value=state;RegisterQuestSupport(caster,target);SupportEffect(caster,target,move,0);Save(target.session);Profile(target.session);
                }
                return true;
            }
            if(move==MoveId.AutoLazarus) {
                if(!app.actors.TryGetValue(caster.pendingTarget,out var blessed)||!SupportTargetValid(caster,blessed,move))return true;
                var state=blessed.State.Value;
                if(SupportExpansion.Bless(ref state,Now,scale)){blessed.State.Value=state;RegisterQuestSupport(caster,blessed);SupportEffect(caster,blessed,move,0);Save(blessed.session);Profile(blessed.session);}
                return true;
            }
            if(move==MoveId.SolarBeam) {
                foreach(var target in app.actors.Values.ToArray())if(Opponents(caster,target)&&LegendaryContent.OnLine(target.transform.position,caster.transform.position,caster.pendingPoint,24*scale,1.5f*scale)&&Sight(caster,target))Hit(caster,target,move);
                app.Effect(new EffectEvent{kind=25,move=(int)move,source=caster.NetworkObjectId,from=caster.transform.position+Vector3.up,to=caster.pendingPoint+Vector3.up,zone=caster.State.Value.zone,scale=scale});
                return true;
            }
            return false;
        }
        /// <summary>Aplica exactamente una reserva; interrumpe acciones pendientes ya perdidas al desmayarse.</summary>
        bool TryAutoLazarus(GameActor actor,ref ActorState state) {
            // Called by Damage when hp reaches 0. If the blessing revives the actor, every action
            // in flight is discarded—pending attack, revive channel, feather, dashes, follow-up
            // hits and Revitalia ticks—and input is zeroed before the revived state is stored and
            // saved.
            if(!SupportExpansion.AutoRevive(ref state,Now))return false;
            actor.pendingAt=actor.animationUntil=actor.revitaliaTick=0;actor.castTarget=0;actor.featherId=null;
            fireDashes.RemoveAll(d=>d.source==actor);followupHits.RemoveAll(h=>h.source==actor);actor.input=Vector3.zero;
            actor.State.Value=state;
            app.Effect(new EffectEvent{kind=(int)EffectKind.Revive,move=(int)MoveId.AutoLazarus,from=actor.transform.position,to=actor.transform.position,target=actor.NetworkObjectId,zone=state.zone});
            Save(actor.session);Profile(actor.session);return true;
        }
        /// <summary>Avanza el clima de cada región y lo envía al cambiar o cada 5 s.</summary>
        void TickWeather() {
            // changed |= keeps every region advancing; a short-circuit || would skip the regions
            // after the first change.
            var changed=false;foreach(var region in weather)changed|=region.Advance(Now,UnityEngine.Random.value);
            if(changed||Now>=weatherSyncAt){weatherSyncAt=Now+5;foreach(var session in sessions.Values)if(session.account!=null)app.Reply(session.id,new ServerReply{op="weather",weather=weather});}
        }
        /// <summary>Añade hasta el límite mientras esté activa su estación; las bases siguen apareciendo por su horario.</summary>
        void SpawnWeatherExtras(GameActor[] players) {
            // First despawns idle weather extras whose region's weather ended; those fighting,
            // casting or downed stay. Then, up to twice R.maxEnemies non-player actors, each
            // regular wild spawn in an active region gets at most one extra near its home, once
            // its cooldown passed and with a player within 95 units.
            var enemies=app.actors.Values.Where(a=>!a.State.Value.Player).ToArray();
            foreach(var extra in enemies.Where(a=>a.weatherExtra)) {
                var active=weather.Any(w=>w.zone==extra.State.Value.zone&&w.Active(Now));
                if(!active&&extra.target==0&&extra.pendingAt==0&&!extra.State.Value.Down)extra.NetworkObject.Despawn();
            }
            var enemyCount=app.actors.Values.Count(a=>!a.State.Value.Player);
            var capacity=R.maxEnemies*2;
            foreach(var regular in enemies.Where(a=>!a.weatherExtra&&a.spawnIndex>=0&&a.encounterZone==0&&!a.State.Value.Down)) {
                if(enemyCount>=capacity)return;
                if(!weather.Any(w=>w.zone==regular.State.Value.zone&&w.Active(Now)))continue;
                var index=regular.spawnIndex;
                if(enemies.Any(a=>a.weatherExtra&&a.weatherSpawnIndex==index))continue;
                if(weatherSpawnReady.TryGetValue(index,out var ready)&&Now<ready)continue;
                if(!players.Any(p=>!p.State.Value.Down&&p.State.Value.zone==regular.State.Value.zone&&Vector3.Distance(p.transform.position,regular.home)<95))continue;
                // The extra appears up to 9 units from the spawn's home, at least 25 units from
                // the refuge and snapped to the navmesh within 5 units.
                var offset=UnityEngine.Random.insideUnitCircle*9;var point=regular.home+new Vector3(offset.x,0,offset.y);
                if(Vector3.Distance(point,WorldContent.Refuge(regular.State.Value.zone))<25)continue;
                point.y=GameWorld.Height(point.x,point.z);
                if(!UnityEngine.AI.NavMesh.SamplePosition(point,out var hit,5,app.world.NavigationFilter(0)))continue;
                var extraEnemy=NewActor(regular.State.Value.species,regular.State.Value.level,regular.State.Value.zone,hit.position,Rules.Name(regular.State.Value.species));
                extraEnemy.weatherExtra=true;extraEnemy.weatherSpawnIndex=index;enemyCount++;
            }
        }
        /// <summary>
        /// Shorthands for the shared rules and game clock used throughout.
        /// </summary>
        GameRules R => app.rules;
        double Now => Rules.Now;

        /// <summary>
        /// Must run before the loop works, since Update returns while app is null; it also loads
        /// the boss schedule.
        /// </summary>
        public void Initialize() {
            app=GameApp.Instance;
            store=new AccountStore(System.IO.Path.Combine(app.dataPath,"accounts"));saveAt=Now+10;
            LoadBossSchedule();
        }

        /// <summary>
        /// A new session starts anonymous; Tick disconnects it if it has not logged in within 90 s.
        /// </summary>
        public void Connected(ulong id) { sessions[id]=new Session { id=id,connected=Now }; }
        public void Disconnected(ulong id) {
            if(!sessions.TryGetValue(id,out var s))return;
            // The exchange is cancelled first so the partner is notified while both sessions still
            // exist.
            CancelTrade(s,"Intercambio cancelado: jugador desconectado.");
            // The character is saved before despawning so the latest state is kept; a failed save
            // still despawns it and removes the session.
            try{if(s.actor!=null)Save(s);}
            finally{if(s.actor!=null&&s.actor.IsSpawned)s.actor.NetworkObject.Despawn();sessions.Remove(id);}
        }

        /// <summary>
        /// Each session may send at most 80 commands per one-second window; the rest are dropped
        /// without reply. InvalidOperationException messages reach the player as they are, and
        /// other exceptions are logged and reported as a failed save.
        /// </summary>
        public void Command(ulong id,ClientCommand c) {
            if(c==null||!sessions.TryGetValue(id,out var s))return;
            // The window restarts once 1 s has passed since it began, so in a burst the 81st
            // command of that second is ignored.
            if(Now-s.commandWindow>=1) {s.commandWindow=Now;s.commands=0;} if(++s.commands>80)return;
            if(c.op=="login") { Login(s,c);return; }
            if(s.account==null) { Notify(s,"Identifícate primero.");return; }
            try {
                // Creating or selecting a character is only allowed while none is in play.
                if(c.op=="create"&&s.actor==null) {AccountStore.CreateCharacter(s.account,c.name,c.number,R.maxCharacters);store.Save(s.account);Characters(s);return;}
                if(c.op=="select"&&s.actor==null) {if(c.number<0||c.number>=s.account.characters.Count)return;SpawnPlayer(s,s.account.characters[c.number]);return;}
                // Going back to the list saves and despawns the active character after cancelling
                // its trade.
                if(c.op=="characters") {CancelTrade(s,"Intercambio cancelado: cambio de personaje.");if(s.actor!=null){Save(s);s.actor.NetworkObject.Despawn();s.actor=null;}Characters(s);return;}
                if(s.actor==null)return;var actor=s.actor;
                if(c.op!=null&&c.op.StartsWith("trade",StringComparison.Ordinal)){TradeCommand(s,c);return;}
                // During an open trade every other command is ignored except a profile refresh,
                // and movement input is cleared.
                if(IsTrading(s)){actor.input=Vector3.zero;if(c.op=="profile")Profile(s);return;}
                switch(c.op) {
                    // Input must be finite, is clamped to length 1 and timestamped; Tick ignores
                    // input older than 0.25 s. Real movement cancels a return or revive channel.
                    case "input":if(!Finite(c.direction))return;actor.input=Vector3.ClampMagnitude(c.direction,1);actor.running=c.run;actor.lastInput=Now;if(actor.input.sqrMagnitude>.01f)CancelReturn(actor,"Regreso interrumpido al moverte.");if(actor.castTarget!=0&&actor.input.sqrMagnitude>.01f)CancelRevive(actor,"Resurrección interrumpida al moverte.");break;
                    case "attack":if(c.number<0||c.number>3)return;var equippedMove=actor.character.equippedMoves[c.number];if(equippedMove<0) { Notify(s,"Equipa un movimiento en esa tecla.");return; }TryAttack(actor,c.target,(MoveId)equippedMove);break;
                    // If the save throws, the equipped move array is restored and equippedMove is
                    // reset from its second entry.
                    case "move":var oldMoves=(int[])actor.character.equippedMoves.Clone();if(!Rules.EquipMove(actor.character,c.slot,c.number))return;try{Save(s);}catch{actor.character.equippedMoves=oldMoves;actor.character.equippedMove=oldMoves[1];throw;}Profile(s);break;
                    case "questAccept":case "questClaim":case "questAbandon":QuestCommand(s,c);break;
                    case "vault":case "vaultDeposit":case "vaultWithdraw":VaultCommand(s,c);break;
                    case "item":UseItem(actor,c.itemId,c.target);break;
                    case "refuge":SetRefuge(actor);break;
                    case "autoConfigure":case "autoToggle":ConfigureAutoItems(actor,c);break;
                    case "equip":Equip(actor,c.itemId,c.slot);break;
                    case "loot":Collect(actor,c.target);break;
                    case "alchemyQuote":QuoteAlchemy(s,c.itemId);break;
                    case "alchemy":PerformAlchemy(s,c.token);break;
                    case "skillImprove":ImproveSkill(s,c);break;
                    // The two gym merchants open no shop; they report region access for their
                    // region instead.
                    case "shop":if(!Economy.CanTrade(actor.State.Value,c.number)) {Notify(s,"Acércate al comerciante (4 m).");return;} if(c.number==(int)MerchantKind.GymDowntown||c.number==(int)MerchantKind.GymMountain){int region=c.number==(int)MerchantKind.GymDowntown?WorldContent.Karakoram:WorldContent.Taklamakan;NotifyGuardian(actor,region,WorldContent.CanAccess(region,actor.State.Value.level));return;} app.Reply(s.id,new ServerReply{op="shop",merchant=c.number});Profile(s);break;
                    case "buy":if(!Economy.CanTrade(actor.State.Value,c.slot)) {Notify(s,"Comerciante fuera de alcance.");return;} var product=Economy.Products.FirstOrDefault(p=>p.sku==c.itemId);if(product==null||!Economy.Available(product,actor.State.Value.zone))throw new InvalidOperationException("Ese producto no está disponible en esta región.");var item=Economy.BuyAndSave(actor.character,c.slot,c.itemId,c.number,()=>Save(s));Notify(s,"Has comprado: "+item.name+" ×"+c.number);Profile(s);break;
                    // Selling is only accepted at the Recycling merchant.
                    case "sell":if(c.slot!=(int)MerchantKind.Recycling||!Economy.CanTrade(actor.State.Value,c.slot)) {Notify(s,"Acércate a Kecleon para vender.");return;} ulong gain=Economy.SellAndSave(actor.character,c.itemId,c.number,()=>Save(s));Notify(s,"Venta realizada: +"+gain.ToString("N0")+" pokédólares.");Profile(s);break;
                    // A downed player may ask to go to the refuge before the down timer ends.
                    case "return":if(actor.State.Value.Down)ReturnToRefuge(actor);break;
                    case "portal":Portal(actor,c.number);break;
                    case "profile":Profile(s);break;
                }
            } catch (InvalidOperationException ex) { Notify(s,ex.Message); } catch (Exception ex) { Debug.LogException(ex);Notify(s,"No se pudo guardar la operación. Consulta el registro del servidor."); }
        }
        /// <summary>
        /// Rejects NaN and infinity in any component.
        /// </summary>
        static bool Finite(Vector3 p)=>!float.IsNaN(p.x)&&!float.IsNaN(p.y)&&!float.IsNaN(p.z)&&!float.IsInfinity(p.x)&&!float.IsInfinity(p.y)&&!float.IsInfinity(p.z);

        /// <summary>
        /// Checks credentials on a background task. It is refused while logged in or
        /// authenticating, more than once per 2 s, or with two jobs running. The result is queued
        /// to MainActions, where the session is checked again, since it may have disconnected or
        /// been replaced, and duplicate logins and a full server are refused.
        /// </summary>
        void Login(Session s,ClientCommand c) {
            if(s.account!=null||s.authenticating||Now<s.loginAt||authJobs>=2){Notify(s,"Espera un momento antes de identificarte.");return;}
            s.loginAt=Now+2;s.authenticating=true;authJobs++;
            // Command fields are copied to locals before the task starts, so the background thread
            // never reads the command object.
            var user=c.username;var password=c.password;var register=c.register;
            Task.Run(()=>{
                AccountData account=null;string error=null;
                // Only InvalidOperationException texts reach the player; other errors get a
                // generic message.
                try{account=store.Authenticate(user,password,register);}catch(Exception e){error=e is InvalidOperationException?e.Message:"Error al acceder al guardado de la cuenta.";}
                app.MainActions.Enqueue(()=>{
                    authJobs--;s.authenticating=false;
                    if(!sessions.TryGetValue(s.id,out var current)||current!=s)return;
                    if(error!=null){Notify(s,error);return;}
                    if(sessions.Values.Any(x=>x!=s&&x.account?.username==account.username)){Notify(s,"Esta cuenta ya está conectada.");return;}
                    if(sessions.Values.Count(x=>x.account!=null)>=R.maxPlayers){Notify(s,"Servidor lleno.");return;}
                    s.account=account;
                    PlayerExchange.Normalize(account);
                    // Objects spawned before this login were hidden by CheckObjectVisibility; they
                    // are shown now that the session has an account.
                    foreach(var actor in app.actors.Values.Where(a=>!a.NetworkObject.IsNetworkVisibleTo(s.id)))actor.NetworkObject.NetworkShow(s.id);
                    foreach(var chest in app.chests.Values.Where(h=>!h.NetworkObject.IsNetworkVisibleTo(s.id)))chest.NetworkObject.NetworkShow(s.id);
                    Characters(s);Debug.Log("Account authenticated; client="+s.id);
                });
            });
        }

        void Characters(Session s) { app.Reply(s.id,new ServerReply{op="characters",characters=s.account.characters.ToArray(),maxCharacters=R.maxCharacters,statusRules=new StatusRuleInfo(R)}); }
        void Notify(Session s,string message) { app.Reply(s.id,new ServerReply{op="message",message=message}); }
        /// <summary>
        /// Syncs the character from live state before sending, so the client gets current values.
        /// </summary>
        public void Profile(Session s) {
            if(s.actor==null)return;
            SyncCharacter(s.actor);
            app.Reply(s.id,new ServerReply{op="profile",character=s.actor.character,actor=s.actor.NetworkObjectId});
        }

        /// <summary>
        /// Sessions without an account are skipped; the whole account is written, not only the
        /// active character.
        /// </summary>
        public void Save(Session s) { if(s.account==null)return;if(s.actor!=null)SyncCharacter(s.actor);store.Save(s.account); }
        /// <summary>
        /// Copies replicated combat state and session timers into CharacterData, the object that is
        /// saved; saving without this first would lose live changes, which is why Save and Profile
        /// call it. It reads a.session, so it is only used for player actors.
        /// </summary>
        void SyncCharacter(GameActor a) {
            var state=a.State.Value;var c=a.character;
            c.megaForm=state.form;c.megaUntil=state.megaUntil;
            c.position=state.position;c.zone=state.zone;c.health=state.hp;c.energy=state.energy;c.poisonUntil=state.poisonUntil;c.confuseUntil=state.confuseUntil;c.downUntil=state.downUntil;c.revitaliaUntil=state.revitaliaUntil;c.revitaliaTick=a.revitaliaTick;c.revitaliaPercent=state.revitaliaPercent;c.statuses=state.statuses;c.speedBuffUntil=state.speedBuffUntil;c.speedBuffTier=state.speedBuffTier;
            c.itemReadyAt=a.session.itemAt;c.featherReadyAt=a.session.featherAt;
        }
        /// <summary>
        /// Errors are logged per account so one failing save does not stop the others.
        /// </summary>
        public void SaveAll() { foreach(var s in sessions.Values) { try { Save(s); } catch(Exception ex) { Debug.LogError("Account save failed: "+ex); } } }
        /// <summary>
        /// Spawns an actor. Non-players are snapped onto the navmesh within 12 units using their
        /// rank's filter (filter 1 for bosses) and lifted 0.08. Wild enemies roll a shiny flag
        /// whose chance depends on how many living players stand within PartyContent.SpawnRadius.
        /// Only logged-in sessions can see the object.
        /// </summary>
        GameActor NewActor(int species,int level,int zone,Vector3 position,string name,ulong owner=0UL,bool player=false,int rank=-1,bool boss=false,bool summon=false) {
            // Los jugadores siempre usan rango 0.
            rank=player?0:rank<0?EnemyVariants.Roll(level,R,UnityEngine.Random.value):Mathf.Clamp(rank,0,3);
            if(!player&&UnityEngine.AI.NavMesh.SamplePosition(position,out var hit,12,app.world.NavigationFilter(boss?1:rank)))position=hit.position+Vector3.up*.08f;
            var actor=Instantiate(app.catalog.actorPrefab,position,Quaternion.identity).GetComponent<GameActor>();
            var partySize=sessions.Values.Count(p=>p.actor!=null&&!p.actor.State.Value.Down&&p.actor.State.Value.zone==zone&&(p.actor.transform.position-position).sqrMagnitude<=PartyContent.SpawnRadius*PartyContent.SpawnRadius);
            var shiny=!player&&!boss&&UnityEngine.Random.value<PartyContent.Chance(partySize);
            var suffix=boss?"Boss":PartyContent.Suffix(rank,shiny);
            // hp starts at float.MaxValue and Recalculate sets the real value; spawnedAt drives
            // the 1.1 s idle grace in Think and ThinkEncounter.
            var state=new ActorState { species=species,level=level,zone=zone,position=position,label=name+(suffix.Length>0?" · "+suffix:""),flags=(player?(int)ActorFlags.Player:(boss?(int)ActorFlags.Boss:0))|(summon?(int)ActorFlags.Summon:0)|(shiny?(int)ActorFlags.Shiny:0),energy=100,hp=float.MaxValue,rank=rank,spawnedAt=player?0:Now };
            actor.Recalculate(ref state);actor.initialState=state;actor.home=position;actor.patrolAt=Now+UnityEngine.Random.Range(1f,3f);
            actor.NetworkObject.CheckObjectVisibility=id=>sessions.TryGetValue(id,out var viewer)&&viewer.account!=null;
            actor.NetworkObject.SpawnWithOwnership(owner,true);return actor;
        }
        void SpawnPlayer(Session s,CharacterData c) {
            // Normalizes the stored character, clamps level to 5 through R.maxLevel, fixes its
            // position and clamps it into the world. Outdoor spawns go to ground height, except
            // species 6, which may stay between ground and height 100.
            c.level=Mathf.Clamp(c.level,5,R.maxLevel);Rules.NormalizeCharacter(c);MigrateWorldPosition(c);WorldContent.NormalizeAccess(c);
            var spawn=WorldContent.IsOutdoor(c.zone)?WorldContent.ClampOutdoor(c.position,WorldContent.Refuge(c.zone),true):GameWorld.ClampDungeon(c.position,c.zone);
            // The outdoor region is worked out again from the clamped position.
            if(WorldContent.IsOutdoor(c.zone)){c.zone=WorldContent.RegionAt(spawn);spawn.y=c.Species==6?Mathf.Clamp(spawn.y,GameWorld.Height(spawn.x,spawn.z),100):GameWorld.Height(spawn.x,spawn.z)+.1f;}
            var player=NewActor(c.Species,c.level,c.zone,spawn,c.name,s.id,true);
            player.character=c;player.session=s;s.actor=player;
            var state=player.State.Value;player.Recalculate(ref state);
            // Stored hp or energy below 0 means full; otherwise they are clamped to the maxima.
            state.hp=c.health<0?state.maxHp:Mathf.Clamp(c.health,0,state.maxHp);state.energy=c.energy<0?state.maxEnergy:Mathf.Clamp(c.energy,0,state.maxEnergy);
            state.revitaliaUntil=state.Down?0:c.revitaliaUntil;state.revitaliaPercent=c.revitaliaPercent;player.revitaliaTick=Math.Max(Now+2,c.revitaliaTick);
            state.speedBuffUntil=c.speedBuffUntil;state.speedBuffTier=c.speedBuffTier;s.itemAt=c.itemReadyAt;s.featherAt=c.featherReadyAt;
            state.form=c.megaForm;state.megaUntil=c.megaUntil;
            // A downed character loses all statuses; burn and Revitalia ticks resume no earlier
            // than 2 s after spawning, so a returning player is not hit at once.
            state.statuses=state.Down?default(CombatStatuses):c.statuses;state.statuses.Expire(Now);
            if(state.statuses.burn>Now)state.statuses.burnTick=Math.Max(Now+2,state.statuses.burnTick);else state.statuses.burn=state.statuses.burnTick=0;
            // defeatedAt is rebuilt as downUntil minus the down duration.
            state.poisonUntil=c.poisonUntil;state.confuseUntil=c.confuseUntil;state.downUntil=c.downUntil;state.defeatedAt=state.Down?c.downUntil-R.defeatedSeconds:0;
            // A player whose down timer already ran out while offline goes straight to the refuge.
            player.State.Value=state;player.poisonTick=Now+R.poisonInterval;if(state.Down&&state.downUntil<=Now)ReturnToRefuge(player);
            Save(s);Profile(s);
        }

        void Update() {
            // Only the server simulates; clients return at once.
            if(app==null||!app.net.IsServer)return;
            // Time is consumed in steps of 1/tickRate, at most four per frame. Example at 20 ticks
            // per second: a 0.33 s frame runs 4 ticks and drops the rest.
            accumulator+=Time.deltaTime;var step=1f/R.tickRate;var iterations=0;
            while(accumulator>=step&&iterations++<4) {Tick(step);accumulator-=step;}
            // iterations reaches 5 only when the loop hit the cap with a full step still left; the
            // backlog is then discarded instead of piling up.
            if(iterations>4)accumulator=0;
            if(Now>=saveAt) { saveAt=Now+10;SaveAll(); }
            // A shutdown.request file in the data folder triggers a full save, removal of the
            // file, network shutdown and quit.
            if(System.IO.File.Exists(System.IO.Path.Combine(app.dataPath,"shutdown.request"))) { SaveAll();System.IO.File.Delete(System.IO.Path.Combine(app.dataPath,"shutdown.request"));app.net.Shutdown();Application.Quit();return; }
            if(Now>=spawnAt) { spawnAt=Now+1;SpawnNearby(); }
        }

        /// <summary>
        /// Order per tick: global systems, then each actor, then lingering effects and expired
        /// chests. Per actor: mega and speed expiry, fall recovery, downed handling, energy and
        /// status upkeep, revive and return channels, pending attacks, then player movement or
        /// enemy AI. After each step that can deal damage, the actor is checked again because it
        /// may have died.
        /// </summary>
        void Tick(float dt) {
            TickWeather();
            TickExchanges();
            TickEncounters();
            foreach(var s in sessions.Values.ToArray())if(s.account==null&&Now-s.connected>90)app.net.DisconnectClient(s.id);
            foreach(var a in app.actors.Values.ToArray()) {
                if(a==null||!a.IsSpawned)continue;
                var state=a.State.Value;
                if(state.Player&&state.megaUntil>0&&state.megaUntil<=Now) { state.megaUntil=0;state.form=0;a.State.Value=state; }
                if(state.zone==7&&a.transform.position.y<-8) { RecoverDimensionalFall(a);state=a.State.Value; }
                if(state.speedBuffUntil>0&&state.speedBuffUntil<=Now) { state.speedBuffUntil=0;state.speedBuffTier=0;a.State.Value=state; }
                if(state.Down) {
                    if(state.Player&&Now>=state.downUntil)ReturnToRefuge(a);
                    else if(!state.Player&&Now>=state.defeatedAt+1.5)a.NetworkObject.Despawn();
                    continue;
                }
                // Energy regeneration is a rate per second, scaled by dt.
                state.energy=Mathf.Min(state.maxEnergy,state.energy+EnergyContent.Regeneration(state,R)*dt);
                if(state.poisonUntil<=Now)state.poisonUntil=0;
                if(state.confuseUntil<=Now)state.confuseUntil=0;
                a.State.Value=state;TickBurn(a);
                if(a==null||!a.IsSpawned||a.State.Value.Down)continue;
                state=a.State.Value;state.statuses.Expire(Now);if(state.attackUntil<=Now)state.attackUntil=0;a.State.Value=state;TickRevitalia(a);
                if(state.poisonUntil>Now&&Now>=a.poisonTick) {
                    a.poisonTick=Now+R.poisonInterval;
                    Damage(a,null,Mathf.Max(1,state.maxHp*.02f),true,DamageKind.Periodic);
                    if(a==null||!a.IsSpawned||a.State.Value.Down)continue;
                }
                if(a.castTarget!=0)try{UpdateRevive(a);}catch(Exception e){Debug.LogException(e);if(a.session!=null)Notify(a.session,"No se pudo guardar la operación. Consulta el registro del servidor.");}
                if(a.returnItem!=null)TickReturn(a);
                if(a.pendingAt>0&&Now>=a.pendingAt)ResolvePending(a);
                if(a==null||!a.IsSpawned||a.State.Value.Down)continue;
                if(state.Player) {
                    if(!IsTrading(a.session))TickAutoItems(a);
                    // Input is ignored after 0.25 s without a new input command, so a client that
                    // stops sending stops moving.
                    var input=IsTrading(a.session)||Now-a.lastInput>.25?Vector3.zero:a.input;
                    // An active dash moves the actor itself, so normal movement is skipped.
                    if(!fireDashes.Any(d=>d.source==a))a.Move(input,a.running,dt);
                    if(WorldContent.IsOutdoor(a.State.Value.zone)&&Vector3.Distance(a.transform.position,WorldContent.Refuge(a.State.Value.zone))<12&&a.pendingAt==0) {
                        // Standing within 12 units of an outdoor refuge with no pending attack
                        // heals 15 % of max hp per second and clears harmful statuses.
                        var refuge=a.State.Value;refuge.hp=Mathf.Min(refuge.maxHp,refuge.hp+refuge.maxHp*.15f*dt);refuge.ClearHarmful();a.State.Value=refuge;
                    }
                }
                else Think(a,dt);
            }
            TickTornadoes();TickPartySkills(dt);TickDeathExplosions();foreach(var chest in app.chests.Values.ToArray())if(Now>chest.expires)chest.NetworkObject.Despawn();
        }

        void SpawnNearby() {
            // Enemies with no player in their zone within 130 units despawn first; boss-room
            // actors are left alone. Spawn points are then tried in order while fewer than
            // R.maxEnemies non-extra enemies exist, skipping points whose enemy lives, whose
            // cooldown runs, or with no player within 95 units.
            var players=sessions.Values.Where(s=>s.actor!=null).Select(s=>s.actor).ToArray();if(players.Length==0)return;
            // Retira las copias fuera de la actividad de cada jugador antes de considerar una nueva aparición.
            foreach(var npc in app.actors.Values.Where(a=>!a.State.Value.Player).ToArray()) {
                if(npc.encounterZone>0)continue;
                if(!players.Any(p=>p.State.Value.zone==npc.State.Value.zone&&Vector3.Distance(p.transform.position,npc.transform.position)<130))npc.NetworkObject.Despawn();
            }
            var occupied=new HashSet<int>(app.actors.Values.Where(a=>!a.State.Value.Player).Select(a=>a.spawnIndex));
            for(int i=0;i<GameWorld.Spawns.Count&&app.actors.Values.Count(a=>!a.State.Value.Player&&!a.weatherExtra)<R.maxEnemies;i++) {
                var point=GameWorld.Spawns[i];if(occupied.Contains(i))continue;
                if(spawnReady.TryGetValue(i,out var ready)&&Now<ready)continue;
                if(!players.Any(p=>p.State.Value.zone==point.zone&&Vector3.Distance(p.transform.position,point.position)<95))continue;
                NewActor(point.species,point.level,point.zone,point.position,Rules.Name(point.species)).spawnIndex=i;
            }
            SpawnWeatherExtras(players);
        }

        void Think(GameActor a,float dt) {
            // Wild enemy AI; boss-room actors use ThinkEncounter instead.
            if(a.encounterZone>0) { ThinkEncounter(a,dt);return; }
            var state=a.State.Value;
            if(state.statuses.sleep>Now) { a.Move(Vector3.zero,false,dt);return; }
            if(Now<state.spawnedAt+1.1) { a.Move(Vector3.zero,false,dt);return; }
            GameActor target=null;
            // A taunt overrides any chosen target.
            var forced=ForcedTarget(a);if(forced!=null)a.target=forced.NetworkObjectId;
            if(a.target!=0) app.actors.TryGetValue(a.target,out target);
            // Losing the target sends the enemy home and clears contributions and
            // questParticipants, so players who left get no credit for a later kill.
            if(a.target!=0&&(target==null||!ValidAggro(a,target))) { a.target=0;target=null;a.returning=true;a.patrolling=false;a.pendingAt=0;a.pathAt=0;a.contributions.Clear();a.questParticipants.Clear(); }
            if(a.returning) {
                if(Vector3.Distance(a.transform.position,a.home)>1) {
                    a.Move(a.FollowPath(a.home),true,dt);
                } else {
                    a.Move(Vector3.zero,false,dt);
                    state=a.State.Value;
                    // Reaching home restores full health and clears harmful statuses before
                    // patrolling resumes 2 to 4 s later.
                    state.hp=state.maxHp;state.ClearHarmful();a.State.Value=state;   // Curación exacta añadida al volver.
                    a.returning=false;a.patrolAt=Now+UnityEngine.Random.Range(2f,4f);
                }
                return;
            }
            // New targets are searched at most every 0.3 s: the nearest valid player within aggro
            // range and in sight. Taking one cancels the patrol and delays the first attack by at
            // least 0.75 s.
            if(Now>=a.nextThink) {
                a.nextThink=Now+.3;
                if(target==null) {
                    target=app.actors.Values.Where(p=>ValidAggro(a,p)).Where(p=>Vector3.Distance(p.transform.position,a.transform.position)<R.enemyAggroRange&&Sight(a,p)).OrderBy(p=>(p.transform.position-a.transform.position).sqrMagnitude).FirstOrDefault();
                    a.target=target?.NetworkObjectId??0;
                    if(target!=null) { a.patrolling=false;a.pathAt=0;a.nextAttack=Math.Max(a.nextAttack,Now+.75); }
                }
            }
            if(target!=null&&!target.State.Value.Down) {
                var distance=a.CombatDistance(target);
                ChooseEnemyAttack(a,target);
                if(distance>Rules.AttackRange(state,MoveId.Physical)-.3f&&a.pendingAt==0)a.Move(a.FollowPath(target.transform.position),true,dt);else a.Move(Vector3.zero,false,dt);
                a.Face(target.transform.position);
                return;
            }
            Patrol(a,dt);
        }

        bool ValidAggro(GameActor enemy,GameActor player) {
            // A player can be attacked when alive, not stealthed, in the enemy's zone, more than
            // 15 units from an outdoor refuge, and within leash range of the enemy's home.
            return player.State.Value.Player&&!player.State.Value.Down&&player.State.Value.statuses.stealth<=Now&&player.State.Value.zone==enemy.State.Value.zone&&(!WorldContent.IsOutdoor(player.State.Value.zone)||Vector3.Distance(player.transform.position,WorldContent.Refuge(player.State.Value.zone))>15)&&Vector3.Distance(enemy.home,player.transform.position)<=R.enemyLeashRange;
        }
        void Patrol(GameActor a,float dt) {
            // A patrol ends within 0.8 units of its point or at the 10 s deadline, and the next
            // one starts 2 to 5 s later.
            if(a.patrolling&&(Vector3.Distance(a.transform.position,a.patrolPoint)<.8f||Now>=a.patrolDeadline)) { a.patrolling=false;a.patrolAt=Now+UnityEngine.Random.Range(2f,5f); }
            if(!a.patrolling&&Now>=a.patrolAt) {
                a.patrolAt=Now+2;
                // Up to six random points within patrol radius are tried; each must be on the
                // navmesh for the rank, within radius plus 1 of home, at least 2 units away, 16
                // units from an outdoor refuge, and reachable by a complete path. If all fail,
                // another try comes in 2 s.
                for(int attempt=0;attempt<6;attempt++) {
                    var offset=UnityEngine.Random.insideUnitCircle*R.enemyPatrolRadius;var point=a.home+new Vector3(offset.x,0,offset.y);
                    if(WorldContent.IsOutdoor(a.State.Value.zone))point.y=GameWorld.Height(point.x,point.z);
                    var patrolFilter=app.world.NavigationFilter(a.State.Value.rank);
                    if(UnityEngine.AI.NavMesh.SamplePosition(point,out var hit,2,patrolFilter)&&Vector3.Distance(hit.position,a.home)<=R.enemyPatrolRadius+1&&Vector3.Distance(hit.position,a.transform.position)>=2&&(!WorldContent.IsOutdoor(a.State.Value.zone)||Vector3.Distance(hit.position,WorldContent.Refuge(a.State.Value.zone))>=16)) {
                        var path=new UnityEngine.AI.NavMeshPath();
                        if(UnityEngine.AI.NavMesh.CalculatePath(a.transform.position,hit.position,patrolFilter,path)&&path.status==UnityEngine.AI.NavMeshPathStatus.PathComplete) {
                            a.patrolPoint=hit.position;
                            a.patrolling=true;
                            a.pathAt=0;a.patrolDeadline=Now+10;
                            break;
                        }
                    }
                }
            }
            a.Move(a.patrolling?a.FollowPath(a.patrolPoint):Vector3.zero,false,dt);
            // Enemies in patrol heal 8 % of max hp per second, standing or moving.
            var patrolState=a.State.Value;patrolState.hp=Mathf.Min(patrolState.maxHp,patrolState.hp+patrolState.maxHp*.08f*dt);a.State.Value=patrolState;
        }
        /// <summary>
        /// Players and non-players oppose each other; the target b must be alive and not
        /// dimension-shifted. A boss-room actor only fights, and is only fought by, actors inside
        /// its room.
        /// </summary>
        bool Opponents(GameActor a,GameActor b) => a!=b&&a.State.Value.Player!=b.State.Value.Player&&a.State.Value.zone==b.State.Value.zone&&!b.State.Value.Down&&b.State.Value.dimensionUntil<=Now&&(a.encounterZone<=0||BossContent.InRoom(b.transform.position,a.encounterZone,0))&&(b.encounterZone<=0||BossContent.InRoom(a.transform.position,b.encounterZone,0));
        bool SupportTargetValid(GameActor a,GameActor b,MoveId move) {
            // Player support needs a living player target in the same zone, in range and in sight;
            // enemy support only reaches room allies.
            if(a.State.Value.Player) return a.character!=null&&a.State.Value.Player&&!a.State.Value.Down&&b.State.Value.Player&&!b.State.Value.Down&&a.State.Value.zone==b.State.Value.zone&&Vector3.Distance(a.transform.position,b.transform.position)<=SkillUpgrades.Range(a.character,a.State.Value,move)&&Sight(a,b);
            return EnemyAlly(a,b)&&Vector3.Distance(a.transform.position,b.transform.position)<=SkillUpgrades.Range(a.character,a.State.Value,move)&&Sight(a,b);
        }
        /// <summary>
        /// Sight is tested 1 unit above both feet against layer mask 1, ignoring trigger colliders.
        /// </summary>
        bool Sight(GameActor a,GameActor b) => !Physics.Linecast(a.transform.position+Vector3.up,b.transform.position+Vector3.up,1,QueryTriggerInteraction.Ignore);

        /// <summary>
        /// First phase of every attack: validates, pays energy, starts cooldowns and records a
        /// pending move that ResolvePending applies after the windup. Self and aura moves are aimed
        /// at the caster. Lazarus starts a revive channel instead. A dashing attacker cannot start
        /// anything, and starting an attack cancels a return.
        /// </summary>
        public void TryAttack(GameActor a,ulong targetId,MoveId move) {
            if(fireDashes.Any(d=>d.source==a))return;
            CancelReturn(a,"Regreso interrumpido al atacar.");
            var state=a.State.Value;
            if(state.Down||state.statuses.sleep>Now||a.returning||a.pendingAt>0||a.castTarget!=0||(!state.Player&&Now<a.nextAttack)||move<0||(int)move>=Rules.MoveCount)return;
            GameActor target;
            if(PartySkills.Self(move)||SupportExpansion.PartyAura(move)||(state.Player&&move==MoveId.CurePlusPlus)||move==MoveId.BattleCry||move==MoveId.SpectralCry){target=a;targetId=a.NetworkObjectId;}
            else if(!app.actors.TryGetValue(targetId,out target))return;
            if(move==MoveId.Lazarus) { StartRevive(a,target,null);return; }
            if(Rules.IsSupport(move)&&!SupportExpansion.PartyAura(move)&&(!state.Player||move!=MoveId.CurePlusPlus)) {
                if(!SupportTargetValid(a,target,move)) { if(a.session!=null)Notify(a.session,"Selecciona un jugador vivo a 12 m o menos."); return; }
                if((PartySkills.Healing(move)&&target.State.Value.hp>=target.State.Value.maxHp) || (move==MoveId.Esna&&!target.State.Value.HasHarmful(Now))) { if(a.session!=null)Notify(a.session,"El objetivo no necesita ese remedio."); return; }
            }
            if(!Rules.IsSupport(move)&&move!=MoveId.BattleCry&&!Opponents(a,target))return;
            if(a.CombatDistance(target)>SkillUpgrades.Range(a.character,state,move)||!Sight(a,target))return;
            // Players use per-character cooldowns; enemies use nextPhysical for physical attacks
            // and enemyCooldowns for each other move.
            double when=a.character!=null?a.character.cooldowns[(int)move]:(move==MoveId.Physical?a.nextPhysical:a.enemyCooldowns[(int)move]);
            if(Now<when||state.energy<SkillUpgrades.Cost(state,move))return;
            if(a.character!=null&&move!=MoveId.Physical&&!Rules.Learned(a.character,move))return;
            if(!CanStartPartySkill(a,target,move))return;
            // Starting an attack clears reviveGuard; pendingStealth keeps the stealth state at
            // cast time for InfernalSting's bonus.
            state.statuses.reviveGuard=0;a.State.Value=state;a.pendingStealth=state.statuses.stealth>Now;
            // Offensive moves break stealth and count as combat.
            if(LegendaryContent.Offensive(move)){a.lastCombatAt=Now;state.statuses.stealth=0;a.State.Value=state;}
            // Magic cooldown includes its cast time here; ResolveMagic later restarts it from the
            // moment of resolution.
            double cooldown=Now+SkillUpgrades.Cooldown(a.character,state,move,R)+(MageContent.IsMagic(move)?MageContent.CastTime(move):0);
            // Enemies also wait the windup plus at least 0.5 s of recovery before their next
            // attack.
            if(!state.Player)a.nextAttack=Now+Rules.AttackWindup(state,move)+Mathf.Max(.5f,R.enemyAttackRecovery);
            a.Face(target.transform.position);
            state=a.State.Value;
            if(a.character!=null)a.character.cooldowns[(int)move]=cooldown;else a.enemyCooldowns[(int)move]=cooldown;
            if(move==MoveId.Physical)a.nextPhysical=cooldown;else a.nextSpecial=cooldown;
            state.energy-=SkillUpgrades.Cost(state,move);state.actionSequence++;
            // A confused attacker may hit itself instead, still paying the cost: attack minus 40 %
            // of its own defense, at least 1, and bleeding still applies for offensive moves.
            if(state.confuseUntil>Now&&UnityEngine.Random.value<R.selfHitChance) {
                state.animation=(int)ActorAnimation.Item;a.animationUntil=Now+.7;
                a.State.Value=state;Damage(a,a,Mathf.Max(1,a.EffectiveAttack-a.EffectiveDefense*.4f),true);
                if(LegendaryContent.Offensive(move))ApplyAttackBleeding(a);
                if(a.session!=null)Profile(a.session);return;
            }
            state.animation=EnemyMoves.Physical(move)?(int)ActorAnimation.Attack:(int)ActorAnimation.Special;a.animationUntil=Now+(MageContent.IsMagic(move)?MageContent.CastTime(move):.8);a.State.Value=state;a.pendingAt=Now+Rules.AttackWindup(state,move);a.pendingMove=move;a.pendingTarget=targetId;
            // The aim point is fixed now, so area moves land there even if the target moves;
            // caster-centered moves use the caster's position.
            a.pendingPoint=target.transform.position;
            if(EnemyMoves.CenterOnCaster(move))a.pendingPoint=a.transform.position;
            // PhantomAssault takes the caster out of reach until the move resolves.
            if(move==MoveId.PhantomAssault)state.dimensionUntil=a.pendingAt;
            state.attackUntil=a.pendingAt;state.castingMove=(int) move;state.attackPoint=a.pendingPoint;a.State.Value=state;
            Telegraph(a,move);
            // The generic attack effect is sent only for moves that have no effect of their own
            // elsewhere.
            if(!SupportExpansion.New(move)&&!MageContent.IsMagic(move)&&!PartySkills.New(move)&&!EnemyMoves.New(move)&&(state.Player||!Rules.IsArea(move)) && move!=MoveId.FireTornado && move!=MoveId.Revitalia && move!=MoveId.Dispel)app.Effect(new EffectEvent { kind=(int)EffectKind.Attack,move=(int)move,source=a.NetworkObjectId,target=targetId,from=a.transform.position+Vector3.up,to=a.pendingPoint+Vector3.up,zone=state.zone });
            if(a.session!=null)Profile(a.session);
        }

        void ResolvePending(GameActor a) {
            // Whether to bleed is decided before resolving, and the finally block applies it even
            // if a resolver throws.
            var offensive=LegendaryContent.Offensive(a.pendingMove);
            var applyBleeding=offensive&&!a.State.Value.Down&&a.State.Value.statuses.sleep<=Now;
            try{ResolvePendingAction(a);}
            finally{if(applyBleeding)ApplyAttackBleeding(a);}
        }
        /// <summary>
        /// Each offensive action taken while bleeding costs 2 % of max hp, at least 1.
        /// </summary>
        void ApplyAttackBleeding(GameActor a) { if(a==null||!a.IsSpawned||a.State.Value.Down||a.State.Value.statuses.bleed<=Now)return;Damage(a,null,Mathf.Max(1,a.State.Value.maxHp*.02f),true,DamageKind.Periodic); }
        void ResolvePendingAction(GameActor a) {
            // Tries resolvers in a fixed order; the first that reports the move handled ends
            // resolution, so a move claimed by an earlier resolver never reaches a later one. What
            // remains ends as single support, area or single hit.
            a.pendingAt=0;var move=a.pendingMove;var state=a.State.Value;state.attackUntil=0;a.State.Value=state;
            if(state.Down||state.statuses.sleep>Now)return;
            if(!state.Player&&Rules.IsSupport(move)) { ResolveEnemySupport(a,move);return; }
            if(ResolveSupportExpansion(a,move))return;
            if(ResolvePartySkill(a,move))return;
            if(MageContent.IsMagic(move)) { ResolveMagic(a,move);return; }
            if(move==MoveId.BattleCry) {state.statuses.Apply(CombatStatus.AttackUp,Now,15,.1f);a.State.Value=state;Impact(a,move);return;}
            Impact(a,move);
            if(move==MoveId.Dispel){ResolveDispel(a);return;}
            if(ResolveLegendary(a,move))return;
            if(move==MoveId.Revitalia) {ApplyRevitalia(a,move);return;}
            if(move==MoveId.FireTornado) {StartTornado(a);return;}
            if(Rules.IsSupport(move)) {
                if(!app.actors.TryGetValue(a.pendingTarget,out var target)||!SupportTargetValid(a,target,move))return;
                var t=target.State.Value;var oldHp=t.hp;
                if(move==MoveId.Cure)t.hp=Mathf.Min(t.maxHp,t.hp+t.maxHp*.35f);
                else if(move==MoveId.Coraza)t.statuses.coraza=Now+60*SkillUpgrades.Scale(a.character,move);
                else t.ClearHarmful();
                target.State.Value=t;RegisterQuestSupport(a,target);app.Effect(new EffectEvent{kind=move==MoveId.Cure?(int)EffectKind.Heal:(int)EffectKind.Status,move=(int)move,amount=Mathf.CeilToInt(t.hp-oldHp),source=a.NetworkObjectId,target=target.NetworkObjectId,from=a.transform.position,to=target.transform.position+Vector3.up,zone=t.zone});Save(target.session);Profile(target.session);return;
            }
            if(Rules.IsArea(move)) {
                var radius=SkillUpgrades.Radius(a.character,a.State.Value,move);
                foreach(var target in app.actors.Values.ToArray())if(Opponents(a,target)&&Vector3.Distance(target.transform.position,a.pendingPoint)<=radius&&Sight(a,target))Hit(a,target,move);
                return;
            }
            // Players get 2 extra units of range at resolution.
            if(!app.actors.TryGetValue(a.pendingTarget,out var enemy)||!Opponents(a,enemy)||!Sight(a,enemy)||a.CombatDistance(enemy)>SkillUpgrades.Range(a.character,a.State.Value,move)+(a.State.Value.Player?2:0))return;
            Hit(a,enemy,move);
        }
        /// <summary>Aplica el daño y los estados de un movimiento; los movimientos de fuego pueden quemar.</summary>
        void Hit(GameActor a,GameActor target,MoveId move,float multiplier=1,bool critical=false) {
            if(RevivalProtection.Active(target.State.Value,Now))return;
            // A rogue player's PoisonSting counts as physical.
            var physical=EnemyMoves.Physical(move)||(a.State.Value.Player&&PlayerClasses.Rogue(a.State.Value.species)&&move==MoveId.PoisonSting);
            critical|=LegendaryContent.Get(move)?.critical??false;
            var power=(physical?a.EffectiveAttack:a.EffectiveSpecial)*Rules.Power(move);
            // Damage is max(1, (power − defense·DefenseFactor·0.45) · multiplier · scale), doubled
            // on a crit. Example: power 100, defense 50, factor 1, no crit gives 77.5.
            if(power>0) Damage(target,a,Mathf.Max(1,(power - target.EffectiveDefense*LegendaryContent.DefenseFactor(move)*.45f)*multiplier*SkillUpgrades.Scale(a.character,move)*(critical?2:1)),false,physical?DamageKind.Physical:DamageKind.Special,critical);
            // Secondary effects follow only if the target survived unprotected.
            if(target==null||!target.IsSpawned||target.State.Value.Down||RevivalProtection.Active(target.State.Value,Now))return;
            var state=target.State.Value;
            if(move==MoveId.Curse||(move==MoveId.PoisonSting&&UnityEngine.Random.value<R.poisonChance)) { state.poisonUntil=Now+R.poisonDuration*SkillUpgrades.Scale(a.character,move);target.poisonTick=Now+R.poisonInterval; }
            if(move==MoveId.Confuse||move==MoveId.Curse||move==MoveId.RockRain)state.confuseUntil=Now+R.confusionDuration*SkillUpgrades.Scale(a.character,move);
            if(MageContent.IsMagic(move)&&MageContent.Element(move)==(int)PkElement.Ice&&UnityEngine.Random.value<MageContent.FreezeChance(move))state.statuses.freeze=Now+MageContent.FreezeSeconds(state.Boss)*SkillUpgrades.Scale(a.character,move);
            target.State.Value=state;ApplyEnemyStatus(a,target,move);TryBurn(target,move,SkillUpgrades.Scale(a.character,move));
        }
        /// <summary>
        /// Central damage path. It ignores downed, returning, dimension-shifted and protected
        /// victims, attacks across a room border, non-opponents unless self, and amounts at or
        /// below 0 or NaN. The recorded amount is capped at remaining hp, so credit never exceeds
        /// the hp taken. At 0 hp AutoLazarus is tried, otherwise the actor faints.
        /// </summary>
        public void Damage(GameActor victim,GameActor source,float damage,bool self=false,DamageKind kind=DamageKind.Physical,bool critical=false) {
            var state=victim.State.Value;var oldHp=state.hp;
            if(state.Down||victim.returning||state.dimensionUntil>Now||RevivalProtection.Active(state,Now))return;
            if(victim.encounterZone>0&&source!=null&&source.State.Value.Player&&!BossContent.InRoom(source.transform.position,victim.encounterZone,0))return;
            if(source!=null&&source.encounterZone>0&&state.Player&&!BossContent.InRoom(victim.transform.position,source.encounterZone,0))return;
            if(!self&&source!=null&&!Opponents(source,victim))return;
            if(damage <= 0 || float.IsNaN(damage))return;
            victim.lastCombatAt=Now;if(source!=null)source.lastCombatAt=Now;
            // Taking damage cancels the victim's trade and any return channel.
            if(victim.session!=null)CancelTrade(victim.session,"Intercambio cancelado al recibir daño.");CancelReturn(victim,"Regreso interrumpido por daño.");
            state=victim.State.Value;state.statuses.OnDamage(kind);
            if(state.Player&&source!=null&&!source.State.Value.Player)source.questParticipants.Add(victim.OwnerClientId);
            var recordedDamage=Mathf.Min(state.hp,damage);
            state.hp-=recordedDamage;victim.State.Value=state;
            // A boss hit lowers its encounter's lowestHealth immediately.
            if(state.Boss&&state.zone>=1&&state.zone<=encounters.Length)encounters[state.zone-1].lowestHealth=Mathf.Min(encounters[state.zone-1].lowestHealth,state.hp/state.maxHp);
            if(victim.castTarget!=0)CancelRevive(victim,"Resurrección interrumpida por daño.");
            if(!state.Player&&source!=null&&source.State.Value.Player&&source!=victim) {
                if(!victim.contributions.ContainsKey(source.OwnerClientId))victim.contributions[source.OwnerClientId]=0;
                victim.contributions[source.OwnerClientId]+=recordedDamage;
                // A hit enemy turns on its attacker unless a taunt holds it.
                victim.target=ForcedTarget(victim)?.NetworkObjectId??source.NetworkObjectId;
            }
            app.Effect(new EffectEvent { kind=(int)EffectKind.Damage,critical=critical,amount=Mathf.CeilToInt(recordedDamage),to=victim.transform.position+Vector3.up,zone=state.zone,target=victim.NetworkObjectId });
            if(state.hp>0)return;
            if(TryAutoLazarus(victim,ref state))return;
            victim.pendingAt=0;state.ClearHarmful();state.statuses=default;state.returnUntil=state.attackUntil=state.revitaliaUntil=0;victim.revitaliaTick=state.poisonUntil=state.confuseUntil=state.castUntil=0;state.animation=(int)ActorAnimation.Faint;state.defeatedAt=Now;victim.State.Value=state;
            // Players get a down timer, lose input and are saved; enemies go to KillEnemy.
            if(state.Player) { state.downUntil=Now+R.defeatedSeconds;victim.State.Value=state;victim.input=Vector3.zero;Save(victim.session);Profile(victim.session); }
            else KillEnemy(victim);
        }

        /// <summary>
        /// Handles rewards: death explosion, quest credit, weather-extra cooldown, XP split among
        /// eligible players ordered by character id, gold, drops, spawn cooldown and boss
        /// bookkeeping. The loot owner is the player with the most damage, lower client id first on
        /// ties.
        /// </summary>
        void KillEnemy(GameActor enemy) {
            var state=enemy.State.Value;QueueDeathExplosion(enemy);AwardQuestKill(enemy);if(enemy.weatherExtra)weatherSpawnReady[enemy.weatherSpawnIndex]=Now+R.enemyRespawn;
            var players=sessions.Values.Where(p=>p.account!=null&&p.actor!=null&&PartyContent.Eligible(p.actor.State.Value,state)).OrderBy(p=>p.actor.character.id,StringComparer.Ordinal).ToArray();
            // Total XP is round((60 + 18·level)·multiplier); a level 10 enemy with multiplier 1
            // gives 240 to share.
            var total=(ulong)Mathf.Max(0,Mathf.RoundToInt((60+state.level*18)*PartyContent.XpMultiplier(state)));
            for(var i=0;i<players.Length;i++) {
                // checked makes an oversized share throw instead of wrapping around.
                var session=players[i];var player=session.actor;var amount=checked((int)PartyContent.Share(total,players.Length,i,0));
                if(player.character.level<R.maxLevel)app.Effect(new EffectEvent{kind=(int)EffectKind.XP,amount=amount,source=enemy.NetworkObjectId,target=player.NetworkObjectId,from=enemy.transform.position+Vector3.up*Mathf.Min(3,EnemyVariants.BodyHeight(state)*.5f),to=player.transform.position+Vector3.up,zone=state.zone});
                int previous=player.character.level,oldSpecies=player.State.Value.species;
                if(Rules.GrantXp(player.character,amount,R.maxLevel)){RefreshLevel(player);NotifyLevelChange(player,previous,oldSpecies);}
                Save(session);Profile(session);
            }
            if(players.Length>0) {
                var owner=players.OrderByDescending(p=>enemy.contributions.TryGetValue(p.id,out var c)?c:0).ThenBy(p=>p.id).First();
                // Bosses give random gold: 150000 to 225000 for the Rules.ArceusId species, 500 to
                // 750 per level for others; wild enemies use RollGold times the party multiplier,
                // checked for overflow.
                var gold=state.Boss?(ulong)(state.species==Rules.ArceusId?UnityEngine.Random.Range(150000,225001):UnityEngine.Random.Range(state.level*500,state.level*750+1)):checked(Economy.RollGold(state.level)*PartyContent.GoldMultiplier(state));
                SpawnGold(state,owner,gold,CaptureBeneficiaries(players));
                if(state.Boss){
                    // Bosses drop 2 rare items spaced 3 units apart, or 4 for the Rules.ArceusId
                    // species, each with +2 enhancement and stats ×1.25.
                    for(int drop=0; drop<(state.species==Rules.ArceusId?4:2);drop++){var loot=BossContent.RareLoot(state.level,UnityEngine.Random.value,UnityEngine.Random.Range(0,3));if(state.species==Rules.ArceusId){loot.enhancement+=2;loot.hp=Mathf.RoundToInt(loot.hp*1.25f);loot.attack=Mathf.RoundToInt(loot.attack*1.25f);loot.special=Mathf.RoundToInt(loot.special*1.25f);loot.defense=Mathf.RoundToInt(loot.defense*1.25f);}SpawnDrop(state,owner,loot,0,new Vector3(-4.5f+drop*3,0,-3f));}
                } else if(UnityEngine.Random.value<R.dropChance)SpawnDrop(state,owner,RollLoot(state.level,state.rank),0,-.65f);
                int shards=state.Boss?0:Alchemy.RollShards(state.rank,UnityEngine.Random.value,UnityEngine.Random.value);
                if(shards>0)SpawnDrop(state,owner,Rules.Consumable(ItemKind.MysticShard,shards),0,1.9f);
                ExtraConsumableDrops(state,owner);
            }
            // The regular spawn point may respawn after R.enemyRespawn.
            if(enemy.spawnIndex>=0)spawnReady[enemy.spawnIndex]=Now+R.enemyRespawn;
            if(state.Boss)BossDefeated(enemy);
        }
        void SpawnGold(ActorState enemy,Session owner,ulong total,LootBeneficiary[] beneficiaries=null) {
            // Splits the gold into piles, each recording which beneficiary index starts its share
            // from the running gold offset. Example: 3 beneficiaries and piles of 100 and 50 give
            // starts 0 and 100 % 3 = 1.
            var pileIndex=0;var offset=0UL;foreach(var pile in Economy.SplitGold(total)) {
                var recipient=beneficiaries!=null&&beneficiaries.Length>0?(int)(offset%(ulong)beneficiaries.Length):0;
                SpawnDrop(enemy,owner,null,pile,Economy.GoldPileOffset(pileIndex++),beneficiaries,recipient);offset+=pile;
            }
        }
        void SpawnDrop(ActorState enemy,Session owner,ItemData item,ulong gold,float offset) => SpawnDrop(enemy,owner,item,gold,Vector3.right*offset);
        /// <summary>
        /// A drop goes to the enemy position plus offset only if that point is on the navmesh and
        /// reachable from the enemy's spot without crossing a navmesh edge; otherwise it sits at
        /// the enemy's snapped spot. Outdoors the height comes from terrain. The owner holds the
        /// pile until R.lootReservation has passed.
        /// </summary>
        void SpawnDrop(ActorState enemy,Session owner,ItemData item,ulong gold,Vector3 offset,LootBeneficiary[] beneficiaries=null,int shareStart=0) {
            EnergyContent.UpgradeAccessory(item);var p=enemy.position+offset;
            if(UnityEngine.AI.NavMesh.SamplePosition(enemy.position,out var source,4,app.world.NavigationFilter(0)))p=UnityEngine.AI.NavMesh.SamplePosition(p,out var reachable,2,app.world.NavigationFilter(0))&&!UnityEngine.AI.NavMesh.Raycast(source.position,reachable.position,out _,app.world.NavigationFilter(0))?reachable.position+Vector3.up*.08f:source.position+Vector3.up*.08f;
            if(WorldContent.IsOutdoor(enemy.zone))p.y=GameWorld.Height(p.x,p.z)+.08f;
            var pile=Instantiate(app.catalog.chestPrefab,p,Quaternion.identity).GetComponent<LootChest>();
            pile.initialPosition=p;pile.initialZone=enemy.zone;pile.initialPublicAt=Now+R.lootReservation;pile.initialOwnerName=owner.actor.character.name;pile.initialGold=gold;pile.ownerCharacter=owner.actor.character.id;pile.item=item;
            pile.expires=Now+R.lootLifetime;pile.beneficiaries=beneficiaries;pile.shareStart=shareStart;
            pile.NetworkObject.CheckObjectVisibility=id=>sessions.TryGetValue(id,out var receiver)&&receiver.account!=null;
            pile.NetworkObject.Spawn(false);app.Effect(new EffectEvent{kind=gold>0?(int)EffectKind.Gold:(int)EffectKind.ChestSpawn,from=p,to=p,zone=enemy.zone,target=pile.NetworkObjectId});
        }

        ItemData RollLoot(int level,int rank=0) {
            // 6 % return scroll and 6 % awakening; of the remaining 88 %, a second roll gives a
            // consumable 75 % of the time and an accessory otherwise. Accessory stats use bonus =
            // (0.5·level + 2)(1 + 0.7·rarity); level 20 at rarity 1 gives bonus 20.4, hp 82,
            // attack and special 20, defense 12.
            float roll=UnityEngine.Random.value;
            if(roll<.06f)return Rules.Consumable(ItemKind.ReturnScroll,1);
            if(roll<.12f)return Rules.Consumable(ItemKind.Awakening,1);
            float consumableRoll=UnityEngine.Random.value;
            // Consumable rolls give Potion below 0.25, Antidote below 0.40, Clarity below 0.55, Phoenix
            // below 0.65 and Material below 0.75. The rest fall through to an accessory.
            if(consumableRoll<.75f)return Rules.Consumable(consumableRoll<.25?ItemKind.Potion:consumableRoll<.4?ItemKind.Antidote:consumableRoll<.55?ItemKind.Clarity:consumableRoll<.65?ItemKind.Phoenix:ItemKind.Material,1);
            // Two independent draws: rarity 2 at 12 %, otherwise rarity 1 at 35 % of the remaining
            // 88 %, 30.8 % overall.
            int rarity=UnityEngine.Random.value<.12f?2:UnityEngine.Random.value<.35f?1:0;
            float bonus=(level*.5f+2f)*(1f+rarity*.7f);
            return new ItemData{id=Guid.NewGuid().ToString("N"),name=new[]{"Talismán de musgo","Amuleto del alba","Emblema ancestral"}[rarity],kind=ItemKind.Accessory,enhancement=Alchemy.RollEnhancement(rank,UnityEngine.Random.value),rarity=rarity,requiredLevel=Mathf.Max(5,level-3),
                hp=Mathf.RoundToInt(bonus*4),attack=Mathf.RoundToInt(bonus),special=Mathf.RoundToInt(bonus),defense=Mathf.RoundToInt(bonus*.6f),
                speed=.15f*(rarity+1)};
        }

        /// <summary>
        /// Within 4 units, same zone, alive, not yet collected, and either public or reserved for
        /// this character.
        /// </summary>
        public bool CanCollect(GameActor a,LootChest chest) => !chest.collected&&!a.State.Value.Down&&a.State.Value.zone==chest.Zone.Value&&Vector3.Distance(a.transform.position,chest.transform.position)<4&&(Now>=chest.PublicAt.Value||a.character.id==chest.ownerCharacter);
        void Collect(GameActor a,ulong id) {
            if(!app.chests.TryGetValue(id,out var chest)){return;}
            if(!CanCollect(a,chest)){Notify(a.session,"Botín fuera de alcance o reservado para "+chest.OwnerName.Value+".");return;}
            if(chest.IsGold) { if(!CollectSharedGold(a,chest))return; }
            else {
                // With the inventory full, an accessory or a kind the player does not hold yet is
                // refused; other items are allowed through.
                if(a.character.items.Count>=PlayerExchange.InventorySlots&&(chest.item.kind==ItemKind.Accessory||!a.character.items.Any(i=>i.kind==chest.item.kind)))
                {Notify(a.session,"Inventario lleno (100 espacios).");return;}
                Rules.AddItemAndSave(a.character,chest.item,()=>Save(a.session));}
            Notify(a.session,chest.IsGold&&chest.beneficiaries!=null?"Oro repartido: "+chest.DisplayName:"Has obtenido: "+chest.DisplayName);chest.collected=true;chest.NetworkObject.Despawn();Profile(a.session);
        }

        void Equip(GameActor a,string id,int slot) {
            // Slots -1 through 2 only; only accessories at or below the character's level can be
            // equipped, and equipping clears any other item in that slot.
            if(slot<-1||slot>2)return;
            var item=a.character.items.Find(i=>i.id==id);if(item==null||item.kind!=ItemKind.Accessory||item.requiredLevel>a.character.level)return;
            if(slot>=0)foreach(var other in a.character.items)if(other.slot==slot)other.slot=-1;
            item.slot=slot;var s=a.State.Value;a.Recalculate(ref s);a.State.Value=s;Save(a.session);Profile(a.session);
        }
        void UseItem(GameActor a,string id,ulong target) {
            if(a.State.Value.Down)return;
            var item=a.character.items.Find(i=>i.id==id&&i.count>0);if(item==null)return;
            // Phoenix items use their own cooldown; all others share itemAt.
            if(Now<(item.kind==ItemKind.Phoenix?a.session.featherAt:a.session.itemAt))return;
            if(item.kind==ItemKind.ReturnScroll) { StartReturn(a,item);return; }
            if(a.State.Value.statuses.sleep>Now&&item.kind!=ItemKind.Awakening) { Notify(a.session,"Usa Despertar o espera a que un aliado lance Esna.");return; }
            if(MegaContent.IsStone(item.kind)) { UseMegaStone(a,item);return; }
            if(item.kind==ItemKind.Phoenix) {
                if(app.actors.TryGetValue(target,out var fallen)) StartRevive(a,fallen,item.id);
                else Notify(a.session,"Selecciona un aliado derrotado.");
                return;
            }
            if(item.kind==ItemKind.RareCandy) { UseRareCandy(a,item);return; }
            // The remaining kinds are consumed only when they change something, so a potion at
            // full health is kept.
            var s=a.State.Value;bool consumed=false;
            if(ConsumableContent.SpeedTier(item.kind)>0) {
                if(!ConsumableContent.CanApplySpeed(s,item.kind,Now)) { Notify(a.session,"El pergamino premium sigue activo; conservas el pergamino normal.");return; }
                s.speedBuffTier=ConsumableContent.SpeedTier(item.kind);s.speedBuffUntil=Now+ConsumableContent.SpeedDuration;consumed=true;
            }
            // A potion heals 45 % of max hp.
            if(item.kind == ItemKind.Potion && s.hp < s.maxHp) { s.hp=Mathf.Min(s.maxHp,s.hp+s.maxHp*.45f);consumed=true;}
            if(item.kind == ItemKind.Antidote && s.poisonUntil>Now) { s.poisonUntil=0;consumed=true;}
            if(item.kind == ItemKind.Clarity && s.confuseUntil>Now) { s.confuseUntil=0;consumed=true;}
            if(item.kind == ItemKind.Awakening && s.statuses.sleep>Now) { s.statuses.sleep=0;consumed=true;}
            if(!consumed)return;
            CommitConsumable(a,item,s);
            if(ConsumableContent.SpeedTier(item.kind)==0)app.Effect(new EffectEvent { kind=(int)EffectKind.Item,target=a.NetworkObjectId,from=a.transform.position,to=a.transform.position,zone=s.zone });
        }

        /// <summary>
        /// Removes the entry once its count reaches 0.
        /// </summary>
        static void Consume(CharacterData c,ItemData item) { item.count--;if(item.count<=0)c.items.Remove(item); }
        bool ReviveTargetValid(GameActor a,GameActor b,bool feather=false) {
            // The target must be another player, downed with its timer still running, in the same
            // zone, in sight and within revive range, scaled for Lazarus and unscaled for a
            // feather.
            return a!=b&&!a.State.Value.Down&&b.State.Value.Player&&b.State.Value.Down&&b.State.Value.downUntil>Now&&a.State.Value.zone==b.State.Value.zone&&Vector3.Distance(a.transform.position,b.transform.position)<=R.reviveRange*(feather?1:SkillUpgrades.Scale(a.character,MoveId.Lazarus))&&Sight(a,b);
        }
        public void StartRevive(GameActor a,GameActor b,string feather) {
            // Lazarus channels for R.reviveChannel. A feather completes at once (castUntil is now)
            // through UpdateRevive, after cancelling the user's own pending actions, dashes and
            // follow-ups.
            if(a.State.Value.statuses.sleep>Now)return;
            CancelReturn(a,"Regreso interrumpido al revivir.");
            if(a.character==null||(feather==null&&(a.castTarget!=0||a.pendingAt>0))||!ReviveTargetValid(a,b,feather!=null))return;
            if(feather!=null&&(a.session==null||Now<a.session.featherAt||!a.character.items.Any(i=>i.id==feather&&i.kind==ItemKind.Phoenix&&i.count>0)))return;
            if(feather==null&&(!Rules.Learned(a.character,MoveId.Lazarus)||a.character.cooldowns[(int)MoveId.Lazarus]>Now||a.State.Value.energy<Rules.Cost(MoveId.Lazarus)))return;
            if(feather!=null) { CancelRevive(a,null);a.pendingAt=0;fireDashes.RemoveAll(d=>d.source==a);followupHits.RemoveAll(h=>h.source==a); }
            var state=a.State.Value;if(feather==null)state.statuses.reviveGuard=0;state.attackUntil=0;a.State.Value=state;
            a.castTarget=b.NetworkObjectId;a.featherId=feather;a.castStart=a.transform.position;a.castStarted=Now;
            var s=a.State.Value;s.castUntil=feather==null?Now+R.reviveChannel:Now;s.animation=(int)ActorAnimation.Form;a.animationUntil=s.castUntil;a.State.Value=s;
            if(feather!=null)UpdateRevive(a);
            else app.Effect(new EffectEvent { kind=2,from=a.transform.position,to=b.transform.position,target=b.NetworkObjectId,source=a.NetworkObjectId,zone=s.zone });
        }
        void UpdateRevive(GameActor a) {
            // Cancels if the target became invalid or the caster moved more than 0.12 units. On
            // completion it pays the cost, revives with the R.reviveHealth fraction and
            // protection, and saves both accounts together; if anything throws, both characters
            // and states are restored.
            if(!app.actors.TryGetValue(a.castTarget,out var fallen)||!ReviveTargetValid(a,fallen,a.featherId!=null)||Vector3.Distance(a.castStart,a.transform.position)>.12f){CancelRevive(a,"Resurrección interrumpida.");return;}
            if(Now<a.State.Value.castUntil)return;
            bool feather=a.featherId!=null;var oldCaster=a.State.Value;var oldFallen=fallen.State.Value;string oldCasterChar=JsonUtility.ToJson(a.character);string oldFallenChar=JsonUtility.ToJson(fallen.character);double oldFeatherAt=a.session.featherAt;
            try{
                if(feather) {var featherItem=a.character.items.Find(i=>i.id==a.featherId&&i.kind==ItemKind.Phoenix&&i.count>0);if(featherItem==null){CancelRevive(a,"La pluma ya no está disponible.");return;}Consume(a.character,featherItem);a.session.featherAt=Now+2;}
                else {var s=a.State.Value;if(s.energy<Rules.Cost(MoveId.Lazarus)){CancelRevive(a,"Energía insuficiente.");return;}s.energy-=Rules.Cost(MoveId.Lazarus);a.State.Value=s;a.character.cooldowns[(int)MoveId.Lazarus]=Now+SkillUpgrades.Cooldown(a.character,s,MoveId.Lazarus,R);}
                var ally=fallen.State.Value;ally.hp=Mathf.Min(ally.maxHp,ally.maxHp*R.reviveHealth*(feather?1:SkillUpgrades.Scale(a.character,MoveId.Lazarus)));ally.downUntil=0;ally.defeatedAt=0;ally.ClearHarmful();ally.animation=(int)ActorAnimation.None;RevivalProtection.Grant(ref ally,Now);fallen.State.Value=ally;CancelRevive(a,null);
                SyncCharacter(a);SyncCharacter(fallen);store.SaveMany(new[]{a.session.account,fallen.session.account});
            }catch{JsonUtility.FromJsonOverwrite(oldCasterChar,a.character);JsonUtility.FromJsonOverwrite(oldFallenChar,fallen.character);a.State.Value=oldCaster;fallen.State.Value=oldFallen;a.session.featherAt=oldFeatherAt;CancelRevive(a,null);throw;}
            app.Effect(new EffectEvent { kind=(int)EffectKind.Revive,from=fallen.transform.position,to=fallen.transform.position,target=fallen.NetworkObjectId,zone=fallen.State.Value.zone });RegisterQuestSupport(a,fallen);Profile(a.session);Profile(fallen.session);
        }
        /// <summary>
        /// Clears the channel and its animation; a null reason cancels silently.
        /// </summary>
        void CancelRevive(GameActor a,string reason) { a.castTarget=0;a.featherId=null;var s=a.State.Value;s.castUntil=0;s.animation=(int)ActorAnimation.None;a.State.Value=s;a.animationUntil=0;if(reason!=null&&a.session!=null)Notify(a.session,reason); }
        void ReturnToRefuge(GameActor a) {
            // Fully restores a player at its refuge, clearing every status and timer, then saves.
            WorldContent.NormalizeAccess(a.character);CancelReturn(a,null);CancelRevive(a,null);a.pendingAt=0;a.input=Vector3.zero;
            var s=a.State.Value;s.zone=a.character.refugeRegion;s.hp=s.maxHp;s.energy=s.maxEnergy;s.downUntil=s.poisonUntil=s.confuseUntil=s.defeatedAt=s.revitaliaUntil=0;a.revitaliaTick=0;s.flags=(int)ActorFlags.Player;s.animation=(int)ActorAnimation.None;s.statuses=default;s.returnUntil=s.attackUntil=0;
            a.animationUntil=0;a.State.Value=s;a.Place(WorldContent.Refuge(a.character.refugeRegion));Save(a.session);Profile(a.session);
        }
        void Portal(GameActor a,int index) {
            var state=a.State.Value;
            // One portal every 2 s. A dungeon is entered within 6 units of its entrance in its
            // parent region and left within 7 units of its start, landing 8 units in front of the
            // entrance.
            if(state.Down||state.statuses.Rooted(Now)||state.returnUntil>Now||Now<a.session.portalAt||a.castTarget!=0||a.pendingAt>0)return;
            Vector3 point;int target;
            if(WorldContent.IsOutdoor(state.zone)&&index>=0&&index<WorldContent.Dungeons.Length&&WorldContent.Dungeons[index].region==state.zone&&Vector3.Distance(a.transform.position,GameWorld.Entrances[index])<6) {
                // Dungeon zone ids are entrance index plus 1.
                target=index+1;point=GameWorld.DungeonStart(target);
            } else if(!WorldContent.IsOutdoor(state.zone)&&Vector3.Distance(a.transform.position,GameWorld.DungeonStart(state.zone))<7) {
                target=WorldContent.ParentRegion(state.zone);
                point=GameWorld.Entrances[state.zone-1]+Vector3.back*8;point.y=GameWorld.Height(point.x,point.z)+.1f;
            } else return;
            a.session.portalAt=Now+2;a.input=Vector3.zero;
            state.zone=target;state.flags=(int)ActorFlags.Player;a.State.Value=state;a.Place(point);Save(a.session);Profile(a.session);
        }

        /// <summary>
        /// One encounter per boss definition; index i serves zone i+1.
        /// </summary>
        private readonly Encounter[] encounters=Enumerable.Range(0,BossContent.Definitions.Length).Select(_=>new Encounter()).ToArray();
        private readonly List<DeathExplosion> deathExplosions=new List<DeathExplosion>();
        private readonly List<Exchange> exchanges=new List<Exchange>();
        private readonly List<FollowupHit> followupHits=new List<FollowupHit>();
        private readonly List<FireDash> fireDashes=new List<FireDash>();
        private readonly List<Tornado> tornadoes=new List<Tornado>();
        private readonly WeatherState[] weather={new WeatherState{zone=WorldContent.Valley},new WeatherState{zone=WorldContent.Karakoram},new WeatherState{zone=WorldContent.Taklamakan}};
        /// <summary>
        /// Cooldowns keyed by regular spawn index, for weather extras here and for regular spawns
        /// in spawnReady.
        /// </summary>
        private readonly Dictionary<int,double> weatherSpawnReady=new Dictionary<int,double>();
        public readonly Dictionary<ulong,Session> sessions=new Dictionary<ulong,Session>();
        private readonly Dictionary<int,double> spawnReady=new Dictionary<int,double>();

        /// <summary>
        /// Per-room fight state; lowestHealth is a fraction from 0 to 1 and only falls until the
        /// next spawn resets it.
        /// </summary>
        private sealed class Encounter {
            public GameActor boss;
            public bool engaged;
            public bool defeated;
            public int phase;
            public double emptySince;
            public double nextWave;
            public double readyAt;
            public double formChangeAt;
            public readonly List<GameActor> adds=new List<GameActor>();
            public float lowestHealth=1;
        }
        /// <summary>
        /// Serialized to bosses.json; its entries line up with encounters by index.
        /// </summary>
        [Serializable]
        private sealed class BossSchedule {
            public double[] readyAt=new double[BossContent.Definitions.Length];
        }
        private sealed class DeathExplosion {
            public GameActor source;
            public Vector3 center;
            public int zone;
            public float radius;
            public float power;
            public double at;
        }
        private sealed class Exchange {
            public Session a;
            public Session b;
            public bool open;
            public bool acceptedA;
            public bool acceptedB;
            /// <summary>
            /// Bumped on every offer change and on a failed completion; offer and accept commands
            /// must quote the current value.
            /// </summary>
            public int revision;
            public double expires;
            /// <summary>
            /// A random value per exchange; every command after the request must carry it.
            /// </summary>
            public string token=Guid.NewGuid().ToString("N");
            public TradeOffer offerA=new TradeOffer();
            public TradeOffer offerB=new TradeOffer();
        }
        private sealed class FollowupHit {
            public GameActor source;
            public GameActor target;
            public MoveId move;
            public double at;
        }
        private sealed class FireDash {
            public GameActor source;
            public GameActor target;
            public Vector3 destination;
            public double until;
            public float speed;
            public int zone;
        }
        private sealed class Tornado {
            public GameActor source;
            public Vector3 center;
            public int zone;
            public int ticks;
            /// <summary>
            /// ticks counts damage ticks already dealt, and the tornado ends when it reaches
            /// totalTicks.
            /// </summary>
            public int totalTicks;
            public double next;
            public double until;
            public float power;
            public float scale;
            public float radius;
        }
        /// <summary>
        /// Per-connection state keyed by client id; account stays null until Login succeeds.
        /// </summary>
        public sealed class Session {
            public ulong id;
            public AccountData account;
            public GameActor actor;
            public double connected;
            public double loginAt;
            /// <summary>
            /// Start of the current one-second window in which commands counts requests for rate
            /// limiting.
            /// </summary>
            public double commandWindow;
            public double itemAt;
            public double featherAt;
            public double portalAt;
            public double guardianAt;
            public int commands;
            public bool authenticating;
            public double tradeRequestAt;
            public AlchemyQuote alchemy;
        }
    }
}
