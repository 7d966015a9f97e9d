/*
 * Gives a player a two-second guard after respawning, stored as an expiry time; Active holds only
 * while that player is standing.
 */
using UnityEngine;

namespace Chronicles
{
    // Protección tras reaparición: evita repetir una caída inmediata.
    public static class RevivalProtection
    {
        public const double Seconds = 2;

        public static bool Active(ActorState state, double now) =>
            state.Player && !state.Down && state.statuses.reviveGuard > now;

        public static void Grant(ref ActorState state, double now) =>
            state.statuses.reviveGuard = now + Seconds;
    }
}
