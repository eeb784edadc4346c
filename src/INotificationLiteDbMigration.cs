using YahooCampaignEditor.Notifications.Migrations;

namespace YahooCampaignEditor.Notifications
{
    public interface INotificationLiteDbMigration
    {
        ushort Version { get; }
        void Migrate(LiteDB.LiteDatabase db);
    }
}
