/*
 * Turns networked EffectEvent records into short-lived visual effects on this client.
 * BattleEffects.Play hands some kinds to specialised players; for the rest, it filters by zone and
 * distance, then spawns a GameObject with a BattleEffects component. Initialize builds that
 * object's line and pieces and sets its lifetime; Update then animates it every frame and destroys
 * it when the time is up. Initialize and Update branch on kind and move in the same order, so a
 * change to one must be mirrored in the other. BossBattleEffects follows the same
 * build-then-animate pattern for boss telegraphs, impacts and wave announcements, and exposes its
 * Line and Piece builders as static helpers.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
namespace Chronicles
{
	public class BattleEffects : MonoBehaviour
	{
		/// <summary>
		/// effect stays null until Initialize runs, and Update returns early while it is null; born
		/// and duration are in Time.time seconds.
		/// </summary>
		EffectEvent effect; float born, duration;
		LineRenderer line; Transform[] pieces; TextMesh text;
		/// <summary>
		/// The dispatch order matters. Kinds MoveHit, DeathExplosion and 20 are routed before the legendary check,
		/// and that check runs before the kind-based handlers, so a legendary effect of kind 25,
		/// MagicProjectile, Telegraph, Impact or BossWave never reaches them.
		/// </summary>
		public static void Play(EffectEvent effect)
		{
			if (GameApp.Instance.IsProbe) return;
			// Kinds 2 and 20 are plain numbers rather than EffectKind names, so compare them by
			// value when renumbering the enum.
			if (effect.kind == (int)EffectKind.MoveHit || effect.kind == (int)EffectKind.DeathExplosion) { PartyBattleEffects.Play(effect); return; }
			if (effect.kind == 20) { DispelEffects.Play(effect); return; }
			if (LegendaryBattleEffects.Handles(effect)) { LegendaryBattleEffects.Play(effect); return; }
			if (effect.kind == 25) { SolarBeamEffect.Play(effect); return; }
			if (effect.kind == (int)EffectKind.MagicProjectile) { MageBattleEffects.Play(effect); return; }
			if (effect.kind == (int)EffectKind.Telegraph || effect.kind == (int)EffectKind.Impact || effect.kind == (int)EffectKind.BossWave) { BossBattleEffects.Play(effect); return; }
			if (effect.kind == (int)EffectKind.Area) { MagicAura.Tornado(effect); return; }
			if (effect.kind == (int)EffectKind.XP) { ExperienceMotes.Play(effect); return; }
			// A Damage event also triggers the target's hurt reaction here, and then still falls
			// through to spawn the floating number below.
			if (effect.kind == (int)EffectKind.Damage && GameApp.Instance.actors.TryGetValue(effect.target, out var impacted))
			{
				impacted.GetComponentInChildren<PokemonPresentation>()?.Hurt();
			}
			var localPlayer = GameApp.Instance.client?.Player;
			// Effects in another zone, or more than 90 units from the local player, are dropped
			// before any GameObject is created.
			if (localPlayer == null || effect.zone != localPlayer.State.Value.zone || Vector3.Distance(localPlayer.transform.position, effect.to) > 90) return;
			var result = new GameObject("Efecto de combate");
			var behavior = result.AddComponent<BattleEffects>();
			behavior.effect = effect;
			behavior.Initialize();
		}
		/// <summary>
		/// Adds the renderer to this effect's own GameObject, so each Initialize branch calls it at
		/// most once.
		/// </summary>
		LineRenderer Line(Color color, float width, int count)
		{
			var result = gameObject.AddComponent<LineRenderer>();
			result.sharedMaterial = GameApp.Instance.catalog.effectMaterial;
			result.startColor = result.endColor = color;
			result.startWidth = result.endWidth = width;
			result.positionCount = count;
			return result;
		}
		Transform Piece(PrimitiveType shape, Vector3 size, Color color)
		{
			var result = GameObject.CreatePrimitive(shape);
			result.transform.SetParent(transform);
			result.transform.localScale = size;
			// The collider is removed so the decorative pieces have no physical presence in the
			// scene.
			Object.Destroy(result.GetComponent<Collider>());
			var renderer = result.GetComponent<Renderer>();
			renderer.sharedMaterial = GameApp.Instance.catalog.effectMaterial;
			// A property block tints each piece on its own while every renderer keeps the one
			// shared effect material.
			var block = new MaterialPropertyBlock();
			block.SetColor("_Color", color);
			renderer.SetPropertyBlock(block);
			return result.transform;
		}
		void Initialize()
		{
			// Every branch below overrides this default lifetime.
			born = Time.time; duration = 1f;
			if (effect.kind == (int)EffectKind.Damage || effect.kind == (int)EffectKind.Heal)
			{
				transform.position = effect.to;
				text = gameObject.AddComponent<TextMesh>();
				// Critical is checked first, so a critical heal of 50 reads "¡CRÍTICO! 50" without
				// the plus sign, while a normal heal of 50 reads "+50".
				text.text = (effect.critical ? "¡CRÍTICO! " : effect.kind == (int)EffectKind.Heal ? "+" : "") + effect.amount;
				text.fontSize = 42; text.characterSize = .08f; text.anchor = TextAnchor.MiddleCenter;
				text.color = effect.kind == (int)EffectKind.Heal ? new Color(.35f, 1, .55f) : new Color(1, .85f, .65f);
				duration = .9f;
			}
			else if (effect.kind == 2 || effect.kind == (int)EffectKind.Revive)
			{
				// Kind 2 uses the rules' channel time as its lifetime, but Update also ends it
				// early when the caster stops casting.
				duration = effect.kind == 2 ? GameApp.Instance.rules.reviveChannel : 1.7f;
				line = Line(new Color(1, .92f, .57f, .7f), effect.kind == 2 ? .32f : 1.25f, 2);
				// A vertical beam from 25 units above the target down to it.
				line.SetPosition(0, effect.to + Vector3.up * 25); line.SetPosition(1, effect.to);
				pieces = new Transform[14];
				for (int index = 0; index < pieces.Length; index++) pieces[index] = Piece(PrimitiveType.Sphere, Vector3.one * .11f, new Color(1, .94f, .63f));
			}
			else if (effect.kind == (int)EffectKind.LevelUp || effect.kind == (int)EffectKind.Evolve || effect.kind == (int)EffectKind.Status)
			{
				duration = 2f;
				// A Status effect with move Coraza is green and any other Status is pale cyan;
				// Evolve is cyan and LevelUp is gold.
				line = Line(effect.kind == (int)EffectKind.Status ? (effect.move == (int)MoveId.Coraza ? new Color(.3f, 1, .5f) : new Color(.75f, 1, 1)) : effect.kind == (int)EffectKind.Evolve ? new Color(.6f, 1, 1) : new Color(1, .8f, .3f), .11f, 65);
			}
			else if ((MoveId)effect.move == MoveId.RockRain)
			{
				duration = 1.9f;
				line = Line(new Color(1f, .45f, .18f), .09f, 65);
				pieces = new Transform[9];
				// Rock sizes grow from 0.45 for index 0 to 0.85 for index 8.
				for (int index = 0; index < pieces.Length; index++) pieces[index] = Piece(PrimitiveType.Cube, Vector3.one * (.45f + index * .05f), new Color(.45f, .36f, .3f));
			}
			else if (Rules.IsArea((MoveId)effect.move))
			{
				duration = 1.3f;
				var move = (MoveId)effect.move;
				var color = MoveColor(move);
				line = Line(color, .2f, 65);
				pieces = new Transform[18];
				// LeafStorm uses flat leaf-like cubes; other area moves use stretched spheres.
				for (int index = 0; index < pieces.Length; index++) pieces[index] = Piece(move == MoveId.LeafStorm ? PrimitiveType.Cube : PrimitiveType.Sphere,
					move == MoveId.LeafStorm ? new Vector3(.16f, .04f, .55f) : new Vector3(.25f, .55f, .25f), color);
			}
			else if (effect.move == (int)MoveId.Physical)
			{
				duration = .35f;
				line = Line(new Color(1, .92f, .77f), .11f, 3);
			}
			else
			{
				duration = .65f;
				var move = (MoveId)effect.move;
				var color = MoveColor(move);
				line = Line(color, .15f, 12);
				pieces = new Transform[6];
				for (int index = 0; index < pieces.Length; index++) pieces[index] = Piece(move == MoveId.Leaves ? PrimitiveType.Cube : PrimitiveType.Sphere, move == MoveId.Leaves ? new Vector3(.12f, .035f, .5f) : Vector3.one * .2f, color);
				// Doubles the spheres from 0.2 to 0.4.
				if (move == MoveId.FireBlast) foreach (var piece in pieces) piece.localScale *= 2;
			}
		}
		void Update()
		{
			if (effect == null) return;
			// amount is the fraction of the lifetime elapsed, running from 0 toward 1.
			float age = Time.time - born, amount = age / duration;
			// The end check comes before the animation, so the branches below only ever see amount
			// below 1.
			if (age >= duration) { Destroy(gameObject); return; }
			if (effect.kind == (int)EffectKind.Damage || effect.kind == (int)EffectKind.Heal)
			{
				// The number rises one unit per second and copies the camera's rotation so it
				// always faces the view.
				transform.position = effect.to + Vector3.up * age;
				if (Camera.main != null) transform.rotation = Camera.main.transform.rotation;
			}
			else if (effect.kind == 2 || effect.kind == (int)EffectKind.Revive)
			{
				// Kind 2 vanishes as soon as its source actor is gone or that actor's castUntil
				// has passed, whichever comes first.
				if (effect.kind == 2 && (!GameApp.Instance.actors.TryGetValue(effect.source, out var resurrector) || resurrector.State.Value.castUntil <= Rules.Now)) { Destroy(gameObject); return; }
				// The beam narrows to 30% of its start width by the end, for example from 1.2 to
				// 0.36 for Revive.
				float width = (effect.kind == (int)EffectKind.Revive ? 1.2f : .3f) * (1 - amount * .7f); line.startWidth = line.endWidth = width;
				for (int index = 0; index < pieces.Length; index++)
				{
					float phase = index * .9f + age * 3;
					// Each sparkle circles the target at radius 1 and climbs at 2 units per
					// second, wrapping back to the ground every 3 units.
					pieces[index].position = effect.to + new Vector3(Mathf.Sin(phase), Mathf.Repeat(index * .3f + age * 2, 3), Mathf.Cos(phase));
				}
			}
			else if (effect.kind == (int)EffectKind.LevelUp || effect.kind == (int)EffectKind.Evolve || effect.kind == (int)EffectKind.Status)
			{
				for (int point = 0; point < 65; point++)
				{
					// With 65 points at steps of PI/32, point 64 lands on 2PI, so the ring closes
					// on itself.
					float angle = point * Mathf.PI / 32;
					// The radius grows from 0.5 to 2.5 times max(1, scale), and the height follows
					// a sine that peaks at 2 halfway through the lifetime.
					line.SetPosition(point, effect.to + new Vector3(Mathf.Sin(angle) * (.5f + amount * 2) * Mathf.Max(1, effect.scale), .2f + Mathf.Sin(amount * Mathf.PI) * 2 * Mathf.Max(1, effect.scale), Mathf.Cos(angle) * (.5f + amount * 2) * Mathf.Max(1, effect.scale)));
				}
			}
			else if ((MoveId)effect.move == MoveId.RockRain)
			{
				// A fixed ground ring of radius 4 marks the impact area.
				for (int point = 0; point < 65; point++) { float angle = point * Mathf.PI / 32; line.SetPosition(point, effect.to + new Vector3(Mathf.Sin(angle) * 4, -.85f, Mathf.Cos(angle) * 4)); }
				for (int index = 0; index < pieces.Length; index++)
				{
					float angle = index * 2.4f;
					// Each rock waits 0.3 s, then falls from height 14 at 14 units per second,
					// staggered 0.2 lower per index, and stops at -0.5. For index 0 that means y
					// is 14 at age 0.3 and 0 at age 1.3. index % 3 spreads the rocks at horizontal
					// offsets of 0, 1 and 2.
					pieces[index].position = effect.to + new Vector3(Mathf.Cos(angle) * (index % 3), Mathf.Max(-.5f, 14 - (age - .3f) * 14 - index * .2f), Mathf.Sin(angle) * (index % 3));
					pieces[index].Rotate(new Vector3(160, 80, 120) * Time.deltaTime);
				}
			}
			else if (Rules.IsArea((MoveId)effect.move))
			{
				// The ring expands from 0.3 to 4 during the first 0.5 s, then holds, while its
				// width fades linearly to 0.
				float radius = Mathf.Lerp(.3f, 4, Mathf.Clamp01(age / .5f)); line.startWidth = line.endWidth = .22f * (1 - amount);
				for (int point = 0; point < 65; point++) { float angle = point * Mathf.PI / 32; line.SetPosition(point, effect.to + new Vector3(Mathf.Sin(angle) * radius, -.75f, Mathf.Cos(angle) * radius)); }
				// Pieces are spaced evenly around the ring and turn together at 2 radians per
				// second while bobbing.
				for (int index = 0; index < pieces.Length; index++) { float angle = index * Mathf.PI * 2 / pieces.Length + age * 2; pieces[index].position = effect.to + new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(index + age * 5) * .4f - .2f, Mathf.Sin(angle) * radius); pieces[index].Rotate(new Vector3(60, 240, 30) * Time.deltaTime); }
			}
			else if (effect.move == (int)MoveId.Physical)
			{
				// The physical hit is a static three-point slash through the target.
				line.SetPosition(0, effect.to + new Vector3(-.7f, .5f, 0)); line.SetPosition(1, effect.to); line.SetPosition(2, effect.to + new Vector3(.7f, -.4f, 0));
			}
			else
			{
				// The head reaches the target after 0.5 s. The tail below trails it by 0.16 s, and
				// the 12 points span tail to head with a small vertical wobble.
				var position = Vector3.Lerp(effect.from, effect.to, Mathf.Clamp01(age / .5f));
				for (int point = 0; point < 12; point++) { float step = point / 11f; line.SetPosition(point, Vector3.Lerp(position, Vector3.Lerp(effect.from, effect.to, Mathf.Clamp01((age - .16f) / .5f)), step) + Vector3.up * Mathf.Sin(step * 10 + age * 18) * .09f); }
				for (int index = 0; index < pieces.Length; index++) { float angle = index + age * 12; pieces[index].position = position + new Vector3(Mathf.Sin(angle), Mathf.Cos(angle), Mathf.Sin(angle * 2)) * .23f; pieces[index].Rotate(Vector3.up * Time.deltaTime * 300); }
			}
		}
		/// <summary>
		/// Fire moves are orange, water moves blue, Esna and Coraza pale cyan, leaf moves and Cure
		/// green, Confuse yellow; every other move is purple.
		/// </summary>
		static Color MoveColor(MoveId move) => move == MoveId.Fire || move == MoveId.FireBlast || move == MoveId.HeatWave ? new Color(1, .33f, .04f) : move == MoveId.Water || move == MoveId.WaterPulse || move == MoveId.Surf ? new Color(.15f, .67f, 1) : move == MoveId.Esna || move == MoveId.Coraza ? new Color(.7f, 1, 1) : move == MoveId.Leaves || move == MoveId.LeafStorm || move == MoveId.Cure ? new Color(.42f, 1, .3f) : move == MoveId.Confuse ? new Color(1, .85f, .1f) : new Color(.72f, .25f, 1);
	}
	// Ataques de boss: se dibujan y cierran en el mismo instante en cada cliente.
	public class BossBattleEffects : MonoBehaviour
	{
		EffectEvent effect; LineRenderer ring, beam; Transform[] particles; float born, duration, radius; Color color;
		/// <summary>
		/// Stores the until time of the last telegraph seen from each source, so the same warning
		/// arriving again does not draw a second ring.
		/// </summary>
		static readonly Dictionary<ulong, double> warnings = new Dictionary<ulong, double>();
		public static void Play(EffectEvent effect)
		{
			// The method is public, so it repeats the legendary check for calls that do not come
			// through BattleEffects.Play.
			if (LegendaryBattleEffects.Handles(effect)) { LegendaryBattleEffects.Play(effect); return; }
			var game = GameApp.Instance; if (game == null || game.IsProbe) return;
			// The same zone filter as BattleEffects, but with a 100-unit reach.
			var localPlayer = game.client?.Player; if (localPlayer == null || effect.zone != localPlayer.State.Value.zone || Vector3.Distance(localPlayer.transform.position, effect.to) > 100) return;
			if (effect.kind == (int)EffectKind.Telegraph)
			{
				// Only an exact repeat of the until value is skipped; a new warning from the same
				// source replaces the stored time.
				if (warnings.TryGetValue(effect.source, out var active) && active == effect.until) return;
				warnings[effect.source] = effect.until;
			}
			new GameObject(effect.kind == (int)EffectKind.Telegraph ? "Aviso de ataque" : "Impacto del boss").AddComponent<BossBattleEffects>().Initialize(effect);
		}
		/// <summary>
		/// Each line goes on its own child object, which lets one effect carry both a ring and a
		/// beam; shadows are off for effect geometry.
		/// </summary>
		public static LineRenderer Line(Transform parent, string name, Color color, float width, int points) { var holder = new GameObject(name); holder.transform.SetParent(parent, false); var result = holder.AddComponent<LineRenderer>(); result.sharedMaterial = GameApp.Instance.catalog.effectMaterial; result.startColor = result.endColor = color; result.startWidth = result.endWidth = width; result.positionCount = points; result.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; result.receiveShadows = false; return result; }
		public static Transform Piece(Transform parent, PrimitiveType shape, Vector3 size, Color color) { var result = GameObject.CreatePrimitive(shape); result.transform.SetParent(parent, false); result.transform.localScale = size; Destroy(result.GetComponent<Collider>()); var renderer = result.GetComponent<Renderer>(); renderer.sharedMaterial = GameApp.Instance.catalog.effectMaterial; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false; var block = new MaterialPropertyBlock(); block.SetColor("_Color", color); renderer.SetPropertyBlock(block); return result.transform; }
		void Initialize(EffectEvent data)
		{
			// The radius is amount / 100 but at least 0.8, so 350 gives 3.5 and 50 gives 0.8.
			effect = data; born = Time.time; var move = (MoveId)data.move; color = EnemyMoves.New(move) ? EnemyMoves.Color(move) : move == MoveId.RockRain ? new Color(1, .6f, .2f) : new Color(1, .3f, .1f); radius = Mathf.Max(.8f, data.amount / 100f);
			// A telegraph lives until the server time until. The 0.05 floor keeps the duration
			// positive for a warning that arrives late, since Update divides by it.
			duration = data.kind == (int)EffectKind.Telegraph ? Mathf.Max(.05f, (float)(data.until - Rules.Now)) : 1.3f;
			ring = Line(transform, "Radio del ataque", color, data.kind == (int)EffectKind.Telegraph ? .16f : .22f, 97);
			if (data.kind == (int)EffectKind.BossWave)
			{
				// A boss wave replaces the duration and radius and places a label 6 units above
				// the point, showing amount out of 4.
				duration = 2.5f; radius = 4; var label = new GameObject("Invocación"); label.transform.SetParent(transform, false);
				label.transform.position = data.to + Vector3.up * 6; var text = label.AddComponent<TextMesh>(); text.text = "INVOCACIÓN · " + data.amount + " / 4"; text.fontSize = 42; text.characterSize = .12f; text.anchor = TextAnchor.MiddleCenter; text.color = new Color(1, .7f, 1); label.AddComponent<WorldBillboard>();
			}
			else if (data.kind == (int)EffectKind.Telegraph) { }
			else
			{
				beam = Line(transform, "Energía", color, .2f, 25);
				// Wide attacks (radius above 1) get 18 larger particles; narrow ones get 8 smaller
				// particles.
				int pieceCount = radius > 1 ? 18 : 8;
				particles = new Transform[pieceCount];
				for (int index = 0; index < pieceCount; index++) particles[index] = Piece(transform,
					move == MoveId.IcicleRain || move == MoveId.IceBeam ? PrimitiveType.Cube : move == MoveId.Earthquake || move == MoveId.RockRain ? PrimitiveType.Cube : PrimitiveType.Sphere,
					move == MoveId.IcicleRain ? new Vector3(.22f, 1.8f, .22f) : Vector3.one * (radius > 1 ? .6f : .3f), color);
			}
		}
		void Update()
		{
			float age = Time.time - born, amount = age / duration;
			var game = GameApp.Instance; var localPlayer = game?.client?.Player;
			// Also removes the effect as soon as the local player leaves its zone.
			if (amount >= 1 || localPlayer == null || localPlayer.State.Value.zone != effect.zone) { Destroy(gameObject); return; }
			// El aviso es autosuficiente: si el servidor decide terminarlo antes por
			// perder al objetivo, el aviso desaparece sin depender de una limpieza posterior.
			if (effect.kind == (int)EffectKind.Telegraph && (!game.actors.TryGetValue(effect.source, out var source) || source.State.Value.Down || source.State.Value.attackUntil < effect.until - .01)) { Destroy(gameObject); return; }
			// A telegraph shows its full radius at once and pulses its alpha between 0.15 and
			// 0.95. An impact ring grows during the first third of its lifetime and fades out.
			float current = effect.kind == (int)EffectKind.Telegraph ? radius : radius * Mathf.Clamp01(amount * 3); ring.startColor = ring.endColor = new Color(color.r, color.g, color.b, effect.kind == (int)EffectKind.Telegraph ? .55f + .4f * Mathf.Sin(age * 14) : 1 - amount);
			// Angle steps of PI/48 over 97 points put point 96 at 2PI, closing the circle.
			for (int point = 0; point < 97; point++) { float angle = point * Mathf.PI / 48; ring.SetPosition(point, effect.to + new Vector3(Mathf.Cos(angle) * current, .09f, Mathf.Sin(angle) * current)); }
			// Telegraphs and waves have no particles or beam, so this return must come before the
			// loops that use them.
			if (effect.kind == (int)EffectKind.Telegraph || effect.kind == (int)EffectKind.BossWave) return;
			var move = (MoveId)effect.move; bool falls = move == MoveId.IcicleRain || move == MoveId.RockRain;
			for (int index = 0; index < particles.Length; index++)
			{
				// Steps of 2.4 radians, with a distance that grows with the square root of the
				// index fraction, spread the particles evenly over the disk.
				float angle = index * 2.4f, distance = radius * Mathf.Sqrt((index + .5f) / particles.Length);
				var target = effect.to + new Vector3(Mathf.Cos(angle) * distance, 0, Mathf.Sin(angle) * distance);
				// Falling moves drop from height 12 at 18 units per unit of progress, staggered
				// 0.23 per index, and settle at 0.15.
				if (falls) target.y += Mathf.Max(.15f, 12 - (amount * 18 + index * .23f));
				else if (EnemyMoves.Area(move) || Rules.IsArea(move))
					target = effect.to + new Vector3(Mathf.Cos(angle + age) * current, move == MoveId.Eruption ? Mathf.Sin(amount * Mathf.PI) * (2 + index % 4) : .2f + Mathf.Sin(amount * Mathf.PI) * 1.1f, Mathf.Sin(angle + age) * current);
				else target = Vector3.Lerp(effect.from, effect.to, Mathf.Clamp01(amount * 3)) + new Vector3(Mathf.Cos(angle + age * 10), Mathf.Sin(angle + age * 10), 0) * (.2f + amount * .4f);
				particles[index].position = target;
				if (move == MoveId.IcicleRain) particles[index].rotation = Quaternion.Euler(0, angle * Mathf.Rad2Deg, 20);
				else particles[index].Rotate(new Vector3(30, 100, 20) * Time.deltaTime);
			}
			// The beam is drawn only for single-target moves that neither fall nor cover an area.
			beam.enabled = !falls && !EnemyMoves.Area(move) && !Rules.IsArea(move);
			if (beam.enabled) for (int point = 0; point < 25; point++)
				{
					float step = point / 24f;
					var position = Vector3.Lerp(effect.from, effect.to, step);
					// PsychicWave and DarkPulse get a travelling wave of amplitude 0.4 along the
					// beam.
					if (move == MoveId.PsychicWave || move == MoveId.DarkPulse) position += Vector3.up * Mathf.Sin(step * 18 - age * 12) * .4f;
					beam.SetPosition(point, position);
				}
			// The beam width fades from 0.28 to 0 over the lifetime.
			if (beam != null) beam.startWidth = beam.endWidth = .28f * (1 - amount);
		}
	}
}
