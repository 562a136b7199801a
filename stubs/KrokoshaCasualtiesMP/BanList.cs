// Stand-in for the multiplayer mod's ban list: the players a host keeps out, by Steam id or IP.
using System.Collections.Generic;

namespace KrokoshaCasualtiesMP
{
    public class BanList
    {
        /// <summary>There once this process has hosted a session.</summary>
        public static BanList Instance;

        private readonly List<BanEntry> entries = new List<BanEntry>();

        public static List<BanEntry> Entries => Instance?.entries;

        public static void Add(string ip, string name, ulong steamid) => Instance.entries.Add(new BanEntry { ip = ip, name = name, steamid = steamid });

        public static bool RemoveBySteamId(ulong steamid) => Instance.entries.RemoveAll(e => e.steamid == steamid) > 0;

        public static bool Remove(BanEntry entry) => Instance.entries.Remove(entry);

        internal static bool IsBanned(ulong steamid) => Instance != null && steamid != 0 && Instance.entries.Exists(e => e.steamid == steamid);

        public class BanEntry
        {
            public string ip;
            public string name;
            public ulong steamid;

            /// <summary>"NULL" stands for no IP.</summary>
            public bool HasIP() => !string.IsNullOrEmpty(ip) && ip != "NULL";

            public override string ToString() =>
                (steamid != 0 ? "SteamID:" + steamid + "  " : "") + (HasIP() ? "IP:" + ip + "  " : "") + "Name:" + name;
        }
    }
}
