/*
 * Brings a LiteDB database up to the newest schema by running versioned migration steps in
 * ascending order and recording progress in the database's UserVersion. The factory finds the
 * migration classes in this assembly by reflection and hands them to the migrator, which skips
 * steps at or below the stored version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LiteDB;

namespace YahooCampaignEditor.Notifications.Migrations
{
    public class NotificationLiteDbSimpleMigration : INotificationLiteDbMigration
    {
        public Action<LiteDatabase> MigrateAction { get; set; }
        public ushort Version { get; set; }

        /// <summary>
        /// A null action makes this a no-op, yet the migrator still records the step's Version
        /// afterwards.
        /// </summary>
        public void Migrate(LiteDatabase db)
        {
            MigrateAction?.Invoke(db);
        }
    }


    public class NotificationLiteDbMigrator
    {
        public NotificationLiteDbMigrator(IEnumerable<INotificationLiteDbMigration> versionMigrations)
        {
            // Duplicate Version values make ToDictionary throw, so each migration needs a distinct
            // version.
            _versionMigrations = versionMigrations.ToDictionary(x => x.Version);
            // Casting to ushort? makes Max return null on an empty set, so with no migrations the
            // maximum becomes 0 and Execute does nothing.
            _maxVersion = _versionMigrations.Keys.OfType<ushort?>().Max() ?? 0;
        }

        private Dictionary<ushort, INotificationLiteDbMigration> _versionMigrations;
        private ushort                                           _maxVersion;
        
        public void Execute(LiteDatabase db)
        {
            if (db.UserVersion < _maxVersion)
            {
                foreach (var v in _versionMigrations.Keys.OrderBy(v => v).ToArray())
                {
                    if (db.UserVersion >= v)
                        continue;
                    _versionMigrations[v].Migrate(db);
                    // UserVersion advances after each step, so if a later step throws, the next
                    // run resumes after the last completed one. Example: stored version 1 with
                    // steps 1, 2 and 3 runs 2, then 3.
                    db.UserVersion = v;
                }
            }
        }
    }

    public class NotificationLiteDbMigratorFactory : INotificationLiteDbMigratorFactory
    {
        public NotificationLiteDbMigrator Create()
        {
            var migrateList = new List<INotificationLiteDbMigration>();
            // Each class implementing the interface, except the delegate-based simple migration,
            // is created with Activator.CreateInstance, which needs a public parameterless
            // constructor.
            migrateList.AddRange(
                Assembly.GetExecutingAssembly()
                    .DefinedTypes.Where(t => t.IsClass && typeof(INotificationLiteDbMigration).IsAssignableFrom(t))
                    .Where(t => t != typeof(NotificationLiteDbSimpleMigration))
                    .Select(t => (INotificationLiteDbMigration) Activator.CreateInstance(t))
            );

            return new NotificationLiteDbMigrator(migrateList);
        }
    }
}
