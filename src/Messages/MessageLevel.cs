namespace YahooCampaignEditor.Notifications.Messages
{
    public enum MessageLevel : uint
    {
        Normal = 0,
        Warning = 0b0010_0000_0000_0000,  // = MessageBehavior.Warning
        Critical = 0b0001_0000_0000_0000,  // = MessageBehavior.Critical
    }
}
