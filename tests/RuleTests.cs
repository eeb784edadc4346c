/*
 * Checks the per-message rules: the inclusive version window, the mapping between levels and
 * behavior flags, and release and expiry judged against the static standard date, which one test
 * pins and then restores.
 */
using System;
using NuGet.Versioning;
using Xunit;
using YahooCampaignEditor.Notifications;
using YahooCampaignEditor.Notifications.Messages;

namespace Notifications.Tests
{
    public class RuleTests
    {
        [Fact]
        public void CheckVersionKeepsInclusiveBoundsAndIgnoresMissingOnes()
        {
            // LimitedFromVersion 1.2.0 and TargetFromVersion 1.4.0 form an inclusive window. 1.1.9
            // and 1.4.1 fall outside it, and both ends pass whether given as numbers, a string, a
            // SemanticVersion or a Version.
            var message = new NotificationMessage { LimitedFromVersion = "1.2.0", TargetFromVersion = "1.4.0" };
            Assert.False(message.CheckVersion(1, 1, 9));
            Assert.False(message.CheckVersion("1.4.1"));
            Assert.True(message.CheckVersion(new SemanticVersion(1, 2, 0)));
            Assert.True(message.CheckVersion(new Version(1, 4, 0)));
            // A missing or unparsable app version yields null, not false, so callers can tell
            // "unknown" from "out of range".
            Assert.Null(message.CheckVersion((string)null));
            Assert.Null(message.CheckVersion("not a version"));
            // Prerelease tags compare too: 1.2.0-alpha sorts below the 1.2.0-charlie lower bound
            // and is rejected.
            Assert.False(new NotificationMessage { LimitedFromVersion = "1.2.0-charlie" }.CheckVersion("1.2.0-alpha"));

            // A bound that cannot be parsed counts as no bound, so even 0.0.1 passes.
            var unbounded = new NotificationMessage { LimitedFromVersion = "not a version" };
            Assert.True(unbounded.CheckVersion("0.0.1"));
        }

        [Fact]
        public void LevelsAndBehaviorsMapBothWays()
        {
            // GetLevel returns the highest level flag present: Warning plus Critical gives
            // Critical, and no level flag gives Normal.
            Assert.Equal(MessageLevel.Critical, (MessageBehavior.Warning | MessageBehavior.Critical).GetLevel());
            Assert.Equal(MessageLevel.Warning, (MessageBehavior.Popup | MessageBehavior.Warning).GetLevel());
            Assert.Equal(MessageLevel.Normal, MessageBehavior.History.GetLevel());
            // A level outside the enum has no behavior flag and throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => ((MessageLevel)9).ToBehavior());

            // A fresh message starts with behavior None and is unread, and as asserted its release
            // date equals the one date given.
            var message = NotificationMessage.CreateUnreadMessage("ja", "en", "", "", NotificationMessageFormat.PlainText, new DateTime(2030, 1, 1), null, null);
            Assert.Equal((MessageBehavior.None, new DateTime(2030, 1, 1), true), (message.Behavior, message.ReleaseDate, message.IsUnread()));
            Assert.False(message.IsHistory() || message.IsPopup());

            // SetBehavior replaces the flags rather than adding to them. After the second call
            // only History and Critical remain, whose combined value is 5, so Popup and Warning
            // are gone.
            message.SetBehavior(true, true, MessageLevel.Warning).SetBehavior(true, false, MessageLevel.Critical).SetFormat(NotificationMessageFormat.Markdown);
            Assert.Equal(5, (int)message.Behavior);
            Assert.True(message.IsHistory() && !message.IsPopup() && message.IsLevel(MessageLevel.Critical));
            Assert.Equal(NotificationMessageFormat.Markdown, message.MessageFormat);
        }

        [Fact]
        public void ReleaseAndExpiryFollowThePinnedStandardDate()
        {
            try
            {
                // Release is inclusive of the standard date only up to its exact time: 09:00 on
                // the same day is not yet released. Expiry needs a date strictly before the
                // standard date, and a message with no expiration never expires.
                NotificationUtility.StandardDateForExpiration = new DateTime(2030, 1, 10);
                Assert.True(new NotificationMessage { ReleaseDate = new DateTime(2030, 1, 10) }.IsReleased());
                Assert.False(new NotificationMessage { ReleaseDate = new DateTime(2030, 1, 10, 9, 0, 0) }.IsReleased());
                Assert.False(new NotificationMessage { ExpirationDate = new DateTime(2030, 1, 10) }.IsExpired());
                Assert.True(new NotificationMessage { ExpirationDate = new DateTime(2030, 1, 9) }.IsExpired());
                Assert.False(new NotificationMessage().IsExpired());
            }
            finally
            {
                // The standard date is static and shared across tests, so it goes back to today
                // even when an assertion fails.
                NotificationUtility.StandardDateForExpiration = DateTime.Today;
            }
        }
    }
}
