using System;

namespace YahooCampaignEditor.Notifications.Messages
{
    [Flags]
    public enum MessageBehavior : uint
    {
        // LiteDBの設定で異常なくシリアライズ相互変換するため、
        // UInt32などの数値を明示して型推論できるようにしておくこと。

        /// <summary>
        /// 未指定。
        /// 通常どおり既読機能を行う。
        /// ポップアップを作らない。
        /// </summary>
        None = 0,

        // 持続性クラス
        /// <summary>
        /// 新着通知として保存する
        /// </summary>
        History = 0b0000_0000_0000_0001,

        // 体験阻害性クラス
        /// <summary>
        /// 一つのポップアップ通知を作る
        /// </summary>
        Popup = 0b0000_0001_0000_0000,

        // 情報度クラス
        /// <summary>
        /// 既読スタンプ画像に緊急レベルの色付けをする
        /// </summary>
        Critical = 0b0001_0000_0000_0000,  // = MessageLevel.Critical
        /// <summary>
        /// 既読スタンプ画像に警告レベルの色付けをする
        /// </summary>
        Warning = 0b0010_0000_0000_0000,  // = MessageLevel.Warning
    }

    [Flags]
    public enum MessageBehaviorClass : uint
    {
        None = 0,
        /// <summary>
        /// 永続性
        /// </summary>
        Persistence = 0b0000_0000_0000_0001,
        /// <summary>
        /// ユーザ体験
        /// </summary>
        UserExperience = 0b0000_0001_0000_0000,
        /// <summary>
        /// 情報度
        /// </summary>
        InfoLevel = 0b0011_0000_0000_0000,
    }
}
