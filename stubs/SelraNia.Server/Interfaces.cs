// Stands in for the SelraNia server (SelraNia.Server.Interfaces): the plug-in's contract with its host.
using System;
using SelraNia.Common.Types;

namespace SelraNia.Server.Interfaces
{
    public interface INotificationPlugin : IDisposable
    {
        bool IsNotificationAllowed(DistributionEventArgs distributionArgs, NotificationType notificationType, bool forDelegate, bool disableMeetingNotifications);
    }

    public class DistributionEventArgs : EventArgs
    {
        public DistributionEntityTypeEnum EntityType;
        public DistributionEventTypeEnum EventType;
        public long PrincipalID;
        public long EntityID;
        public StatusEnum PreviousStatus;
        public long EventTimestamp;
        public long CreateBy;
    }
}
