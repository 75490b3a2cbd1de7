// Stands in for the SelraNia server (SelraNia.Common.Types): only what the notification plug-in uses.
using System;

namespace SelraNia.Common.Types
{
    public enum NotificationType
    {
        Email,
        Status,
        Reminder
    }

    public enum DistributionEntityTypeEnum
    {
        Doc,
        Task,
        PollingTask
    }

    public enum DistributionEventTypeEnum
    {
        Create,
        Update,
        Complete
    }

    public enum StatusEnum
    {
        Undefined,
        Draft,
        Approved
    }

    public enum UserTypesEnum
    {
        Individual,
        Service
    }

    public enum ActivityTypeEnum
    {
        Note
    }

    public enum DocTypeEnum
    {
        Document,
        Meeting
    }

    [Flags]
    public enum EmailNotificationOptionsEnum
    {
        None = 0,
        OriginatorOnReject = 1,
        OriginatorOnComplete = 2,
        OriginatorOnProgress = 4,
        OriginatorOnFinalize = 8,
        OriginatorOnCommentAdded = 16,
        ViewerSettings = 32,
        RecipientOnStart = 64,
        RecipientOnReject = 128,
        RecipientOnComplete = 256,
        RecipientOnProgress = 512,
        RecipientOnFinalize = 1024,
        RecipientOnCommentAdded = 2048
    }
}
