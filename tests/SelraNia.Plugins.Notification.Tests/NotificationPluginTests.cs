using System.Collections.Generic;
using System.IO;
using SelraNia.Common.Config;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;
using SelraNia.Server.Interfaces;
using SelraNia.Server.Logic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelraNia.Plugins.Notification.Tests
{
    public class NotificationPluginTests
    {
        private readonly User _service = new User { EntityID = -1, UserType = UserTypesEnum.Service, EmailNotificationOptions = EmailNotificationOptionsEnum.RecipientOnStart };
        private readonly User _user = new User { EntityID = 5, EmailNotificationOptions = EmailNotificationOptionsEnum.RecipientOnStart };
        private readonly Doc _doc = new Doc { EntityID = 100, IsRecipient = true, From = 3, ModifiedBy = 3, Recipients = new long[] { 5 } };
        private readonly DistributionEventArgs _args = new DistributionEventArgs { PrincipalID = 5, EntityID = 100 };

        public NotificationPluginTests()
        {
            PrincipalCache.Principals = new Dictionary<long, Principal> { { -1, _service }, { 5, _user } };
            DocCache.Docs = new Dictionary<long, Doc> { { 100, _doc } };
            CommonSessionInfo.SetThreadSession(new CommonSessionInfo { UserID = 5 });
        }

        private static NotificationPlugin CreatePlugin(params string[] excludeRows)
        {
            using (var connection = GlobalSettings.DBS.SelraNia)
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = "DROP TABLE IF EXISTS NotificationExcludeList;" + File.ReadAllText("NotificationExcludeList.sql");
                foreach (var row in excludeRows)
                {
                    command.CommandText += $"INSERT INTO NotificationExcludeList VALUES ({row});";
                }
                command.ExecuteNonQuery();
            }
            return new NotificationPlugin();
        }

        private bool IsAllowed(NotificationType type, bool forDelegate = false, bool disableMeetingNotifications = false, params string[] excludeRows)
        {
            using (var plugin = CreatePlugin(excludeRows))
            {
                return plugin.IsNotificationAllowed(_args, type, forDelegate, disableMeetingNotifications);
            }
        }

        [Fact]
        public void LoadsTheExcludeListFromTheDatabaseUntilDisposed()
        {
            var plugin = CreatePlugin("0, NULL, NULL");

            Assert.True(plugin.HasExcludeList);
            Assert.False(plugin.IsNotificationAllowed(_args, NotificationType.Email, false, false));
            plugin.Dispose();
            Assert.False(plugin.HasExcludeList);
        }

        [Fact]
        public void EmailIsAllowedForARecipientOnStart()
        {
            Assert.True(IsAllowed(NotificationType.Email));
        }

        [Fact]
        public void StatusIsAllowedForARecipientOnStart()
        {
            Assert.True(IsAllowed(NotificationType.Status));
        }

        [Theory]
        [InlineData(DistributionEntityTypeEnum.Task, 5, true)]
        public void ReminderIsAllowedUnlessExcluded(DistributionEntityTypeEnum entityType, long principalID, bool expected, params string[] excludeRows)
        {
            _args.EntityType = entityType;
            _args.PrincipalID = principalID;

            Assert.Equal(expected, IsAllowed(NotificationType.Reminder, false, false, excludeRows));
        }
    }
}
