/*
 * Tests the URL watcher against a loopback endpoint. A successful fetch imports the served YAML
 * into the service and publishes its popup. A failed request sets StopFor about three hours ahead.
 * Stop cancels a fetch in flight so that no pause is recorded.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using YahooCampaignEditor.Notifications;
using YahooCampaignEditor.Notifications.Data;

namespace Notifications.Tests
{
    public class WatcherTests : DbTest
    {
        /// <summary>
        /// Binding port 0 lets the system pick an unused loopback port. The port is released again
        /// so it can be put in the test's URL.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void WatcherImportsTheDocumentServedAtItsUrl()
        {
            var url = $"http://127.0.0.1:{FreePort()}/";
            using var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // Answers the first request with a one-item YAML document whose only behavior is
            // Popup.
            listener.GetContextAsync().ContinueWith(t =>
            {
                var body = Encoding.UTF8.GetBytes("Items:\n- TitleEn: served\n  PublicationDate: 2026-01-01\n  ReleaseDate: 2026-01-01\n  Behavior: Popup\n");
                using var response = t.Result.Response;
                response.OutputStream.Write(body, 0, body.Length);
            });
            using var service = new NotificationService(new NotificationMessageLiteDb(DbPath));
            using var published = new ManualResetEventSlim();
            service.SubscribeNewPopupMessage(m => published.Set());
            // The service is never started here, so the published popup shows that the watcher's
            // import alone brings the notice out.
            using var watcher = new NotificationNetworkDocumentWatcher(url, new HttpClient(), service);

            watcher.Start();
            Assert.True(published.Wait(TimeSpan.FromSeconds(10)));
            // A successful fetch leaves no pause set.
            Assert.Null(watcher.StopFor);
        }

        [Fact]
        public void FailedRequestPausesFetchingForThreeHoursAndStopCancelsTheFetch()
        {
            var storage = new NotificationMessageLiteDb(DbPath);
            using var service = new NotificationService(storage);
            // Nothing listens on this port, so each request fails.
            using var watcher = new NotificationNetworkDocumentWatcher($"http://127.0.0.1:{FreePort()}/", new HttpClient(), service);

            watcher.Start();
            // Stopping right after starting cancels the fetch, and after a second and a half no
            // pause has been recorded.
            watcher.Stop();
            Thread.Sleep(1500);
            Assert.Null(watcher.StopFor);

            watcher.Start();
            // A fetch left to fail sets StopFor to a time just under or at three hours ahead, and
            // stores nothing.
            Assert.True(SpinWait.SpinUntil(() => watcher.StopFor != null, TimeSpan.FromSeconds(10)));
            Assert.InRange(watcher.StopFor.Value, DateTime.Now.AddHours(2.9), DateTime.Now.AddHours(3));
            Assert.Equal(0, storage.GetUnreadCount());
        }
    }
}
