/*
 * Holds the mega-evolution rules: a stone item maps to a species number and form, and a character
 * counts as mega only while its end time is in the future and that species/form pair is allowed.
 * Every timestamp is compared against a caller-supplied `now`. Helpers here turn that state into a
 * stat multiplier, Spanish UI text, availability messages and a cleanup of stored values. The same
 * file also places and turns merchant models, snapshots status tuning from GameRules, formats
 * status-move text, and runs a self-destroying visual for each battle effect event.
 */
using System;
using UnityEngine;

namespace Chronicles
{
    public static class MegaContent
    {
        /// <summary>
        /// Both values are seconds: 30*60 = 1800 and 60*60 = 3600. Description writes "30 min" and
        /// "1 h" as fixed text, so that text does not follow a change here.
        /// </summary>
        public const double Duration = 30 * 60.0, Cooldown = 60 * 60.0;
        /// <summary>
        /// Description writes these as "+75 %" and "+25 %" as fixed text. Only StatsMultiplier is
        /// applied by the Stats overloads.
        /// </summary>
        public const float StatsMultiplier = 1.75f, SpeedMultiplier = 1.25f;
        /// <summary>
        /// Treats stones as a contiguous enum range from Venusaurite to Beedrillite, so any new
        /// stone has to be declared between those two members or IsStone will reject it.
        /// </summary>
        public static bool IsStone(ItemKind kind) { return kind >= ItemKind.Venusaurite && kind <= ItemKind.Beedrillite; }
        /// <summary>
        /// Both Charizardite members have no case and fall to the default branch, where IsStone
        /// makes them 6. Any non-stone kind gives 0. Example: CharizarditeY → 6, and Form gives it
        /// 2.
        /// </summary>
        public static int Species(ItemKind kind) { switch (kind) { case ItemKind.Beedrillite: return 15; case ItemKind.Banettite: return 354; case ItemKind.Gardevoirite: return 282; case ItemKind.Blastoisinite: return 9; case ItemKind.Venusaurite: return 3; default: return IsStone(kind) ? 6 : 0; } }
        /// <summary>
        /// CharizarditeY is form 2, every other stone (including CharizarditeX) is form 1, and
        /// non-stones are 0. ValidForm and StoneFor rely on this pairing.
        /// </summary>
        public static int Form(ItemKind kind) { return kind == ItemKind.CharizarditeY ? 2 : IsStone(kind) ? 1 : 0; }
        /// <summary>
        /// Any non-stone kind returns an empty string here and in Name below.
        /// </summary>
        public static string Key(ItemKind kind) { switch (kind) { case ItemKind.Beedrillite: return "beedrillite"; case ItemKind.Banettite: return "banettite"; case ItemKind.Gardevoirite: return "gardevoirite"; case ItemKind.Blastoisinite: return "blastoisinite"; case ItemKind.CharizarditeY: return "charizardite_y"; case ItemKind.CharizarditeX: return "charizardite_x"; case ItemKind.Venusaurite: return "venusaurite"; default: return ""; } }
        public static string Name(ItemKind kind) { switch (kind) { case ItemKind.Beedrillite: return "Beedrillita"; case ItemKind.Banettite: return "Banettita"; case ItemKind.Gardevoirite: return "Gardevoirita"; case ItemKind.Blastoisinite: return "Blastoisita"; case ItemKind.CharizarditeY: return "Charizardita Y"; case ItemKind.CharizarditeX: return "Charizardita X"; case ItemKind.Venusaurite: return "Venusaurita"; default: return ""; } }
        /// <summary>
        /// Roughly the inverse of Species/Form, but any species not listed falls through to a
        /// Charizardite. Example: (6,2) → CharizarditeY, (6,1) → CharizarditeX, and (100,0) also →
        /// CharizarditeX, so callers must check the species first.
        /// </summary>
        public static ItemKind StoneFor(int species, int form)
        {
            if (species == 354) return ItemKind.Banettite; if (species == 282) return ItemKind.Gardevoirite; if (species == 15) return ItemKind.Beedrillite; if (species == 9) return ItemKind.Blastoisinite; if (species == 3) return ItemKind.Venusaurite; return form == 2 ? ItemKind.CharizarditeY : ItemKind.CharizarditeX;
        }
        /// <summary>
        /// A set megaUntil is not enough: the actor must be a player and the species/form pair must
        /// still be valid.
        /// </summary>
        public static bool Active(ActorState state, double now) { return state.Player && state.megaUntil > now && ValidForm(state.species, state.form); }
        /// <summary>
        /// The five single-form species accept only form 1, and species 6 accepts 1 or 2. Anything
        /// else is invalid. Example: (6,2) is true, (3,2) is false.
        /// </summary>
        public static bool ValidForm(int species, int form) { return species == 3 || species == 9 || species == 282 || species == 354 || species == 15 ? form == 1 : species == 6 && (form == 1 || form == 2); }
        public static float Stats(ActorState state, double now) { return Active(state, now) ? StatsMultiplier : 1f; }
        /// <summary>
        /// Unlike the ActorState overload, this one returns 1 for null, reads megaForm, and does
        /// not check a Player flag.
        /// </summary>
        public static float Stats(CharacterData c, double now) { return c != null && c.megaUntil > now && ValidForm(c.Species, c.megaForm) ? StatsMultiplier : 1f; }
        /// <summary>
        /// The species name comes from Rules.Name on Species(kind), and only the Charizardite kinds
        /// get an X/Y suffix.
        /// </summary>
        public static string Description(ItemKind kind) { return "Megaevoluciona a " + Rules.Name(Species(kind)) + (kind == ItemKind.CharizarditeY ? " Y" : kind == ItemKind.CharizarditeX ? " X" : "") + " durante 30 min. ATQ/ESP/DEF +75 %, velocidad +25 %. Reutilizable; recarga compartida 1 h. PS y energía sin cambios."; }
        /// <summary>
        /// Returns a reason string, or null when the stone can be used now. The checks run in
        /// order: matching species, then already mega, then cooldown. Form is not checked, so
        /// species 6 may use either Charizardite. Minutes round up: 61 s left gives ceil(1.017) = 2
        /// min.
        /// </summary>
        public static string Unavailable(CharacterData c, ItemKind kind, double now) { if (c == null || !IsStone(kind) || c.Species != Species(kind)) return "Esta megapiedra requiere la evolución final correspondiente."; if (c.megaUntil > now) return "Ya estás megaevolucionado."; if (c.megaReadyAt > now) return "Megaevolución disponible en " + System.Math.Ceiling((c.megaReadyAt - now) / 60.0) + " min."; return null; }
        /// <summary>
        /// c must not be null, since there is no null check here.
        /// </summary>
        public static void Normalize(CharacterData c, double now)
        {
            // Any expired, non-finite or invalid-pair mega state resets both fields to 0 together,
            // so no stale form survives without an end time.
            if (double.IsNaN(c.megaUntil) || double.IsInfinity(c.megaUntil) || c.megaUntil <= now || !ValidForm(c.Species, c.megaForm)) { c.megaUntil = 0; c.megaForm = 0; }
            // A past but finite megaReadyAt is kept. The megaReadyAt > now check in Unavailable
            // already treats it as ready.
            if (double.IsNaN(c.megaReadyAt) || double.IsInfinity(c.megaReadyAt)) c.megaReadyAt = 0;
        }
    }

