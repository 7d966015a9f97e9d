/*
 * Holds the data and rules for three added party moves. A fixed skill table is indexed by each
 * move's offset from AutoLazarus, with a learn-level rule and a party-aura test. The AutoLazarus
 * blessing is applied by Bless, which stores an expiry and heal fraction in the actor's statuses.
 * AutoRevive later reads those fields to raise a downed player, consuming the blessing.
 */
using System;
using UnityEngine;

namespace Chronicles
{
    public static class SupportExpansion
    {
        /// <summary>
        /// The entry order must follow MoveId from AutoLazarus upward, because Get indexes by that
        /// offset.
        /// </summary>
        public static readonly PartySkill[] Skills = new[]
        {
            new PartySkill("AutoLázaro", "auto_lazarus", 0, 20, 40, 12, "Bendice a un aliado vivo o a ti durante 10 min. Al caer revive una vez con 35 % de PS y sin estados perjudiciales. El tiempo sigue pasando desconectado.", false, false),
            new PartySkill("Revitalia++", "revitalia_plus_plus", 0, 15, 45, 20, "Tú y aliados a 20 m: recuperáis 15 % de PS máximos cada 2 s durante 12 s. Comparte efecto con Revitalia; prevalece la más potente.", false, false),
            new PartySkill("Rayo Solar", "solar_beam", 2.5f, 6, 30, 24, "Haz solar penetrante de 24 m y 3 m de ancho. Daño de 250 % del Especial; ignora 20 % de Defensa. Preparación: 0,5 s.", false, false)
        };

        public static bool New(MoveId move) { return (int)move >= (int)MoveId.AutoLazarus && (int)move < Rules.MoveCount; }
        /// <summary>
        /// Valid only for moves where New is true; otherwise the index falls outside the table.
        /// </summary>
        public static PartySkill Get(MoveId move) { return Skills[(int)move - (int)MoveId.AutoLazarus]; }
        public static int LearnLevel(int starter, MoveId move)
        {
            // int.MaxValue is a level no character reaches, so these moves stay unlearned.
            if (starter != 1) return int.MaxValue;
            switch (move) { case MoveId.SolarBeam: return 40; case MoveId.RevitaliaPlusPlus: return 48; case MoveId.AutoLazarus: return 60; default: return int.MaxValue; }
        }
        public static bool PartyAura(MoveId move) { return move == MoveId.Coraza || move == MoveId.Revitalia || move == MoveId.RevitaliaPlusPlus; }
        public static bool Bless(ref ActorState state, double now, float scale)
        {
            // Heal spans 0.35–0.7: scale 1.5 gives 0.525.
            if (state.Down) return false; float heal = .35f * Mathf.Clamp(scale, 1, 2);
            // An active, stronger blessing is kept rather than overwritten, so the stored heal
            // never drops while it lasts.
            if (state.statuses.autoLazarus > now && state.statuses.autoLazarusHeal > heal) return false;
            // Expiry only extends and uses the unclamped scale: scale 1 grants 600 s.
            state.statuses.autoLazarus = Math.Max(state.statuses.autoLazarus, now + 600 * scale); state.statuses.autoLazarusHeal = heal; return true;
        }
        public static bool AutoRevive(ref ActorState state, double now)
        {
            if (!state.Player || state.hp > 0 || state.statuses.autoLazarus <= now) return false;
            // Replacing the statuses also resets the blessing, so each blessing revives once.
            float heal = Mathf.Clamp(state.statuses.autoLazarusHeal, .35f, .7f); state.statuses = new CombatStatuses(); state.ClearHarmful(); state.hp = state.maxHp * heal; state.downUntil = state.defeatedAt = state.returnUntil = state.attackUntil = state.castUntil = state.revitaliaUntil = 0; state.revitaliaPercent = 0; state.animation = 0; RevivalProtection.Grant(ref state, now); return true;
        }
    }
}
