/*
 * Exercises the update core's guard rails: which update state moves are allowed, the rules a
 * download URL and a local package path must meet, how a file's SHA-256 is formatted, and how a
 * package is validated. Each test calls UpdateStateMachine or the static UpdateSecurity methods
 * directly. No state is shared between tests beyond the temporary files a test creates and deletes
 * itself.
 */
using System;
using System.IO;
using Calmelia.Velbelix.Update;
using Xunit;

namespace Calmelia.Velbelix.Tests
{
    public class UpdateCoreTests
    {
        [Fact]
        public void StateMachineAllowsOnlyListedMoves()
        {
            // The moves below form one permitted path, so if any of them were rejected, the test
            // would fail with the thrown exception.
            var machine = new UpdateStateMachine();
            machine.Transition("checking");
            machine.Transition("downloading");
            machine.Transition("verifying");
            machine.Transition("downloaded");
            // Repeating "downloaded" is accepted, so a move into the current state counts as
            // allowed.
            machine.Transition("downloaded");
            Assert.Equal("downloaded", machine.State);
            // Going back to "idle" from "downloaded" is not a listed move and throws.
            Assert.Throws<InvalidOperationException>(() => machine.Transition("idle"));
            machine.Transition("installing");
            // Rollback sits between installing and completed, so a rolled-back install still ends
            // in "completed".
            machine.Transition("rollback");
            machine.Transition("completed");
            // Once "completed" is reached, "installing" is refused, and the rejected call leaves
            // the state at "completed".
            Assert.Throws<InvalidOperationException>(() => machine.Transition("installing"));
            Assert.Equal("completed", machine.State);
        }

        /// <summary>
        /// Only the first two cases pass: the host match ignores case and port 10001 is accepted,
        /// while plain http, another host, port 8443 and a string without a scheme are all
        /// rejected.
        /// </summary>
        [Theory]
        [InlineData("https://updates.vendor.example/app.exe", true)]
        [InlineData("https://UPDATES.vendor.example:10001/app.exe", true)]
        [InlineData("http://updates.vendor.example/app.exe", false)]
        [InlineData("https://other.example/app.exe", false)]
        [InlineData("https://updates.vendor.example:8443/app.exe", false)]
        [InlineData("updates.vendor.example/app.exe", false)]
        public void DownloadUrlNeedsHttpsOnTheUpdateHostAndPort(string url, bool accepted)
        {
            // Record.Exception returns null when the call does not throw, so "accepted" means no
            // exception was raised.
            Exception error = Record.Exception(() => UpdateSecurity.ValidateDownloadUrl(url));
            Assert.Equal(accepted, error == null);
        }

        [Fact]
        public void Sha256OfAFileIsUpperHex()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "abc");
            // The expected value is the SHA-256 of the three bytes "abc" written above, given as
            // 64 upper-case hex digits for the 32-byte digest.
            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", UpdateSecurity.ComputeSha256(path));
            File.Delete(path);
        }

        [Fact]
        public void LocalPathMustStayInsideTheUpdatesFolder()
        {
            // This test never creates the root folder.
            string root = Path.Combine(Path.GetTempPath(), "velbelix-updates-test");
            UpdateSecurity.ValidateLocalPath(Path.Combine(root, "1.2.3", "setup.exe"), root);
            // A sibling whose name begins with the root's name is rejected, so containment is not
            // a plain string prefix check.
            Assert.Throws<InvalidOperationException>(() => UpdateSecurity.ValidateLocalPath(Path.Combine(root + "-sibling", "setup.exe"), root));
            // The ".." segment is resolved before the check, so climbing out of the root is
            // caught.
            Assert.Throws<InvalidOperationException>(() => UpdateSecurity.ValidateLocalPath(Path.Combine(root, "..", "setup.exe"), root));
        }

        [Fact]
        public void PackageFailsClosedWithoutTheTrustResource()
        {
            string root = Path.Combine(Path.GetTempPath(), "velbelix-updates-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            string path = Path.Combine(root, "setup.exe");
            // This builds a 512-byte file with a minimal PE layout: "MZ" at offset 0, then the
            // value 0x80 at offset 0x3C pointing to the "PE" signature at offset 0x80.
            byte[] bytes = new byte[512];
            bytes[0] = (byte)'M';
            bytes[1] = (byte)'Z';
            bytes[0x3C] = 0x80;
            bytes[0x80] = (byte)'P';
            bytes[0x81] = (byte)'E';
            File.WriteAllBytes(path, bytes);
            // Size and hash are taken from the written file so that they match, which leaves
            // manifest trust as the reason the validation is expected to fail.
            var package = new UpdatePackageDescriptor
            {
                Version = "9.9.9",
                DownloadUrl = "https://updates.vendor.example/setup.exe",
                LocalPath = path,
                SizeBytes = bytes.Length,
                Sha256 = UpdateSecurity.ComputeSha256(path),
                ManifestJson = "{}"
            };
            UpdateSecurityResult result = UpdateSecurity.ValidatePackage(package, root);
            Assert.False(result.Success);
            Assert.Equal("manifest_trust_unconfigured", result.Code);
            Directory.Delete(root, true);
        }
    }
}
