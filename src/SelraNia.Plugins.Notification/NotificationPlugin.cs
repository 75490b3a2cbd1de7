/*
 * Decides whether a distribution event should produce an email, status or reminder notification.
 * The constructor loads every exclude-list row into memory once and notes whether any row sets
 * AllowNotifyOnlyUsers. The public entry point then dispatches by notification type to a per-type
 * check, and each check starts with the exclude-list test. The email and status checks then pick
 * the meeting or general option flags from a principal. They pass those flags to a relevance test
 * that matches the event type and document state against each set flag.
 */
using System;
using System.Data.Linq.Mapping;
using System.Diagnostics;
using SelraNia.Common.Config;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Plugins.Notification.DAL;
using SelraNia.Server.Interfaces;
using SelraNia.Server.Logic;
using System.Collections.Generic;
using System.Data.Linq;
using System.Linq;

namespace SelraNia.Plugins.Notification
{
	public class NotificationPlugin : INotificationPlugin
	{
	    /// <summary>
	    /// A document is excluded when any row matches its doc type or its custom template ID.
	    /// Dispose empties the list, after which HasExcludeList is false and every document passes
	    /// the exclude test.
	    /// </summary>
	    private readonly List<NotificationExcludeList> _excludeList;
	    /// <summary>
	    /// True only when at least one row has AllowNotifyOnlyUsers equal to true; rows with null
	    /// or false don't count.
	    /// </summary>
	    private readonly bool _allowNotifyOnlyUsers;

		public NotificationPlugin()
		{
		    _excludeList = new List<NotificationExcludeList>();
            // Must run before the next line, because that flag is computed from the loaded rows.
            LoadExcludeList(_excludeList);
            _allowNotifyOnlyUsers = _excludeList.Exists(x => x.AllowNotifyOnlyUsers == true);
		}

		public bool HasExcludeList
		{
		    [DebuggerNonUserCode]
		    get { return _excludeList.Count > 0; }
		}

        /// <summary>
        /// An unknown type throws rather than returning false, so a new NotificationType value
        /// needs its own case here.
        /// </summary>
        public virtual bool IsNotificationAllowed(DistributionEventArgs distributionArgs, NotificationType notificationType, bool forDelegate, bool disableMeetingNotifications)
        {
            switch (notificationType)
            {
                case NotificationType.Email:
                    return IsEmailNotificationAllowed(distributionArgs, forDelegate, disableMeetingNotifications);
                case NotificationType.Status:
                    return IsStatusNotificationAllowed(distributionArgs, forDelegate, disableMeetingNotifications);
                case NotificationType.Reminder:
                    return IsReminderNotificationAllowed(distributionArgs, forDelegate);

                default:
                    throw new NotImplementedException($"'{notificationType} isn't implemented.'");
            }
        }

        public void Dispose()
		{
            _excludeList.Clear();
        }

        protected virtual bool IsEmailNotificationAllowed(DistributionEventArgs distributionArgs, bool forDelegate, bool disableMeetingNotifications)
		{
            if (distributionArgs.EntityType != DistributionEntityTypeEnum.Doc)
            {
                throw new InvalidOperationException(distributionArgs.EntityType.ToString());
            }

            // Delegates never get email on this path, and the exclude test runs before any lookup
            // of principal -1.
            if (forDelegate || !IsNotificationAllowed(distributionArgs.PrincipalID, distributionArgs.EntityID))
			{
				return false;
			}

            CommonSessionInfo.GetThreadSession();
		    // The option flags come from principal -1, not from the event's principal; if that
		    // principal is missing, the method throws.
		    var emailnotificationUser = PrincipalCache.GetPrincipal(-1L);

            if (emailnotificationUser == null)
            {
                throw new Exception("User -1 doesn't exist.");
            }

            var doc = DocCache.GetDoc(distributionArgs.EntityID);
            // Meeting documents use DocumentsEmailNotificationOptions; all other document types
            // use EmailNotificationOptions.
            var options = (doc.DocType == DocTypeEnum.Meeting) ? emailnotificationUser.DocumentsEmailNotificationOptions : emailnotificationUser.EmailNotificationOptions;

			// Principal -1 must be a Service user with at least one option flag set before the
			// relevance test runs.
			return ((User)emailnotificationUser).UserType == UserTypesEnum.Service && options != EmailNotificationOptionsEnum.None
                && IsNotificationRelevant(options, distributionArgs, doc, disableMeetingNotifications);
		}

