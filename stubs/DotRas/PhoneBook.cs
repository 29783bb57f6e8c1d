// Stand-in for DotRas's phone book types (see Connections.cs): the entries of each phone book path
// are kept in this process for as long as it runs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace DotRas
{
    /// <summary>
    /// Phone books live in memory, one entry list per path, for as long as the process runs,
    /// instead of being read from and written to a phone book file as in DotRas; CreateVpnEntry
    /// drops its strategy and device, and GetDeviceByName ignores deviceType, which DotRas uses to
    /// filter devices.
    /// </summary>
    public enum RasVpnStrategy { Default, PptpOnly, L2tpOnly, IkeV2Only }

    public enum RasPreSharedKey { Client }

    public static class RasDeviceType
    {
        public const string Vpn = "vpn";
    }

    /// <summary>
    /// The VPN devices that Windows installs, one a protocol.
    /// </summary>
    public class RasDevice
    {
        private static readonly RasDevice[] devices = { new RasDevice { Name = "WAN Miniport (IKEv2)" }, new RasDevice { Name = "WAN Miniport (L2TP)" }, new RasDevice { Name = "WAN Miniport (PPTP)" } };

        public string Name { get; private set; }

        /// <summary>
        /// The first device whose name holds name, or null.
        /// </summary>
        public static RasDevice GetDeviceByName(string name, string deviceType)
        {
            return devices.FirstOrDefault(device => device.Name.Contains(name));
        }
    }

    public class RasEntryOptions
    {
        public bool UsePreSharedKey { get; set; }
    }

    public class RasEntry
    {
        public string Name { get; private set; }
        public string PhoneNumber { get; private set; }
        public RasEntryOptions Options { get; } = new RasEntryOptions();
        internal string preSharedKey;

        public static RasEntry CreateVpnEntry(string name, string phoneNumber, RasVpnStrategy vpnStrategy, RasDevice device)
        {
            return new RasEntry { Name = name, PhoneNumber = phoneNumber };
        }

        public bool UpdateCredentials(RasPreSharedKey key, string value)
        {
            preSharedKey = value;
            return true;
        }
    }

    public class RasEntryCollection : Collection<RasEntry>
    {
        public bool Contains(string name)
        {
            return this.Any(entry => entry.Name == name);
        }

        public bool Remove(string name)
        {
            return Remove(this.FirstOrDefault(entry => entry.Name == name));
        }
    }

    public class RasPhoneBook : IDisposable
    {
        private static readonly Dictionary<string, RasEntryCollection> books = new Dictionary<string, RasEntryCollection>();

        public RasEntryCollection Entries { get; private set; }

        public void Open(string phoneBookPath)
        {
            lock (books)
            {
                if (!books.ContainsKey(phoneBookPath))
                {
                    books[phoneBookPath] = new RasEntryCollection();
                }
                Entries = books[phoneBookPath];
            }
        }

        public void Dispose()
        {
        }
    }
}
