CREATE TABLE NotificationExcludeList (DocType INT NULL, TemplateID BIGINT NULL, AllowNotifyOnlyUsers BIT NULL);
