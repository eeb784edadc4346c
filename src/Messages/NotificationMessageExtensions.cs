/*
 * Adds fluent setters and read-only checks to NotificationMessage, plus the document type that
 * wraps a message array for YAML import. The setters change the message in place and return the
 * same instance, so they can follow a factory call. The expiry and release checks compare against
 * the shared reference date in NotificationUtility.
 */
using System;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using NotificationUtility = YahooCampaignEditor.Notifications.NotificationUtility;

namespace YahooCampaignEditor.Notifications.Messages
{
    public static class NotificationMessageExtensions
    {
        public static NotificationMessage SetFormat(this NotificationMessage message, NotificationMessageFormat format)
        {
            message.MessageFormat = format;
            return message;
        }

        /// <summary>
        /// Replaces the whole Behavior value rather than adding to it. Example: keepHistory true,
        /// isPopup false and Warning give History|Warning, numeric value 3.
        /// </summary>
        public static NotificationMessage SetBehavior(this NotificationMessage message, bool keepHistory, bool isPopup, MessageLevel level)
        {
            message.Behavior = (keepHistory ? MessageBehavior.History : MessageBehavior.None) |
                               (isPopup ? MessageBehavior.Popup : MessageBehavior.None) |
                               level.ToBehavior();
            return message;
        }

        public static bool IsHistory(this NotificationMessage message) => message.Behavior.IsHistory();
        public static bool IsPopup(this   NotificationMessage message) => message.Behavior.IsPopup();

        public static bool IsExpired(this NotificationMessage message) => NotificationUtility.IsExpiredFunc(message);

        /// <summary>
        /// Released once ReleaseDate is on or before the reference date, which defaults to today's
        /// midnight, so a release time later today is not yet released.
        /// </summary>
        public static bool IsReleased(this NotificationMessage message) => message.ReleaseDate <= NotificationUtility.StandardDateForExpiration;
    }

    public class NotificationDocument
    {
        public NotificationMessage[] Items { get; set; }

        /// <summary>
        /// Rewrites each message body in place so line breaks become CRLF, skipping a null Items
        /// array and null bodies. Returns this so it can be chained after deserialization.
        /// </summary>
        public NotificationDocument ReplaceLFtoCRLF()
        {
            if (Items != null)
            {
                foreach (NotificationMessage item in Items)
                {
                    if (item.MessageJa != null)
                        item.MessageJa = item.MessageJa.Replace("\n", "\r\n");
                    if (item.MessageEn != null)
                        item.MessageEn = item.MessageEn.Replace("\n", "\r\n");
                }
            }
            return this;
        }
    }
}
