/*
 * Represents a networked character whose replicated ActorState lives in State and is changed by
 * copying Value, editing the copy and assigning it back. On the server, Move, DashStep, Place,
 * Face and FollowPath drive a CharacterController and write the resulting position and yaw into
 * State; Recalculate turns species and level into combat stats scaled by rank, party, boss and
 * form. Clients never move the controller. Instead, Update smooths the transform toward State, and
 * BuildVisual re-instantiates the model when species, rank or form change. Spawn registers the
 * actor in GameApp.Instance.actors under its NetworkObjectId, and despawn removes it.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace Chronicles
{
    /// Un personaje en el mundo, servidor-autoritativo.
    public class GameActor : NetworkBehaviour
    {
        /// <summary>
        /// NetworkVariable replicates only on assignment to Value, so in-place edits of a copy must
        /// be written back.
        /// </summary>
        public NetworkVariable<ActorState> State = new NetworkVariable<ActorState>();

        /// <summary>
        /// Must be set before spawning; OnNetworkSpawn on the server copies it into State.
        /// </summary>
        [NonSerialized] public ActorState initialState;
        [NonSerialized] public CharacterData character;
        [NonSerialized] public GameServer.Session session;

        // Estado de control (solo servidor)
        [NonSerialized] public Vector3 input, home;
        [NonSerialized] public int spawnIndex = -1;
        /// <summary>
        /// Fixed table of 99 cooldown timestamps indexed by move id.
        /// </summary>
        [NonSerialized] public readonly double[] enemyCooldowns = new double[Rules.MoveCount];
        [NonSerialized] public Vector3 castStart;
        [NonSerialized] public bool running, returning, patrolling;
        [NonSerialized] public Vector3 patrolPoint;
        [NonSerialized] public double patrolAt, patrolDeadline;
        [NonSerialized] public double nextAttack, lastInput;
        [NonSerialized] public double nextPhysical, nextSpecial, poisonTick, revitaliaTick, nextThink, animationUntil;
        [NonSerialized] public double pendingAt, castStarted;
        [NonSerialized] public ulong target, castTarget, pendingTarget;
        [NonSerialized] public MoveId pendingMove;
        [NonSerialized] public Vector3 pendingPoint;
        [NonSerialized] public string featherId;
        [NonSerialized] public int moveCursor, encounterZone;
        [NonSerialized] public string returnItem;

        [NonSerialized] public int weatherSpawnIndex = -1;
        [NonSerialized] public readonly HashSet<ulong> questParticipants = new HashSet<ulong>();
        [NonSerialized] public readonly Dictionary<ulong, float> contributions = new Dictionary<ulong, float>();
        [NonSerialized] public double lastCombatAt;
        [NonSerialized] public bool pendingStealth, weatherExtra;
        [NonSerialized] public ulong forcedTarget;
        [NonSerialized] public double forcedUntil;
        [NonSerialized] public Vector3 returnStart;

        public CharacterController motor;
        private GameObject visual;
        private PokemonPresentation presentation;
        private int shownSpecies;
        /// <summary>
        /// shownRank and shownForm start at -1 and hold what BuildVisual last rendered; Update
        /// rebuilds whenever the state differs.
        /// </summary>
        private int shownRank = -1;
        private int shownForm = -1;
        private float verticalSpeed;
        public float Attack;
        public float SpecialAttack;
        public float Defense;
        public float SpeedBonus;

        public Vector3[] path;
        public int pathIndex;
        public double pathAt;

        /// <summary>
        /// Bosses always navigate with filter rank 1, whatever their own rank.
        /// </summary>
        public int NavigationRank => State.Value.Boss ? 1 : State.Value.rank;
        public float EffectiveAttack => Attack * State.Value.statuses.AttackMultiplier(Now) *
            MegaContent.Stats(State.Value, Now);
        public float EffectiveSpecial => SpecialAttack * State.Value.statuses.SpecialMultiplier(Now) *
            MegaContent.Stats(State.Value, Now);
        public float EffectiveDefense => Defense * State.Value.statuses.DefenseMultiplier(Now) *
            MegaContent.Stats(State.Value, Now);

        /// <summary>
        /// A box standing on the actor's feet with the body's height, at least 0.8 wide: radius 0.3
        /// gives 0.8, radius 1 gives 2.
        /// </summary>
        public Bounds SelectionBounds
        {
            get
            {
                var state = State.Value;
                float height = EnemyVariants.BodyHeight(state);
                return new Bounds(transform.position + Vector3.up * (height * .5f),
                    new Vector3(Mathf.Max(.8f, EnemyVariants.Radius(state) * 2f), height,
                        Mathf.Max(.8f, EnemyVariants.Radius(state) * 2f)));
            }
        }

        public float CombatDistance(GameActor other)
        {
            // Centre distance minus both actors' extra reach, floored at zero: actors 5 apart with
            // reaches 1 and 1.5 are at 2.5.
            return Mathf.Max(0f, Vector3.Distance(transform.position, other.transform.position) -
                EnemyVariants.ExtraReach(State.Value) - EnemyVariants.ExtraReach(other.State.Value));
        }

        public Bounds ModelBounds
        {
            get
            {
                // On the server BuildVisual never runs, so visual is null and this equals
                // SelectionBounds.
                Bounds b = SelectionBounds;
                if (visual != null)
                    foreach (var renderer in visual.GetComponentsInChildren<Renderer>()) b.Encapsulate(renderer.bounds);
                return b;
            }
        }

        /// Próxima dirección sobre un NavMesh generado. Si no hay ruta,
        /// devuelve vector cero.
        public Vector3 FollowPath(Vector3 destination)
        {
            if (Now >= pathAt)
            {
                // Replanning happens at most every 0.75 s, and the cached path steers the actor in
                // between.
                pathAt = Now + 0.75;
                if (WorldContent.IsOutdoor(State.Value.zone))
                    destination.y = GameWorld.Height(destination.x, destination.z);
                var result = new UnityEngine.AI.NavMeshPath();
                var filter = GameApp.Instance.world.NavigationFilter(NavigationRank);
                // The start must lie within 4 units of the NavMesh and the end within 5. If any
                // step fails, path becomes null and the method returns zero until the next replan.
                bool found =
                    UnityEngine.AI.NavMesh.SamplePosition(transform.position, out var start, 4f, filter) &&
                    UnityEngine.AI.NavMesh.SamplePosition(destination, out var end, 5f, filter) &&
                    UnityEngine.AI.NavMesh.CalculatePath(start.position, end.position, filter, result);
                path = found ? result.corners : null;
                // Corner 0 is the start position, so steering begins at corner 1.
                pathIndex = 1;
            }
            if (path != null && pathIndex < path.Length)
            {
                Vector3 toCorner = path[pathIndex] - transform.position;
                toCorner.y = 0f;
                // A corner counts as reached within 0.6 units horizontally, and at most one corner
                // is advanced per call; past the last corner the result is zero.
                if (toCorner.magnitude < .6f) pathIndex++;
                if (pathIndex < path.Length)
                {
                    toCorner = path[pathIndex] - transform.position;
                    toCorner.y = 0f;
                    return toCorner.normalized;
                }
            }
            return Vector3.zero;
        }
        public double Now => Rules.Now;

        public override void OnNetworkSpawn()
        {
            if (IsServer) State.Value = initialState;
            GameApp.Instance.actors[NetworkObjectId] = this;
            motor = GetComponent<CharacterController>();
            // Only the server moves actors through the controller, so clients keep it disabled.
            motor.enabled = IsServer;
            if (IsServer && !State.Value.Player)
            {
                motor.enabled = false;
                motor.radius = EnemyVariants.Radius(State.Value);
                // Height is at least twice the radius, and centring at half height puts the
                // capsule's base at the pivot: radius 0.9 and body height 1.2 give height 1.8 and
                // centre 0.9.
                motor.height = Mathf.Max(motor.radius * 2f, EnemyVariants.BodyHeight(State.Value));
                motor.center = Vector3.up * (motor.height * .5f);
                motor.enabled = true;
            }
            if (!IsServer)
            {
                // Clients snap to the replicated pose on spawn so that Update's smoothing does not
                // start from the prefab's position.
                transform.SetPositionAndRotation(State.Value.position, Quaternion.Euler(0f, State.Value.yaw, 0f));
                if (!GameApp.Instance.IsProbe) BuildVisual();
            }
        }
        public override void OnNetworkDespawn()
        {
            if (GameApp.Instance != null) GameApp.Instance.actors.Remove(NetworkObjectId);
        }

        public void Recalculate(ref ActorState s)
        {
            // Stages run in order: base stats, then rank scaling for non-players, then the party
            // boost, then the boss override, then the form multiplier.
            Rules.Stats(s.species, s.level, character, out float newMaxHp, out float attack, out float special, out float defense, out float speed);
            Attack = attack;
            SpecialAttack = special;
            Defense = defense;
            SpeedBonus = speed;
            float health = newMaxHp;
            if (!s.Player)
            {
                health *= EnemyVariants.Health(s.rank);
                Attack *= EnemyVariants.Attack(s.rank);
                SpecialAttack *= EnemyVariants.Attack(s.rank);
                Defense *= EnemyVariants.Defense(s.rank);
            }
            if (s.Party)
            {
                // For a player party member with 40 base hp and a form multiplier of 1.5, maxHp
                // becomes 40 × 10 × 1.5 = 600.
                health *= 10f;
                Attack *= 1.25f;
                SpecialAttack *= 1.25f;
            }
            if (s.Boss)
            {
                BossTuning tuning = BossContent.Tuning(GameApp.Instance.rules, s.zone);
                // Bosses replace every earlier stage with the zone's tuning values, and their
                // health skips the form multiplier.
                health = tuning.health;
                Attack = tuning.attack;
                SpecialAttack = tuning.special;
                Defense = tuning.defense;
            }
            float mega = EnemyForms.Multiplier(s);
            Attack *= mega;
            SpecialAttack *= mega;
            Defense *= mega;
            if (!s.Boss) health *= mega;
            s.maxHp = health;
            // Current hp is capped at the new maximum but never raised. Because s is passed by
            // ref, the caller must still assign it to State.
            s.hp = Mathf.Min(s.hp, health);
            s.maxEnergy = s.Player ? EnergyContent.Capacity(s.species, s.level, character) : 100f;
            s.energy = Mathf.Clamp(s.energy, 0f, s.maxEnergy);
        }

        public void Place(Vector3 position)
        {
            if (motor == null) motor = GetComponent<CharacterController>();
            // An enabled CharacterController overrides direct transform writes, so it is disabled
            // around the teleport and re-enabled only on the server.
            motor.enabled = false;
            transform.position = position;
            motor.enabled = IsServer;
            var s = State.Value;
            s.position = position;
            State.Value = s;
        }

        public void Move(Vector3 direction, bool run, float dt)
        {
            var s = State.Value;
            if (s.Down) return;
            // A rooted actor loses horizontal input but still falls under gravity.
            if (s.statuses.Rooted(Now)) direction = Vector3.zero;
            GameRules rules = GameApp.Instance.rules;
            // A flyer outdoors counts as airborne while it has vertical input or is more than 0.7
            // above the terrain.
            bool airborne = PlayerClasses.CanFly(s.species) && WorldContent.IsOutdoor(s.zone) &&
                (Mathf.Abs(direction.y) > .01f || transform.position.y >
                    GameWorld.Height(transform.position.x, transform.position.z) + 0.7f);
            direction = Vector3.ClampMagnitude(direction, 1f);
            float speed = (airborne ? rules.flightSpeed : (run ? rules.runSpeed : rules.walkSpeed)) + SpeedBonus;
            // Non-players ignore the rules speeds and use fixed walk and run speeds, slower for
            // species 95; bosses then take their tuning speed, and the multipliers below apply to
            // all.
            if (!s.Player) speed = run ? (s.species == 95 ? 3f : 4.3f) : (s.species == 95 ? 1.3f : 2f);
            if (s.Boss) speed = BossContent.Tuning(rules, s.zone).speed;
            speed *= EnemyForms.Multiplier(s);
            speed *= ConsumableContent.MovementMultiplier(s, Now);
            if (s.Player) speed *= PlayerClasses.Movement(s.species, s.level);
            if (!airborne)
            {
                direction.y = 0f;
                float gravity = GameApp.Instance.world.dimension?.Gravity(s, transform.position) ?? -22f;
                // Grounded actors under downward gravity are held at -2 to stay on the ground.
                // Otherwise speed integrates within -35..6: at -22 and dt 0.02 it drops by 0.44
                // per step and reaches -35 after about 1.6 s.
                verticalSpeed = motor.isGrounded && gravity < 0 ? -2f : Mathf.Clamp(verticalSpeed + gravity * dt, -35f, 6f);
            }
            else verticalSpeed = 0f;
            motor.Move((direction * speed + Vector3.up * verticalSpeed) * dt);
            Vector3 corrected = transform.position;
            if (WorldContent.IsOutdoor(s.zone))
            {
                // Corrections start from the controller's result, with y kept between terrain
                // height and 100.
                corrected = WorldContent.ClampOutdoor(corrected, s.position, s.Player);
                corrected.y = Mathf.Clamp(corrected.y, GameWorld.Height(corrected.x, corrected.z), 100f);
                if (s.Player)
                {
                    int detectedZone = WorldContent.RegionAt(corrected);
                    if (detectedZone != s.zone)
                    {
                        // Entering a new region reports to NotifyGuardian; a locked region sends
                        // the player back to the last accepted position in s.position.
                        bool open = WorldContent.CanAccess(detectedZone, s.level);
                        GameApp.Instance.server?.NotifyGuardian(this, detectedZone, open);
                        if (open) s.zone = detectedZone;
                        else corrected = s.position;
                    }
                }
            }
            else corrected = GameWorld.ClampDungeon(corrected, s.zone);
            // Corrections larger than about 0.03 units are applied as a teleport with the
            // controller disabled.
            if ((corrected - transform.position).sqrMagnitude > 0.001f)
            {
                motor.enabled = false;
                transform.position = corrected;
                motor.enabled = true;
            }
            // Yaw changes only for horizontal input above 0.1, so standing still keeps the last
            // facing.
            if (new Vector2(direction.x, direction.z).sqrMagnitude > 0.01f)
                s.yaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
            s.position = transform.position;
            // Bit 2 of flags mirrors airborne, and the other bits are preserved.
            s.flags = airborne ? (byte)(s.flags | 2) : (byte)(s.flags & ~2);
            // While animationUntil is in the future, the animation set elsewhere is kept;
            // otherwise it is 2 when running, 1 when moving and 0 when still.
            if (Now >= animationUntil) s.animation = (direction.sqrMagnitude > 0.01f ? (run ? 2 : 1) : 0);
            State.Value = s;
        }

        public void DashStep(Vector3 destination)
        {
            var s = State.Value;
            Vector3 motionOrigin = transform.position;
            if (WorldContent.IsOutdoor(s.zone))
            {
                destination = WorldContent.ClampOutdoor(destination, motionOrigin, false);
                float currentHeight = GameWorld.Height(motionOrigin.x, motionOrigin.z);
                // The current height above the terrain, at least 0.08, is carried to the
                // destination: 0.5 above ground at 10 becomes y 12.5 over ground at 12.
                float footClearance = Mathf.Max(0.08f, motionOrigin.y - currentHeight);
                destination.y = GameWorld.Height(destination.x, destination.z) + footClearance;
            }
            // Moving through the controller lets collisions stop the dash short, so the state
            // takes the actual position.
            motor.Move(destination - motionOrigin);
            s.position = transform.position;
            State.Value = s;
        }

        public void Face(Vector3 point)
        {
            Vector3 d = point - transform.position; d.y = 0;
            // Points within about 0.03 units horizontally are ignored, because their direction
            // would be meaningless.
            if (d.sqrMagnitude < 0.001f) return;
            var s = State.Value;
            // Atan2(x, z) puts 0° along +Z and 90° along +X, matching the Euler yaw that clients
            // apply.
            s.yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            State.Value = s;
        }

        // ---------- Cliente ----------
        private void Update()
        {
            if (!IsSpawned || IsServer || GameApp.Instance.IsProbe) return;
            var s = State.Value;
            if (shownSpecies != s.species || shownRank != s.rank || shownForm != s.form) BuildVisual();
            float displacement = (transform.position - s.position).sqrMagnitude;
            // Beyond 10 units the client snaps; otherwise it closes 1 - e^(-18·dt) of the gap each
            // frame, about 26% at 60 fps, whatever the frame rate.
            transform.position = displacement > 100f ? s.position :
                Vector3.Lerp(transform.position, s.position, 1f - Mathf.Exp(-18f * Time.deltaTime));
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.Euler(0f, s.yaw, 0f),
                1f - Mathf.Exp(-15f * Time.deltaTime));
            var client = GameApp.Instance.client;
            // An actor is shown when there is no local player, when both share a zone, or when
            // both are outdoors.
            bool near = client == null || client.Player == null ||
                client.Player.State.Value.zone == s.zone ||
                (WorldContent.IsOutdoor(client.Player.State.Value.zone) && WorldContent.IsOutdoor(s.zone));
            if (visual != null && visual.activeSelf != near) visual.SetActive(near);
            if (near && presentation != null) presentation.Present(s, Now);
        }

        private void BuildVisual()
        {
            // Destroy takes effect at the end of the frame, and the new model is created under the
            // same transform.
            if (visual != null) Destroy(visual);
            shownSpecies = State.Value.species;
            shownRank = State.Value.rank;
            shownForm = State.Value.form;
            FormAssets formAsset = GameApp.Instance.catalog.Form(shownSpecies, shownForm);
            GameObject source = formAsset?.prefab ?? GameApp.Instance.catalog.Pokemon(shownSpecies);
            // Without a prefab, visual stays null and the shown values still record this state, so
            // no rebuild is retried until it changes.
            if (source == null) return;
            visual = Instantiate(source, transform);
            visual.name = "Visual_" + Rules.Name(shownSpecies);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            presentation = visual.AddComponent<PokemonPresentation>();
            presentation.Initialize(formAsset?.animation ??
                GameApp.Instance.catalog.AnimationController(shownSpecies));
            if (shownSpecies == 383)
            {
                // Se aplica la postura de espera antes de medir los límites del modelo.
                Animator creatureAnimator = visual.GetComponentInChildren<Animator>();
                if (creatureAnimator != null)
                {
                    creatureAnimator.Play("bd_wait00", 0, 0f);
                    creatureAnimator.Update(0f);
                }
            }
            var renderers = visual.GetComponentsInChildren<Renderer>();
            // Bounds start from the first renderer, so the world origin is not pulled into the
            // box.
            var b = renderers.Length > 0 ? renderers[0].bounds : new Bounds(transform.position, Vector3.zero);
            foreach (var r in renderers) b.Encapsulate(r.bounds);
            if (shownSpecies == 383) b = PokemonModelGeometry.PosedBounds(visual);
            float wanted = EnemyVariants.BodyHeight(State.Value);
            // A 4-unit-tall model rendered at body height 2 is scaled by 0.5, and the 0.1 floor
            // guards against flat or empty bounds.
            float scale = wanted / Mathf.Max(0.1f, b.size.y);
            visual.transform.localScale *= scale;
            // Si el prefab está mal pivotado, esto lo recoloca al suelo.
            visual.transform.localPosition = Vector3.up * (-(b.min.y - transform.position.y) * scale +
                (BossContent.Floats(shownSpecies) ? 0.7f : 0f));
            presentation.Present(State.Value, Now);
            // Model colliders are disabled so they stay out of physics.
            foreach (var c in visual.GetComponentsInChildren<Collider>()) c.enabled = false;
            // These checks stop rebuilds from adding duplicate components.
            if (GetComponent<ActorEffects>() == null) gameObject.AddComponent<ActorEffects>();
            if (GetComponent<StatusVisuals>() == null) gameObject.AddComponent<StatusVisuals>();
        }
    }
}
