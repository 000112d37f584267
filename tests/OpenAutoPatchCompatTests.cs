/*
 * Tests the patch core library piece by piece against loopback servers or a temporary folder. They
 * cover parsing of control-server replies and the TCP client that sends a version and reads one
 * reply. They also cover the HTTP service that downloads patch files and optional text, the two
 * package-manifest formats, and the verifier that checks a download against a manifest. The
 * version-to-bundle map and the SimpleIni reader and writer finish the set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using OpenAutoPatchCompat.Core;
using Tests.Helpers;
using Xunit;

namespace Tests
{
    public class OpenAutoPatchCompatTests
    {
        private static string Sha(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                // Lowercase hex; the verifier test uppercases it to show that the hash comparison
                // ignores case.
                return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
            }
        }

        [Fact]
        public void ParseReadsEachReplyKind()
        {
            // Leading spaces and the trailing CRLF are ignored.
            Assert.Equal(PatchControlResponseKind.Ready, PatchControlResponse.Parse(" READY\r\n").Kind);

            var fail = PatchControlResponse.Parse("FAIL 503 server under maintenance");
            Assert.Equal(PatchControlResponseKind.Fail, fail.Kind);
            // The code is the word after FAIL, and the rest of the line is the message.
            Assert.Equal("503", fail.FailureCode);
            Assert.Equal("server under maintenance", fail.FailureMessage);

            var update = PatchControlResponse.Parse("UPDATE 127.0.0.1:8080 patches/1002.exe");
            Assert.Equal(PatchControlResponseKind.Update, update.Kind);
            // The host:port and the path are joined with a slash; the scheme defaults to http and
            // can be overridden.
            Assert.Equal(new Uri("https://127.0.0.1:8080/patches/1002.exe"), update.BuildDownloadUri("https"));
            Assert.Equal(new Uri("http://127.0.0.1:8080/patches/1002.exe"), update.BuildDownloadUri());

            // An UPDATE without a path, an unknown keyword and null all parse to Unknown without
            // throwing.
            Assert.Equal(PatchControlResponseKind.Unknown, PatchControlResponse.Parse("UPDATE onlyhost").Kind);
            Assert.Equal(PatchControlResponseKind.Unknown, PatchControlResponse.Parse("HELLO").Kind);
            Assert.Equal(PatchControlResponseKind.Unknown, PatchControlResponse.Parse(null).Kind);
            // A READY reply yields no download URI.
            Assert.Null(PatchControlResponse.Parse("READY").BuildDownloadUri());
        }

        [Fact]
        public async Task QueryAsyncSendsTheVersionAndParsesTheReply()
        {
            // The server reads the version as text; below 1002 it answers with a host that has no
            // port and a path that already starts with a slash.
            using (var server = new LocalTcpServer(request => int.Parse(request) < 1002 ? "UPDATE 127.0.0.1 /1002.exe" : "READY"))
            {
                var client = new PatchControlClient("127.0.0.1", server.Port, TimeSpan.FromSeconds(5));
                var old = await client.QueryAsync(1001, CancellationToken.None);
                Assert.Equal(PatchControlResponseKind.Update, old.Kind);
                // DownloadPath is kept as sent, leading slash included.
                Assert.Equal("/1002.exe", old.DownloadPath);
                Assert.Equal(PatchControlResponseKind.Ready, (await client.QueryAsync(1002, CancellationToken.None)).Kind);
                // SendRawAsync returns the reply line without parsing it.
                Assert.Equal("READY", await client.SendRawAsync("1005", CancellationToken.None));
            }
        }

        [Fact]
        public async Task QueryAsyncFailsWhenNothingListensOrNothingAnswers()
        {
            int port;
            // Disposing the probe right after taking its port means the connection is refused, so
            // QueryAsync throws.
            using (var probe = new LocalTcpServer(_ => string.Empty)) port = probe.Port;
            var client = new PatchControlClient("127.0.0.1", port, TimeSpan.FromSeconds(3));
            await Assert.ThrowsAnyAsync<Exception>(() => client.QueryAsync(1, CancellationToken.None));

            // A server that takes the request and says nothing: the timeout ends the read.
            using (var answer = new ManualResetEventSlim())
            using (var silent = new LocalTcpServer(_ => { answer.Wait(20000); return "READY"; }))
            {
                // The handler blocks for up to 20 s, while the client's timeout is 1 s.
                var query = new PatchControlClient("127.0.0.1", silent.Port, TimeSpan.FromSeconds(1)).QueryAsync(1, CancellationToken.None);
                // The query must end before the 10 s delay, so it was the client's timeout and not
                // the server that ended it.
                var first = await Task.WhenAny(query, Task.Delay(10000));
                answer.Set();
                Assert.Same(query, first);
                // The timed-out query ends in an exception.
                await Assert.ThrowsAnyAsync<Exception>(() => query);
            }
        }

        [Fact]
        public async Task DownloadAsyncWritesTheFileAndReportsProgress()
        {
            // 200,000 seeded random bytes give the same body on every run, and enough data for
            // several progress reports.
            var body = new byte[200000];
            new Random(1).NextBytes(body);
            using (var server = new LocalHttpServer())
            using (var dir = new TempDir())
            {
                server.Add("patch/1001.exe", body);
                var reports = new List<DownloadProgressInfo>();
                // The "sub" folder does not exist yet, so the download must create it.
                var target = Path.Combine(dir.Path, "sub", "1001.exe");
                await new PatchDownloadService().DownloadAsync(
                    new Uri(server.BaseUrl + "patch/1001.exe"), target, new SyncProgress<DownloadProgressInfo>(reports.Add), CancellationToken.None);

                Assert.Equal(body, File.ReadAllBytes(target));
                // No ".download" file is left beside the finished target.
                Assert.False(File.Exists(target + ".download"));
                // The last report is 100 percent, and more than one report arrives, so progress is
                // also reported during the transfer.
                Assert.Equal(100, reports.Last().Percentage);
                Assert.True(reports.Count > 1);
            }
        }

        [Fact]
        public async Task DownloadAsyncKeepsNothingOnAShortBodyOrAnErrorStatus()
        {
            using (var server = new LocalHttpServer())
            using (var dir = new TempDir())
            {
                // short.exe answers 200 with a body the service rejects, as the test name
                // describes; broken.exe answers 500.
                server.Add("short.exe", new byte[100], 200, 5000);
                server.Add("broken.exe", "boom", 500);
                var target = Path.Combine(dir.Path, "patch.exe");
                // Pre-existing content shows that a failed download leaves the old file in place.
                File.WriteAllText(target, "old");
                var service = new PatchDownloadService();

                await Assert.ThrowsAnyAsync<Exception>(() => service.DownloadAsync(new Uri(server.BaseUrl + "short.exe"), target, null, CancellationToken.None));
                await Assert.ThrowsAnyAsync<Exception>(() => service.DownloadAsync(new Uri(server.BaseUrl + "broken.exe"), target, null, CancellationToken.None));

                Assert.Equal("old", File.ReadAllText(target));
                // Neither failure leaves a partial ".download" file.
                Assert.False(File.Exists(target + ".download"));
            }
        }

        [Fact]
        public async Task TryDownloadTextTellsNotFoundFromOtherFailures()
        {
            using (var server = new LocalHttpServer())
            {
                server.Add("news.txt", "[b]hello[/b]");
                server.Add("down.txt", "oops", 503);
                var service = new PatchDownloadService();

                var ok = await service.TryDownloadTextAsync(new Uri(server.BaseUrl + "news.txt"), CancellationToken.None);
                Assert.True(ok.IsSuccess);
                Assert.Equal("[b]hello[/b]", ok.Content);

                // none.txt was never registered, so the server answers not found, which is
                // reported as IsNotFound rather than as a general failure.
                var missing = await service.TryDownloadTextAsync(new Uri(server.BaseUrl + "none.txt"), CancellationToken.None);
                Assert.True(missing.IsNotFound);
                Assert.False(missing.IsSuccess);

                var failed = await service.TryDownloadTextAsync(new Uri(server.BaseUrl + "down.txt"), CancellationToken.None);
                // Any other error status is neither success nor not found, and the status code is
                // kept.
                Assert.False(failed.IsSuccess || failed.IsNotFound);
                Assert.Equal(503, failed.StatusCode);
            }
        }

        [Fact]
        public void ManifestParsersReadIniAndSha256Files()
        {
            var hash = new string('A', 64);
            PatchPackageManifest ini;
            // file_name keeps only the last path segment, the hash is lowercased, size is parsed
            // as bytes, and unknown keys such as notes are ignored.
            Assert.True(PatchPackageManifest.TryParseIni("[package]\nfile_name=dir/1002.exe\nsha256=" + hash + "\nsize=42\nnotes=n", "src", out ini));
            Assert.Equal("1002.exe", ini.FileName);
            Assert.Equal(new string('a', 64), ini.Sha256);
            Assert.Equal(42L, ini.SizeBytes);
            // A [patch] section with a hash key is accepted too; any other section, or blank text,
            // is rejected.
            Assert.True(PatchPackageManifest.TryParseIni("[patch]\nhash=" + hash, "src", out ini));
            Assert.False(PatchPackageManifest.TryParseIni("[other]\nx=1", "src", out ini));
            Assert.False(PatchPackageManifest.TryParseIni("  ", "src", out ini));

            PatchPackageManifest sha;
            // "#" lines are skipped, and in "<hash> *<name>" the star before the name is dropped.
            Assert.True(PatchPackageManifest.TryParseSha256("# comment\n" + hash + " *1002.exe\n", "fallback.exe", "src", out sha));
            Assert.Equal("1002.exe", sha.FileName);
            // A bare hash takes the fallback file name.
            Assert.True(PatchPackageManifest.TryParseSha256(hash, "fallback.exe", "src", out sha));
            Assert.Equal("fallback.exe", sha.FileName);
            // A hash that is not 64 hex digits fails the parse.
            Assert.False(PatchPackageManifest.TryParseSha256("abc 1002.exe", "f", "src", out sha));
        }

        [Fact]
        public void VerifierChecksNameSizeAndHash()
        {
            using (var dir = new TempDir())
            {
                var data = Encoding.ASCII.GetBytes("patch-bytes");
                var file = dir.File("1002.exe");
                File.WriteAllBytes(file, data);
                Func<PatchPackageManifest, PatchVerificationResult> verify = m => PatchIntegrityVerifier.VerifyDownloadedFile(file, m);

                // A null manifest, or one that gives only a file name, leaves nothing to check, so
                // the result is skipped.
                Assert.True(verify(null).IsSkipped);
                Assert.True(verify(new PatchPackageManifest { FileName = "1002.exe" }).IsSkipped);
                // A missing file is reported before any field is compared.
                Assert.Equal("Patch file does not exist.", PatchIntegrityVerifier.VerifyDownloadedFile(dir.File("none.exe"), new PatchPackageManifest { SizeBytes = 1 }).Message);
                Assert.Contains("name mismatch", verify(new PatchPackageManifest { FileName = "1003.exe", SizeBytes = data.Length }).Message);
                Assert.Contains("size mismatch", verify(new PatchPackageManifest { SizeBytes = 3 }).Message);
                Assert.Contains("SHA-256", verify(new PatchPackageManifest { Sha256 = new string('0', 64) }).Message);
                // Name and hash match regardless of case; with all three fields given and
                // matching, the file is verified.
                var pass = verify(new PatchPackageManifest { FileName = "1002.EXE", SizeBytes = data.Length, Sha256 = Sha(data).ToUpperInvariant() });
                Assert.True(pass.IsVerified);
                Assert.False(pass.IsSkipped);
            }
        }

        [Fact]
        public void BundleMapResolvesRangesAndSingleVersions()
        {
            using (var dir = new TempDir())
            {
                // Keys are a version range or a single version; malformed keys and the empty value
                // are ignored.
                var path = dir.File("bundles.ini", "[bundles]\n1000-1009=b/1010.exe\n1015=b/1020.exe\nabc=bad.exe\n5-x=bad2.exe\n1011=\n");
                var map = BundleMap.Load(path);
                Assert.Equal("b/1010.exe", map.ResolveBundlePath(1000));
                // A range includes both of its ends.
                Assert.Equal("b/1010.exe", map.ResolveBundlePath(1009));
                Assert.Equal("b/1020.exe", map.ResolveBundlePath(1015));
                // 1011 has an empty value, and 5 appears only in the malformed key, so both
                // resolve to null.
                Assert.Null(map.ResolveBundlePath(1011));
                Assert.Null(map.ResolveBundlePath(5));
                // A missing file loads as an empty map.
                Assert.Null(BundleMap.Load(dir.File("none.ini")).ResolveBundlePath(1000));
            }
        }

        [Fact]
        public void SimpleIniSavesAndLoadsAndReadsBooleans()
        {
            using (var dir = new TempDir())
            {
                // Keys before the first section go to the "" section, and the whitespace around
                // names and values is trimmed.
                var ini = SimpleIni.Parse("; comment\ntop=1\n[Main]\nName = value \nOn=yes\nOff=false\nOdd=maybe\n");
                ini.Set("Other", "Count", "7");
                var path = dir.File("sub/settings.ini");
                // Saving twice into a folder that does not exist yet creates the folder and
                // overwrites the file.
                ini.Save(path);
                ini.Save(path);

                var back = SimpleIni.Load(path);
                Assert.Equal("1", back.GetString("", "top", null));
                // Section and key lookups ignore case.
                Assert.Equal("value", back.GetString("main", "NAME", null));
                Assert.Equal(7, back.GetInt("Other", "Count", 0));
                Assert.True(back.GetBool("Main", "On", false));
                Assert.False(back.GetBool("Main", "Off", true));
                // "yes" and "false" are read as booleans; an unrecognized value such as "maybe",
                // or a missing key, returns the default.
                Assert.True(back.GetBool("Main", "Odd", true));
                Assert.False(back.GetBool("Main", "Missing", false));
                // Only settings.ini remains after both saves, with no temporary or backup copies.
                Assert.Equal(new[] { "settings.ini" }, Directory.GetFiles(Path.GetDirectoryName(path)).Select(Path.GetFileName));
            }
        }

        /// <summary>Reports on the calling thread, so the list is complete when the download returns.</summary>
        private sealed class SyncProgress<T> : IProgress<T>
        {
            private readonly Action<T> _report;
            public SyncProgress(Action<T> report) { _report = report; }
            public void Report(T value) { _report(value); }
        }
    }
}
