/*
 * Runs the notification plug-in over data read from an XML file and prints one verdict for each
 * entry. Main deserializes a Host from the path in args[0] and loads its users and docs into
 * PrincipalCache and DocCache, keyed by EntityID. It also sets the session user on the calling
 * thread before it creates the plug-in. Each Notification supplies the arguments of one
 * IsNotificationAllowed call. An exception counts as that entry's verdict, so a failing entry does
 * not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;
using SelraNia.Plugins.Notification;
using SelraNia.Server.Interfaces;
using SelraNia.Server.Logic;

namespace NotificationHost
{
    public class Host
    {
        public long SessionUserID;
        public List<User> Users = new List<User>();
        public List<Doc> Docs = new List<Doc>();
        public List<Notification> Notifications = new List<Notification>();
    }

    public class Notification
    {
        public NotificationType Type;
        public bool ForDelegate;
        public bool DisableMeetingNotifications;
        public DistributionEventArgs Event;
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            Host host;
            using (var stream = File.OpenRead(args[0]))
            {
                host = (Host)new XmlSerializer(typeof(Host)).Deserialize(stream);
            }
            // The cast is needed because ToDictionary would otherwise infer Dictionary<long,
            // User>, which cannot be assigned to a dictionary of Principal. A repeated EntityID
            // makes ToDictionary throw.
            PrincipalCache.Principals = host.Users.ToDictionary(x => x.EntityID, x => (Principal)x);
            DocCache.Docs = host.Docs.ToDictionary(x => x.EntityID);
            CommonSessionInfo.SetThreadSession(new CommonSessionInfo { UserID = host.SessionUserID });

            using (var plugin = new NotificationPlugin())
            {
                Console.WriteLine($"HasExcludeList: {plugin.HasExcludeList}");
                foreach (var notification in host.Notifications)
                {
                    var distributionArgs = notification.Event;
                    string verdict;
                    try
                    {
                        verdict = plugin.IsNotificationAllowed(distributionArgs, notification.Type, notification.ForDelegate, notification.DisableMeetingNotifications) ? "allowed" : "not allowed";
                    }
                    catch (Exception ex)
                    {
                        verdict = $"error: {ex.GetType().Name}: {ex.Message}";
                    }
                    // A line reads, for example, "Email Doc 100 for 5: allowed".
                    Console.WriteLine($"{notification.Type} {distributionArgs.EntityType} {distributionArgs.EntityID} for {distributionArgs.PrincipalID}: {verdict}");
                }
            }
        }
    }
}
