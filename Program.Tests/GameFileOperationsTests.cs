/*
 * Checks GameFileOperations, which applies a manifest of Add, Replace, Remove and Keep operations
 * to a game folder. Each test builds the same small folder, takes a snapshot, then runs either
 * ExecuteAsync, which gets its payloads from an in-memory delegate, or Recover on a half-changed
 * folder made by hand, and compares snapshots. The tests require all-or-nothing behaviour: a
 * refused manifest or a payload with the wrong hash must leave the snapshot unchanged. A refused
 * path must also stop the run before any payload is requested. Parse is tested on its own for the
 * property names and action values it accepts.
 */
using System.Security.Cryptography;
using System.Text;
using PrivoVo;
using Xunit;

namespace Program.Tests;

public sealed class GameFileOperationsTests
{
    /// <summary>Every file below the folder, hidden ones included, as "path=content".</summary>
    internal static string[] Snapshot(string folder) =>
        Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(folder, file).Replace('\\', '/') + "=" + File.ReadAllText(file))
            .Order(StringComparer.Ordinal)
            .ToArray();

    private static string Game(Sandbox sandbox)
    {
        // replace.txt and remove.txt are the targets of the Replace and Remove operations that the
        // tests below write into their manifests.
        var game = Directory.CreateDirectory(Path.Combine(sandbox.Folder, "game")).FullName;
        File.WriteAllText(Path.Combine(game, "replace.txt"), "old");
        File.WriteAllText(Path.Combine(game, "remove.txt"), "gone");
        return game;
    }

    private static Task Execute(string game, string operations, Func<GameFileOperation, byte[]> payload)
    {
        // The operations text must already be comma-joined JSON objects. It is wrapped in a schema
        // 2 manifest with a fixed Version.
        var manifest = Encoding.UTF8.GetBytes("{\"SchemaVersion\":2,\"Version\":\"1\",\"Operations\":[" + operations + "]}");
        // The constructor's second argument here returns true for any input. The download delegate
        // builds a new MemoryStream from payload(op) on every call, so one delegate can serve
        // several operations.
        return new GameFileOperations(game, (_, _) => true).ExecuteAsync(manifest, [1],
            (op, _) => Task.FromResult<Stream>(new MemoryStream(payload(op))), CancellationToken.None);
    }

    /// <summary>
    /// Sha256 is the uppercase hex hash of the given bytes and Size is their length, so the
    /// manifest accepts exactly those bytes. Url is fixed because Execute's delegate ignores it.
    /// </summary>
    private static string Operation(string action, string path, byte[] payload) =>
        $$"""{"Action":"{{action}}","Path":"{{path}}","Url":"p","Sha256":"{{Convert.ToHexString(SHA256.HashData(payload))}}","Size":{{payload.Length}}}""";

    [Fact]
    public async Task PayloadWithAWrongHashLeavesTheFolderAsItWas()
    {
        using var sandbox = new Sandbox();
        var game = Game(sandbox);
        var before = Snapshot(game);

        // The Remove comes first and succeeds on its own, and the Replace then receives
        // "delivered" where its hash expects "expected". An equal snapshot therefore shows that
        // the earlier Remove is not left applied.
        await Assert.ThrowsAsync<InvalidDataException>(() => Execute(game,
            Operation("Remove", "remove.txt", []) + "," + Operation("Replace", "replace.txt", "expected"u8.ToArray()),
            _ => "delivered"u8.ToArray()));

        Assert.Equal(before, Snapshot(game));
    }

    [Theory]
    [InlineData("../outside.txt")]
    [InlineData("Data//a.txt")]
    [InlineData("Launcher/PrivoVo.exe")]
    [InlineData("remove.txt")]
    public async Task UnsafeOrDuplicatePathIsRefusedBeforeAnyPayloadOrChange(string path)
    {
        using var sandbox = new Sandbox();
        var game = Game(sandbox);
        var before = Snapshot(game);
        var fetched = false;

        // The paths are, in order: one that climbs out of the game folder, one with an empty
        // segment, one under Launcher, and remove.txt, which is already taken by the first
        // operation.
        await Assert.ThrowsAsync<InvalidDataException>(() => Execute(game,
            Operation("Remove", "remove.txt", []) + "," + Operation("Add", path, "x"u8.ToArray()),
            _ => { fetched = true; return "x"u8.ToArray(); }));

        // The fetched flag stays false only if every path is checked before the first payload is
        // requested.
        Assert.False(fetched);
        Assert.Equal(before, Snapshot(game));
        // A path like ../outside.txt would resolve to the sandbox folder, one level above game.
        Assert.False(File.Exists(Path.Combine(sandbox.Folder, "outside.txt")));
    }

    [Fact]
    public void RecoverPutsBackAFolderThatAnInterruptedRunLeftHalfChanged()
    {
        using var sandbox = new Sandbox();
        var game = Game(sandbox);
        var before = Snapshot(game);
        // The run had replaced replace.txt, added added.txt and removed remove.txt, and had staged
        // a second new file when it stopped.
        File.Move(Path.Combine(game, "replace.txt"), Path.Combine(game, "replace.txt.veldabex-backup"));
        File.WriteAllText(Path.Combine(game, "replace.txt"), "new");
        File.WriteAllText(Path.Combine(game, "added.txt"), "added");
        File.Move(Path.Combine(game, "remove.txt"), Path.Combine(game, "remove.txt.veldabex-backup"));
        File.WriteAllText(Path.Combine(game, "later.txt.veldabex-download"), "staged");
        // The journal has Status "Applying" and records ExistedBefore for each path. Recover has
        // to delete added.txt, move both backups back and drop the staged download. The snapshot
        // takes in hidden files, so equality also shows that the journal file is gone.
        File.WriteAllText(Path.Combine(game, ".veldabex-operations.json"), """
            {"Status":"Applying","Operations":[
              {"Path":"replace.txt","Action":"Replace","ExistedBefore":true},
              {"Path":"added.txt","Action":"Add","ExistedBefore":false},
              {"Path":"remove.txt","Action":"Remove","ExistedBefore":true},
              {"Path":"later.txt","Action":"Add","ExistedBefore":false}]}
            """);

        new GameFileOperations(game, (_, _) => true).Recover();

        Assert.Equal(before, Snapshot(game));
    }

    [Fact]
    public void ParseReadsActionsByNameOrNumberAndRefusesWhatIsNoManifest()
    {
        // Property names differ in case from the class ("schemaversion", "OPERATIONS", lowercase
        // "action"). The action is given once as a lowercase name and once as the number 3, which
        // must read as Keep.
        var manifest = GameFileOperations.Parse("""
            {"schemaversion":2,"OPERATIONS":[{"action":"replace","path":"a"},{"Action":3,"Path":"b"}]}
            """u8.ToArray());

        Assert.Equal([FileOperationKind.Replace, FileOperationKind.Keep], manifest.Operations!.Select(op => op.Action));
        // Valid JSON is still refused if it has no Operations, has an array at its root, or is the
        // literal null.
        Assert.Throws<InvalidDataException>(() => GameFileOperations.Parse("""{"SchemaVersion":2}"""u8.ToArray()));
        Assert.Throws<InvalidDataException>(() => GameFileOperations.Parse("[1]"u8.ToArray()));
        Assert.Throws<InvalidDataException>(() => GameFileOperations.Parse("null"u8.ToArray()));
    }
}
