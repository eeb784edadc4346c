/*
 * Converts notification documents to and from YAML with YamlDotNet's default settings and changes
 * message line breaks to CRLF after reading.
 */
using System.Runtime.CompilerServices;
using YahooCampaignEditor.Notifications.Messages;
using YamlDotNet.Serialization;


namespace YahooCampaignEditor.Notifications.Serialization
{
    public class NotificationYamlUtility
    {
        public static string ToYaml(NotificationDocument doc)
        {
            return new SerializerBuilder().Build().Serialize(doc);
        }


        public static NotificationDocument FromYaml(string notificationDocument)
        {
            return new DeserializerBuilder().Build().Deserialize<NotificationDocument>(notificationDocument).ReplaceLFtoCRLF();
        }
    }
}
