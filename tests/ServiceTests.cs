/*
 * Runs a notification service over a fresh temporary database for each test, with a subscriber
 * that records every published popup in order. The tests cover concurrent noticing and reading,
 * when popups are published or held back, the flags and dates each Notice overload stores,
 * behavior after a faulting subscriber, and YAML import. WaitForAllInserted is the point after
 * which queued notices can be asserted on.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using YahooCampaignEditor.Notifications;
using YahooCampaignEditor.Notifications.Data;
using YahooCampaignEditor.Notifications.Messages;

namespace Notifications.Tests
{
    public class ServiceTests : DbTest
    {
        /// <summary>
        /// Popups can be published away from the test thread, as the interval-check test shows, so
        /// the record is a concurrent queue that keeps arrival order.
        /// </summary>
        private readonly ConcurrentQueue<NotificationMessage> _popups = new ConcurrentQueue<NotificationMessage>();
        private readonly NotificationMessageLiteDb _storage;
        private readonly NotificationService _service;

        public ServiceTests()
        {
            _storage = new NotificationMessageLiteDb(DbPath);
            _service = new NotificationService(_storage);
            _service.SubscribeNewPopupMessage(_popups.Enqueue);
        }

        /// <summary>
        /// The service is disposed before the base class deletes the database files it writes to.
        /// </summary>
        public override void Dispose()
        {
            _service.Dispose();
            base.Dispose();
        }

        private string[] PopupTitles => _popups.Select(m => m.TitleEn).ToArray();

        [Fact]
        public async Task UnreadNoticesStayWholeWhileRaisedAndReadFromTwoThreads()
        {
            _service.Start();
            // One task inserts 300 notices while the test thread keeps counting and paging unread
            // ones. After the writer finishes, WaitForAllInserted drains the queue, and the
            // service must have recorded no exception and lost no notice.
            var writer = Task.Run(() =>
            {
                for (var i = 0; i < 300; i++)
                    _service.Notice("ja", "notice " + i, "", "", DateTime.Today, DateTime.Today.AddDays(1));
            });
            for (var i = 0; i < 300; i++)
            {
                _service.GetUnreadCount();
                _service.GetUnread(5).ToArray();
            }
            await writer;
            _service.WaitForAllInserted();

            Assert.Null(_service.Exception);
            Assert.Equal(300, _service.GetUnreadCount());
            Assert.Equal(5, _service.GetUnread(5).Count());
            // Marking a notice read through the service is seen by the storage directly: 300
            // becomes 299.
            _service.ToRead(_service.GetUnread(1).Single());
            Assert.Equal(299, _storage.GetUnreadCount());
        }

        [Fact]
        public async Task RunningPublishesPopupsOnceAndSuspendOnlyCriticalOnes()
        {
            _service.Start();
            // While running, the popup notice is published once, and the later Check does not
            // publish it again. It also never appears among unread notices, while the dated
            // history notice appears there and produces no popup.
            _service.NoticePopup("ja", "popup", "", "");
            _service.Notice("ja", "history", "", "", DateTime.Today, DateTime.Today.AddDays(1));
            _service.WaitForAllInserted();
            _service.Check();
            Assert.Equal(new[] { "popup" }, PopupTitles);
            Assert.Equal(new[] { "history" }, _service.GetUnread().Select(m => m.TitleEn));

            // Once stopped, a Normal popup is held back but a Critical one is still published at
            // once. StartAsync then publishes the held Normal popup, so the order becomes popup,
            // critical, normal.
            _service.Stop();
            _service.NoticePopup("ja", "normal", "", "");
            _service.NoticePopup("ja", "critical", "", "", MessageLevel.Critical);
            _service.WaitForAllInserted();
            Assert.Equal(new[] { "popup", "critical" }, PopupTitles);

            await _service.StartAsync();
            Assert.Equal(new[] { "popup", "critical", "normal" }, PopupTitles);
        }

        [Fact]
        public void CheckPublishesPopupsWhoseReleaseDateHasBeenReached()
        {
            try
            {
                // With the standard date pinned to yesterday, a popup released today is not yet
                // due, so nothing is published on insert.
                NotificationUtility.StandardDateForExpiration = DateTime.Today.AddDays(-1);
                _service.Start();
                _service.NoticePopup("ja", "checked", "", "");
                _service.WaitForAllInserted();
                Assert.Empty(_popups);

                // Moving the standard date to today makes the stored popup due, and a manual Check
                // publishes it.
                NotificationUtility.StandardDateForExpiration = DateTime.Today;
                _service.Check();
                Assert.Equal(new[] { "checked" }, PopupTitles);

                NotificationUtility.StandardDateForExpiration = DateTime.Today.AddDays(-1);
                _service.NoticePopup("ja", "timed", "", "");
                _service.WaitForAllInserted();
                // The second popup is stored while not yet due and becomes due before the interval
                // check starts. That check alone must publish it within five seconds.
                NotificationUtility.StandardDateForExpiration = DateTime.Today;
                _service.StartIntervalCheck(1);
                Assert.True(SpinWait.SpinUntil(() => _popups.Count == 2, TimeSpan.FromSeconds(5)));
            }
            finally
            {
                NotificationUtility.StandardDateForExpiration = DateTime.Today;
            }
        }

        [Fact]
        public void NoticeOverloadsGiveTheDocumentedBehaviorsAndDates()
        {
            // A plain popup gets only the Popup flag and expires today. Passing true keeps the
            // popup in history as well, with its level flag. A dated Notice adds its level to
            // History and keeps all three dates. The two-date overload uses its first date as both
            // publication and release.
            var publication = new DateTime(2030, 1, 1);
            var release = new DateTime(2030, 1, 2);
            var expiration = new DateTime(2030, 2, 1);
            _service.NoticePopup("ja", "popup only", "", "");
            _service.NoticePopup("ja", "popup kept", "", "", MessageLevel.Warning, true);
            _service.Notice("ja", "dated", "", "", publication, release, expiration, MessageLevel.Critical);
            _service.Notice("ja", "one date", "", "", release, expiration);
            _service.WaitForAllInserted();

            var stored = _storage.GetAll().ToDictionary(m => m.TitleEn);
            Assert.Equal(MessageBehavior.Popup, stored["popup only"].Behavior);
            Assert.Equal(DateTime.Today, stored["popup only"].ExpirationDate);
            Assert.Equal(MessageBehavior.History | MessageBehavior.Popup | MessageBehavior.Warning, stored["popup kept"].Behavior);
            Assert.Equal(MessageBehavior.History | MessageBehavior.Critical, stored["dated"].Behavior);
            Assert.Equal((publication, release, (DateTime?)expiration), (stored["dated"].PublicationDate, stored["dated"].ReleaseDate, stored["dated"].ExpirationDate));
            Assert.Equal(MessageBehavior.History, stored["one date"].Behavior);
            Assert.Equal((release, release), (stored["one date"].PublicationDate, stored["one date"].ReleaseDate));
            // The service was never started, so none of these popup notices were published.
            Assert.Empty(_popups);
        }

        [Fact]
        public void AfterTheConsumerFaultsWaitingReturnsAndLaterNoticesAreDroppedQuietly()
        {
            // This second subscriber blocks until released and then throws, so the first popup
            // faults the consumer while the second is still queued.
            using var gate = new ManualResetEventSlim();
            _service.SubscribeNewPopupMessage(m =>
            {
                gate.Wait();
                throw new InvalidOperationException();
            });
            _service.Start();
            _service.NoticePopup("ja", "faults", "", "");
            _service.NoticePopup("ja", "left queued", "", "");
            gate.Set();

            // After the fault, waiting still returns within ten seconds instead of hanging, the
            // exception is exposed, and a further notice is accepted without throwing.
            Assert.True(Task.Run(_service.WaitForAllInserted).Wait(TimeSpan.FromSeconds(10)));
            Assert.NotNull(_service.Exception);
            _service.NoticePopup("ja", "after the fault", "", "");
        }

        [Fact]
        public void ImportFromYamlTurnsLfIntoCrLfPublishesAndLeavesTheServiceRunning()
        {
            // Importing an empty document leaves a never-started service suspended.
            _service.Import(new NotificationDocument());
            Assert.True(_service.IsSuspend);

            // The YAML escape gives a bare LF in the body. After this import the service is
            // running, has published the popup and has turned the LF into CRLF.
            _service.ImportFromYaml("Items:\n- TitleEn: imported\n  MessageEn: \"line 1\\nline 2\"\n  PublicationDate: 2026-01-01\n  ReleaseDate: 2026-01-01\n  Behavior: Popup\n");
            _service.WaitForAllInserted();
            Assert.True(_service.IsRunning);
            Assert.Equal("line 1\r\nline 2", Assert.Single(_popups).MessageEn);
        }
    }
}
