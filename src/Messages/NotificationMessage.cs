/*
 * Holds one bilingual notice with its dates, display behavior and product-version window, and
 * provides the checks the service runs on it. Level, popup and history come from the Behavior
 * flags through MessageBehaviorExtensions. Read state is a nullable flag, and null counts as
 * unread. Every CheckVersion overload funnels into the SemanticVersion form, which tests a version
 * against an inclusive range bounded by LimitedFromVersion and TargetFromVersion. The static
 * factories build unread messages without a Ulid, Ver, Behavior or version range, so callers set
 * the behavior fluently afterwards.
 */
using System;
using NuGet.Versioning;
using YamlDotNet.Serialization;

namespace YahooCampaignEditor.Notifications.Messages
{
    public class NotificationMessage
    {
        /// <summary>
        /// The object initializer in CreateUnreadMessage uses this constructor, as does YAML
        /// deserialization. Unset values keep their defaults, so Behavior is None and Read is null
        /// (unread).
        /// </summary>
        public NotificationMessage() { }

        public NotificationMessage(string                  ulid,
                                   int                     ver,
                                   string                  titleJa,
                                   string                  titleEn,
                                   string                  messageJa,
                                   string                  messageEn,
                                   NotificationMessageFormat messageFormat,
                                   DateTime                publicationDate,
                                   DateTime?               releaseDate,
                                   DateTime?               expirationDate,
                                   string                  limitedFromVersion,
                                   string                  targetFromVersion,
                                   MessageBehavior         behavior,
                                   bool?                   read)
        {
            Ulid = ulid;
            Ver = ver;
            TitleJa = titleJa;
            TitleEn = titleEn;
            MessageJa = messageJa;
            MessageEn = messageEn;
            MessageFormat = messageFormat;
            PublicationDate = publicationDate;
            // A missing release date falls back to the publication date, so a notice counts as
            // released as soon as it is published.
            ReleaseDate = releaseDate ?? publicationDate;
            ExpirationDate = expirationDate;
            LimitedFromVersion = limitedFromVersion;
            TargetFromVersion = targetFromVersion;
            Behavior = behavior;
            Read = read;
        }

        public string   Ulid { get; set; }
        public int      Ver  { get; set; }
        /// <summary>
        /// Derived from the time component of the Ulid, converted to local time, and left out of
        /// YAML; null when Ulid is null or empty.
        /// </summary>
        [YamlIgnore]
        public DateTime? Timestamp => !String.IsNullOrEmpty(Ulid) ? NUlid.Ulid.Parse(Ulid).Time.LocalDateTime : default(DateTime?);

        public string TitleJa { get; set; }
        public string TitleEn { get; set; }

        /// <summary>
        /// Literal style writes multi-line bodies as YAML block scalars and keeps their line
        /// breaks.
        /// </summary>
        [YamlMember(ScalarStyle = YamlDotNet.Core.ScalarStyle.Literal)]
        public string MessageJa { get; set; }
        [YamlMember(ScalarStyle = YamlDotNet.Core.ScalarStyle.Literal)]
        public string MessageEn { get; set; }
        public NotificationMessageFormat MessageFormat { get; set; }


        public DateTime  PublicationDate { get; set; }
        public DateTime  ReleaseDate     { get; set; }
        public DateTime? ExpirationDate  { get; set; }

        public string LimitedFromVersion { get; set; }
        public string TargetFromVersion  { get; set; }

        public MessageBehavior Behavior { get; set; }

        public bool? Read { get; set; }

        public MessageLevel GetLevel() => Behavior.GetLevel();
        public bool IsLevel(MessageLevel level) => GetLevel() == level;


        /// <summary>
        /// Only an explicit true counts as read; false and null (never set, for example after
        /// deserializing a document without Read) are both unread.
        /// </summary>
        public bool IsUnread() => Read != true;

        //製品バージョンチェック
        public bool? CheckVersion(SemanticVersion checkVersion)
        {
            // A null version, including an unparseable string passed to the string overload,
            // yields null rather than a verdict.
            if (checkVersion == null)
                return null;
            try
            {
                // Versions below LimitedFromVersion are excluded. A missing or unparseable bound
                // is skipped, which leaves that side open. Example: with bounds 1.2.0 and 2.0.0,
                // 1.1.5 is rejected here, 2.0.1 is rejected at the next check, and 1.5.0 and both
                // bounds themselves are accepted.
                if (SemanticVersion.TryParse(LimitedFromVersion, out var limitedFrom) && checkVersion.CompareTo(limitedFrom) < 0)
                {
                    return false;
                }

                if (SemanticVersion.TryParse(TargetFromVersion, out var targetFrom) && checkVersion.CompareTo(targetFrom) > 0)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                // Any comparison failure is reported as null, the same as having no version to
                // check.
                return null;
            }
        }

        public bool? CheckVersion(int major, int minor, int patch) => CheckVersion(new SemanticVersion(major, minor, patch));

        public bool? CheckVersion(string checkVersion)
        {
            SemanticVersion.TryParse(checkVersion, out SemanticVersion v);
            return CheckVersion(v);
        }

        public bool? CheckVersion(Version productVersion)
            => CheckVersion(productVersion.Major, productVersion.Minor, productVersion.Build);
        //製品バージョンチェック


        public static NotificationMessage CreateUnreadMessage(
            string                  titleJa,
            string                  titleEn,
            string                  messageJa,
            string                  messageEn,
            NotificationMessageFormat format,
            DateTime                publicationDate,
            DateTime?               releaseDate,
            DateTime?               expirationDate
        )
        {
            // Only titles, bodies, format, dates and Read are set. Behavior therefore stays None
            // (normal level, neither popup nor history) until SetBehavior is applied, and with no
            // version bounds CheckVersion accepts any version.
            return new NotificationMessage
            {
                TitleJa = titleJa,
                TitleEn = titleEn,
                MessageJa = messageJa,
                MessageEn = messageEn,
                MessageFormat = format,
                PublicationDate = publicationDate,
                ReleaseDate = releaseDate ?? publicationDate,
                ExpirationDate = expirationDate,
                Read = false
            };
        }

        public static NotificationMessage CreateUnreadPlainTextMessage(string titleJa, 
                                                                       string titleEn, 
                                                                       string messageJa,
                                                                       string messageEn,
                                                                       DateTime publicationDate,
                                                                       DateTime? releaseDate,
                                                                       DateTime? expirationDate )
        {
            // Fixes the format to PlainText and is otherwise the same as CreateUnreadMessage.
            return CreateUnreadMessage(titleJa, titleEn, messageJa, messageEn, NotificationMessageFormat.PlainText, publicationDate, releaseDate,
                expirationDate);
        }
    }
    
    
}
