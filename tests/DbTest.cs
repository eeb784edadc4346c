using System;
using System.IO;
using Xunit;
using YahooCampaignEditor.Notifications.Messages;

// Tests pin NotificationUtility.StandardDateForExpiration and reset the storage's once-only
// migration flag, both static, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Notifications.Tests
{
    /// <summary>
    /// Gives each test its own temporary database file.
    /// </summary>
    public abstract class DbTest : IDisposable
    {
        protected readonly string DbPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");

        public virtual void Dispose()
        {
            File.Delete(DbPath);
            File.Delete(Path.ChangeExtension(DbPath, null) + "-log.db");
        }

        protected static NotificationMessage Message(string title, DateTime release, DateTime? expiration, bool popup = true, MessageLevel level = MessageLevel.Normal)
        {
            return NotificationMessage.CreateUnreadPlainTextMessage(title, title, title, title, release, release, expiration)
                .SetBehavior(true, popup, level);
        }
    }
}
