// Stand-in for DotRas, the .NET wrapper of Windows' Remote Access Service (RAS), which is a
// Windows component and not served here. It holds only the members gardaNix calls. A dial makes an
// active connection in this process and raises Connected on every watcher; a hang-up ends it and
// raises Disconnected. No tunnel is built.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;

namespace DotRas
{
    public class RasConnection
    {
        private static readonly List<RasConnection> active = new List<RasConnection>();

        public string EntryName { get; private set; }

        public static ReadOnlyCollection<RasConnection> GetActiveConnections()
        {
            lock (active)
            {
                return active.ToList().AsReadOnly();
            }
        }

        internal static void open(string entryName)
        {
            RasConnection connection = new RasConnection { EntryName = entryName };
            lock (active)
            {
                active.Add(connection);
            }
            RasConnectionWatcher.raise(connection, true);
        }

        public void HangUp()
        {
            lock (active)
            {
                if (!active.Remove(this))
                {
                    return;
                }
            }
            RasConnectionWatcher.raise(this, false);
        }
    }

    public class RasConnectionEventArgs : EventArgs
    {
        public RasConnectionEventArgs(RasConnection connection)
        {
            Connection = connection;
        }

        public RasConnection Connection { get; }
    }

    public class RasConnectionWatcher
    {
        private static readonly List<RasConnectionWatcher> watchers = new List<RasConnectionWatcher>();

        public event EventHandler<RasConnectionEventArgs> Connected;
        public event EventHandler<RasConnectionEventArgs> Disconnected;
        public bool EnableRaisingEvents { get; set; }
        public ISynchronizeInvoke SynchronizingObject { get; set; }

        public RasConnectionWatcher()
        {
            lock (watchers)
            {
                watchers.Add(this);
            }
        }

        internal static void raise(RasConnection connection, bool connected)
        {
            RasConnectionWatcher[] all;
            lock (watchers)
            {
                all = watchers.ToArray();
            }
            foreach (RasConnectionWatcher watcher in all.Where(w => w.EnableRaisingEvents))
            {
                EventHandler<RasConnectionEventArgs> handler = connected ? watcher.Connected : watcher.Disconnected;
                if (handler == null)
                {
                    continue;
                }
                object[] args = { watcher, new RasConnectionEventArgs(connection) };
                if (watcher.SynchronizingObject != null)
                {
                    watcher.SynchronizingObject.BeginInvoke(handler, args);
                }
                else
                {
                    handler.DynamicInvoke(args);
                }
            }
        }
    }

    public class RasDialer
    {
        public string EntryName { get; set; }
        public string PhoneBookPath { get; set; }
        public NetworkCredential Credentials { get; set; }

        /// <summary>
        /// Dials an entry of the phone book; an entry that is not there is refused, as RAS does.
        /// </summary>
        public void Dial()
        {
            using (RasPhoneBook book = new RasPhoneBook())
            {
                book.Open(PhoneBookPath);
                if (!book.Entries.Contains(EntryName))
                {
                    throw new InvalidOperationException("The phone book entry " + EntryName + " does not exist.");
                }
            }
            RasConnection.open(EntryName);
        }
    }
}
