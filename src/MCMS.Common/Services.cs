/*
 * Process-wide helpers shared across the program. SettingContext reads appSettings once through a
 * Lazy singleton. StringConverter flattens scalar JSON values to strings when reading and writes
 * values back as JSON strings. CacheManager is a singleton dictionary with no removal,
 * CommonHelper builds random alphanumeric strings under a lock, and FileHelper infers a MIME type
 * from leading bytes. Shared state sits in static fields, so it lasts for the whole process.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MCMS.Common
{
    // The site settings, read once from the host's appSettings (Web.config / App.config):
    // IsLiveSite (bool), GuestUserId (Guid), DefaultSiteLanguageId (Guid, a SiteLanguage ContentId).
    public class SettingContext
    {
        /// <summary>
        /// In Lazy's default mode the constructor runs once, even under concurrent first access. If
        /// it throws, for example on a malformed Guid, the same exception is rethrown on every
        /// later read of Current.
        /// </summary>
        private static readonly Lazy<SettingContext> Instance = new Lazy<SettingContext>(() => new SettingContext());

        private SettingContext()
        {
            var settings = ConfigurationManager.AppSettings;
            bool isLiveSite;
            // TryParse fails on a missing or unparsable value, which yields false. It accepts true
            // in any letter case.
            IsLiveSite = bool.TryParse(settings["IsLiveSite"], out isLiveSite) && isLiveSite;
            GuestUserId = ReadGuid(settings["GuestUserId"]);
            DefaultSiteLanguageId = ReadGuid(settings["DefaultSiteLanguageId"]);
        }

        public static SettingContext Current
        {
            get { return Instance.Value; }
        }

        public bool IsLiveSite { get; private set; }
        public Guid GuestUserId { get; private set; }
        public Guid DefaultSiteLanguageId { get; private set; }

        private static Guid ReadGuid(string value)
        {
            // A missing or blank value gives Guid.Empty. Any other text must parse as a Guid, or
            // Guid.Parse throws FormatException.
            return string.IsNullOrWhiteSpace(value) ? Guid.Empty : Guid.Parse(value);
        }
    }
}

namespace MCMS.Common.Json
{
    // Reads the scalar values of a data source's JSON query (members typed object or string) as strings,
    // so that "$param" references and literals are handled alike; objects and arrays keep their JSON text.
    public class StringConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Only members typed object or string are affected, so typed members such as int or
            // enum are read as usual.
            return objectType == typeof(object) || objectType == typeof(string);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Null:
                    return null;
                case JsonToken.String:
                    return (string)reader.Value;
                case JsonToken.Date:
                    // Newtonsoft may hand over a date as DateTime or DateTimeOffset, depending on
                    // its DateParseHandling. The offset is dropped, and the clock time is written
                    // with milliseconds in invariant culture.
                    var date = reader.Value is DateTimeOffset ? ((DateTimeOffset)reader.Value).DateTime : (DateTime)reader.Value;
                    return date.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
                case JsonToken.Integer:
                case JsonToken.Float:
                    // Invariant culture keeps the dot as the decimal separator, so 12.5 becomes
                    // "12.5" under any server culture.
                    return Convert.ToString(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                case JsonToken.Boolean:
                    return (bool)reader.Value ? "true" : "false";
                default:
                    // Objects, arrays and any other token are loaded whole and written compactly,
                    // so an array of 1 and 2 becomes [1,2].
                    return JToken.Load(reader).ToString(Formatting.None);
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
            }
            else
            {
                // Every non-null value is written as a JSON string, so a number 5 is written as
                // "5", not 5.
                writer.WriteValue(value.ToString());
            }
        }
    }
}

namespace MCMS.Common.Cache
{
    // One cache for the whole process; entries stay until replaced.
    public class CacheManager
    {
        private static readonly CacheManager Instance = new CacheManager();
        /// <summary>
        /// ConcurrentDictionary lets threads read and write at the same time. Since nothing removes
        /// entries, a key that Contains reports stays readable by Get.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _entries = new ConcurrentDictionary<string, object>();

        private CacheManager()
        {
        }

        public static CacheManager GetInstance()
        {
            return Instance;
        }

        public bool Contains(string key)
        {
            return _entries.ContainsKey(key);
        }

        public T Get<T>(string key)
        {
            // Throws KeyNotFoundException for an unknown key and InvalidCastException when T does
            // not match the stored object, so call Contains first.
            return (T)_entries[key];
        }

        public void Set(string key, object value)
        {
            // Overwrites any existing entry for the key.
            _entries[key] = value;
        }
    }
}

namespace MCMS.Common.Helper
{
    public static class CommonHelper
    {
        private const string AlphaNumeric = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        private static readonly Random Random = new Random();

        public static string GenerateAlphaNumericString(int length)
        {
            var builder = new StringBuilder(length);
            // System.Random is not thread-safe, so every draw goes through this lock on the shared
            // instance.
            lock (Random)
            {
                for (var i = 0; i < length; i++)
                {
                    // Next(62) yields 0 to 61, which selects one of the 62 characters. A length of
                    // 0 gives an empty string.
                    builder.Append(AlphaNumeric[Random.Next(AlphaNumeric.Length)]);
                }
            }
            return builder.ToString();
        }
    }

    public static class FileHelper
    {
        // File signatures: the first bytes of a file and its mime type.
        private static readonly Tuple<byte[], string>[] Signatures =
        {
            Tuple.Create(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, "image/png"),
            Tuple.Create(new byte[] { 0xFF, 0xD8, 0xFF }, "image/jpeg"),
            Tuple.Create(new byte[] { 0x47, 0x49, 0x46, 0x38 }, "image/gif"),
            Tuple.Create(new byte[] { 0x42, 0x4D }, "image/bmp"),
            Tuple.Create(new byte[] { 0x49, 0x49, 0x2A, 0x00 }, "image/tiff"),
            Tuple.Create(new byte[] { 0x4D, 0x4D, 0x00, 0x2A }, "image/tiff"),
            Tuple.Create(new byte[] { 0x00, 0x00, 0x01, 0x00 }, "image/x-icon"),
            Tuple.Create(new byte[] { 0x25, 0x50, 0x44, 0x46 }, "application/pdf"),
            Tuple.Create(new byte[] { 0x50, 0x4B, 0x03, 0x04 }, "application/zip"),
            Tuple.Create(new byte[] { 0x1F, 0x8B }, "application/gzip"),
            Tuple.Create(new byte[] { 0x52, 0x61, 0x72, 0x21 }, "application/x-rar-compressed"),
            Tuple.Create(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }, "application/msword"),
            Tuple.Create(new byte[] { 0x49, 0x44, 0x33 }, "audio/mpeg"),
            Tuple.Create(new byte[] { 0x4F, 0x67, 0x67, 0x53 }, "audio/ogg"),
            Tuple.Create(new byte[] { 0x1A, 0x45, 0xDF, 0xA3 }, "video/webm")
        };

        public static string FindMimeFormByteArray(byte[] bytes)
        {
            // Null or empty input falls back to application/octet-stream, as does anything left
            // unmatched below.
            if (bytes == null || bytes.Length == 0)
            {
                return "application/octet-stream";
            }
            // RIFF containers carry their kind at offset 8; ISO media carry "ftyp" at offset 4.
            if (HasAt(bytes, 0, "RIFF"))
            {
                // A RIFF file of any other kind falls through to the later checks and the table.
                if (HasAt(bytes, 8, "WEBP")) return "image/webp";
                if (HasAt(bytes, 8, "WAVE")) return "audio/wav";
                if (HasAt(bytes, 8, "AVI ")) return "video/x-msvideo";
            }
            // Any file with ftyp at offset 4 is reported as video/mp4, whatever brand follows.
            if (HasAt(bytes, 4, "ftyp"))
            {
                return "video/mp4";
            }
            foreach (var signature in Signatures)
            {
                // Entries are tried in table order, and the first whose bytes all match the start
                // of the file wins. A file shorter than an entry skips that entry.
                if (bytes.Length >= signature.Item1.Length && signature.Item1.SequenceEqual(bytes.Take(signature.Item1.Length)))
                {
                    return signature.Item2;
                }
            }
            if (HasAt(bytes, 0, "<svg") || HasAt(bytes, 0, "<?xml"))
            {
                // The text must start exactly with the tag, with no whitespace or byte-order mark
                // before it. A file that opens with an XML declaration is reported as text/xml
                // even when an svg element follows.
                return HasAt(bytes, 0, "<svg") ? "image/svg+xml" : "text/xml";
            }
            return "application/octet-stream";
        }

        private static bool HasAt(byte[] bytes, int offset, string ascii)
        {
            // A buffer that is too short means no match rather than an index error. For example,
            // ftyp at offset 4 needs at least 8 bytes.
            if (bytes.Length < offset + ascii.Length)
            {
                return false;
            }
            for (var i = 0; i < ascii.Length; i++)
            {
                // Each byte is compared with the char's code, so only ASCII text can match.
                if (bytes[offset + i] != ascii[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}

namespace MCMS.Common.Exceptions
{
    public class McmsException : Exception
    {
        /// <summary>
        /// Carries only a message, since this is the only constructor.
        /// </summary>
        public McmsException(string message)
            : base(message)
        {
        }
    }
}
