/*
 * Serializable snapshot of server availability, player counts, port and protocol, with defaults
 * for the API version and the display name.
 */
using System;

namespace Chronicles
{
    /// Estado publicado por el servidor.
    [Serializable]
    public sealed class PublicServerStatus
    {
        public int apiVersion = 1;
        public bool online;
        public bool acceptingPlayers;
        public int playersOnline;
        public int playersInWorld;
        public int maxPlayers;
        public int gamePort;
        public uint protocol;
        public long uptimeSeconds;
        public string updatedAt;
        public string serverName = "Pokémon Chronicles";
    }
}
