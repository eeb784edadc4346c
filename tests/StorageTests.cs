/*
 * Exercises the LiteDB notice storage directly. Saving assigns a ULID, keeps the read state unless
 * Ver rises, and does not keep notices that are already expired. Unread notices come out in ULID
 * time order, and expiry deletion is judged against the static standard date. The migrator runs,
 * in ascending order, only the versions above the file's user version and records each one.
 * MigrationOnce runs once per process through a static flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LiteDB;
using NUlid;
using Xunit;
using YahooCampaignEditor.Notifications;
using YahooCampaignEditor.Notifications.Data;
using YahooCampaignEditor.Notifications.Migrations;

namespace Notifications.Tests
{
    public class StorageTests : DbTest
    {
        [Fact]
        public void SaveGivesUlidKeepsReadStateUnlessVerIsHigherAndDropsExpired()
        {
            var storage = new NotificationMessageLiteDb(DbPath);
            // Save returns the stored message, which now carries a non-empty ULID.
            var first = storage.Save(Message("first", DateTime.Today, null));
            Assert.False(string.IsNullOrEmpty(first.Ulid));
            storage.ToRead(first);

            // A resave under the same ULID and Ver keeps the read flag. With a higher Ver the
            // replacement content is stored unread.
            var sameVer = Message("same ver", DateTime.Today, null);
            sameVer.Ulid = first.Ulid;
            Assert.True(storage.Save(sameVer).Read);

            var higherVer = Message("higher ver", DateTime.Today, null);
            higherVer.Ulid = first.Ulid;
            higherVer.Ver = 1;
            Assert.False(storage.Save(higherVer).Read);

            // A notice whose expiration was yesterday is not kept, so only the replaced first
            // notice remains.
            storage.Save(Message("expired", DateTime.Today.AddDays(-2), DateTime.Today.AddDays(-1)));
            var stored = Assert.Single(storage.GetAll());
            Assert.Equal((first.Ulid, "higher ver"), (stored.Ulid, stored.TitleEn));
        }

        [Fact]
        public void HandleUnreadAllHandsUnreadNoticesInTimeOrder()
        {
            var storage = new NotificationMessageLiteDb(DbPath);
            var now = DateTimeOffset.Now;
            foreach (var (title, hours) in new[] { ("third", 2), ("first", 0), ("read", 3), ("second", 1) })
            {
                var message = Message(title, DateTime.Today, null);
                // A ULID's leading part encodes its timestamp, so keys made at now plus 0 to 3
                // hours order the notices regardless of insertion order. The notice marked read is
                // excluded from the result.
                message.Ulid = Ulid.NewUlid(now.AddHours(hours)).ToString();
                message.Read = title == "read";
                storage.Save(message);
            }

            string[] titles = null;
            storage.HandleUnreadAll(messages => titles = messages.Select(m => m.TitleEn).ToArray());
            Assert.Equal(new[] { "first", "second", "third" }, titles);
        }

        [Fact]
        public void DeleteIfExpiredRemovesOnlyNoticesBeforeTheStandardDate()
        {
            var storage = new NotificationMessageLiteDb(DbPath);
            using var service = new NotificationService(storage);
            var tomorrow = storage.Save(Message("tomorrow", DateTime.Today, DateTime.Today.AddDays(1)));
            storage.Save(Message("in two days", DateTime.Today, DateTime.Today.AddDays(2)));
            storage.Save(Message("never", DateTime.Today, null));
            try
            {
                // With the standard date two days ahead, only the notice expiring tomorrow
                // (strictly before that date) is deleted, and the one expiring on that date stays.
                NotificationUtility.StandardDateForExpiration = DateTime.Today.AddDays(2);
                storage.DeleteIfExpired(tomorrow);
                Assert.Equal(new[] { "in two days", "never" }, storage.GetAll().Select(m => m.TitleEn).OrderBy(t => t));

                // One day further, the service-wide sweep also removes the two-day notice, and the
                // notice with no expiration survives.
                NotificationUtility.StandardDateForExpiration = DateTime.Today.AddDays(3);
                service.DeleteExpiredMessages();
                Assert.Equal("never", Assert.Single(storage.GetAll()).TitleEn);
            }
            finally
            {
                NotificationUtility.StandardDateForExpiration = DateTime.Today;
            }
        }

        [Fact]
        public void MigratorRunsVersionsAboveTheStoredOneInAscendingOrderAndRecordsEach()
        {
            // Each migration logs its version after its action, so a throwing action logs nothing.
            var ran = new List<ushort>();
            NotificationLiteDbSimpleMigration Migration(ushort version, Action action = null) =>
                new NotificationLiteDbSimpleMigration { Version = version, MigrateAction = db => { action?.Invoke(); ran.Add(version); } };

            using var db = new LiteDatabase(DbPath);
            db.UserVersion = 1;
            // The stored version is 1 and the migrations are given as 3, 1, 2. Only 2 and then 3
            // run, and the file's user version ends at 3.
            new NotificationLiteDbMigrator(new[] { Migration(3), Migration(1), Migration(2) }).Execute(db);
            Assert.Equal(new ushort[] { 2, 3 }, ran);
            Assert.Equal(3, db.UserVersion);

            // Version 4 runs and is recorded before version 5 throws, so the failure leaves the
            // user version at 4.
            var failing = new NotificationLiteDbMigrator(new[] { Migration(5, () => throw new InvalidOperationException()), Migration(4) });
            Assert.Throws<InvalidOperationException>(() => failing.Execute(db));
            Assert.Equal(4, db.UserVersion);

            // Running the stock factory's migrator on this database leaves the user version at 4.
            new NotificationLiteDbMigratorFactory().Create().Execute(db);
            Assert.Equal(4, db.UserVersion);
        }

        [Fact]
        public void MigrationOnceRunsTheFactorysMigrationsOnTheStoragesFile()
        {
            // The once-only flag is static and may already be set by an earlier test in this
            // process, so it is cleared by reflection.
            typeof(NotificationMessageLiteDb).GetField("_migrated", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .SetValue(null, false);
            var runs = 0;
            var storage = new NotificationMessageLiteDb(DbPath, new Factory(() => runs++));
            // The second call is skipped, so the counter stays at 1, and the storage still saves
            // afterwards.
            storage.MigrationOnce();
            storage.MigrationOnce();
            storage.Save(Message("after migration", DateTime.Today, null));

            Assert.Equal(1, runs);
            // Opened in shared mode, the file shows user version 7, the version of the single
            // migration that ran.
            using var db = new LiteDatabase(new ConnectionString(DbPath) { Connection = ConnectionType.Shared });
            Assert.Equal(7, db.UserVersion);
        }

        /// <summary>
        /// Factory whose migrator holds one version-7 migration that calls back to count its runs.
        /// </summary>
        private class Factory : INotificationLiteDbMigratorFactory
        {
            private readonly Action _migrate;

            public Factory(Action migrate)
            {
                _migrate = migrate;
            }

            public NotificationLiteDbMigrator Create() => new NotificationLiteDbMigrator(new[]
            {
                new NotificationLiteDbSimpleMigration { Version = 7, MigrateAction = db => _migrate() }
            });
        }
    }
}
