using System;
using System.Collections.Generic;
using YahooCampaignEditor.Notifications.Messages;

namespace YahooCampaignEditor.Notifications.Data
{
    public interface INotificationMessageStorage
    {
        /// <summary>
        /// 初回の初期化呼び出し
        /// </summary>
        void MigrationOnce();

        #region ReadChange

        /// <summary>
        /// 通知を保存する
        /// </summary>
        /// <param name="message">通知</param>
        /// <returns>実際に保存した通知本体(ULIDの発行による変更を含む)</returns>
        NotificationMessage Save(NotificationMessage message);

        /// <summary>
        /// 未読通知の数を取得する
        /// </summary>
        /// <returns>未読通知の数</returns>
        int GetUnreadCount();

        /// <summary>
        /// 未読の通知を取得する
        /// </summary>
        /// <param name="limit">通知数上限</param>
        /// <returns>未読の通知。あるだけ。</returns>
        IEnumerable<NotificationMessage> GetUnread(int limit = 1000);

        /// <summary>
        /// 未読通知全てを時刻順にhandlerへ渡す
        /// </summary>
        /// <param name="handler">未読通知を使ってやりたいことを書く</param>
        void HandleUnreadAll(Action<IEnumerable<NotificationMessage>> handler);

        /// <summary>
        /// 指定した通知を既読にする
        /// </summary>
        /// <param name="message">既読にする通知</param>
        void ToRead(NotificationMessage message);

        /// <summary>
        /// もし指定した通知と同じ通知が期限切れであれば、その通知を削除する
        /// </summary>
        /// <param name="message">期限切れ通知</param>
        void DeleteIfExpired(NotificationMessage message);

        /// <summary>
        /// 期限切れ通知を削除する
        /// </summary>
        void DeleteIfExpired();
        #endregion
    }
}
