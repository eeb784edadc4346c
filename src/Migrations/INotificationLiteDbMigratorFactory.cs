namespace YahooCampaignEditor.Notifications.Migrations
{
    public interface INotificationLiteDbMigratorFactory
    {
        NotificationLiteDbMigrator Create();
    }
}
