using System;

namespace YahooCampaignEditor.Notifications.Messages
{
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
