/*
 * Runs ObsaTix.exe directly as a process, either with a package (zip, launcher folder, "0",
 * manifest, signature) or with the --recover-launcher and --preview-backup-cleanup flags. The
 * tests check its exit codes: 0 on success, 1 for a refused package and 2 for wrong arguments.
 * They also check the replaced launcher files, the recovery journal and cleanup receipt, and the
 * restart mark. A refused package must leave both executables byte-identical and create no
 * recovery folder.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Program.Tests;

public sealed class ObsaTixTests
{
    [Fact]
    public void WrongArgumentsEndWithTwo()
    {
        using var sandbox = new Sandbox();
        // A lone zip argument is too few and gives 2, which keeps usage errors apart from the 1
        // given for a refused package.
        Assert.Equal(2, sandbox.Run(Sandbox.ObsaTix, null, "update.zip").Code);
    }

    [Fact]
    public void InstallReplacesBothFilesWritesJournalAndReceiptAndRestartsLauncher()
    {
        using var sandbox = new Sandbox();
        var launcher = sandbox.CopyLauncher();
        var package = sandbox.WritePackage(Sandbox.RestartMarkScript, "new updater"u8.ToArray());

        var (code, _, error) = sandbox.Run(Path.Combine(launcher, "ObsaTix.exe"), null,
            package.Zip, launcher, "0", package.Manifest, package.Signature);

        Assert.Equal(0, code);
        // The progress text is read from standard error because the Forms stub's Refresh writes
        // the window's texts there.
        Assert.Contains("Установка обновления", error);
        Assert.Equal(Sandbox.RestartMarkScript, File.ReadAllBytes(Path.Combine(launcher, "PrivoVo.exe")));
        Assert.Equal("new updater", File.ReadAllText(Path.Combine(launcher, "ObsaTix.exe")));
        Assert.Equal("Completed", (string?)JsonNode.Parse(File.ReadAllText(sandbox.RecoveryJournal))!["Status"]);
        var receipt = JsonNode.Parse(File.ReadAllText(Path.Combine(package.Folder, "cleanup-receipt.json")))!;
        Assert.Equal("Completed", (string?)receipt["Status"]);
        Assert.Equal(launcher, (string?)receipt["LauncherDirectory"]);
        Sandbox.WaitFor(Path.Combine(launcher, "restarted.txt"));
    }

    [Theory]
    [InlineData("signature")]
    [InlineData("hash")]
    public void RefusedPackageEndsWithOneAndLeavesInstallationUntouched(string fault)
    {
        using var sandbox = new Sandbox();
        var launcher = sandbox.CopyLauncher();
        // One package is signed with the game-manifest key. The other declares a sha256 that does
        // not match its zip.
        var package = fault == "signature"
            ? sandbox.WritePackage(Sandbox.RestartMarkScript, "x"u8.ToArray(), key: "veldabex-manifest")
            : sandbox.WritePackage(Sandbox.RestartMarkScript, "x"u8.ToArray(), sha256: new string('A', 64));

        var code = sandbox.Run(Path.Combine(launcher, "ObsaTix.exe"), null,
            package.Zip, launcher, "0", package.Manifest, package.Signature).Code;

        Assert.Equal(1, code);
        Assert.Equal(File.ReadAllBytes(Sandbox.PrivoVo), File.ReadAllBytes(Path.Combine(launcher, "PrivoVo.exe")));
        Assert.Equal(File.ReadAllBytes(Sandbox.ObsaTix), File.ReadAllBytes(Path.Combine(launcher, "ObsaTix.exe")));
        // No UpdaterRecovery folder means the refusal came before any journal or backup was
        // written.
        Assert.False(Directory.Exists(Path.Combine(sandbox.Data, "PrivoVo", "UpdaterRecovery")));
    }

    [Fact]
    public void RecoverLauncherRestoresAnInterruptedInstall()
    {
        using var sandbox = new Sandbox();
        var (launcher, package, privoVo, obsaTix) = sandbox.InterruptedInstall();

        // In recovery mode the flag and launcher folder come first and the zip moves behind "0".
        var code = sandbox.Run(Path.Combine(launcher, "ObsaTix.exe"), null,
            "--recover-launcher", launcher, "0", package.Zip, package.Manifest, package.Signature).Code;

        Assert.Equal(0, code);
        sandbox.AssertRestored(launcher, privoVo, obsaTix);
    }

    [Fact]
    public void BackupCleanupPreviewKeepsNewestThreeAndActiveAndDeletesNothing()
    {
        using var sandbox = new Sandbox();
        var launcher = sandbox.Install(
            sandbox.WritePackage(File.ReadAllBytes(Sandbox.PrivoVo), File.ReadAllBytes(Sandbox.ObsaTix)),
            sandbox.CopyLauncher());
        var recovery = Path.GetDirectoryName(sandbox.RecoveryJournal)!;
        // Install leaves exactly one backup, which is the active one.
        var active = Path.GetFileName(Directory.GetDirectories(recovery, "backup-*").Single());
        // Named after every GUID folder and made in order, so both creation time and name put
        // x4 newest and the active backup oldest.
        foreach (var name in new[] { "backup-x1", "backup-x2", "backup-x3", "backup-x4" })
        {
            // The 50 ms pause gives each folder a later creation time than the one before.
            Thread.Sleep(50);
            Directory.CreateDirectory(Path.Combine(recovery, name));
        }

        var (code, output, _) = sandbox.Run(Sandbox.ObsaTix, null, "--preview-backup-cleanup", launcher);

        Assert.Equal(0, code);
        // Five backups: the newest three (x4, x3, x2) are kept, and the active one is kept too
        // although it is oldest, so x1 is the only candidate.
        foreach (var kept in new[] { "backup-x4", "backup-x3", "backup-x2", active })
            Assert.Contains("KEEP: " + kept + "\n", output);
        Assert.Contains("PREVIEW CANDIDATE: backup-x1\n", output);
        Assert.Contains("CANDIDATE COUNT: 1\n", output);
        // The count stays five, so the preview deleted nothing.
        Assert.Equal(5, Directory.GetDirectories(recovery, "backup-*").Length);
    }
}
