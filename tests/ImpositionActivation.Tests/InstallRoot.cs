using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace ImpositionActivation.Tests;

/// <summary>
/// A new install root as the updater leaves it before it starts the host: a source and a target
/// version (the stand-in app in both, the built host in the target, canonical release-files.json),
/// current.json naming the source, the data files with their snapshot, and the job folder.
/// </summary>
internal sealed class InstallRoot : IDisposable
{
    internal const string SourceVersion = "1.0.0";
    internal const string TargetVersion = "1.1.0";
    internal const string AppName = "印小帮_app.exe";
    internal static readonly string StubsBuild = FindStubsBuild();

    internal readonly string Root;
    internal readonly InstallLayoutV2 Layout;
    internal readonly string Token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
    internal readonly string SourceTree;
    internal readonly string TargetTree;
    internal ProcessIdentity OldProcess;
    internal Process OldApp;

    internal InstallRoot(Action<string> changeTarget = null)
    {
        Root = Path.Combine(Path.GetTempPath(), "imposition-" + Guid.NewGuid().ToString("N"));
        Layout = new InstallLayoutV2(Root);
        Directory.CreateDirectory(Layout.VersionDir(SourceVersion));
        Directory.CreateDirectory(Layout.VersionDir(TargetVersion));
        File.Copy(Path.Combine(StubsBuild, AppName), App(SourceVersion));
        File.Copy(Path.Combine(StubsBuild, AppName), App(TargetVersion));
        File.Copy(typeof(ActivationHost).Assembly.Location, Layout.ActivationHostPath(TargetVersion));
        if (changeTarget != null) changeTarget(Layout.VersionDir(TargetVersion));
        SourceTree = WriteReleaseFiles(Layout.VersionDir(SourceVersion));
        TargetTree = WriteReleaseFiles(Layout.VersionDir(TargetVersion));
        File.WriteAllText(Layout.CurrentPath, Pointer(SourceVersion, SourceTree));

        WriteData("A4");
        string snapshot = Path.Combine(Layout.JobDir(Token), "snapshot", "presets");
        Directory.CreateDirectory(snapshot);
        var entries = new List<object>();
        foreach (string name in new[] { "notice_state.json", "user_settings.json" })
        {
            string copy = Path.Combine(snapshot, name);
            File.Copy(Path.Combine(Layout.DataDir, "presets", name), copy);
            entries.Add(new Dictionary<string, object>
            {
                { "rel_path", "presets/" + name }, { "existed", true },
                { "size", (int)new FileInfo(copy).Length }, { "sha256", Sha256File(copy) },
            });
        }
        File.WriteAllBytes(SnapshotManifestPath, CanonicalJson.Serialize(new Dictionary<string, object>
        {
            { "schema_version", 1 }, { "token", Token }, { "complete", true }, { "files", entries.ToArray() },
        }));
    }

    internal string JobPath { get { return Layout.JobFilePath(Token); } }
    internal string SnapshotManifestPath { get { return Path.Combine(Layout.JobDir(Token), "snapshot_manifest.json"); } }
    internal string UserSettingsPath { get { return Path.Combine(Layout.DataDir, "presets", "user_settings.json"); } }

    internal string App(string version)
    {
        return Path.Combine(Layout.VersionDir(version), AppName);
    }

    internal void WriteData(string paper)
    {
        Directory.CreateDirectory(Path.Combine(Layout.DataDir, "presets"));
        File.WriteAllText(UserSettingsPath, "{\"paper\":\"" + paper + "\"}");
        File.WriteAllText(Path.Combine(Layout.DataDir, "presets", "notice_state.json"), "{\"dismissed\":[]}");
    }

    internal static string Pointer(string version, string tree)
    {
        return new global::VersionPointer { SchemaVersion = 1, Version = version, TreeSha256 = tree }.ToCanonicalJson();
    }

    internal static string PointerVersion(string path)
    {
        return global::VersionPointer.Parse(File.ReadAllText(path)).Version;
    }

    /// <summary>
    /// Starts the stand-in app as the running old version and takes the identity it prints.
    /// Without the token it never sees the handoff marker and keeps running.
    /// </summary>
    internal ProcessIdentity StartOldApp(bool withToken = true)
    {
        var psi = new ProcessStartInfo(App(SourceVersion)) { UseShellExecute = false, RedirectStandardOutput = true };
        psi.EnvironmentVariables["IMPOSITION_INSTALL_ROOT"] = Root;
        psi.EnvironmentVariables["IMPOSITION_ACTIVATION_TOKEN"] = withToken ? Token : "";
        OldApp = Process.Start(psi);
        OldProcess = ProcessIdentity.Parse(StrictJson.Parse(OldApp.StandardOutput.ReadLine()), "");
        return OldProcess;
    }

