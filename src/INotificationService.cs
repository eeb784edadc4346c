using System;
using System.Threading.Tasks;
using YahooCampaignEditor.Notifications.Messages;

namespace YahooCampaignEditor.Notifications
{
    public interface INotificationService
    {
        void Stop();

        void Start();
        Task StartAsync();

        /// <summary>
        /// 通知を発動する
        /// </summary>
        /// <param name="message">通知内容</param>
        void Notice(NotificationMessage message);

        /// <summary>
        /// 標準通知を作る
        /// </summary>
        /// <param name="titleJa">通知題名(日本語)</param>
        /// <param name="titleEn">通知題名(英語)</param>
        /// <param name="messageJa">通知本文(日本語)</param>
        /// <param name="messageEn">通知本文(英語)</param>
        /// <param name="publicationDate">公開日時</param>
        /// <param name="releaseDate">配信日時</param>
        /// <param name="expirationDate">通知期限</param>
        /// <param name="level">通知レベル</param>
        void Notice(string titleJa, string titleEn, string messageJa, string messageEn, DateTime publicationDate, DateTime releaseDate, DateTime expirationDate, MessageLevel level = MessageLevel.Normal);

        /// <summary>
        /// 公開日時 = 配信日時の標準通知を作る
        /// </summary>
        /// <param name="titleJa">通知題名(日本語)</param>
        /// <param name="titleEn">通知題名(英語)</param>
        /// <param name="messageJa">通知本文(日本語)</param>
        /// <param name="messageEn">通知本文(英語)</param>
        /// <param name="publicationReleaseDate">通知の日付(公開日時≒配信日時)</param>
        /// <param name="expirationDate">通知期限</param>
        /// <param name="level">通知レベル</param>
        void Notice(string titleJa, string titleEn, string messageJa, string messageEn, DateTime publicationReleaseDate, DateTime expirationDate, MessageLevel level = MessageLevel.Normal);

        /// <summary>
        /// ポップアップ通知を作る
        /// </summary>
        /// <param name="titleJa">通知題名(日本語)</param>
        /// <param name="titleEn">通知題名(英語)</param>
        /// <param name="messageJa">通知本文(日本語)</param>
        /// <param name="messageEn">通知本文(英語)</param>
        /// <param name="level">通知レベル</param>
        /// <param name="keepHistory">true=新着通知に残す</param>
        void NoticePopup(string titleJa, string titleEn, string messageJa, string messageEn, MessageLevel level = MessageLevel.Normal, bool keepHistory = false);

        #region For Render Performance
        int GetUnreadCount();
        #endregion

        #region For Performence
        /// <summary>
        /// 未読の通知のみを取得する
        /// </summary>
        /// <param name="limit">通知数上限</param>
        /// <returns>通知</returns>
        System.Collections.Generic.IEnumerable<NotificationMessage> GetUnread(int limit = 1000);
        #endregion

        #region Performance Aware
        /// <summary>
        /// 通知を既読にする(ストレージの状態が変化するもの)
        /// </summary>
        /// <param name="message">通知</param>
        void ToRead(NotificationMessage message);
        #endregion

        #region Events
        System.IDisposable SubscribeNewPopupMessage(Action<NotificationMessage> onNext);
        #endregion

        void DeleteExpiredMessages();

        #region Import
        void Import(NotificationDocument notificationDocument);
        void ImportFromYaml(string notificationDocumentYaml);
        #endregion

        void StartIntervalCheck(int checkIntervalSecond);
    }
}
