using System.Diagnostics;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace Program.Tests;

/// <summary>
/// Paths of the built programs, signing with the stand-in keys, and one folder of its own for each
/// test, which the programs it runs use as XDG_DATA_HOME and TMPDIR.
/// </summary>
internal sealed class Sandbox : IDisposable
{
    // This assembly runs from <root>/Program.Tests/bin/<Configuration>/<framework>/.
    private static readonly DirectoryInfo Output = new(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
    internal static readonly string Root = Output.Parent!.Parent!.Parent!.Parent!.FullName;
    internal static readonly string Configuration = Output.Parent!.Name;
    internal static readonly string Build = Path.Combine(Root, "PrivoVo", "bin", Configuration, Output.Name);
    internal static readonly string PrivoVo = Path.Combine(Build, "PrivoVo.exe");
    internal static readonly string ObsaTix = Path.Combine(Build, "ObsaTix.exe");
    internal static readonly byte[] RestartMarkScript =
        "#!/bin/sh\necho restarted > \"$(dirname \"$0\")/restarted.txt\"\n"u8.ToArray();

    internal string Folder { get; } = Directory.CreateTempSubdirectory("program-tests-").FullName;
    internal string Data => Path.Combine(Folder, "data");
    internal string Temp => Path.Combine(Folder, "tmp");

    internal Sandbox()
    {
        Directory.CreateDirectory(Data);
        Directory.CreateDirectory(Temp);
    }

    internal (int Code, string Out, string Err) Run(string executable, string? input, params string[] args)
    {
        var start = new ProcessStartInfo(executable)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Folder
        };
        foreach (var argument in args)
            start.ArgumentList.Add(argument);
        start.Environment["XDG_DATA_HOME"] = Data;
        start.Environment["TMPDIR"] = Temp;
        using var process = Process.Start(start)!;
        process.StandardInput.Write(input ?? "");
        process.StandardInput.Close();
        // Programs that the run starts keep these pipes open, so both reads end when they are done.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        Assert.True(Task.WaitAll([output, error], TimeSpan.FromMinutes(2)), "The program did not finish.");
        process.WaitForExit();
        return (process.ExitCode, output.Result, error.Result);
    }

    /// <summary>A copy of the built launcher folder, for tests that change the launcher's files.</summary>
    internal string CopyLauncher()
    {
        var launcher = Path.Combine(Folder, "launcher");
        Directory.CreateDirectory(launcher);
        foreach (var file in Directory.GetFiles(Build))
            File.Copy(file, Path.Combine(launcher, Path.GetFileName(file)));
        return launcher;
    }

    internal string RecoveryJournal =>
        Directory.GetFiles(Path.Combine(Data, "PrivoVo", "UpdaterRecovery"), "recovery.json", SearchOption.AllDirectories).Single();

    internal void EditJson(string path, Action<JsonNode> edit)
    {
        var node = JsonNode.Parse(File.ReadAllText(path))!;
        edit(node);
        File.WriteAllText(path, node.ToJsonString());
    }

