/*
 * Holds a boss's data. BossTuning carries its editable stats and, through Validate, repairs them
 * against a fallback copy; BossDefinition fixes the species, elite, summon waves and move list at
 * construction.
 */
using System;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Chronicles
{
	[Serializable] public class BossTuning
	{
		public int zone, level;
		public float health, attack, special, defense, speed;
		public float physicalCooldown = 2.5f, specialCooldownMultiplier = 1f;
		/// <summary>
		/// Must run with a complete fallback, because any broken stat is replaced by the fallback's
		/// value.
		/// </summary>
		public void Validate(BossTuning fallback)
		{
			// The zone always comes from the fallback, so tuned data cannot move a boss to another
			// zone; level is clamped to the range 5 to 100.
			zone = fallback.zone;
			level = Mathf.Clamp(level, 5, 100);
			health = Positive(health, fallback.health, 10000000f);
			attack = Positive(attack, fallback.attack, 100000f);
			special = Positive(special, fallback.special, 100000f);
			defense = Positive(defense, fallback.defense, 100000f);
			speed = Positive(speed, fallback.speed, 10f);
			physicalCooldown = Positive(physicalCooldown, 2.5f, 30f);
			specialCooldownMultiplier = Positive(specialCooldownMultiplier, 1f, 10f);
		}
		/// <summary>
		/// A NaN, infinite, zero or negative value is replaced by the fallback without clamping;
		/// anything else is clamped to between 0.1 and max. For example, a speed of 25 becomes 10,
		/// and -3 becomes fallback.speed.
		/// </summary>
		static float Positive(float value, float fallback, float max) => float.IsNaN(value) || float.IsInfinity(value) || value <= 0 ? fallback : Mathf.Clamp(value, .1f, max);
	}
	public sealed class BossDefinition
	{
		public readonly int species, elite;
		public readonly int[][] waves;
		public readonly MoveId[] moves;
		/// <summary>
		/// The three given waves are followed by a fourth that holds only the elite species.
		/// </summary>
		public BossDefinition(int species, int elite, int[] first, int[] second, int[] third, params MoveId[] moves)
		{ this.species = species; this.elite = elite; waves = new[] { first, second, third, new[] { elite } }; this.moves = moves; }
	}
}
