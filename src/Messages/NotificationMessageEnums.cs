/*
 * Defines the bit flags that say how a notice is kept and shown, the three-step severity level,
 * and conversions between the two. Severity lives in the Warning and Critical bits; History and
 * Popup are independent bits that combine with either.
 */
using System;

namespace YahooCampaignEditor.Notifications.Messages
{
    [Flags]
    public enum MessageBehavior
    {
        None     = 0,
        Warning  = 2,
        Critical = 4,

        History = 1,
        Popup   = 256
    }

    public static class MessageBehaviorExtensions
    {
        public static bool IsHistory(this MessageBehavior messageBehavior) => messageBehavior.HasFlag(MessageBehavior.History);
        public static bool IsPopup(this MessageBehavior   messageBehavior) => messageBehavior.HasFlag(MessageBehavior.Popup);

        /// <summary>
        /// Critical wins when both severity bits are set, so Warning|Critical gives Critical; with
        /// neither bit set, the level is Normal.
        /// </summary>
        public static MessageLevel GetLevel(this MessageBehavior messageBehavior)
        {
            if (messageBehavior.HasFlag(MessageBehavior.Critical))
                return MessageLevel.Critical;
            if (messageBehavior.HasFlag(MessageBehavior.Warning))
                return MessageLevel.Warning;
            return MessageLevel.Normal;
        }
    }


    public enum MessageLevel
    {
        Normal,
        Warning,
        Critical
    }


    public static class MessageLevelExtensions
    {
        /// <summary>
        /// Normal maps to no bits, so OR-ing it with History or Popup adds nothing. An undefined
        /// level value throws.
        /// </summary>
        public static MessageBehavior ToBehavior(this MessageLevel level)
        {
            switch (level)
            {
                case MessageLevel.Normal:   return MessageBehavior.None;
                case MessageLevel.Warning:  return MessageBehavior.Warning;
                case MessageLevel.Critical: return MessageBehavior.Critical;
                default:
                    throw new ArgumentOutOfRangeException(nameof(level), level, null);
            }
        }
    }
}
