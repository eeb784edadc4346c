/*
 * Polls a URL for a YAML notification document and imports it into an INotificationService on a
 * timer. A two-state machine drives the timer: Start moves from Suspend to Running, which arms it
 * to fire after one second and then every 15 minutes. Stop returns to Suspend, which disarms it.
 * Fetch and import run under the same lock as Start and Stop, so a state change waits for an
 * import in progress. After an HTTP failure the callback skips polls for three hours.
 */
using System;
using System.Net.Http;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Serilog;
using Stateless;
using YahooCampaignEditor.Notifications;

namespace YahooCampaignEditor.Notifications
{
    public class NotificationNetworkDocumentWatcher : IDisposable
    {
        private readonly HttpClient            _httpClient;
        private readonly StateMachine<State, Trigger> _machine;
        private readonly INotificationService  _notificationService;
        private readonly Timer                 _timer;
        private readonly string                _url;

        public NotificationNetworkDocumentWatcher(string url, HttpClient client, INotificationService notificationService)
        {
            _url = url;
            _httpClient = client;
            _notificationService = notificationService;

            // Created without a due time, so it stays idle until the Running state arms it.
            _timer = new Timer(Callback);
            
            // State is kept in _state, whose default is Suspend, so the watcher starts suspended.
            _machine = new StateMachine<State, Trigger>(() => _state, s => _state = s);

            
            {
                _machine.Configure(State.Suspend)
                    .Ignore(Trigger.Stop)
                    .OnEntry(() => _timer.Change(Timeout.Infinite, Timeout.Infinite))
                    .Permit(Trigger.Start, State.Running);

                _machine.Configure(State.Running)
                    .Ignore(Trigger.Start)
                    .OnEntry(() => _timer.Change(1000, 900000))
                    .Permit(Trigger.Stop, State.Suspend);
            }
        }

        /// <summary>
        /// Polls before this time are skipped; it stays null until an HTTP failure sets it.
        /// </summary>
        public DateTime? StopFor { get; private set; }
        public static NotificationNetworkDocumentWatcher Single { get; set; }
        public ILogger Logger { get; set; }
        private readonly object     _lockObj = new object();
        private          State _state;

        public void Dispose()
        {
            _timer?.Dispose();
        }

        private void Callback(object state)
        {
            try
            {
                // While StopFor is null the comparison is false, so polling goes ahead.
                if (DateTime.Now < StopFor)
                    return;

                lock (_lockObj)
                {
                    // Blocking on Result wraps failures in AggregateException, which the first
                    // catch unpacks.
                    string yaml = _httpClient.GetStringAsync(_url).Result;
                    _notificationService.ImportFromYaml(yaml);
                }
            }
            catch (AggregateException aEx)
            {
                if (aEx.InnerException is HttpRequestException httpEx)
                {
                    Logger?.Error(httpEx, _url + "が取得できませんでした。");
                    // Only HTTP request failures trigger the three-hour back-off; other errors are
                    // logged and the next tick tries again.
                    StopFor = DateTime.Now.AddHours(3);
                }
                else
                {
                    Logger?.Error(aEx, _url + "の取得、取り込み時に例外が発生しました。");
                }
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, _url + "の取得、取り込み時に例外が発生しました。");
            }
        }

        public void Stop()
        {
            lock (_lockObj)
            {
                _machine.Fire(Trigger.Stop);
            }
        }

        public void Start()
        {
            lock (_lockObj)
            {
                _machine.Fire(Trigger.Start);
            }
        }

        private enum State
        {
            Suspend,
            Running
        }

        private enum Trigger
        {
            Start,
            Stop
        }
    }
}
