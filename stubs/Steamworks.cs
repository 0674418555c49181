/*
 * Stand-in for the Steamworks library (Steamworks, Steamworks.Data), not its code: a lobby id and the lobby's
 * joinable flag, kept per lobby id so that every copy of a Lobby value sees what another copy set.
 */
using System.Collections.Generic;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        private static readonly Dictionary<ulong, bool> joinable = new Dictionary<ulong, bool>();

        public Lobby(ulong id) { Id = new SteamId { Value = id }; }
        public SteamId Id { get; }
        public bool Joinable => joinable.TryGetValue(Id.Value, out bool open) && open;

        public bool SetJoinable(bool b)
        {
            joinable[Id.Value] = b;
            return true;
        }
    }
}
