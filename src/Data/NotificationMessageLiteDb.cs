using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading;
using LiteDB;
using NUlid;
using YahooCampaignEditor.Notifications.Messages;
using YahooCampaignEditor.Notifications.Migrations;
// ReSharper disable InvertIf

namespace YahooCampaignEditor.Notifications.Data
{
    public class NotificationMessageLiteDb : INotificationMessageStorage
    {
        private readonly object _handleLockObj = new object();

        static NotificationMessageLiteDb()
        {
            _threadLocalDb = new ThreadLocal<LiteDatabase>();
            BsonMapper.Global
                .Entity<NotificationMessage>()
                .Id(m => m.Ulid)
                .Ignore(x => x.Timestamp);  // Ulidに含まれている時刻情報を使用するため。
        }

        public NotificationMessageLiteDb(string filePath) : this(filePath, null)
        {
        }

        public NotificationMessageLiteDb(string filePath, INotificationLiteDbMigratorFactory migratorFactory)
        {
            _filePath = filePath;
            _migratorFactory = migratorFactory;
        }

        #region ReadChange

        /// <summary>
        /// 通知を保存する
        /// </summary>
        /// <param name="message">通知</param>
        /// <returns>実際に保存した通知本体(ULIDの発行による変更を含む)</returns>
        public NotificationMessage Save(NotificationMessage message)
        {
            return OnMessageCollection(collection =>
            {
                if (string.IsNullOrEmpty(message.Ulid))
                {
                    message.Ulid = Ulid.NewUlid().ToString();
                }
                else
                {
                    // 管理者である店舗作成時のインポートにて意図せず未読上書きされないよう、
                    // バージョンが上位の場合以外は各ユーザ間の未読/既読情報を維持する
                    var stored = collection.FindById(message.Ulid);
                    if (stored is null == false && stored.Ver >= message.Ver)
                    {
                        message.Read = stored.Read;
                    }
                }

                collection.Upsert(message);

                if (message.IsExpired())
                {
                    collection.Delete(message.Ulid);  // すぐに期限切れなら先に捨てておく
                }
                return message;
            });
        }

        /// <summary>
        /// 通知を取得する
        /// </summary>
        public IEnumerable<NotificationMessage> GetAll()
        {
            return OnMessageCollection(col=> col.FindAll().ToArray());
        }

        /// <summary>
        /// 未読通知の数を取得する
        /// </summary>
        /// <returns>未読通知の数</returns>
        public int GetUnreadCount()
        {
            return OnMessageCollection(collection => collection.Count(m => m.Read != true));
        }

        /// <summary>
        /// 未読の通知を取得する
        /// </summary>
        /// <param name="limit">通知数上限</param>
        /// <returns>未読の通知。あるだけ。</returns>
        public IEnumerable<NotificationMessage> GetUnread(int limit = 1000)
        {
            return OnMessageCollection(collection => collection.Find(m => m.Read != true, 0, limit).ToArray());
        }

        /// <summary>
        /// 未読通知全てを時刻順にhandlerへ渡す
        /// </summary>
        /// <param name="handler">未読通知を使ってやりたいことを書く</param>
        public void HandleUnreadAll(Action<IEnumerable<NotificationMessage>> handler)
        {
            lock (_handleLockObj)
            {
                try
                {
                    _threadLocalDb.Value = NewDb();
                    OnMessageCollection(collection =>
                    {
                        var messages = collection.Find(m => m.Read != true, 0, int.MaxValue).OrderBy(m => m.Timestamp)
                            .ToArray();
                        handler?.Invoke(messages);
                    });
                }
                finally
                {
                    _threadLocalDb.Value?.Dispose();
                    _threadLocalDb.Value = null;
                }
            }
        }

        /// <summary>
        /// 指定した通知を既読にする
        /// </summary>
        /// <param name="message">既読にする通知</param>
        public void ToRead(NotificationMessage message)
        {
            OnMessageCollection(collection =>
            {
                message.Read = true;
                collection.Update(message);
            });
        }

        /// <summary>
        /// もし指定した通知と同じ通知が期限切れであれば、その通知を削除する
        /// </summary>
        /// <param name="message">期限切れ通知</param>
        public void DeleteIfExpired(NotificationMessage message)
        {
            if (message.IsExpired())
            {
                OnMessageCollection(collection =>
                {
                    collection.Delete(message.Ulid);
                });
            }
        }

        /// <summary>
        /// 期限切れ通知を削除する
        /// </summary>
        public void DeleteIfExpired()
        {
            OnMessageCollection(DeleteIfExpired);
        }
        #endregion

        private void MigrationOnce(LiteDatabase db)
        {
            if (_migrated == false)
            {
                // 別プロセスと並行稼働している間に別プロセス/別インスタンスでこのメソッドが呼ばれることを防ぐ。
                // 片方が途中で失敗した場合に開く側のプロセスでリトライされてほしいため別プロセスからの同時実行に対してはスルー。
                using var mutex = new Mutex(true, typeof(NotificationMessageLiteDb).FullName + ".Migration", out var createdNew);
                if (createdNew)
                {
                    try
                    {
                        if (_migrated == false)
                        {
                            var migrator = _migratorFactory?.Create();
                            migrator?.Execute(db);

                            _migrated = true;
                        }
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }

        /// <summary>
        /// 初回の初期化呼び出し
        /// </summary>
        public void MigrationOnce()
        {
            using var db = new LiteDatabase(new ConnectionString(_filePath) { Connection = ConnectionType.Shared });
            MigrationOnce(db);
        }

        private void OnMessageCollection(Action<ILiteCollection<NotificationMessage>> action)
        {
            OnMessageCollection<bool>(col =>
            {
                action(col);
                return true;
            });
        }

        private LiteDatabase NewDb()
        {
            var db = new LiteDatabase(new ConnectionString(_filePath) { Connection = ConnectionType.Shared });
            MigrationOnce(db);
            return db;
        }

        private T OnMessageCollection<T>(Func<ILiteCollection<NotificationMessage>, T> func)
        {
            var lockedDb = _threadLocalDb.Value;
            var lockedOrNewDb = lockedDb ?? NewDb();
            try
            {
                var collection = lockedOrNewDb.GetCollection<NotificationMessage>("messages");
                collection.EnsureIndex(m => m.Ulid, true);
                return func.Invoke(collection);
            }
            finally
            {
                if (lockedDb is null)
                {
                    lockedOrNewDb.Dispose();
                }
            }
        }

        private void DeleteIfExpired(ILiteCollection<NotificationMessage> messages)
        {
            messages.DeleteMany(NotificationUtility.IsExpiredExpression);
        }

        private readonly INotificationLiteDbMigratorFactory _migratorFactory;
        private static bool _migrated;
        private readonly string _filePath;
        private static ThreadLocal<LiteDatabase> _threadLocalDb;
    }
}
