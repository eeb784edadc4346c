/*
 * Queues incoming notices, saves them to storage on a background consumer, and pushes the ones due
 * for display to popup subscribers, marking them read. A state machine decides what is pushed. In
 * Suspend, only Critical notices saved from the queue are pushed. In Running, every saved notice
 * goes through Publish. Entering Startup first replays all unread notices from storage and then
 * moves on to Running. Check re-enters Startup from Running to replay again, and
 * StartIntervalCheck drives Check on a timer. State changes and the consumer's save-and-publish
 * share one lock, so no notice is published while the state is changing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Stateless;
using YahooCampaignEditor.Notifications.Data;
using YahooCampaignEditor.Notifications.Messages;
using YahooCampaignEditor.Notifications.Serialization;

namespace YahooCampaignEditor.Notifications
{
    public class NotificationService : INotificationService, IDisposable
    {
        /// <summary>
        /// Signalled while the insert buffer is empty. Add resets it and the consumer sets it after
        /// saving the last queued notice, or when it ends, which is what WaitForAllInserted waits on.
        /// </summary>
        private readonly ManualResetEventSlim _bufferZeroSwitch = new ManualResetEventSlim(true);

        private readonly object _disposingLockObj = new object();

        private readonly Task _insertBufferTask;

        /// <summary>
        /// Bounded to 256 entries, so Add blocks the caller while the consumer is that far behind.
        /// </summary>
        private readonly BlockingCollection<NotificationMessage> _insertBuffer = new BlockingCollection<NotificationMessage>(256);
        private readonly StateMachine<State, Trigger> _machine;

        /// <summary>
        /// Subscribers are called on whichever thread publishes: the consumer task, or the thread
        /// that fired Start or Check.
        /// </summary>
        private readonly Subject<NotificationMessage> _newPopupMessages = new Subject<NotificationMessage>();

        private readonly INotificationMessageStorage _storage;

        private readonly object _stateLockObj = new object();
        private bool _disposed;
        private State _state;
        private Timer _timer;

        public NotificationService(INotificationMessageStorage storage)
            : this(storage, null)
        {
        }

        /// <summary>
        /// How many seconds Dispose waits for the consumer to drain; -1 means wait indefinitely.
        /// </summary>
        public int DisposeTimeoutSecond { get; set; } = -1;

        public NotificationService(INotificationMessageStorage storage, ILogger logger)
        {
            _storage = storage;
            Logger = logger;

            _machine = new StateMachine<State, Trigger>(() => _state, s => _state = s);

            _machine.Configure(State.Suspend)
                .Ignore(Trigger.Stop)
                .Ignore(Trigger.Check)
                .Permit(Trigger.Start, State.Startup);

            _machine.Configure(State.Startup)
                .Ignore(Trigger.Stop)
                .Ignore(Trigger.Check)
                .Ignore(Trigger.Start)
                .OnEntry(() =>
                {
                    // The caller firing Start or Check already holds this lock. Monitor locks are
                    // reentrant, so taking it again does not deadlock, and BeReady is fired before
                    // the lock is released.
                    lock (_stateLockObj)
                    {
                        // Replays every unread stored notice through Publish; the popup ones
                        // pushed are marked read through storage.
                        _storage.HandleUnreadAll(messages =>
                        {
                            foreach (NotificationMessage notificationMessage in messages)
                            {
                                Publish(notificationMessage);
                            }
                        });
                        _machine.Fire(Trigger.BeReady);
                    }
                })
                .Permit(Trigger.BeReady, State.Running);

            _machine.Configure(State.Running)
                .Ignore(Trigger.Start)
                .Ignore(Trigger.BeReady)
                .Permit(Trigger.Stop, State.Suspend)
                .Permit(Trigger.Check, State.Startup);

            // Single consumer that takes notices in queue order until the buffer is completed and
            // empty.
            _insertBufferTask = Task.Run(() =>
            {
                foreach (NotificationMessage notificationMessage in _insertBuffer.GetConsumingEnumerable())
                {
                    lock (_stateLockObj)
                    {
                        // The copy returned by Save is the one published, not the queued instance.
                        NotificationMessage saveMessage = _storage.Save(notificationMessage);
                        switch (_state)
                        {
                            // Non-critical notices saved while suspended are left for the unread
                            // replay on the next Start.
                            case State.Suspend:
                                if (saveMessage.IsLevel(MessageLevel.Critical))
                                {
                                    Publish(saveMessage);
                                }
                                break;
                            case State.Startup:
                                // Any exception here ends the consumer loop, and the continuation
                                // then closes the buffer.
                                throw new InvalidOperationException();
                            case State.Running:
                                Publish(saveMessage);
                                break;
                            default:
                                throw new NotImplementedException();
                        }
                    }
                    // The empty signal is raised only after the save has finished, so
                    // WaitForAllInserted does not return while the last notice is still being
                    // written.
                    if (_insertBuffer.Count == 0)
                        _bufferZeroSwitch.Set();
                }
            })
                .ContinueWith(t =>
                {
                    // Runs whenever the consumer ends. It records any error, releases
                    // WaitForAllInserted even with notices left unsaved, and closes the buffer so
                    // that later Add calls return without queuing. Dispose disposes the buffer.
                    if (t.Exception != null)
                    {
                        Exception = t.Exception;
                        Logger?.Error(t.Exception, "SsNotificationServiceのinsertBuffer処理タスクで例外が発生");
                    }
                    _bufferZeroSwitch.Set();
                    if (!_insertBuffer.IsAddingCompleted)
                    {
                        _insertBuffer.CompleteAdding();
                    }

                });
        }

        public Exception         Exception { get; private set; }
        public ILogger           Logger    { get; set; }
        public bool  IsSuspend => _state == State.Suspend;
        public bool  IsRunning => _state == State.Running;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose(bool disposing)
        {
            lock (_disposingLockObj)
            {
                if (_disposed) return;
                try
                {
                    if (disposing)
                    {
                        _timer?.Dispose();
                        _timer = null;

                        try
                        {
                            if (!_insertBuffer.IsAddingCompleted)
                            {
                                _insertBuffer.CompleteAdding();
                            }
                            // CompleteAdding lets the consumer drain what is queued and exit. The
                            // wait is in milliseconds, so a 5-second timeout becomes 5000 ms. Any
                            // error here is swallowed so disposal still completes.
                            _insertBufferTask.Wait(DisposeTimeoutSecond == -1 ? Timeout.Infinite : DisposeTimeoutSecond * 1000);
                            _insertBuffer?.Dispose();
                        }
                        catch
                        {
                        }

                        _newPopupMessages?.Dispose();
                    }
                }
                finally
                {
                    // Set in finally so a repeated Dispose returns at once, even if a step failed.
                    _disposed = true;
                }
            }
        }

        public void Check()
        {
            lock (_stateLockObj)
            {
                _machine.Fire(Trigger.Check);
            }
        }

        public void Stop()
        {
            lock (_stateLockObj)
            {
                _machine.Fire(Trigger.Stop);
            }
        }

        /// <summary>
        /// The transition runs on a thread-pool thread, so the unread replay in Startup does not
        /// run on the caller's thread.
        /// </summary>
        public Task StartAsync()
        {
            return Task.Run(() =>
            {
                lock (_stateLockObj)
                {
                    _machine.Fire(Trigger.Start);
                }
            });
        }

        public void Start()
        {
            // Blocks until the replay has finished; failures surface wrapped in
            // AggregateException.
            StartAsync()
                .Wait();
        }

        private void Add(NotificationMessage message)
        {
            // Once Dispose or a failed consumer has completed the buffer, new notices are dropped
            // silently.
            if (_insertBuffer.IsAddingCompleted)
                return;
            // Reset comes before Add, so a waiter cannot see the empty signal between queuing and
            // the consumer picking the notice up.
            _bufferZeroSwitch.Reset();
            _insertBuffer.Add(message);
        }

        public void Notice(NotificationMessage message)
        {
            Add(message);
        }

        public void Notice(
            string titleJa,
            string titleEn,
            string messageJa,
            string messageEn,
            DateTime publicationDate,
            DateTime releaseDate,
            DateTime expirationDate,
            MessageLevel level = MessageLevel.Normal
        )
        {
            // Builds an unread plain-text notice that is kept in history but not shown as a popup.
            Notice(
                NotificationMessage.CreateUnreadPlainTextMessage(titleJa, titleEn, messageJa, messageEn, publicationDate, releaseDate, expirationDate)
                    .SetBehavior(true, false, level)
            );
        }

        public void Notice(string titleJa,
            string titleEn,
            string messageJa,
            string messageEn,
            DateTime publicationReleaseDate,
            DateTime expirationDate,
            MessageLevel level = MessageLevel.Normal)
        {
            // One date serves as both publication and release date.
            Notice(titleJa, titleEn, messageJa, messageEn, publicationReleaseDate, publicationReleaseDate, expirationDate, level);
        }

        public void NoticePopup(
            string titleJa,
            string titleEn,
            string messageJa,
            string messageEn,
            MessageLevel level = MessageLevel.Normal,
            bool keepHistory = false
        )
        {
            // Every date is today. With the default reference date the notice is released at once
            // (ReleaseDate <= today) and not yet expired, since expiry needs ExpirationDate
            // strictly before today; from tomorrow it counts as expired.
            Notice(
                NotificationMessage.CreateUnreadPlainTextMessage(titleJa, titleEn, messageJa, messageEn, DateTime.Today, DateTime.Today, DateTime.Today)
                    .SetBehavior(keepHistory, true, level)
            );
        }

        public int GetUnreadCount() => _storage.GetUnreadCount();
        public IEnumerable<NotificationMessage> GetUnread(int limit = 1000) => _storage.GetUnread(limit);
        public void ToRead(NotificationMessage message) => _storage.ToRead(message);
        public IDisposable SubscribeNewPopupMessage(Action<NotificationMessage> onNext) => _newPopupMessages.Subscribe(onNext);
        public void DeleteExpiredMessages() => _storage.DeleteIfExpired();
        ~NotificationService() => Dispose();

        public void WaitForAllInserted() => _bufferZeroSwitch.Wait();

        private void Publish(NotificationMessage message)
        {
            // Only unexpired, unread, released popup notices reach subscribers, and each is marked
            // read right after delivery.
            if (!message.IsExpired() && message.IsUnread() && message.IsReleased() && message.IsPopup())
            {
                _newPopupMessages.OnNext(message);
                ToRead(message);
            }
            //期限切れなら削除
            _storage.DeleteIfExpired(message);
        }

        public void Import(NotificationDocument notificationDocument)
        {
            // Does nothing for a null document or one with no items.
            if (notificationDocument?.Items?.Length > 0)
            {
                // Stopping first means notices saved during the import are published only if
                // Critical. Start then replays unread notices from storage, and notices saved
                // after that point are published directly.
                Stop();
                foreach (NotificationMessage insertMessage in notificationDocument?.Items)
                    Add(insertMessage);
                Start();
            }
        }

        public void ImportFromYaml(string notificationDocumentYaml)
        {
            Import(NotificationYamlUtility.FromYaml(notificationDocumentYaml));
        }

        public void StartIntervalCheck(int checkIntervalSecond)
        {
            // Zero or negative intervals are ignored and leave any existing schedule running.
            if (checkIntervalSecond <= 0)
                return;
            if (_timer == null)
                _timer = new Timer(_ =>
                {
                    Check();
                });

            // Due time 0 runs the first Check at once. A second call reuses the timer and only
            // changes the period. Example: 60 gives a 60000 ms period.
            _timer.Change(0, checkIntervalSecond * 1000);
        }


        private enum State
        {
            Suspend,
            Startup,
            Running
        }

        private enum Trigger
        {
            Start,
            BeReady,
            Stop,
            Check
        }
    }
}
