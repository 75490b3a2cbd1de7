// Stands in for the SelraNia server (SelraNia.Server.Data.Dashboard): tells whether a principal changed since it was read.
using SelraNia.Common.Entities;
using SelraNia.Server.Logic;

namespace SelraNia.Server.Data.Dashboard
{
    public class DashboardModal
    {
        public static readonly DashboardModal Modal = new DashboardModal();

        public bool IsPrincipalUpdated(long principalID, long timestamp)
        {
            Principal principal;
            return PrincipalCache.Principals.TryGetValue(principalID, out principal) && principal.Timestamp != timestamp;
        }
    }
}
