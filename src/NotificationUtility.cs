/*
 * Holds the reference date for expiry and release checks and the expiry rule. The rule exists both
 * as an expression and as a lazily compiled delegate that is cached until the reference date
 * changes.
 */
using System;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using YahooCampaignEditor.Notifications.Messages;

namespace YahooCampaignEditor.Notifications
{
    public static class NotificationUtility
    {
        /// <summary>
        /// A message with no ExpirationDate never expires; otherwise it expires only when that date
        /// is strictly before the reference date.
        /// </summary>
        public static Expression<Func<NotificationMessage, bool>> IsExpiredExpression => m => m.ExpirationDate != null && m.ExpirationDate < StandardDateForExpiration;

        public static Func<NotificationMessage, bool> IsExpiredFunc
        {
            get
            {
                return _isExpiredFunc ?? (_isExpiredFunc = IsExpiredExpression.Compile());
            }
        }

        public static DateTime StandardDateForExpiration
        {
            get
            {
                // Unset, or set back to null, means today, read fresh on each access.
                if (_standardDateForExpiration is null)
                {
                    return DateTime.Today;
                }
                return _standardDateForExpiration ?? default;

            }
            set
            {
                _standardDateForExpiration = value;
                // Clears the cached delegate so the next IsExpiredFunc call compiles it again.
                _isExpiredFunc = null;
            }
        }

        public static Func<NotificationMessage, bool> _isExpiredFunc;
        private static DateTime? _standardDateForExpiration;
    }
}
