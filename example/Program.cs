/*
 * Console host that keeps notices in the database file named by the first argument and brings its
 * schema up to date before use. It then runs a notification service that prints each popup and
 * checks on a 60 interval. It also runs a watcher that fetches the YAML notice document at the
 * second argument's URL and hands it to that service. When Enter is pressed, it prints the unread
 * notices and shuts down.
 */
using System;
using System.Net.Http;
using YahooCampaignEditor.Notifications;
using YahooCampaignEditor.Notifications.Data;
using YahooCampaignEditor.Notifications.Migrations;

// Both the database path and the URL are required, and exit code 1 reports a missing one.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <notices.db> <url of a YAML notice document>");
    return 1;
}

// The host's part: storage, service and URL watcher, wired and running.
var storage = new NotificationMessageLiteDb(args[0], new NotificationLiteDbMigratorFactory());
storage.MigrationOnce();
var service = new NotificationService(storage);
service.SubscribeNewPopupMessage(m => Console.WriteLine($"popup [{m.GetLevel()}] {m.TitleEn}: {m.MessageEn}"));
service.Start();
service.StartIntervalCheck(60);
var watcher = new NotificationNetworkDocumentWatcher(args[1], new HttpClient(), service);
watcher.Start();

Console.WriteLine("Watching " + args[1] + "; press Enter to list the unread notices and quit.");
Console.ReadLine();
Console.WriteLine($"unread: {service.GetUnreadCount()}");
foreach (var message in service.GetUnread())
{
    Console.WriteLine($"  [{message.GetLevel()}] {message.TitleEn}");
}
// The watcher holds the service and imports into it, so it is disposed first.
watcher.Dispose();
service.Dispose();
return 0;
