/*
 * Runs the built PrivoVo.exe and ObsaTix.exe as separate processes through Sandbox and checks
 * their exit codes, standard output and error text exactly, trailing newline included. The tests
 * also check the files left under the sandbox's data, temp and launcher folders. LauncherTests
 * cover commands that work offline. LauncherServerTests share one ServerFixture through the
 * "server" collection: each test registers responses with server.Serve, writes a config pointing
 * at them and then runs a command. Because every run is a new process, anything one run must see
 * from an earlier one has to persist on disk.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace Program.Tests;

/// <summary>The launcher's commands that need no server, through the built PrivoVo.exe.</summary>
public sealed class LauncherTests
{
    [Fact]
    public void FolderIsSavedAndTheRestOfTheConfigKept()
    {
        using var sandbox = new Sandbox();
        var config = Path.Combine(sandbox.Data, "PrivoVo-Diagnostics", "config.json");
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        File.WriteAllText(config, "{\"StatusUrl\":\"https://api.realm-host.example/other/status\"}");

        // The folder command is given only the game path, so keeping StatusUrl in the file shows
        // that it merges GameDirectory into the existing config rather than rewriting the file.
        var code = sandbox.Run(Sandbox.PrivoVo, null, "folder", Path.Combine(sandbox.Folder, "game")).Code;

        Assert.Equal(0, code);
        var saved = JsonNode.Parse(File.ReadAllText(config))!;
        Assert.Equal(Path.Combine(sandbox.Folder, "game"), (string?)saved["GameDirectory"]);
        Assert.Equal("https://api.realm-host.example/other/status", (string?)saved["StatusUrl"]);
    }

    [Fact]
    public void PlayRefusesMissingClientAndClientThatIsNotPinned()
    {
        using var sandbox = new Sandbox();
        var game = Directory.CreateDirectory(Path.Combine(sandbox.Folder, "game")).FullName;
        // Saving the folder first makes both play runs look for the client in game.
        sandbox.Run(Sandbox.PrivoVo, null, "folder", game);

        var missing = sandbox.Run(Sandbox.PrivoVo, null, "play");
        // Any content other than the pinned client's fails the hash check, so the second run
        // reaches the SHA256 message instead of the missing-file one.
        File.WriteAllText(Path.Combine(game, "VeldabexWow.exe"), "not the pinned client");
        var unpinned = sandbox.Run(Sandbox.PrivoVo, null, "play");

        Assert.Equal((1, "Не найден VeldabexWow.exe.\n"), (missing.Code, missing.Err));
        Assert.Equal((1, "VeldabexWow.exe не прошёл проверку SHA256. Запуск отменён.\n"), (unpinned.Code, unpinned.Err));
    }

    [Fact]
    public void AccountIsWrittenReadBackByTheNextRunAndForgotten()
    {
        using var sandbox = new Sandbox();

        // The password arrives on standard input and only the account name is an argument.
        Assert.Equal(0, sandbox.Run(Sandbox.PrivoVo, "пароль\n", "account", "игрок").Code);
        // With no name, account prints what an earlier process saved. After forget, the third run
        // must report that nothing is saved.
        var read = sandbox.Run(Sandbox.PrivoVo, null, "account");
        sandbox.Run(Sandbox.PrivoVo, null, "forget");
        var forgotten = sandbox.Run(Sandbox.PrivoVo, null, "account");

        Assert.Equal("Сохранённая учётная запись: игрок\n", read.Out);
        Assert.Equal("Сохранённой учётной записи нет.\n", forgotten.Out);
    }

    [Fact]
    public void InterruptedSelfUpdateIsHandedToRecoverLauncher()
    {
        using var sandbox = new Sandbox();
        // InterruptedInstall returns the launcher folder, the package and the launcher files'
        // earlier bytes that AssertRestored compares against.
        var (launcher, _, privoVo, obsaTix) = sandbox.InterruptedInstall();

        // The notice is printed at the start of the output, before status does its own work, and
        // the run still ends with 0.
        var (code, output, _) = sandbox.Run(Path.Combine(launcher, "PrivoVo.exe"), null, "status");

        Assert.Equal(0, code);
        Assert.StartsWith("Обнаружено незавершённое обновление лаунчера.", output);
        sandbox.AssertRestored(launcher, privoVo, obsaTix);
    }

    [Fact]
    public void DiagnoseReportsEachUpdateFolderAndDeletesNothing()
    {
        using var sandbox = new Sandbox();
        var package = sandbox.WritePackage(File.ReadAllBytes(Sandbox.PrivoVo), File.ReadAllBytes(Sandbox.ObsaTix));
        var launcher = sandbox.Install(package, sandbox.CopyLauncher());
        // A GUID folder under PrivoVo-SelfUpdate with no receipt must be reported as missing one,
        // next to the real package folder.
        var unfinished = Directory.CreateDirectory(
            Path.Combine(sandbox.Temp, "PrivoVo-SelfUpdate", Guid.NewGuid().ToString("N"))).FullName;
        string Diagnose() => sandbox.Run(Path.Combine(launcher, "PrivoVo.exe"), null, "diagnose").Out;
        string Line(string folder, string reason) => Path.GetFileName(folder) + ": " + reason + "\n";

        var passed = Diagnose();
        var receipt = Path.Combine(package.Folder, "cleanup-receipt.json");
        var original = File.ReadAllText(receipt);
        // Each later run sees exactly one change. Here the receipt names the sandbox folder
        // instead of the launcher, and the original text is written back before the journal is
        // edited.
        sandbox.EditJson(receipt, node => node["LauncherDirectory"] = sandbox.Folder);
        var otherLauncher = Diagnose();
        File.WriteAllText(receipt, original);
        // The journal's PackageSha256 is replaced by another 64-digit hex value, so it no longer
        // matches the package.
        sandbox.EditJson(sandbox.RecoveryJournal, node => node["PackageSha256"] = new string('0', 64));
        var otherJournal = Diagnose();

        Assert.Contains(Line(package.Folder, "Path validation passed only; cleanup is not authorized."), passed);
        Assert.Contains(Line(unfinished, "Cleanup receipt missing."), passed);
        Assert.Contains(Line(package.Folder, "Cleanup receipt belongs to another launcher directory."), otherLauncher);
        Assert.Contains(Line(package.Folder, "Recovery journal package SHA256 mismatch."), otherJournal);
        // Diagnose only reports: after four runs the zip and the unfinished folder are both still
        // there.
        Assert.True(File.Exists(package.Zip) && Directory.Exists(unfinished));
    }
}

/// <summary>The launcher's commands that reach the stand-in server.</summary>
[Collection("server")]
public sealed class LauncherServerTests(ServerFixture server)
{
    /// <summary>
    /// Game manifests are signed with this key. The launcher package uses "launcher-signing", and
    /// signing it with "veldabex-manifest" makes the signature check fail.
    /// </summary>
    private const string ManifestKey = "veldabex-manifest-v102";

    [Fact]
    public void StatusPrintsTheServedStatus()
    {
        using var sandbox = new Sandbox();
        // The served status has online true and players 7. The command prints one line built from
        // these two values.
        server.Serve("launcher/status", "{\"online\":true,\"players\":7}"u8.ToArray());

        var (code, output, _) = sandbox.Run(Sandbox.PrivoVo, null, "status");

        Assert.Equal((0, "Сервер онлайн | Игроков: 7\n"), (code, output));
    }

    [Fact]
    public void UpdateInstallsFilesAndSkipsGlueXmlForAnUnverifiedClient()
    {
        using var sandbox = new Sandbox();
        var game = Directory.CreateDirectory(Path.Combine(sandbox.Folder, "game")).FullName;
        var patch = "patch bytes"u8.ToArray();
        // This is a manifest without a schema, with a Files list. The GlueXML entry's payload is
        // never served, so the update can succeed only if that entry is skipped. The game folder
        // holds no VeldabexWow.exe here.
        var manifest = ServeManifest(sandbox, game, $$"""
            {"Version":"3.3.5","Files":[
              {"Path":"Data/patch-4.MPQ","Url":"payload/patch-4.MPQ","Sha256":"{{Hash(patch)}}","Size":{{patch.Length}}},
              {"Path":"Data/Interface/GlueXML/AccountLogin.lua","Url":"payload/login.lua","Sha256":"{{Hash(patch)}}","Size":{{patch.Length}}}]}
            """);
        server.Serve(manifest + "/payload/patch-4.MPQ", patch);

        var code = sandbox.Run(Sandbox.PrivoVo, null, "update").Code;

        Assert.Equal(0, code);
        Assert.Equal(patch, File.ReadAllBytes(Path.Combine(game, "Data", "patch-4.MPQ")));
        Assert.False(Directory.Exists(Path.Combine(game, "Data", "Interface")));
        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(sandbox.Data, "PrivoVo-Diagnostics", "config.json")))!;
        // After success the config records the manifest's Version and the folder it was applied
        // to.
        Assert.Equal(("3.3.5", game), ((string?)config["InstalledGameVersion"], (string?)config["InstalledGameDirectory"]));
    }

    [Fact]
    public void UpdateAppliesSchemaTwoOperations()
    {
        using var sandbox = new Sandbox();
        var game = Directory.CreateDirectory(Path.Combine(sandbox.Folder, "game")).FullName;
        File.WriteAllText(Path.Combine(game, "replace.txt"), "old");
        File.WriteAllText(Path.Combine(game, "remove.txt"), "gone");
        File.WriteAllText(Path.Combine(game, "keep.txt"), "kept");
        byte[] added = "added"u8.ToArray(), replaced = "new"u8.ToArray();
        // Names are lowercase, actions mix case, and remove.txt is given as the number 2. The
        // expected snapshot lacks remove.txt, so 2 reads as Remove.
        var manifest = ServeManifest(sandbox, game, $$"""
            {"schemaVersion":2,"version":"4.0","operations":[
              {"action":"Add","path":"Data/added.txt","url":"payload/added","sha256":"{{Hash(added)}}","size":{{added.Length}}},
              {"action":"replace","path":"replace.txt","url":"payload/replace","sha256":"{{Hash(replaced)}}","size":{{replaced.Length}}},
              {"action":2,"path":"remove.txt"},
              {"action":"Keep","path":"keep.txt"}]}
            """);
        // Payload URLs are relative to the manifest: manifest at <folder>/manifest.json with Url
        // "payload/added" is fetched from <folder>/payload/added.
        server.Serve(manifest + "/payload/added", added);
        server.Serve(manifest + "/payload/replace", replaced);

        var code = sandbox.Run(Sandbox.PrivoVo, null, "update").Code;

        Assert.Equal(0, code);
        Assert.Equal(
            ["Data/added.txt=added", "keep.txt=kept", "replace.txt=new"],
            GameFileOperationsTests.Snapshot(game));
    }

    [Fact]
    public void SelfUpdateInstallsTheServedPackageAndRestartsTheLauncher()
    {
        using var sandbox = new Sandbox();
        var launcher = sandbox.CopyLauncher();
        var package = ServeLauncherPackage(sandbox, "launcher-signing");

        var (code, output, _) = sandbox.Run(Path.Combine(launcher, "PrivoVo.exe"), null, "self-update");

        Assert.Equal(0, code);
        Assert.Contains("100% | ", output);
        // The restart comes after self-update has exited, so the test waits for the mark file
        // rather than checking it at once.
        Sandbox.WaitFor(Path.Combine(launcher, "restarted.txt"));
        Assert.Equal(package, File.ReadAllBytes(Path.Combine(launcher, "ObsaTix.exe")));
        Assert.Equal("Completed", (string?)JsonNode.Parse(File.ReadAllText(sandbox.RecoveryJournal))!["Status"]);
    }

    [Fact]
    public void SelfUpdateWithAWrongSignatureStopsBeforeAnyDownload()
    {
        using var sandbox = new Sandbox();
        ServeLauncherPackage(sandbox, "veldabex-manifest");

        var (code, _, error) = sandbox.Run(Sandbox.PrivoVo, null, "self-update");

        Assert.Equal((1, "Подпись манифеста лаунчера не прошла проверку.\n"), (code, error));
        // The temp folder was deleted while the package was prepared, so its absence shows that
        // the refused run downloaded nothing.
        Assert.False(Directory.Exists(Path.Combine(sandbox.Temp, "PrivoVo-SelfUpdate")));
    }

    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>Serves a signed game manifest in a folder of its own and points the config at it.</summary>
    private string ServeManifest(Sandbox sandbox, string game, string json)
    {
        // A new GUID folder per call keeps manifests of different tests apart on the shared
        // server.
        var folder = Guid.NewGuid().ToString("N");
        var bytes = Encoding.UTF8.GetBytes(json);
        server.Serve(folder + "/manifest.json", bytes);
        server.Serve(folder + "/manifest.sig", Sandbox.Sign(bytes, ManifestKey));
        var config = Path.Combine(sandbox.Data, "PrivoVo-Diagnostics", "config.json");
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        // The config is written from scratch with only the game folder and the manifest URL, so
        // values from an earlier test in the same sandbox do not carry over.
        File.WriteAllText(config, new JsonObject
        {
            ["GameDirectory"] = game,
            ["ManifestUrl"] = "https://api.realm-host.example/" + folder + "/manifest.json"
        }.ToJsonString());
        return folder;
    }

    /// <summary>
    /// Serves a launcher package whose PrivoVo.exe leaves a mark when started, signed with the
    /// given stand-in key, and returns its new ObsaTix.exe.
    /// </summary>
    private byte[] ServeLauncherPackage(Sandbox sandbox, string key)
    {
        // The GUID makes each package's ObsaTix.exe unique, so an equal file after self-update
        // must come from this package.
        var obsaTix = Encoding.UTF8.GetBytes("updater " + Guid.NewGuid());
        var package = sandbox.WritePackage(Sandbox.RestartMarkScript, obsaTix, key);
        server.Serve("launcher/update.zip", File.ReadAllBytes(package.Zip));
        server.Serve("launcher/launcher-manifest.json", File.ReadAllBytes(package.Manifest));
        server.Serve("launcher/launcher-manifest.sig", File.ReadAllBytes(package.Signature));
        // The package's bytes are now held by the server, so the temp PrivoVo-SelfUpdate folder is
        // removed with its contents. Directory.Delete throws if the folder is absent, so this step
        // depends on WritePackage having created it.
        Directory.Delete(Path.Combine(sandbox.Temp, "PrivoVo-SelfUpdate"), true);
        return obsaTix;
    }
}
