/*
 * Maps the NotificationExcludeList table for LINQ to SQL. The context opens on the SelraNia
 * connection setting, and each row holds a nullable document type, template ID and flag.
 */
using System.Data.Linq;
using System.Data.Common;
using System.Data.Linq.Mapping;
using SelraNia.Common.Config;

namespace SelraNia.Plugins.Notification.DAL
{
	public class SelraNiaData : DataContext
	{
        public Table<NotificationExcludeList> NotificationExcludeList;

		public SelraNiaData() : 
				base(GlobalSettings.DBS.SelraNia)
		{
		}
	}

    [Table(Name = "NotificationExcludeList")]
    public class NotificationExcludeList
    {
        [Column]
        public int? DocType;

        [Column]
        public long? TemplateID;

        [Column]
        public bool? AllowNotifyOnlyUsers;
    }    
}