    /// <summary>
    /// Writes update.zip with the two executables into a new update folder under
    /// $TMPDIR/PrivoVo-SelfUpdate, with its manifest signed by the given stand-in key.
    /// </summary>
    internal SelfUpdatePackage WritePackage(byte[] privoVo, byte[] obsaTix, string key = "launcher-signing", string? sha256 = null)
    {
        var folder = Path.Combine(Temp, "PrivoVo-SelfUpdate", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var package = new SelfUpdatePackage(folder);
        using (var zip = ZipFile.Open(package.Zip, ZipArchiveMode.Create))
        {
            foreach (var (name, bytes) in new[] { ("PrivoVo.exe", privoVo), ("ObsaTix.exe", obsaTix) })
                using (var entry = zip.CreateEntry(name).Open())
                    entry.Write(bytes);
        }
        var manifest = Encoding.UTF8.GetBytes(
            "{\"version\":\"2.0.0.0\",\"url\":\"https://api.launcher-updates.example/launcher/update.zip\",\"sha256\":\"" +
            (sha256 ?? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(package.Zip)))) + "\"}");
        File.WriteAllBytes(package.Manifest, manifest);
        File.WriteAllBytes(package.Signature, Sign(manifest, key));
        return package;
    }

    /// <summary>
    /// Installs a package through ObsaTix.exe into a copy of the launcher, without waiting for a
    /// launcher process, and returns the launcher folder.
    /// </summary>
    internal string Install(SelfUpdatePackage package, string launcher)
    {
        var (code, _, error) = Run(Path.Combine(launcher, "ObsaTix.exe"), null,
            package.Zip, launcher, "0", package.Manifest, package.Signature);
        Assert.True(code == 0, error);
        return launcher;
    }

    /// <summary>
    /// A launcher whose install of changed executables stopped mid-replace: the journal says
    /// Installing. Returns the launcher, the package and the original executables.
    /// </summary>
    internal (string Launcher, SelfUpdatePackage Package, byte[] PrivoVo, byte[] ObsaTix) InterruptedInstall()
    {
        var launcher = CopyLauncher();
        byte[] privoVo = File.ReadAllBytes(PrivoVo), obsaTix = File.ReadAllBytes(ObsaTix);
        // Bytes after the end of an executable do not change how it runs.
        var package = WritePackage([.. privoVo, .. "\n"u8], [.. obsaTix, .. "\n"u8]);
        Install(package, launcher);
        EditJson(RecoveryJournal, journal => journal["Status"] = "Installing");
        return (launcher, package, privoVo, obsaTix);
    }

    internal void AssertRestored(string launcher, byte[] privoVo, byte[] obsaTix)
    {
        Assert.Equal("Recovered", (string?)JsonNode.Parse(File.ReadAllText(RecoveryJournal))!["Status"]);
        Assert.Equal(privoVo, File.ReadAllBytes(Path.Combine(launcher, "PrivoVo.exe")));
        Assert.Equal(obsaTix, File.ReadAllBytes(Path.Combine(launcher, "ObsaTix.exe")));
    }

    internal static byte[] Sign(byte[] data, string key)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(File.ReadAllText(Path.Combine(Root, "stubs", "keys", key + "-private.pem")));
        return rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
    }

    internal static void WaitFor(string path)
    {
        for (var i = 0; i < 100 && !File.Exists(path); i++)
            Thread.Sleep(100);
        Assert.True(File.Exists(path), path + " did not appear.");
    }

    public void Dispose()
    {
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

internal sealed record SelfUpdatePackage(string Folder)
{
    internal string Zip => Path.Combine(Folder, "update.zip");
    internal string Manifest => Path.Combine(Folder, "launcher-manifest.json");
    internal string Signature => Path.Combine(Folder, "launcher-manifest.sig");
}

/// <summary>
/// The stand-in server on port 443, serving a folder of its own. stubs/setup has mapped the
/// operator's host names to this machine and made its certificate trusted.
/// </summary>
public sealed class ServerFixture : IDisposable
{
    private readonly Process server;
    internal string Www { get; } = Directory.CreateTempSubdirectory("program-www-").FullName;

    public ServerFixture()
    {
        var start = new ProcessStartInfo(Path.Combine(
            Sandbox.Root, "stubs", "UpdateServer", "bin", Sandbox.Configuration, "net10.0", "UpdateServer"))
        {
            ArgumentList = { Www, "443" },
            RedirectStandardOutput = true
        };
        server = Process.Start(start)!;
        for (var i = 0; ; i++)
        {
            Assert.False(server.HasExited, "The stand-in server stopped.");
            try
            {
                using var client = new TcpClient("127.0.0.1", 443);
                return;
            }
            catch (SocketException) when (i < 300)
            {
                Thread.Sleep(100);
            }
        }
    }

    internal void Serve(string path, byte[] bytes)
    {
        var file = Path.Combine(Www, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, bytes);
    }

    public void Dispose()
    {
        server.Kill(true);
        server.Dispose();
        Directory.Delete(Www, true);
    }
}

[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>;
