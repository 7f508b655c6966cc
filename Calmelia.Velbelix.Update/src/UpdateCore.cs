/*
 * Decides whether a downloaded update installer may run, and tracks which update step the updater
 * is in. The package descriptor goes through a fixed chain of checks. First come the cache path
 * and download URL, then the file's size, SHA-256 and PE header. Next an ECDSA-signed canonical
 * manifest that must agree with the descriptor, then the Authenticode signature, its pinned
 * publisher key and its timestamp. Trust anchors are read once from an embedded JSON resource into
 * static arrays, and the public ValidatePackage overload reads them. Each check returns a failed
 * result with a code, and exceptions also become a failed result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Calmelia.Velbelix.Update
{
    /// <summary>
    /// Describes one installer. Every field except LocalPath and ManifestSignature must match the
    /// signed manifest field by field, and LocalPath must sit inside the updates cache directory.
    /// </summary>
    public sealed class UpdatePackageDescriptor
    {
        public string Version { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string DownloadUrl { get; set; } = string.Empty;
        public long SizeBytes { get; set; }
        /// <summary>
        /// Hex digest, compared case-insensitively and ignoring surrounding whitespace, so "ab01"
        /// matches "AB01".
        /// </summary>
        public string Sha256 { get; set; } = string.Empty;
        /// <summary>
        /// The exact manifest text that was signed; it must already be in canonical form, or
        /// verification fails before the signature is checked.
        /// </summary>
        public string ManifestJson { get; set; } = string.Empty;
        public string ManifestSignature { get; set; } = string.Empty;
        public string SigningKeyId { get; set; } = string.Empty;
        public string AuthenticodeSignerPublicKeySha256 { get; set; } = string.Empty;
        /// <summary>
        /// Must equal PinnedSelfSignedPolicy, both here and in the manifest.
        /// </summary>
        public string SignaturePolicy { get; set; } = string.Empty;
        public string MinimumUpdaterVersion { get; set; } = string.Empty;
        public string LocalPath { get; set; } = string.Empty;
    }

    /// <summary>
    /// Holds the installation data in one object: the agent path, the expected version,
    /// health-check inputs, and the target and rollback packages.
    /// </summary>
    public sealed class UpdateInstallationPlan
    {
        public int SchemaVersion { get; set; } = 1;
        public string AgentExePath { get; set; } = string.Empty;
        public string ExpectedVersion { get; set; } = string.Empty;
        public string HealthToken { get; set; } = string.Empty;
        public string HealthResultPath { get; set; } = string.Empty;
        public string LogPath { get; set; } = string.Empty;
        /// <summary>
        /// Stamped when the object is constructed, not when the plan is saved or run.
        /// </summary>
        public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
        public UpdatePackageDescriptor Target { get; set; }
        public UpdatePackageDescriptor Rollback { get; set; }
        public bool RollbackAttempted { get; set; }
    }

    public sealed class UpdateSecurityResult
    {
        public bool Success { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string SignerPublicKeySha256 { get; set; } = string.Empty;
        public bool HasTrustedTimestamp { get; set; }

        /// <summary>
        /// Success stays false by default, so every result built here is a failure.
        /// </summary>
        public static UpdateSecurityResult Fail(string code, string message)
        {
            return new UpdateSecurityResult { Code = code, Message = message };
        }
    }

    /// <summary>
    /// P-256 public key for manifest signatures; X and Y are Base64 coordinates that must each
    /// decode to exactly 32 bytes.
    /// </summary>
    public sealed class UpdateManifestPublicKey
    {
        public string KeyId { get; set; } = string.Empty;
        public string X { get; set; } = string.Empty;
        public string Y { get; set; } = string.Empty;
    }

    /// <summary>Release trust anchors embedded into the updater (no network material is trusted at runtime).</summary>
    public static class UpdateTrustStore
    {
        // Loaded from an embedded resource. An empty allow-list intentionally deactivates automatic execution.
        public static readonly UpdateManifestPublicKey[] ManifestKeys = Array.Empty<UpdateManifestPublicKey>();
        /// <summary>
        /// Upper-case-insensitive hex SHA-256 digests of allowed Authenticode signer public keys;
        /// one of them must match before a package passes.
        /// </summary>
        public static readonly string[] AuthenticodePublisherPublicKeySha256 = Array.Empty<string>();

        /// <summary>
        /// Static readonly fields can be reassigned only here, so the lists are fixed once the type
        /// is first used. An empty result from either list makes verification fail with a
        /// *_trust_unconfigured code.
        /// </summary>
        static UpdateTrustStore()
        {
            try
            {
                using (var stream = typeof(UpdateTrustStore).Assembly.GetManifestResourceStream("Calmelia.Velbelix.UpdateTrust.json"))
                {
                    if (stream == null) return;
                    using (var reader = new StreamReader(stream))
                    {
                        // MaxJsonLength caps the resource text at 65536 characters; a larger
                        // resource throws and lands in the empty catch below.
                        var resource = new JavaScriptSerializer { MaxJsonLength = 65536 }.Deserialize<UpdateTrustResource>(reader.ReadToEnd());
                        // A section that is absent from the JSON deserializes to null and keeps
                        // its empty default, so one list can be set while the other stays empty.
                        if (resource?.ManifestKeys != null) ManifestKeys = resource.ManifestKeys;
                        if (resource?.AuthenticodePublisherPublicKeySha256 != null) AuthenticodePublisherPublicKeySha256 = resource.AuthenticodePublisherPublicKeySha256;
                    }
                }
            }
            catch
            {
                // A missing or invalid resource leaves the allow-lists empty.
            }
        }

        private sealed class UpdateTrustResource
        {
            public UpdateManifestPublicKey[] ManifestKeys { get; set; }
            public string[] AuthenticodePublisherPublicKeySha256 { get; set; }
        }
    }

    /// <summary>
    /// Complete package verification. Exact binary integrity is mandatory; the signed metadata is also
    /// required to match byte-for-byte.
    /// </summary>
    public static class UpdateSecurity
    {
        /// <summary>
        /// Uses the embedded trust anchors from UpdateTrustStore.
        /// </summary>
        public static UpdateSecurityResult ValidatePackage(UpdatePackageDescriptor package, string updatesRoot)
        {
            return ValidatePackage(package, updatesRoot, UpdateTrustStore.ManifestKeys, UpdateTrustStore.AuthenticodePublisherPublicKeySha256);
        }

        /// <summary>
        /// The checks run from cheapest to costliest, so a wrong-size file is rejected before it is
        /// hashed or parsed. The manifest is verified before Authenticode, and the Authenticode
        /// result (with signer hash and timestamp flag) becomes the final result.
        /// </summary>
        internal static UpdateSecurityResult ValidatePackage(UpdatePackageDescriptor package, string updatesRoot, UpdateManifestPublicKey[] manifestKeys, string[] publisherPublicKeyHashes)
        {
            try
            {
                // The path and URL checks throw instead of returning a result; the catch below
                // turns their messages into a verification_failed result.
                ValidateLocalPath(package.LocalPath, updatesRoot);
                ValidateDownloadUrl(package.DownloadUrl);
                if (!File.Exists(package.LocalPath)) return UpdateSecurityResult.Fail("file_missing", "更新安装包不存在。");
                var info = new FileInfo(package.LocalPath);
                if (info.Length != package.SizeBytes) return UpdateSecurityResult.Fail("size_mismatch", "更新安装包大小不匹配。");
                if (!FixedEquals(ComputeSha256(package.LocalPath), package.Sha256)) return UpdateSecurityResult.Fail("sha256_mismatch", "更新安装包 SHA-256 不匹配。");
                if (!HasPortableExecutableHeader(package.LocalPath)) return UpdateSecurityResult.Fail("pe_invalid", "更新安装包不是有效 PE 文件。");

                var manifest = VerifyManifest(package, manifestKeys);
                if (!manifest.Success) return manifest;
                var authenticode = VerifyAuthenticode(package.LocalPath, package.AuthenticodeSignerPublicKeySha256, publisherPublicKeyHashes);
                return authenticode;
            }
            catch (Exception ex) { return UpdateSecurityResult.Fail("verification_failed", ex.Message); }
        }

        /// <summary>
        /// The only signature policy value accepted in both the manifest and the descriptor.
        /// </summary>
        internal const string PinnedSelfSignedPolicy = "pinned_self_signed";
        private const int ErrorSuccess = 0;
        // A self-signed chain cannot build to a trusted root. This status is accepted only because the
        // publisher key is pinned afterwards; every other status still fails.
        private const int CertEUntrustedRoot = unchecked((int)0x800B0109);

        /// <summary>
        /// Returns a status code instead of throwing; zero means the trust check passed.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, WinTrustData data);

        /// <summary>
        /// BitConverter gives upper-case hex with dashes, which are removed; bytes AB 01 become
        /// "AB01". A one-megabyte buffer with sequential-scan hints suits reading large installers
        /// once from start to end.
        /// </summary>
        public static string ComputeSha256(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
        }

        /// <summary>
        /// The root gets exactly one trailing separator before the prefix test, so C:\cache2\a.exe
        /// does not pass for root C:\cache. The comparison ignores case. A null path becomes an
        /// empty string, which GetFullPath rejects by throwing.
        /// </summary>
        public static void ValidateLocalPath(string path, string updatesRoot)
        {
            var root = Path.GetFullPath(updatesRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(path ?? string.Empty).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("更新文件路径越出更新缓存目录。");
        }

        /// <summary>
        /// Only absolute https URLs on the one fixed host are accepted, and only on port 443 or
        /// 10001. A URL with no explicit port reports the https default of 443.
        /// </summary>
        public static void ValidateDownloadUrl(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || !string.Equals(uri.Host, "updates.vendor.example", StringComparison.OrdinalIgnoreCase) || (uri.Port != 443 && uri.Port != 10001))
                throw new InvalidOperationException("更新下载地址不受信任。");
        }

        /// <summary>
        /// The order matters. The canonical comparison proves that the parsed fields are exactly
        /// the bytes that get signed, so no extra, reordered or duplicate fields can slip past the
        /// field match or the signature.
        /// </summary>
        private static UpdateSecurityResult VerifyManifest(UpdatePackageDescriptor package, UpdateManifestPublicKey[] manifestKeys)
        {
            if (manifestKeys == null || manifestKeys.Length == 0)
                return UpdateSecurityResult.Fail("manifest_trust_unconfigured", "客户端未配置企业更新清单公钥，禁止自动执行。");
            var json = new JavaScriptSerializer { MaxJsonLength = 65536 };
            // A JSON array or scalar does not cast to a dictionary and so gives the
            // manifest_invalid failure; malformed text throws and lands in the ValidatePackage
            // catch.
            var root = json.DeserializeObject(package.ManifestJson ?? string.Empty) as Dictionary<string, object>;
            if (root == null) return UpdateSecurityResult.Fail("manifest_invalid", "更新清单 JSON 无效。");
            var canonical = BuildCanonicalManifest(root, json);
            // Only surrounding whitespace is forgiven; any other difference in spacing, field
            // order, extra fields or number formatting fails here.
            if (!string.Equals(canonical, (package.ManifestJson ?? string.Empty).Trim(), StringComparison.Ordinal))
                return UpdateSecurityResult.Fail("manifest_not_canonical", "更新清单不是规范化 JSON。");
            if (!ManifestMatchesPackage(root, package)) return UpdateSecurityResult.Fail("manifest_mismatch", "更新清单与安装包元数据不一致。");
            // SingleOrDefault throws if two trusted keys share an ID. That exception is not caught
            // in this method, so ValidatePackage reports it as verification_failed.
            var key = manifestKeys.SingleOrDefault(x => string.Equals(x.KeyId, package.SigningKeyId, StringComparison.Ordinal));
            if (key == null) return UpdateSecurityResult.Fail("manifest_key_untrusted", "更新清单签名密钥不受信任。");
            try
            {
                var x = Convert.FromBase64String(key.X); var y = Convert.FromBase64String(key.Y); var sig = Convert.FromBase64String(package.ManifestSignature ?? string.Empty);
                if (x.Length != 32 || y.Length != 32) return UpdateSecurityResult.Fail("manifest_key_invalid", "更新清单公钥不是 P-256。");
                // Builds a 72-byte CNG ECC public blob: a 4-byte magic, the 4-byte key length 32,
                // then 32 bytes of X and 32 bytes of Y. BitConverter uses machine byte order.
                var blob = new byte[72];
                Buffer.BlockCopy(BitConverter.GetBytes(0x31534345u), 0, blob, 0, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(32), 0, blob, 4, 4);
                Buffer.BlockCopy(x, 0, blob, 8, 32); Buffer.BlockCopy(y, 0, blob, 40, 32);
                using (var cngKey = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
                using (var ecdsa = new ECDsaCng(cngKey))
                    if (!ecdsa.VerifyData(Encoding.UTF8.GetBytes(canonical), sig, HashAlgorithmName.SHA256))
                        return UpdateSecurityResult.Fail("manifest_signature_invalid", "更新清单签名验证失败。");
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException) { return UpdateSecurityResult.Fail("manifest_signature_invalid", "更新清单签名编码或算法无效。"); }
            return new UpdateSecurityResult { Success = true };
        }

        /// <summary>
        /// Rebuilds the manifest in a fixed field order with no whitespace. A missing string field
        /// serializes as "" and a missing number as 0, and unknown fields are dropped. A manifest
        /// that differs from this output in any of those ways cannot equal it in VerifyManifest.
        /// </summary>
        private static string BuildCanonicalManifest(Dictionary<string, object> root, JavaScriptSerializer serializer)
        {
            Func<string, string> S = name => Convert.ToString(root.TryGetValue(name, out var o) ? o : null, CultureInfo.InvariantCulture) ?? string.Empty;
            Func<string, long> L = name => Convert.ToInt64(root.TryGetValue(name, out var o) ? o : 0L, CultureInfo.InvariantCulture);
            Func<string, int> I = name => Convert.ToInt32(root.TryGetValue(name, out var o) ? o : 0, CultureInfo.InvariantCulture);
            return "{" +
                "\"schemaVersion\":" + I("schemaVersion").ToString(CultureInfo.InvariantCulture) + "," +
                "\"version\":" + serializer.Serialize(S("version")) + "," +
                "\"fileName\":" + serializer.Serialize(S("fileName")) + "," +
                "\"downloadPath\":" + serializer.Serialize(S("downloadPath")) + "," +
                "\"sizeBytes\":" + L("sizeBytes").ToString(CultureInfo.InvariantCulture) + "," +
                "\"sha256\":" + serializer.Serialize(S("sha256")) + "," +
                "\"signingKeyId\":" + serializer.Serialize(S("signingKeyId")) + "," +
                "\"authenticodeSignerPublicKeySha256\":" + serializer.Serialize(S("authenticodeSignerPublicKeySha256")) + "," +
                "\"signaturePolicy\":" + serializer.Serialize(S("signaturePolicy")) + "," +
                "\"minimumUpdaterVersion\":" + serializer.Serialize(S("minimumUpdaterVersion")) + "}";
        }

        private static bool ManifestMatchesPackage(Dictionary<string, object> root, UpdatePackageDescriptor package)
        {
            Func<string, string> S = name => Convert.ToString(root.TryGetValue(name, out var o) ? o : null, CultureInfo.InvariantCulture) ?? string.Empty;
            Func<string, long> L = name => Convert.ToInt64(root.TryGetValue(name, out var o) ? o : 0L, CultureInfo.InvariantCulture);
            // The indexer would throw if schemaVersion were missing, but the canonical check has
            // already failed any manifest without it, because the canonical form always contains
            // it. Only schema 2 is accepted.
            return Convert.ToInt32(root["schemaVersion"], CultureInfo.InvariantCulture) == 2 &&
                string.Equals(S("version"), package.Version, StringComparison.Ordinal) &&
                string.Equals(S("fileName"), package.FileName, StringComparison.Ordinal) &&
                string.Equals(S("downloadPath"), "/downloads/" + Uri.EscapeDataString(package.FileName), StringComparison.Ordinal) &&
                L("sizeBytes") == package.SizeBytes && FixedEquals(S("sha256"), package.Sha256) &&
                string.Equals(S("signingKeyId"), package.SigningKeyId, StringComparison.Ordinal) &&
                FixedEquals(S("authenticodeSignerPublicKeySha256"), package.AuthenticodeSignerPublicKeySha256) &&
                string.Equals(S("signaturePolicy"), PinnedSelfSignedPolicy, StringComparison.Ordinal) &&
                string.Equals(package.SignaturePolicy, PinnedSelfSignedPolicy, StringComparison.Ordinal) &&
                string.Equals(S("minimumUpdaterVersion"), package.MinimumUpdaterVersion, StringComparison.Ordinal);
        }

        /// <summary>
        /// Verifies the Authenticode signature with WinVerifyTrust (no UI); the expected publisher key hash is mandatory.
        /// </summary>
        private static UpdateSecurityResult VerifyAuthenticode(string path, string expectedPublisherHash, string[] allowedPublisherHashes)
        {
            // With no configured publishers, no package can pass, however valid its signature.
            if (allowedPublisherHashes == null || allowedPublisherHashes.Length == 0)
                return UpdateSecurityResult.Fail("authenticode_trust_unconfigured", "客户端未配置企业代码签名发布者，禁止自动执行。");
            var file = new WinTrustFileInfo(path);
            var data = new WinTrustData(file);
            {
                var actionVerify = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                try
                {
                    // The Authenticode PKCS#7 content includes the PE content hash. WinVerifyTrust verifies the
                    // signature and RFC 3161/counter-signature chain. Finally, check the exact publisher public key.
                    var result = WinVerifyTrust(IntPtr.Zero, actionVerify, data);
                    // Zero and the untrusted-root status both proceed; any other status fails
                    // here, and the hex status is put in the message.
                    if (!IsAcceptedSelfSignedWinTrustStatus(result))
                        return UpdateSecurityResult.Fail("authenticode_invalid", "Authenticode 内容摘要、签名或时间戳验证失败（0x" + result.ToString("X8") + "）。");
                    // Throws if the file has no signer certificate; ValidatePackage turns that
                    // into verification_failed.
                    var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                    using (var sha = SHA256.Create())
                    {
                        // Hashes the raw public key bytes of the signer certificate, not the whole
                        // certificate, so a reissued certificate with the same key still matches.
                        var publisherHash = BitConverter.ToString(sha.ComputeHash(signer.GetPublicKey())).Replace("-", string.Empty);
                        // The key must match both the hash that the signed manifest carries and an
                        // entry in the embedded allow-list; either alone is not enough.
                        if (!FixedEquals(publisherHash, expectedPublisherHash) || !allowedPublisherHashes.Any(x => FixedEquals(x, publisherHash)))
                            return UpdateSecurityResult.Fail("publisher_mismatch", "Authenticode 发布者公钥不匹配。");
                        // A countersignature or RFC 3161 timestamp attribute is required.
                        if (!HasCryptographicallyValidSignatureAndTimestamp(path)) return UpdateSecurityResult.Fail("timestamp_missing", "代码签名或 RFC 3161 时间戳无效。");
                        // HasTrustedTimestamp is set only once the timestamp check below has
                        // passed.
                        return new UpdateSecurityResult { Success = true, SignerPublicKeySha256 = publisherHash, HasTrustedTimestamp = true };
                    }
                }
                finally { data.Dispose(); file.Dispose(); }
            }
        }

        /// <summary>
        /// Accepts exactly two statuses: zero and CertEUntrustedRoot.
        /// </summary>
        internal static bool IsAcceptedSelfSignedWinTrustStatus(int status)
        {
            // CERT_E_UNTRUSTED_ROOT is the expected result for a self-signed enterprise root that was not
            // imported locally. It must not bypass any other WinTrust validation failure.
            return status == ErrorSuccess || status == CertEUntrustedRoot;
        }
        /// <summary>
        /// Reads the PE certificate table directly. It takes the PE header offset at 0x3C and skips
        /// the 4-byte signature and 20-byte file header to reach the optional header. The data
        /// directories start 112 bytes in for PE32+ (magic 0x20B) and 96 bytes in otherwise, and
        /// the certificate table is directory entry 4.
        /// </summary>
        private static bool HasCryptographicallyValidSignatureAndTimestamp(string path)
        {
            try
            {
                using (var stream = File.OpenRead(path))
                using (var reader = new BinaryReader(stream))
                {
                    stream.Position = 0x3c;
                    var peOffset = reader.ReadInt32();
                    // A header offset from a malformed file that points past the end makes the
                    // read below throw EndOfStreamException, which returns false.
                    stream.Position = peOffset + 24;
                    var magic = reader.ReadUInt16();
                    var dataDirectoryOffset = peOffset + 24 + (magic == 0x20b ? 112 : 96);
                    var certificateDirectoryOffset = dataDirectoryOffset + 8 * 4;
                    stream.Position = certificateDirectoryOffset;
                    var certificateOffset = reader.ReadUInt32();
                    var certificateSize = reader.ReadUInt32();
                    // The certificate table holds a file offset and size; the whole table must lie
                    // inside the file, with room for a header plus content.
                    if (certificateOffset == 0 || certificateSize < 16 || certificateOffset + certificateSize > stream.Length)
                        return false;
                    stream.Position = certificateOffset;
                    // The WIN_CERTIFICATE header is a 4-byte length that counts itself, a 2-byte
                    // revision and a 2-byte type, so the PKCS#7 content is length minus 8 bytes.
                    var length = reader.ReadUInt32();
                    var revision = reader.ReadUInt16();
                    var certificateType = reader.ReadUInt16();
                    if (length < 8 || length > certificateSize)
                        return false;
                    var signedMessage = new SignedCms();
                    signedMessage.Decode(reader.ReadBytes((int)length - 8));
                    // Passing true checks only the signature values, not the certificate chain; a
                    // bad signature throws CryptographicException and returns false.
                    signedMessage.CheckSignature(true);
                    // Returns true at the first signer that has either a countersigner or the
                    // unsigned attribute with this OID; a signer with neither does not end the
                    // search.
                    foreach (SignerInfo signer in signedMessage.SignerInfos)
                    {
                        if (signer.CounterSignerInfos.Count > 0)
                            return true;
                        foreach (CryptographicAttributeObject attribute in signer.UnsignedAttributes)
                            if (attribute.Oid?.Value == "1.3.6.1.4.1.311.3.3.1")
                                return true;
                    }
                    return false;
                }
            }
            catch (CryptographicException) { return false; }
            catch (EndOfStreamException) { return false; }
            catch (IOException) { return false; }
        }

        /// <summary>
        /// Checks the 0x5A4D DOS magic, then follows the 0x3C offset to the 0x00004550 PE
        /// signature. Files under 256 bytes, and offsets that leave no room for 4 bytes, are
        /// rejected.
        /// </summary>
        private static bool HasPortableExecutableHeader(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var reader = new BinaryReader(stream))
            {
                if (stream.Length < 256 || reader.ReadUInt16() != 0x5a4d) return false;
                stream.Position = 0x3c;
                var offset = reader.ReadInt32();
                if (offset < 0 || offset > stream.Length - 4) return false;
                stream.Position = offset;
                return reader.ReadUInt32() == 0x00004550;
            }
        }

        /// <summary>
        /// Trims and upper-cases both sides, so hex case and surrounding whitespace are ignored;
        /// null counts as empty. Inputs of equal length are compared over every byte without
        /// stopping early; a length difference returns at once.
        /// </summary>
        private static bool FixedEquals(string left, string right)
        {
            // ASCII encoding turns any non-ASCII character into '?', so two different non-ASCII
            // strings of equal length can compare equal.
            var a = Encoding.ASCII.GetBytes((left ?? string.Empty).Trim().ToUpperInvariant());
            var b = Encoding.ASCII.GetBytes((right ?? string.Empty).Trim().ToUpperInvariant());
            if (a.Length != b.Length) return false;
            var diff = 0; for (var i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        /// <summary>
        /// Marshalled as a native structure, so the order and types of the fields define the layout
        /// that WinVerifyTrust reads and must not be changed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class WinTrustFileInfo : IDisposable
        {
            /// <summary>
            /// The structure size is taken from the marshalled layout, which the native side uses
            /// to check the structure size.
            /// </summary>
            private readonly uint cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
            private readonly IntPtr pcwszFilePath;
            private readonly IntPtr hFile = IntPtr.Zero;
            private readonly IntPtr pgKnownSubject = IntPtr.Zero;
            /// <summary>
            /// The path is copied into unmanaged Unicode memory, which stays allocated until
            /// Dispose; it must outlive the WinVerifyTrust call.
            /// </summary>
            public WinTrustFileInfo(string path) { pcwszFilePath = Marshal.StringToCoTaskMemUni(path); }
            public void Dispose() { Marshal.FreeCoTaskMem(pcwszFilePath); }
        }

        /// <summary>
        /// Same layout rule as WinTrustFileInfo: field order and types define the native structure
        /// passed to WinVerifyTrust.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class WinTrustData : IDisposable
        {
            private readonly uint cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData));
            private readonly IntPtr pPolicyCallbackData = IntPtr.Zero;
            private readonly IntPtr pSIPClientData = IntPtr.Zero;
            private readonly uint dwUIChoice = 2; // WTD_UI_NONE
            private readonly uint fdwRevocationChecks = 0; // WTD_REVOKE_NONE
            private readonly uint dwUnionChoice = 1; // WTD_CHOICE_FILE
            private readonly IntPtr pFile;
            private readonly uint dwStateAction = 0; // WTD_STATEACTION_IGNORE
            private readonly IntPtr hWVTStateData = IntPtr.Zero;
            private readonly IntPtr pwszURLReference = IntPtr.Zero;
            private readonly uint dwProvFlags = 0x40; // WTD_REVOCATION_CHECK_CHAIN
            private readonly uint dwUIContext = 0;
            /// <summary>
            /// StructureToPtr copies the fields into new memory, so the copy holds the same path
            /// pointer. fileInfo must not be disposed before the call. false is passed because the
            /// block is freshly allocated and holds nothing to release.
            /// </summary>
            public WinTrustData(WinTrustFileInfo fileInfo)
            {
                pFile = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                Marshal.StructureToPtr(fileInfo, pFile, false);
            }
            public void Dispose() { Marshal.FreeCoTaskMem(pFile); }
        }
    }

    /// <summary>
    /// Keeps one current state string and changes it only along the edges in Allowed.
    /// </summary>
    public sealed class UpdateStateMachine
    {
        /// <summary>
        /// Maps each state to the states it may move to; idle to checking to downloading is
        /// allowed, but idle straight to downloading throws. Failed may go to rollback, idle or
        /// checking.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, HashSet<string>> Allowed = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal)
        {
            ["idle"] = new HashSet<string>(new[] { "checking", "failed" }, StringComparer.Ordinal),
            ["checking"] = new HashSet<string>(new[] { "idle", "downloading", "failed" }, StringComparer.Ordinal),
            ["downloading"] = new HashSet<string>(new[] { "verifying", "idle", "failed" }, StringComparer.Ordinal),
            ["verifying"] = new HashSet<string>(new[] { "downloaded", "waiting", "failed" }, StringComparer.Ordinal),
            ["downloaded"] = new HashSet<string>(new[] { "waiting", "installing", "checking", "failed" }, StringComparer.Ordinal),
            ["waiting"] = new HashSet<string>(new[] { "downloaded", "installing", "checking", "failed" }, StringComparer.Ordinal),
            ["installing"] = new HashSet<string>(new[] { "completed", "rollback", "failed" }, StringComparer.Ordinal),
            ["rollback"] = new HashSet<string>(new[] { "completed", "failed" }, StringComparer.Ordinal),
            ["completed"] = new HashSet<string>(new[] { "idle", "checking" }, StringComparer.Ordinal),
            ["failed"] = new HashSet<string>(new[] { "idle", "checking", "rollback" }, StringComparer.Ordinal),
        };

        public string State { get; private set; } = "idle";

        public void Transition(string next)
        {
            // Moving to the current state does nothing, so repeated reports of the same step never
            // throw.
            if (string.Equals(State, next, StringComparison.Ordinal)) return;
            HashSet<string> allowed;
            // A next state not listed for the current state throws and leaves State unchanged.
            if (!Allowed.TryGetValue(State, out allowed) || !allowed.Contains(next))
                throw new InvalidOperationException("Invalid update state transition: " + State + " -> " + next);
            State = next;
        }
    }
}
