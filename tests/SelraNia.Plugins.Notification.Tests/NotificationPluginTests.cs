/*
 * Checks NotificationPlugin.IsNotificationAllowed against recipient user 5, service user -1 and
 * document 100, which each case may alter before it asks for a verdict. xUnit builds a new class
 * instance for every case, so the constructor reinstalls fresh objects in the static caches and
 * sets session user 5 on the current thread. Each verdict comes from a new plug-in, created after
 * CreatePlugin rebuilds the NotificationExcludeList table, so exclude rows never carry over
 * between cases. Parallel runs are disabled because the caches and that table are shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SelraNia.Common.Config;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;
using SelraNia.Server.Interfaces;
using SelraNia.Server.Logic;
using Xunit;
using static SelraNia.Common.Types.DistributionEntityTypeEnum;
using static SelraNia.Common.Types.DistributionEventTypeEnum;
using static SelraNia.Common.Types.DocTypeEnum;
using static SelraNia.Common.Types.EmailNotificationOptionsEnum;
using static SelraNia.Common.Types.NotificationType;
using static SelraNia.Common.Types.StatusEnum;
using static SelraNia.Common.Types.UserTypesEnum;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelraNia.Plugins.Notification.Tests
{
    public class NotificationPluginTests
    {
        /// <summary>
        /// The email cases vary this user's options, not user 5's. On its own, RecipientOnStart
        /// lets the default Create event on a recipient document through.
        /// </summary>
        private readonly User _service = new User { EntityID = -1, UserType = Service, EmailNotificationOptions = RecipientOnStart };
        private readonly User _user = new User { EntityID = 5, EmailNotificationOptions = RecipientOnStart };
        private readonly Doc _doc = new Doc { EntityID = 100, IsRecipient = true, From = 3, ModifiedBy = 3, CustomTemplateID = 9, Recipients = new long[] { 5 } };
        /// <summary>
        /// EntityType and EventType keep their defaults, Doc and Create, unless a case sets them.
        /// </summary>
        private readonly DistributionEventArgs _args = new DistributionEventArgs { PrincipalID = 5, EntityID = 100 };

        /// <summary>
        /// Setting Principals through its setter also clears the stub's GetPrincipal cache left
        /// over from an earlier case.
        /// </summary>
        public NotificationPluginTests()
        {
            PrincipalCache.Principals = new Dictionary<long, Principal> { { -1, _service }, { 5, _user } };
            DocCache.Docs = new Dictionary<long, Doc> { { 100, _doc } };
            CommonSessionInfo.SetThreadSession(new CommonSessionInfo { UserID = 5 });
        }

        /// <summary>
        /// Each row is an SQL value list in the table's column order, appended as text to one batch
        /// that drops the table and recreates it from NotificationExcludeList.sql in the working
        /// directory. The plug-in is created only after the batch has run, because the first test
        /// expects it to report the list right after construction.
        /// </summary>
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

        /// <summary>
        /// Because excludeRows follows two optional parameters, a caller that passes rows must also
        /// pass forDelegate and disableMeetingNotifications.
        /// </summary>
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
            // This plug-in is not in a using block, because HasExcludeList is read again after
            // Dispose.
            var plugin = CreatePlugin("0, NULL, 1");

            Assert.True(plugin.HasExcludeList);
            Assert.False(plugin.IsNotificationAllowed(_args, Email, false, false));
            Assert.False(plugin.IsNotificationAllowed(_args, Status, false, false));
            plugin.Dispose();
            Assert.False(plugin.HasExcludeList);
        }

        [Fact]
        public void EmailIsAllowedForARecipientOnStart()
        {
            Assert.True(IsAllowed(Email));
        }

        [Fact]
        public void StatusIsAllowedForARecipientOnStart()
        {
            Assert.True(IsAllowed(Status));
        }

        /// <summary>
        /// For example, the row NULL, 9, NULL refuses the polling task for user 5. For user -1 on a
        /// task, the row 0, NULL, NULL refuses while 0, NULL, 1 does not.
        /// </summary>
        [Theory]
        [InlineData(Task, 5, true)]
        [InlineData(PollingTask, 5, true)]
        [InlineData(PollingTask, 5, false, "NULL, 9, NULL")]
        [InlineData(Task, -1, true, "0, NULL, 1")]
        [InlineData(Task, -1, false, "0, NULL, NULL")]
        public void ReminderIsAllowedUnlessExcluded(DistributionEntityTypeEnum entityType, long principalID, bool expected, params string[] excludeRows)
        {
            _args.EntityType = entityType;
            _args.PrincipalID = principalID;

            Assert.Equal(expected, IsAllowed(Reminder, false, false, excludeRows));
        }

        /// <summary>
        /// Each row sets one role and one option flag on user -1. The document is finalized and
        /// holds one activity, and the event time is one minute in ticks, 600,000,000. The last two
        /// rows show that a viewer needs ViewerSettings beside RecipientOnStart.
        /// </summary>
        [Theory]
        [InlineData("O", OriginatorOnReject, Complete, Undefined, 3, true)]
        [InlineData("O", OriginatorOnComplete, Update, Approved, 3, true)]
        [InlineData("O", OriginatorOnProgress, Update, Undefined, 5, true)]
        [InlineData("O", OriginatorOnFinalize, Update, Approved, 3, true)]
        [InlineData("O", OriginatorOnCommentAdded, Create, Undefined, 3, true)]
        [InlineData("R", RecipientOnReject, Update, Undefined, 3, true)]
        [InlineData("R", RecipientOnComplete, Update, Undefined, 5, true)]
        [InlineData("R", RecipientOnComplete, Complete, Approved, 3, true)]
        [InlineData("R", RecipientOnProgress, Update, Undefined, 5, true)]
        [InlineData("R", RecipientOnFinalize, Update, Approved, 3, true)]
        [InlineData("R", RecipientOnCommentAdded, Create, Undefined, 3, true)]
        [InlineData("V", ViewerSettings | RecipientOnStart, Create, Undefined, 3, true)]
        [InlineData("V", RecipientOnStart, Create, Undefined, 3, false)]
        public void EmailIsRelevantByRoleAndOptions(string role, EmailNotificationOptionsEnum options, DistributionEventTypeEnum eventType, StatusEnum status, long modifiedBy, bool expected)
        {
            _doc.IsOriginator = role == "O";
            _doc.IsRecipient = role == "R";
            _doc.IsViewer = role == "V";
            _doc.IsFinalized = true;
            _doc.Status = status;
            _doc.ModifiedBy = modifiedBy;
            _doc.Activities.Add(new Activity { TransactionID = 1 });
            _args.EventTimestamp = TimeSpan.TicksPerMinute;
            _args.EventType = eventType;
            _service.EmailNotificationOptions = options;

            Assert.Equal(expected, IsAllowed(Email));
        }

        /// <summary>
        /// User -1 has no general options, only the documents options RecipientOnStart and
        /// RecipientOnReject. Only the first row is allowed: a Create with meeting notifications
        /// disabled and not for a delegate.
        /// </summary>
        [Theory]
        [InlineData(false, true, Create, true)]
        [InlineData(false, true, Update, false)]
        [InlineData(true, false, Create, false)]
        public void EmailOfAMeetingTakesTheDocumentsOptionsOfUserMinusOne(bool forDelegate, bool disableMeetingNotifications, DistributionEventTypeEnum eventType, bool expected)
        {
            _doc.DocType = Meeting;
            _service.EmailNotificationOptions = None;
            _service.DocumentsEmailNotificationOptions = RecipientOnStart | RecipientOnReject;
            _args.EventType = eventType;

            Assert.Equal(expected, IsAllowed(Email, forDelegate, disableMeetingNotifications));
        }

        /// <summary>
        /// Session user 7 is neither modifier, and user 5 gets one delegate whose documents options
        /// hold RecipientOnStart. Rows 5 and 6 differ only in the delegate's ID: a document
        /// modified by 5 is allowed when the delegate is 5 and refused when it is 7.
        /// </summary>
        [Theory]
        [InlineData(Meeting, false, 3, 7, Individual, false)]
        [InlineData(Meeting, true, 3, 7, Individual, true)]
        [InlineData(Document, true, 3, 7, Individual, false)]
        [InlineData(Meeting, true, 5, 7, Individual, false)]
        [InlineData(Document, false, 5, 7, Individual, false)]
        [InlineData(Document, false, 5, 5, Individual, true)]
        [InlineData(Document, false, 3, 7, Service, false)]
        public void StatusTakesTheOptionsOfTheUserOrItsDelegate(DocTypeEnum docType, bool forDelegate, long modifiedBy, long delegateID, UserTypesEnum userType, bool expected)
        {
            _doc.DocType = docType;
            _doc.ModifiedBy = modifiedBy;
            _user.UserType = userType;
            _user.Delegates.Add(new Principal { EntityID = delegateID, DocumentsEmailNotificationOptions = RecipientOnStart });
            CommonSessionInfo.SetThreadSession(new CommonSessionInfo { UserID = 7 });

            Assert.Equal(expected, IsAllowed(Status, forDelegate));
        }

        [Fact]
        public void StatusReadsAgainAPrincipalThatTheDashboardSaysIsUpdated()
        {
            _user.EmailNotificationOptions = None;
            Assert.False(IsAllowed(Status));

            // Writing through the indexer skips the Principals setter, so the stub's GetPrincipal
            // cache keeps the old user 5 (timestamp 0) if it was read. The stub DashboardModal
            // reports user 5 as updated because the stored timestamp 1 differs.
            PrincipalCache.Principals[5] = new User { EntityID = 5, Timestamp = 1, EmailNotificationOptions = RecipientOnStart };
            Assert.True(IsAllowed(Status));
        }

        [Fact]
        public void EmailNeedsUserMinusOneAsAService()
        {
            _service.UserType = Individual;
            Assert.False(IsAllowed(Email));

            // With user -1 gone, the test expects exactly System.Exception, since Assert.Throws<T>
            // fails on a derived type.
            PrincipalCache.Principals = new Dictionary<long, Principal> { { 5, _user } };

            Assert.Throws<Exception>(() => IsAllowed(Email));
        }

        /// <summary>
        /// Each entity type is refused with InvalidOperationException for a notification type it
        /// does not fit. The value 3 lies past Reminder, the last defined NotificationType.
        /// </summary>
        [Theory]
        [InlineData(Email, Task, typeof(InvalidOperationException))]
        [InlineData(Status, PollingTask, typeof(InvalidOperationException))]
        [InlineData(Reminder, DistributionEntityTypeEnum.Doc, typeof(InvalidOperationException))]
        [InlineData((NotificationType)3, DistributionEntityTypeEnum.Doc, typeof(NotImplementedException))]
        public void AWrongEntityOrNotificationTypeThrows(NotificationType type, DistributionEntityTypeEnum entityType, Type exceptionType)
        {
            _args.EntityType = entityType;

            Assert.Throws(exceptionType, () => IsAllowed(type));
        }
    }
}
