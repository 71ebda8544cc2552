using System.IO;
using Xunit;

namespace ImpositionActivation.Tests;

public class ApplyJobTests
{
    [Fact]
    public void Apply_switches_to_the_target_commits_and_leaves_the_candidate_running()
    {
        using (var root = new InstallRoot())
        {
            root.WriteJob();

            string stderr;
            Assert.True(root.RunHost(out stderr, "--apply-job", root.JobPath) == 0, stderr);

            Assert.Equal(InstallRoot.TargetVersion, InstallRoot.PointerVersion(root.Layout.CurrentPath));
            Assert.Equal(InstallRoot.SourceVersion, InstallRoot.PointerVersion(root.Layout.PreviousPath));
            Assert.Equal("updated", root.LastStatus().State);
            Assert.Equal("updated", UpdateStatusV2.Parse(File.ReadAllText(root.Layout.ActivationResultPath(root.Token))).State);
            Assert.False(File.Exists(root.Layout.PendingPath));
            Assert.False(File.Exists(root.JobPath));
            Assert.False(File.Exists(root.SnapshotManifestPath));
            Assert.True(root.OldApp.WaitForExit(5000));
            Assert.NotEmpty(root.Running(InstallRoot.TargetVersion));
        }
    }
}
