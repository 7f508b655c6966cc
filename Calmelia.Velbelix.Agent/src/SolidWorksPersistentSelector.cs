/*
 * Builds, writes and reads a six-field, colon-separated text address for a face or edge. The
 * fields are: kind, the version tag, the Base64URL owner name, a positive legacy index, the
 * Base64URL persistent ID, and the Base64URL of the geometry signature's serialized text. Create
 * checks its arguments and throws, while TryParse checks text and returns false; both end in the
 * private constructor. The Base64URL alphabet has no ':', so only the five separators split the
 * text. The ID array is copied on the way in and on every read, so no caller shares it with the
 * selector.
 */
using System;
using System.Globalization;
using System.Text;

namespace Calmelia.Velbelix.Agent
{
    /// <summary>
    /// 面和边的新会话稳定地址：P1 身份 ID + 几何特征兼容兜底。
    /// </summary>
    internal sealed class SolidWorksPersistentSelector
    {
        /// <summary>
        /// Written as the second field, and TryParse rejects any other tag there.
        /// </summary>
        private const string Version = "p1";

        private readonly byte[] persistentId;

        public string Kind { get; private set; }
        public string OwnerName { get; private set; }
        public int LegacyIndex { get; private set; }
        public byte[] PersistentId
        {
            // A new copy on each read, so changing the returned array leaves the selector
            // unchanged.
            get { return (byte[])persistentId.Clone(); }
        }
        public string PersistentIdText
        {
            get { return Base64UrlEncode(persistentId); }
        }
        public SolidWorksGeometrySignature Signature { get; private set; }

        private SolidWorksPersistentSelector(
            string kind,
            string ownerName,
            int legacyIndex,
            byte[] persistentId,
            SolidWorksGeometrySignature signature)
        {
            Kind = kind;
            // Create trims the name before it gets here, but TryParse passes the decoded name
            // unchanged, so this line only replaces null.
            OwnerName = ownerName ?? string.Empty;
            LegacyIndex = legacyIndex;
            this.persistentId = (byte[])persistentId.Clone();
            Signature = signature;
        }

        public static SolidWorksPersistentSelector Create(
            string kind,
            string ownerName,
            int legacyIndex,
            byte[] persistentId,
            SolidWorksGeometrySignature signature)
        {
            // Trims and lowercases, so " Face" becomes "face". Any other word, or a blank or null
            // kind, yields null and throws below.
            var normalizedKind = NormalizeKind(kind);
            if (normalizedKind == null)
            {
                throw new ArgumentException(
                    "Persistent selector kind must be face or edge.",
                    "kind");
            }

            // The index counts from 1, which TryParse also requires, so any selector built here
            // can be parsed back.
            if (legacyIndex <= 0)
            {
                throw new ArgumentOutOfRangeException("legacyIndex");
            }

            if (persistentId == null || persistentId.Length == 0)
            {
                throw new ArgumentException(
                    "Persistent selector ID is required.",
                    "persistentId");
            }

            // The signature must be for the same kind, compared exactly, so a face selector with
            // an edge signature is rejected.
            if (signature == null ||
                !string.Equals(
                    signature.Kind,
                    normalizedKind,
                    StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "Persistent selector signature kind does not match.",
                    "signature");
            }

            return new SolidWorksPersistentSelector(
                normalizedKind,
                ownerName == null ? string.Empty : ownerName.Trim(),
                legacyIndex,
                persistentId,
                signature);
        }

        /// <summary>
        /// For example, kind "face", owner "Body1" and index 3 give "face:p1:Qm9keTE:3:" followed
        /// by the encoded ID and the encoded signature text. Padding is stripped from each encoded
        /// field.
        /// </summary>
        public string ToSelectorString()
        {
            return
                Kind + ":" +
                Version + ":" +
                Base64UrlEncode(Encoding.UTF8.GetBytes(OwnerName)) + ":" +
                LegacyIndex.ToString(CultureInfo.InvariantCulture) + ":" +
                Base64UrlEncode(persistentId) + ":" +
                Base64UrlEncode(Encoding.UTF8.GetBytes(Signature.Serialize()));
        }

        public static bool TryParse(
            string value,
            out SolidWorksPersistentSelector selector)
        {
            selector = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // A well-formed value splits into exactly six parts. Text with extra or missing colons
            // gives another count and fails.
            var parts = value.Trim().Split(':');
            if (parts.Length != 6 ||
                !string.Equals(parts[1], Version, StringComparison.Ordinal))
            {
                return false;
            }

            // The kind is normalized as in Create. The index is read with invariant culture, so
            // "0", "-2" or "3.0" fail.
            var kind = NormalizeKind(parts[0]);
            int legacyIndex;
            if (kind == null ||
                !int.TryParse(
                    parts[3],
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out legacyIndex) ||
                legacyIndex <= 0)
            {
                return false;
            }

            // Bad Base64URL length or characters raise FormatException, and Convert can also raise
            // ArgumentException. Both become a false result instead of escaping.
            try
            {
                var ownerName = Encoding.UTF8.GetString(Base64UrlDecode(parts[2]));
                var id = Base64UrlDecode(parts[4]);
                var signature = Encoding.UTF8.GetString(
                    Base64UrlDecode(parts[5]));
                SolidWorksGeometrySignature parsedSignature;
                // An empty ID fails here. For example, an empty fifth field decodes to a
                // zero-length array. This matches the requirement in Create.
                if (id.Length == 0 ||
                    !SolidWorksGeometrySignature.TryParse(
                        signature,
                        out parsedSignature) ||
                    !string.Equals(parsedSignature.Kind, kind, StringComparison.Ordinal))
                {
                    return false;
                }

                selector = new SolidWorksPersistentSelector(
                    kind,
                    ownerName,
                    legacyIndex,
                    id,
                    parsedSignature);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        private static string NormalizeKind(string kind)
        {
            var normalized = string.IsNullOrWhiteSpace(kind)
                ? string.Empty
                : kind.Trim().ToLowerInvariant();
            return normalized == "face" || normalized == "edge"
                ? normalized
                : null;
        }

        /// <summary>
        /// Standard Base64 with '=' padding removed, '+' turned into '-' and '/' into '_'. A null
        /// array encodes as an empty string.
        /// </summary>
        private static string Base64UrlEncode(byte[] value)
        {
            return Convert.ToBase64String(value ?? new byte[0])
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }

        private static byte[] Base64UrlDecode(string value)
        {
            if (value == null)
            {
                throw new FormatException("Base64URL value is missing.");
            }

            // Undoes the character swap, then restores the padding from the length mod 4. For
            // example, "Qm9keTE" has length 7, remainder 3, so one '=' is added. Remainder 2 gets
            // two '=', and remainder 1 cannot come from Base64, so it is rejected.
            var base64 = value.Replace('-', '+').Replace('_', '/');
            switch (base64.Length % 4)
            {
                case 0:
                    break;
                case 2:
                    base64 += "==";
                    break;
                case 3:
                    base64 += "=";
                    break;
                default:
                    throw new FormatException("Invalid Base64URL length.");
            }

            return Convert.FromBase64String(base64);
        }
    }
}
