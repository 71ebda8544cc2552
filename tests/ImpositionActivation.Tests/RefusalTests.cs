/*
 * Tests that the activation host refuses bad input before changing anything, each case with its
 * own exit code: 1 for usage errors and invalid jobs, 3 for failed preflight checks, 7 when the
 * activation lease is already held. After each refusal the tests check that no pending journal
 * exists and, where relevant, that the current pointer is unchanged.
 */
using System.IO;
using System.Reflection;
using Xunit;

namespace ImpositionActivation.Tests;

public class RefusalTests
{
    [Fact]
    public void Usage_errors_and_a_missing_job_file_exit_1()
    {
        using (var root = new InstallRoot())
        {
            string stderr;
            // No arguments and a wrong flag both print the usage line.
            Assert.Equal(1, root.RunHost(out stderr, new string[0]));
            Assert.Contains("Usage: activation-host.exe --apply-job", stderr);
            Assert.Equal(1, root.RunHost(out stderr, "--apply", root.JobPath));
            Assert.Contains("Usage: activation-host.exe --apply-job", stderr);
            // The flag is right, but no job has been written to that path yet.
            Assert.Equal(1, root.RunHost(out stderr, "--apply-job", root.JobPath));
            Assert.Contains("job file not found", stderr);
        }
    }

    [Fact]
    public void An_invalid_job_or_a_foreign_host_exits_1_without_any_change()
    {
        using (var root = new InstallRoot())
        {
            string json = root.WriteJob();
            string current = File.ReadAllText(root.Layout.CurrentPath);
            // A token of the same length ending in 'g' is refused.
            File.WriteAllText(root.JobPath, json.Replace(root.Token, root.Token.Substring(1) + "g"));
            Assert.Equal(1, root.RunHost());
            // An unknown channel field makes the job invalid.
            File.WriteAllText(root.JobPath, json.Replace("\"product\"", "\"channel\":\"beta\",\"product\""));
            Assert.Equal(1, root.RunHost());
            root.WriteJob(new string('0', 64));
            Assert.Equal(1, root.RunHost());

            Assert.False(File.Exists(root.Layout.PendingPath));
            Assert.False(File.Exists(root.Layout.HandoffReadyPath(root.Token)));
            Assert.Equal(current, File.ReadAllText(root.Layout.CurrentPath));
        }
    }

    [Fact]
    public void Preflight_refuses_a_changed_tree_a_missing_candidate_and_a_foreign_snapshot_manifest()
    {
        using (var root = new InstallRoot())
        {
            root.WriteJob();
            // Appending a byte to the target app changes its hash, so the tree check fails.
            File.AppendAllText(root.App(InstallRoot.TargetVersion), "x");
            Assert.Equal(3, root.RunHost());
            Assert.False(File.Exists(root.Layout.PendingPath));
        }
        // The target tree is built without the app itself.
        using (var root = new InstallRoot(target => File.Delete(Path.Combine(target, InstallRoot.AppName))))
        {
            root.WriteJob();
            Assert.Equal(3, root.RunHost());
            Assert.False(File.Exists(root.Layout.PendingPath));
        }
        using (var root = new InstallRoot())
        {
            root.WriteJob();
            // A trailing space changes the manifest's hash without breaking its JSON.
            File.AppendAllText(root.SnapshotManifestPath, " ");
            Assert.Equal(3, root.RunHost());
            Assert.False(File.Exists(root.Layout.PendingPath));
        }
    }

    [Fact]
    public void A_held_lease_exits_7()
    {
        using (var root = new InstallRoot())
        {
            root.WriteJob();
            Directory.CreateDirectory(root.Layout.UpdatesDir);
            // Mono enforces FileShare.None only inside one process, so the lease is held here and
            // the host's Main runs in this same process.
            using (new FileStream(Path.Combine(root.Layout.UpdatesDir, ".activation-owner.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                // Main is private, so reflection calls it in this process while the lock is held;
                // the arguments add the install root explicitly.
                MethodInfo main = typeof(ActivationHost).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                object[] args = { new[] { "--apply-job", root.JobPath, "--install-root", root.Root } };
                Assert.Equal(7, main.Invoke(null, args));
            }
            Assert.False(File.Exists(root.Layout.PendingPath));
        }
    }
}