        protected virtual bool IsStatusNotificationAllowed(DistributionEventArgs distributionArgs, bool forDelegate, bool disableMeetingNotifications)
        {
            if (distributionArgs.EntityType != DistributionEntityTypeEnum.Doc)
            {
                throw new InvalidOperationException(distributionArgs.EntityType.ToString());
            }

            if (!IsNotificationAllowed(distributionArgs.PrincipalID, distributionArgs.EntityID))
            {
                return false;
            }

            var session = CommonSessionInfo.GetThreadSession();
            var user = PrincipalCache.GetPrincipal(distributionArgs.PrincipalID);

            // When the dashboard reports the principal changed after the cached Timestamp, the
            // principal is fetched again with the refresh argument, so the options reflect its
            // current settings.
            if (DashboardModal.Modal.IsPrincipalUpdated(distributionArgs.PrincipalID, user.Timestamp))
            {
                user = PrincipalCache.GetPrincipal(distributionArgs.PrincipalID, true);
            }
            var doc = DocCache.GetDoc(distributionArgs.EntityID);

            // For delegates, the flags are those the user keeps for the session's user, picked per
            // meeting or general document as in the email check.
            var options = (doc.DocType == DocTypeEnum.Meeting)
                ? forDelegate ? user.GetDelegateDocumentsEmailNotificationOptions(session.UserID) : user.DocumentsEmailNotificationOptions
                : forDelegate ? user.GetDelegateEmailNotificationOptions(session.UserID) : user.EmailNotificationOptions;
            if (((User)user).UserType == UserTypesEnum.Individual && options != EmailNotificationOptionsEnum.None)
            {
                // A delegate isn't notified when the user created the document themselves.
                if (forDelegate && user.EntityID == doc.ModifiedBy && distributionArgs.EventType == DistributionEventTypeEnum.Create)
                {
                    return false;
                }

                // When the user made the change themselves, they are notified only if a principal
                // with their own EntityID appears in their Delegates list.
                if (!forDelegate && user.EntityID == doc.ModifiedBy)
                {
                    Predicate<Principal> checkForDelegate = x => x.EntityID == doc.ModifiedBy;
                    if (!user.Delegates.Exists(checkForDelegate))
                    {
                        return false;
                    }
                }
                
                return IsNotificationRelevant(options, distributionArgs, doc, disableMeetingNotifications);
            }

            // Non-Individual users, and users whose option flags are None, get no status
            // notification.
            return false;
        }

        protected virtual bool IsReminderNotificationAllowed(DistributionEventArgs distributionArgs, bool forDelegate)
        {
            // Reminders apply only to Task and PollingTask entities and check no option flags,
            // only the exclude list.
            if (distributionArgs.EntityType != DistributionEntityTypeEnum.Task && distributionArgs.EntityType != DistributionEntityTypeEnum.PollingTask)
            {
                throw new InvalidOperationException(distributionArgs.EntityType.ToString());
            }

            return IsNotificationAllowed(distributionArgs.PrincipalID, distributionArgs.EntityID);
        }

        /// <summary>
        /// Returns true without any cache lookups when the list is empty.
        /// </summary>
        private bool IsNotificationAllowed(long principalID, long itemID)
		{
		    if (!HasExcludeList)
		    {
		        return true;
		    }

		    var princ = PrincipalCache.GetPrincipal(principalID);

		    // Service principals skip the exclusion only when some row enabled
		    // AllowNotifyOnlyUsers.
		    if (((User)princ).UserType == UserTypesEnum.Service && _allowNotifyOnlyUsers)
		    {
		        return true;
		    }

            var doc = DocCache.GetDoc(itemID);
            // A row matches on either column, so a row with both values set excludes documents
            // that match either one. For example, a row with DocType 3 excludes every document of
            // type 3, whatever its template.
            Predicate<NotificationExcludeList> checkForExclude = x => (x.DocType == (int)doc.DocType || x.TemplateID == doc.CustomTemplateID);
            return !_excludeList.Exists(checkForExclude);
        }