    /// <summary>
    /// Shows a merchant model under this transform, scaled to a fixed height, and slowly faces the
    /// local player when they are close.
    /// </summary>
    public class MerchantNPC : MonoBehaviour
    {
        public int Id { get; private set; }
        public int Zone { get; private set; }
        public void Initialize(int id, GameObject prefab, int zone = 0)
        {
            Id = id; Zone = zone; name = Economy.MerchantName(id, zone) + " · " + Economy.MerchantRole(id);
            // The model is a child, so the scaling and offsets below apply to it and not to this
            // transform.
            GameObject body = Instantiate(prefab, transform); body.transform.localPosition = Vector3.zero; body.transform.localRotation = Quaternion.identity;
            Renderer[] renderers = body.GetComponentsInChildren<Renderer>();
            // Merges the world bounds of every renderer. At least one renderer must exist, or
            // renderers[0] throws.
            Bounds compound = renderers[0].bounds; foreach (Renderer r in renderers) compound.Encapsulate(r.bounds);
            // Target height is 1.3 for id 1 and 1.1 otherwise, and the Max guards against a flat
            // model. Example: a model 2.2 tall with id 2 gives a scale of 1.1/2.2 = 0.5.
            float scale = (id == 1 ? 1.3f : 1.1f) / Mathf.Max(.01f, compound.size.y);
            body.transform.localScale *= scale;
            // The bounds were measured before scaling, so multiplying by scale converts them. This
            // lifts or lowers the model so its lowest point sits at this transform's height.
            body.transform.localPosition = Vector3.up * -(compound.min.y - transform.position.y) * scale;
            foreach (Collider collider in body.GetComponentsInChildren<Collider>()) collider.enabled = false;
            // With root motion off, the animation cannot move the model away from the offset set
            // above. AlwaysAnimate keeps the idle state playing even when the model is off screen.
            Animator animator = body.GetComponentInChildren<Animator>(); if (animator != null) { animator.applyRootMotion = false; animator.cullingMode = AnimatorCullingMode.AlwaysAnimate; animator.Play("bd_wait00", 0, 0f); }
        }
        void Update()
        {
            // Turns only for a local player in the same zone and within 6 units.
            GameActor player = GameApp.Instance.client?.Player; if (player == null || player.State.Value.zone != Zone || Vector3.Distance(player.transform.position, transform.position) > 6f) return;
            Vector3 direction = player.transform.position - transform.position; direction.y = 0f;
            // The height is flattened so the model turns only around the vertical axis. Within 0.1
            // units there is no usable direction to look along. The deltaTime*5 factor eases the
            // turn over several frames.
            if (direction.sqrMagnitude > .01f) transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(direction), Time.deltaTime * 5f);
        }
    }
    /// <summary>
    /// Copies the five status tuning values out of a GameRules object and, through Apply, writes
    /// the same five back.
    /// </summary>
    [Serializable] public sealed class StatusRuleInfo { public float poisonChance, poisonDuration, poisonInterval, confusionDuration, selfHitChance; public StatusRuleInfo(GameRules rules) { poisonChance = rules.poisonChance; poisonDuration = rules.poisonDuration; poisonInterval = rules.poisonInterval; confusionDuration = rules.confusionDuration; selfHitChance = rules.selfHitChance; } public void Apply(GameRules rules) { rules.poisonChance = poisonChance; rules.poisonDuration = poisonDuration; rules.poisonInterval = poisonInterval; rules.confusionDuration = confusionDuration; rules.selfHitChance = selfHitChance; } }
    public static class MoveDetails
    {
        /// <summary>
        /// Curse always shows a 100 % poison chance. Duration is multiplied by scale, but the tick
        /// interval is not. Example: chance 0.25, duration 4, scale 1.5 → "25 %, 6 s".
        /// </summary>
        public static string StatusAttack(MoveId move, GameRules rules, float scale)
        {
            string poison = string.Format("Veneno: {0:0.#} %, {1:0.#} s; pierde 2 % de PS máximos cada {2:0.#} s.", move == MoveId.Curse ? 100f : rules.poisonChance * 100f, rules.poisonDuration * scale, rules.poisonInterval);
            if (move != MoveId.Curse) return "Dardo venenoso; daño físico para la línea Weedle. " + poison;
            return "Daño mágico. " + poison + string.Format(" Confusión: 100 %, {0:0.#} s; {1:0.#} % de autogolpe al atacar.", rules.confusionDuration * scale, rules.selfHitChance * 100f);
        }
    }

    /// <summary>
    /// Each instance draws one effect event for `duration` seconds and then destroys its own
    /// GameObject. Every child line and orb is created under this transform, so they are destroyed
    /// with it.
    /// </summary>
    public sealed class PartyBattleEffects : MonoBehaviour
    {
        EffectEvent e; MoveId move; float born, duration; LineRenderer[] lines; Transform[] sparks; Transform globe; Color tint;
        /// <summary>
        /// FlareBlitz is handed to FireDashVisual and never reaches this component.
        /// </summary>
        public static void Play(EffectEvent effect)
        {
            if (effect.move == (int)MoveId.FlareBlitz) { FireDashVisual.Play(effect); return; }
            GameApp app = GameApp.Instance; GameActor local = app.client?.Player;
            // Skips probes, events in other zones, and events whose target is more than 100 units
            // from the local player.
            if (local == null || app.IsProbe || effect.zone != local.State.Value.zone || Vector3.Distance(local.transform.position, effect.to) > 100f) return;
            new GameObject("Magia · " + (MoveId)effect.move).AddComponent<PartyBattleEffects>().Initialize(effect);
        }
        LineRenderer Line(int points, float width)
        {
            GameObject go = new GameObject("Trazo de energía"); go.transform.SetParent(transform);
            // Its 49 points match the point count written by Ring and by every per-frame loop in
            // Update.
            LineRenderer r = go.AddComponent<LineRenderer>(); r.sharedMaterial = GameApp.Instance.catalog.effectMaterial; r.startColor = r.endColor = tint; r.startWidth = r.endWidth = width; r.positionCount = points; r.numCapVertices = 3; r.numCornerVertices = 3; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false; return r;
        }
        Transform Orb(Color color, float size)
        {
            GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere); Destroy(sphere.GetComponent<Collider>()); sphere.transform.SetParent(transform); sphere.transform.localScale = Vector3.one * size;
            // A MaterialPropertyBlock gives each orb its own colour while every orb keeps the
            // catalog's shared material.
            Renderer renderer = sphere.GetComponent<Renderer>(); renderer.sharedMaterial = GameApp.Instance.catalog.effectMaterial; MaterialPropertyBlock block = new MaterialPropertyBlock(); block.SetColor("_Color", color); renderer.SetPropertyBlock(block); renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; return sphere.transform;
        }
        void Initialize(EffectEvent effect)
        {
            // Lifetime in seconds: DeathExplosion 2.1, DragonDance 1.8, ToxicGas 1.5, and 1 for
            // everything else. Update turns age into p in the range 0 to 1 from this value.
            e=effect; move=(MoveId)e.move; born=Time.time; duration=e.kind==(int)EffectKind.DeathExplosion?2.1f:move==MoveId.FlareBlitz?.8f:move==MoveId.DragonDance?1.8f:move==MoveId.ToxicGas?1.5f:1f;
            // DeathExplosion replaces any tint the move would give.
            tint = move==MoveId.FirePunch||move==MoveId.FlareBlitz?new Color(1,.35f,.055f,.8f):move==MoveId.DragonDance||move==MoveId.DragonClaw?new Color(.2f,.8f,1,.9f):move==MoveId.Taunt?new Color(.25f,.75f,1,.85f):move==MoveId.TwinNeedle||move==MoveId.InfernalSting?new Color(.8f,1,.2f,.9f):move==MoveId.Harden?new Color(.85f,.8f,.6f,.9f):new Color(.8f,.3f,1,.8f); if(e.kind==(int)EffectKind.DeathExplosion) tint=new Color(.85f,.45f,1,.75f);
            // DragonDance gets four lines because its helix offsets each strand by a quarter turn.
            lines=new LineRenderer[move==MoveId.DragonDance?4:3]; foreach(int i in System.Linq.Enumerable.Range(0,lines.Length)) lines[i]=Line(49,.075f); sparks=new Transform[16]; for(int i=0;i<sparks.Length;i++) sparks[i]=Orb(tint,.1f);
            // Only these effects get the large globe, and ToxicGas makes it fainter (alpha 0.1
            // instead of 0.18).
            if(move==MoveId.FlareBlitz||move==MoveId.FirePunch||move==MoveId.ToxicGas||e.kind==(int)EffectKind.DeathExplosion) globe=Orb(new Color(tint.r,tint.g,tint.b,move==MoveId.ToxicGas?.1f:.18f),1f);
        }
        /// <summary>
        /// Follows the caster while it is still in the actor table, and otherwise falls back to the
        /// event's recorded start point.
        /// </summary>
        Vector3 Source() { GameActor a; return GameApp.Instance.actors.TryGetValue(e.source,out a)?a.transform.position:e.from; }
        /// <summary>
        /// A step of PI/24 over 49 points makes point 48 land at 2π, which closes the loop. A
        /// nonzero tilt makes the ring wave up and down.
        /// </summary>
        void Ring(LineRenderer line, Vector3 center, float radius, float y, float tilt=0)
        { for(int i=0;i<49;i++){float a=i*Mathf.PI/24;line.SetPosition(i,center+new Vector3(Mathf.Cos(a)*radius,y+Mathf.Sin(a)*tilt,Mathf.Sin(a)*radius));} }
        void Update()
        {
            // Destroys the effect as soon as p reaches 1. The target is raised 0.8 to roughly body
            // height, and scale is never below 1.
            float age=Time.time-born,p=age/duration;if(p>=1){Destroy(gameObject);return;}Vector3 source=Source(),target=e.to+Vector3.up*.8f;float scale=Mathf.Max(1,e.scale);
            // Line alpha fades linearly to zero over the lifetime.
            foreach(LineRenderer line in lines){Color c=tint;c.a*=1-p;line.startColor=line.endColor=c;}
            // elapsed is the clamped time past e.until. While it is 0, the rings and globe fall
            // back to a fixed size or pulse, and the sparks collapse onto the target.
            if(e.kind==(int)EffectKind.DeathExplosion){float elapsed=Mathf.Clamp01((float)(Rules.Now-e.until));for(int i=0;i<3;i++) Ring(lines[i],e.to,scale*(elapsed>0?elapsed:1),.12f+i*.06f);if(globe!=null){globe.position=target;globe.localScale=Vector3.one*(elapsed>0?scale*2*elapsed:.8f+Mathf.Sin(age*30)*.15f);}for(int i=0;i<sparks.Length;i++){float at=i*2.4f;sparks[i].position=target+new Vector3(Mathf.Sin(at)*scale*elapsed,elapsed*3,Mathf.Cos(at)*scale*elapsed);}return;}
            // The target becomes the caster. Lines wobble from e.from toward it, with the wobble
            // falling to zero at q = 1, and sparks travel back along an arc while shrinking.
            if(move==MoveId.FlareBlitz){target=source+Vector3.up*.8f;if(globe!=null){globe.position=target;globe.localScale=Vector3.one*2.1f;}for(int l=0;l<lines.Length;l++)for(int i=0;i<49;i++){float q=i/48f;lines[l].SetPosition(i,Vector3.Lerp(e.from+Vector3.up*.7f,target,q)+new Vector3(Mathf.Sin(q*18+age*25),Mathf.Cos(q*16+age*20),0)*(.2f+l*.14f)*(1-q));}for(int i=0;i<sparks.Length;i++){float q=Mathf.Repeat(i*.13f+age*2,1);sparks[i].position=Vector3.Lerp(target,e.from+Vector3.up*.4f,q)+Vector3.up*Mathf.Sin(q*Mathf.PI);sparks[i].localScale=Vector3.one*(.22f*(1-q));}return;}
            // These are self moves, so everything centres on the caster.
            if(move==MoveId.DragonDance||move==MoveId.Harden||move==MoveId.Stealth||move==MoveId.Taunt)
            {
                target=source;
                // DragonDance draws a two-turn helix 2.6 high whose radius narrows from 0.8 to
                // 0.55. For Taunt, rings expand repeatedly: at p = 0.5 and l = 1,
                // Repeat(0.68,1)*20 = 13.6 at scale 1. Harden and Stealth pulse between radius 0.8
                // and 1.15.
                for(int l=0;l<lines.Length;l++) if(move==MoveId.DragonDance){for(int i=0;i<49;i++){float q=i/48f,a=q*Mathf.PI*4+age*6+l*Mathf.PI/2;lines[l].SetPosition(i,target+new Vector3(Mathf.Cos(a)*(.8f-q*.25f),q*2.6f,Mathf.Sin(a)*(.8f-q*.25f)));}} else Ring(lines[l],target,move==MoveId.Taunt?Mathf.Repeat(p+l*.18f,1)*20*scale:.8f+.35f*Mathf.Sin(p*Mathf.PI),move==MoveId.Taunt?.15f+l*.12f:.25f+l*.6f);
            }
            else if(move==MoveId.DragonClaw||move==MoveId.Slash||move==MoveId.MultiSlash||move==MoveId.InfernalSting||move==MoveId.FirePunch)
            {
                // Slashes are laid along the camera's right vector so they face the viewer.
                // Without a main camera, world right is used.
                Vector3 side=Camera.main!=null?Camera.main.transform.right:Vector3.right;
                // Each stroke is a diagonal about 2.3 wide and 1.5 tall, offset per line. The
                // globe peaks at 2.3 when p is 0.5.
                for(int l=0;l<lines.Length;l++)for(int i=0;i<49;i++){float q=i/48f;lines[l].SetPosition(i,target+side*((q-.5f)*2.3f+l*.16f)+Vector3.up*((q-.5f)*1.5f+l*.2f+Mathf.Sin(q*Mathf.PI)*.25f));}if(globe!=null){globe.position=target;globe.localScale=Vector3.one*(.5f+Mathf.Sin(p*Mathf.PI)*1.8f);}
            }
            else
            {
                // Area moves, and events without a target, grow their rings to the effect scale
                // instead of 1.1.
                bool away=move==MoveId.BreakAll||move==MoveId.ToxicGas||e.target==0;
                // The beam head reaches the target at p = 1/3.
                Vector3 middle=Vector3.Lerp(e.from+Vector3.up,target,Mathf.Clamp01(p*3));
                for(int l=0;l<lines.Length;l++)
                {
                    // Before 35 % of the lifetime the lines form a wavy beam. After that they
                    // become rings that ease out over the remaining 65 %.
                    if(p<.35f) for(int i=0;i<49;i++){float q=i/48f;lines[l].SetPosition(i,Vector3.Lerp(e.from+Vector3.up,middle,q)+Vector3.up*Mathf.Sin(q*20+age*15+l)*.12f);}
                    else Ring(lines[l],target,Mathf.Sin(Mathf.Clamp01((p-.35f)/.65f)*Mathf.PI/2)*(away?scale:1.1f),l*.23f-.4f);
                }
                // For DreamEater the spark centre drifts from the target back toward the caster
                // from p = 0.35, arriving at p ≈ 0.975.
                if(globe!=null){globe.position=target;globe.localScale=Vector3.one*(1+p*scale*1.8f);} if(move==MoveId.DreamEater) target=Vector3.Lerp(target,source+Vector3.up,Mathf.Clamp01((p-.35f)*1.6f));
            }
            // The sparks orbit whatever target was chosen above, with the radius widening from 0.4
            // to 1.8. Height cycles between 0 and 1.8, and size shrinks to nothing.
            for(int i=0;i<sparks.Length;i++){float a=i*2.4f+age*5,r=.4f+p*1.4f;sparks[i].position=target+new Vector3(Mathf.Cos(a)*r,Mathf.Repeat(i*.2f+age,1.8f),Mathf.Sin(a)*r);sparks[i].localScale=Vector3.one*(.12f*(1-p));}
        }
    }
}
