namespace YahooCampaignEditor.Notifications.Messages
{
    public enum NotificationMessageFormat
    {
        PlainText,
        Markdown,

        Xaml
    }
}