        /// <summary>
        /// Returns true at the first option flag whose condition holds. The originator and
        /// recipient/viewer branches are exclusive, and IsOriginator is tested first.
        /// </summary>
        private bool IsNotificationRelevant(EmailNotificationOptionsEnum options, DistributionEventArgs args, Doc doc, bool disableMeetingNotifications)
		{
            // With disableMeetingNotifications set, meetings notify only on Create events.
            if (disableMeetingNotifications && doc.DocType == DocTypeEnum.Meeting && args.EventType != DistributionEventTypeEnum.Create)
		    {
		        return false;
		    }

            if (doc.IsOriginator)
            {
                // A Complete event that leaves the status equal to PreviousStatus counts as a
                // rejection for the originator.
                if ((options & EmailNotificationOptionsEnum.OriginatorOnReject) != 0)
                {
                    if (args.EventType == DistributionEventTypeEnum.Complete
                        && doc.Status == args.PreviousStatus)
                    {
                        return true;
                    }
                }

                // Completion means a Complete or Update event that changed the status.
                if ((options & EmailNotificationOptionsEnum.OriginatorOnComplete) != 0)
                {
                    if (args.EventType == DistributionEventTypeEnum.Complete || args.EventType == DistributionEventTypeEnum.Update)
                    {
                        if (doc.Status != args.PreviousStatus)
                        {
                            return true;
                        }
                    }
                }

                // Progress means an update made by one of the document's recipients.
                if ((options & EmailNotificationOptionsEnum.OriginatorOnProgress) != 0)
                {
                    if (args.EventType == DistributionEventTypeEnum.Update
                        && Array.Exists(doc.Recipients, x => x == doc.ModifiedBy))
                    {
                        return true;
                    }
                }

                if ((options & EmailNotificationOptionsEnum.OriginatorOnFinalize) != 0)
                {
                    if (args.EventType == DistributionEventTypeEnum.Update
                        && doc.IsFinalized
                        && doc.Status != args.PreviousStatus)
                    {
                        return true;
                    }

                }

                // The comment window is one minute, which is 600,000,000 ticks. It matches a Note
                // by the event's creator whose TransactionID lies less than that before
                // EventTimestamp. For example, a timestamp of 1,000,000,000 minus a TransactionID
                // of 500,000,000 gives 500,000,000, which matches. A zero timestamp skips the
                // check.
                var timeBound = new TimeSpan(0, 1, 0);
                if ((options & EmailNotificationOptionsEnum.OriginatorOnCommentAdded) != 0
                    && args.EventTimestamp != 0
                    && (doc.Activities.Find(a => a.ActivityType == ActivityTypeEnum.Note
                                                                 && args.EventTimestamp - a.TransactionID < timeBound.Ticks
                                                                 && a.CreatedBy == args.CreateBy) != null
                        ))
                {
                    return true;
                }
            }
            else if (doc.IsRecipient || (doc.IsViewer && (options & EmailNotificationOptionsEnum.ViewerSettings) != 0))
            {
                if ((options & EmailNotificationOptionsEnum.RecipientOnStart) != 0)
                {
                    if (args.EventType == DistributionEventTypeEnum.Create)
                    {
                        return true;
                    }

                }

                // Reject and complete are told apart by whether the modifier is the document's
                // From principal.
                if ((options & EmailNotificationOptionsEnum.RecipientOnReject) != 0)
                {
                    if (args.EventType == DistributionEventTypeEnum.Complete || args.EventType == DistributionEventTypeEnum.Update)
                    {
                        if (doc.ModifiedBy == doc.From)
                        {
                            return true;
                        }
                    }
                }

                if ((options & EmailNotificationOptionsEnum.RecipientOnComplete) != 0)
                {
                    if (args.EventType == DistributionEventTypeEnum.Complete || args.EventType == DistributionEventTypeEnum.Update)
                    {
                        if (doc.ModifiedBy != doc.From)
                        {
                            return true;
                        }
                    }
                }

                // The same update-by-recipient rule applies as in the originator branch.
                if ((options & EmailNotificationOptionsEnum.RecipientOnProgress) != 0)
                {
                    if (args.EventType == DistributionEventTypeEnum.Update
                        && Array.Exists(doc.Recipients, x => x == doc.ModifiedBy))
                    {
                        return true;
                    }
                }

                // Finalize needs an Update that changed the status of a finalized document.
                if ((options & EmailNotificationOptionsEnum.RecipientOnFinalize) != 0)
                {
                    if (args.EventType == DistributionEventTypeEnum.Update
                        && doc.IsFinalized
                        && doc.Status != args.PreviousStatus)
                    {
                        return true;
                    }

                }

                // A Complete event that leaves the document Approved also counts when the
                // RecipientOnComplete flag is set.
                if ((options & EmailNotificationOptionsEnum.RecipientOnComplete) != 0)
                {
                    if (args.EventType == DistributionEventTypeEnum.Complete
                        && doc.Status == StatusEnum.Approved)
                    {
                        return true;
                    }
                }

                // The one-minute Note window here works as in the originator branch, but it is
                // gated by RecipientOnCommentAdded.
                var timeBound = new TimeSpan(0, 1, 0);
                if ((options & EmailNotificationOptionsEnum.RecipientOnCommentAdded) != 0
                    && args.EventTimestamp != 0
                    && (doc.Activities.Find(a => a.ActivityType == ActivityTypeEnum.Note
                                                                 && args.EventTimestamp - a.TransactionID < timeBound.Ticks
                                                                 && a.CreatedBy == args.CreateBy) != null
                        ))
                {
                    return true;
                }
            }

            return false;
		}

	    /// <summary>
	    /// Reads every row of table T through a new SelraNiaData context. Enumeration finishes
	    /// inside the using block, so all rows are in the list before the context is disposed.
	    /// </summary>
	    private void LoadExcludeList<T>(List<T> list) where T: class
		{
            _excludeList.Clear();
		    using (var connection = new SelraNiaData())
            {
                foreach (var item in connection.GetTable<T>())
                {
                    list.Add(item);
                }
            }
		}

        /// <summary>
        /// True when the previous status was Undefined and the cached document is now Draft.
        /// </summary>
        private bool IsNewMeeting(DistributionEventArgs args)
        {
            return args.PreviousStatus == StatusEnum.Undefined && DocCache.GetDoc(args.EntityID).Status == StatusEnum.Draft;
        }

        /// <summary>
        /// True when the previous status was Undefined and the cached document is now Approved.
        /// </summary>
        private bool IsNewDecision(DistributionEventArgs args)
        {
            return args.PreviousStatus == StatusEnum.Undefined && DocCache.GetDoc(args.EntityID).Status == StatusEnum.Approved;
        }
    }
}
