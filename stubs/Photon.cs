// Stand-in for Photon PUN 2, not Photon: one client's view of a room with no network. The host sets
// the room and the local and master players; the server clock follows Unity's; SetCustomProperties
// merges, deletes keys set to null, and fails outside a room.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public sealed class Hashtable : Dictionary<object, object>
    {
        internal bool Merge(Hashtable changes)
        {
            if (!PhotonNetwork.InRoom) return false;
            foreach (var (key, value) in changes)
                if (value is null) Remove(key);
                else this[key] = value;
            return true;
        }
    }
}

namespace Photon.Realtime
{
    public sealed class Player(int actorNumber)
    {
        public int ActorNumber { get; } = actorNumber;
        public bool IsMasterClient => PhotonNetwork.MasterClient == this;
        public Hashtable CustomProperties { get; } = new();

        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, object webFlags = null) =>
            CustomProperties.Merge(propertiesToSet);
    }

    public sealed class Room(string name)
    {
        public string Name { get; } = name;
        public Hashtable CustomProperties { get; } = new();
        public bool SetCustomProperties(Hashtable propertiesToSet) => CustomProperties.Merge(propertiesToSet);
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static Room CurrentRoom { get; set; }
        public static bool InRoom => CurrentRoom != null;
        public static Player LocalPlayer { get; set; }
        public static Player MasterClient { get; set; }
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;
        public static int ServerTimestamp => (int)(UnityEngine.Time.unscaledTime * 1000f);
        public static double Time => (uint)ServerTimestamp / 1000.0;
    }

    public sealed class PhotonView : UnityEngine.MonoBehaviour
    {
        public Player Owner { get; set; }
    }
}
