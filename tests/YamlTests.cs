/*
 * Round-trips a document through ToYaml and FromYaml. Keys, titles, all three dates and behavior
 * flags must survive, and message bodies written with LF must come back with CRLF.
 */
using System;
using System.Linq;
using NUlid;
using Xunit;
using YahooCampaignEditor.Notifications.Messages;
using YahooCampaignEditor.Notifications.Serialization;

namespace Notifications.Tests
{
    public class YamlTests
    {
        [Fact]
        public void ToYamlIsReadBackByFromYamlWithCrLfBodies()
        {
            // The first item fills every date, both version bounds and three behavior flags. The
            // second uses Markdown, leaves release, expiration and versions null, and passes true
            // as its last argument.
            var items = new[]
            {
                new NotificationMessage(Ulid.NewUlid().ToString(), 1, "ja", "first", "行1\n行2", "line 1\nline 2", NotificationMessageFormat.PlainText,
                    new DateTime(2030, 1, 1), new DateTime(2030, 1, 2, 9, 0, 0), new DateTime(2030, 2, 1), "1.2.0", "1.4.0",
                    MessageBehavior.History | MessageBehavior.Popup | MessageBehavior.Warning, null),
                new NotificationMessage(Ulid.NewUlid().ToString(), 2, "ja", "second", "本文", "body", NotificationMessageFormat.Markdown,
                    new DateTime(2030, 3, 1), null, null, null, null, MessageBehavior.History, true)
            };
            var expected = items.Select(m => (m.Ulid, m.TitleEn, m.PublicationDate, m.ReleaseDate, m.ExpirationDate, m.Behavior)).ToArray();

            var read = NotificationYamlUtility.FromYaml(NotificationYamlUtility.ToYaml(new NotificationDocument { Items = items })).Items;

            Assert.Equal(expected, read.Select(m => (m.Ulid, m.TitleEn, m.PublicationDate, m.ReleaseDate, m.ExpirationDate, m.Behavior)));
            // Both the Japanese and the English bodies are read back with CRLF line ends.
            Assert.Equal(("行1\r\n行2", "line 1\r\nline 2"), (read[0].MessageJa, read[0].MessageEn));
        }
    }
}