    internal string WriteJob(string hostSha256 = null)
    {
        if (OldProcess.Pid == 0) StartOldApp();
        var job = new JobV2
        {
            SchemaVersion = 2,
            Product = "imposition",
            Token = Token,
            Source = new JobVersionRef { Version = SourceVersion, TreeSha256 = SourceTree },
            Target = new JobVersionRef { Version = TargetVersion, TreeSha256 = TargetTree },
            ActivationHostSha256 = hostSha256 ?? Sha256File(Layout.ActivationHostPath(TargetVersion)),
            OldProcess = OldProcess,
            SnapshotManifestSha256 = Sha256File(SnapshotManifestPath),
            CreatedAtUtc = DateTime.UtcNow,
        };
        string json = job.ToCanonicalJson();
        File.WriteAllText(JobPath, json);
        return json;
    }

    internal JobV2 ReadJob()
    {
        return JobV2.Parse(File.ReadAllText(JobPath), Root);
    }

    /// <summary>
    /// Runs the host from the target's folder under Mono with the kernel32 stand-in, the way the
    /// updater starts it; without arguments it applies this root's job.
    /// </summary>
    internal int RunHost(params string[] args)
    {
        string output;
        return RunHost(out output, args.Length == 0 ? new[] { "--apply-job", JobPath } : args);
    }

    internal int RunHost(out string stderr, params string[] args)
    {
        var psi = new ProcessStartInfo("mono")
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            WorkingDirectory = Layout.VersionDir(TargetVersion),
            Arguments = string.Join(" ", new[] { Layout.ActivationHostPath(TargetVersion) }.Concat(args).Select(a => "\"" + a + "\"")),
        };
        psi.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(StubsBuild, "libkernel32.so");
        using (Process host = Process.Start(psi))
        {
            var error = host.StandardError.ReadToEndAsync();
            Assert.True(host.WaitForExit(300000), "activation host did not finish");
            error.Wait(10000);
            stderr = error.IsCompleted ? error.Result : "";
            return host.ExitCode;
        }
    }

    internal UpdateStatusV2 LastStatus()
    {
        return UpdateStatusV2.Parse(File.ReadAllText(Layout.LastActivationPath));
    }

    /// <summary>
    /// Pids of running processes started from the given version's folder, found by their first
    /// argument in /proc (a zombie has none).
    /// </summary>
    internal int[] Running(string version)
    {
        var pids = new List<int>();
        foreach (string dir in Directory.GetDirectories("/proc"))
        {
            int pid;
            if (!int.TryParse(Path.GetFileName(dir), out pid)) continue;
            try
            {
                string argv0 = File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0')[0];
                if (argv0.StartsWith(Layout.VersionDir(version) + "/", StringComparison.Ordinal)) pids.Add(pid);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return pids.ToArray();
    }

    internal static void Chmod(string path, string mode)
    {
        using (Process chmod = Process.Start("chmod", mode + " \"" + path + "\"")) chmod.WaitForExit();
    }

    internal static string Sha256File(string path)
    {
        using (SHA256 sha = SHA256.Create())
            return string.Concat(sha.ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2")));
    }

    private static string WriteReleaseFiles(string dir)
    {
        var files = new List<object>();
        foreach (string path in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
        {
            files.Add(new Dictionary<string, object>
            {
                { "path", path.Substring(dir.Length + 1) },
                { "size", (int)new FileInfo(path).Length },
                { "sha256", Sha256File(path) },
            });
        }
        string manifest = Path.Combine(dir, "release-files.json");
        File.WriteAllBytes(manifest, CanonicalJson.Serialize(new Dictionary<string, object> { { "files", files.ToArray() } }));
        return Sha256File(manifest);
    }

    private static string FindStubsBuild()
    {
        for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
        {
            string candidate = Path.Combine(dir.FullName, "stubs", "build");
            if (Directory.Exists(candidate)) return candidate;
        }
        throw new DirectoryNotFoundException("stubs/build not found; run stubs/build.sh");
    }

    public void Dispose()
    {
        foreach (int pid in Running(SourceVersion).Concat(Running(TargetVersion)))
        {
            try { Process.GetProcessById(pid).Kill(); } catch { }
        }
        try { Directory.Delete(Root, true); } catch { }
    }
}
