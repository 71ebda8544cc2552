/*
 * Each check method takes delegates, so one set of assertions runs against both copies of a
 * helper. Tree verification reports how it decided, Full or Metadata, through its result's
 * ToString. The layout checks cover version directory rules, the pointer backup fallback and
 * canonical pointer JSON. The job status test covers progress rewrites and where release notes
 * come from, and the identity test starts a real old app.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ImpositionActivation.Tests;

/// <summary>
/// The helpers both parts offer beside the host's own path; each body runs against the host's
/// global copy and the updater's copy in namespace Updater.
/// </summary>
public class SharedHelperTests
{
    /// <summary>
    /// Returns the result's name so the two copies' result types compare as strings.
    /// </summary>
    private delegate string VerifyWithCache(string versionDir, string treeSha256, string cachePath, string[] critical);

    [Fact]
    public void VerifyWithCache_trusts_the_cache_only_for_an_unchanged_tree()
    {
        CheckVerifyWithCache((d, t, c, k) => global::ReleaseTreeVerifier.VerifyWithCache(d, t, c, k).ToString());
        CheckVerifyWithCache((d, t, c, k) => Updater.ReleaseTreeVerifier.VerifyWithCache(d, t, c, k).ToString());
    }

    private static void CheckVerifyWithCache(VerifyWithCache verify)
    {
        using (var root = new InstallRoot())
        {
            string dir = root.Layout.VersionDir(InstallRoot.SourceVersion);
            string app = root.App(InstallRoot.SourceVersion);
            string cache = Path.Combine(root.Layout.UpdatesDir, "tree-verify-cache.json");
            Directory.CreateDirectory(root.Layout.UpdatesDir);
            var written = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            // Pin the app's write time so it can be set back after its content changes.
            File.SetLastWriteTimeUtc(app, written);

            // No cache yet, so every file is hashed and the cache is written.
            Assert.Equal("Full", verify(dir, root.SourceTree, cache, null));
            Assert.True(File.Exists(cache));
            // Unchanged metadata lets the cache answer without hashing.
            Assert.Equal("Metadata", verify(dir, root.SourceTree, cache, null));
            // This variable forces a full check even with a valid cache; finally clears it so it
            // cannot leak into other tests.
            Environment.SetEnvironmentVariable("IMPOSITION_FORCE_TREE_VERIFY", "1");
            try
            {
                Assert.Equal("Full", verify(dir, root.SourceTree, cache, null));
            }
            finally
            {
                Environment.SetEnvironmentVariable("IMPOSITION_FORCE_TREE_VERIFY", null);
            }
            // The cache does not cover a different tree hash.
            Assert.ThrowsAny<Exception>(() => verify(dir, root.TargetTree, cache, null));

            byte[] bytes = File.ReadAllBytes(app);
            bytes[bytes.Length - 1] ^= 1;
            File.WriteAllBytes(app, bytes);
            // Same size and the same restored time, so the metadata still matches the cache.
            File.SetLastWriteTimeUtc(app, written);
            // The changed byte therefore goes unnoticed without a full check.
            Assert.Equal("Metadata", verify(dir, root.SourceTree, cache, null));
            // Naming the app as critical gets it hashed anyway, which catches the change.
            Assert.ThrowsAny<Exception>(() => verify(dir, root.SourceTree, cache, new[] { InstallRoot.AppName }));
        }
    }

    [Fact]
    public void Install_layout_and_version_pointers_follow_their_rules()
    {
        CheckLayout(
            (r, v) => global::InstallLayout.Open(r).VersionDir(v),
            r => global::InstallLayout.Open(r).ReadCurrent().Version,
            json => global::VersionPointer.Parse(json).ToCanonicalJson());
        CheckLayout(
            (r, v) => Updater.InstallLayout.Open(r).VersionDir(v),
            r => Updater.InstallLayout.Open(r).ReadCurrent().Version,
            json => Updater.VersionPointer.Parse(json).ToCanonicalJson());
    }

    private static void CheckLayout(Func<string, string, string> versionDir, Func<string, string> readCurrent, Func<string, string> pointerRoundTrip)
    {
        using (var root = new InstallRoot())
        {
            // A root that does not exist is refused.
            Assert.ThrowsAny<Exception>(() => versionDir(root.Root + "-missing", "1.0.0"));
            // A trailing slash on the root yields the same version directory.
            Assert.Equal(root.Layout.VersionDir("1.2.3"), versionDir(root.Root + "/", "1.2.3"));
            // A version needs three parts, and a leading zero is refused.
            Assert.ThrowsAny<Exception>(() => versionDir(root.Root, "1.2"));
            Assert.ThrowsAny<Exception>(() => versionDir(root.Root, "01.2.3"));

            // A backup pointer with a different version shows which file ReadCurrent used.
            File.WriteAllText(root.Layout.CurrentPath + ".bak", InstallRoot.Pointer("0.9.0", root.SourceTree));
            Assert.Equal(InstallRoot.SourceVersion, readCurrent(root.Root));
            // An empty current pointer falls back to the .bak file.
            File.WriteAllText(root.Layout.CurrentPath, "");
            Assert.Equal("0.9.0", readCurrent(root.Root));
            File.Delete(root.Layout.CurrentPath + ".bak");
            // With neither file usable, ReadCurrent throws.
            Assert.ThrowsAny<Exception>(() => readCurrent(root.Root));

            string pointer = "{\"schema_version\":1,\"tree_sha256\":\"" + root.SourceTree + "\",\"version\":\"1.0.0\"}";
            // A pointer already in canonical form round-trips to exactly the same text.
            Assert.Equal(pointer, pointerRoundTrip(pointer));
            // Refused in turn: an upper-case hash, a two-part version, schema 2 and an unknown
            // field.
            Assert.ThrowsAny<Exception>(() => pointerRoundTrip(pointer.Replace(root.SourceTree, root.SourceTree.ToUpperInvariant())));
            Assert.ThrowsAny<Exception>(() => pointerRoundTrip(pointer.Replace("\"1.0.0\"", "\"1.0\"")));
            Assert.ThrowsAny<Exception>(() => pointerRoundTrip(pointer.Replace("\"schema_version\":1", "\"schema_version\":2")));
            Assert.ThrowsAny<Exception>(() => pointerRoundTrip(pointer.Replace("{", "{\"channel\":\"beta\",")));
        }
    }

    [Fact]
    public void Job_progress_status_is_rewritable_and_its_notes_come_before_the_release_metadata()
    {
        using (var root = new InstallRoot())
        {
            var status = new UpdateStatusV2
            {
                SchemaVersion = 2, OperationId = root.Token, Mode = "normal", State = "applying",
                Phase = "apply_patch", SourceVersion = InstallRoot.SourceVersion, TargetVersion = InstallRoot.TargetVersion,
                ProgressMode = "bytes", Progress = 0.25, CompletedBytes = 25, TotalBytes = 100,
                BusyReasons = new string[0], ErrorCode = "", ErrorMessage = "", AllowedActions = new[] { "background" },
                ReleaseNotes = "来自状态的说明", UpdatedAtUtc = DateTime.UtcNow,
            };
            // Release metadata in the target version's directory holds different notes.
            File.WriteAllText(Path.Combine(root.Layout.VersionDir(InstallRoot.TargetVersion), "release_metadata.json"),
                "{\"release_notes\":\"from metadata\"}");

            ActivationStatus.WriteJob(root.Layout, status);
            // Notes in the job status take precedence over the metadata.
            Assert.Equal("来自状态的说明", ActivationStatus.ReadJobReleaseNotes(root.Layout, root.Token, InstallRoot.TargetVersion));
            status.Progress = 0.5;
            status.ReleaseNotes = "";
            // Unlike a terminal result, the job status may be rewritten.
            ActivationStatus.WriteJob(root.Layout, status);
            Assert.Equal(0.5, UpdateStatusV2.Parse(File.ReadAllText(root.Layout.JobStatusPath(root.Token))).Progress);
            // With empty status notes, the metadata notes are used.
            Assert.Equal("from metadata", ActivationStatus.ReadJobReleaseNotes(root.Layout, root.Token, InstallRoot.TargetVersion));
        }
    }

    [Fact]
    public void Process_identity_is_verified_by_the_exe_path()
    {
        using (var root = new InstallRoot())
        {
            ProcessIdentity app = root.StartOldApp(withToken: false);
            string other = root.App(InstallRoot.TargetVersion);

            global::WindowsProcessIdentity.Verify(app.Pid, app.ExePath);
            Updater.WindowsProcessIdentity.Verify(app.Pid, app.ExePath);
            // The same pid with a different exe path is refused.
            Assert.ThrowsAny<Exception>(() => global::WindowsProcessIdentity.Verify(app.Pid, other));
            Assert.ThrowsAny<Exception>(() => Updater.WindowsProcessIdentity.Verify(app.Pid, other));
        }
    }
}
