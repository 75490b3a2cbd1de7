// Stands in for the SelraNia server (SelraNia.Common.Entities): only what the notification plug-in uses.
using System.Collections.Generic;
using SelraNia.Common.Types;

namespace SelraNia.Common.Entities
{
    public class Principal
    {
        public long EntityID;
        public long Timestamp;
        public EmailNotificationOptionsEnum EmailNotificationOptions;
        public EmailNotificationOptionsEnum DocumentsEmailNotificationOptions;
        public List<Principal> Delegates = new List<Principal>();

        public EmailNotificationOptionsEnum GetDelegateEmailNotificationOptions(long delegateID)
        {
            return (Delegates.Find(x => x.EntityID == delegateID) ?? new Principal()).EmailNotificationOptions;
        }

        public EmailNotificationOptionsEnum GetDelegateDocumentsEmailNotificationOptions(long delegateID)
        {
            return (Delegates.Find(x => x.EntityID == delegateID) ?? new Principal()).DocumentsEmailNotificationOptions;
        }
    }

    public class User : Principal
    {
        public UserTypesEnum UserType;
    }

    public class Doc
    {
        public long EntityID;
        public DocTypeEnum DocType;
        public long CustomTemplateID;
        public bool IsOriginator;
        public bool IsRecipient;
        public bool IsViewer;
        public bool IsFinalized;
        public StatusEnum Status;
        public long ModifiedBy;
        public long From;
        public long[] Recipients = new long[0];
        public List<Activity> Activities = new List<Activity>();
    }

    public class Activity
    {
        public ActivityTypeEnum ActivityType;
        public long TransactionID;
        public long CreatedBy;
    }
}
