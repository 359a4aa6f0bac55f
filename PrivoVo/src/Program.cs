/*
 * Runs the launcher's console commands. Before any command runs, Main looks for a recovery journal
 * left in the Installing state. If it finds one, it hands recovery to ObsaTix.exe and exits with
 * 0. Otherwise it loads the config and dispatches on the first argument. Self-update fetches and
 * verifies a signed manifest, downloads a newer package, writes the manifest and signature beside
 * it and starts ObsaTix.exe to install it. Diagnose prints a verdict for each leftover update
 * folder under the temp directory.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace PrivoVo;

/// <summary>
/// Console start of the launcher: one command per job. A failure prints its message to standard
/// error and exits with 1.
/// </summary>
internal static class Program
{
    /// <summary>
    /// The manifest and signature file names are appended to this base in SelfUpdateAsync.
    /// </summary>
    private const string SelfUpdateBaseUrl = "https://api.launcher-updates.example/launcher/";

    private static async Task<int> Main(string[] args)
    {
        try
        {
            // The same canonical string is used to find the recovery journal and is passed to
            // ObsaTix.exe.
            string launcherDirectory = LauncherSelfUpdateRecovery.Canonical(AppContext.BaseDirectory);
            // This check runs before the config is loaded, so an Installing journal takes over
            // every command, including the help text.
            if (HandOverInterruptedSelfUpdate(launcherDirectory))
                return 0;
            LauncherConfig config = LauncherConfig.Load();
            switch (args.FirstOrDefault())
            {
                // The guard sends "folder" with any other argument count to the default case,
                // which prints help and returns 2.
                case "folder" when args.Length == 2:
                    config.GameDirectory = Path.GetFullPath(args[1]);
                    config.Save();
                    Console.WriteLine("Папка игры сохранена: " + config.GameDirectory);
                    return 0;
                case "status":
                    // A failed request or a timeout after 10 seconds throws, and the catch below
                    // turns it into exit code 1.
                    using (HttpClient client = new() { Timeout = TimeSpan.FromSeconds(10) })
                        Console.WriteLine(ServerStatusParser.Parse(await client.GetByteArrayAsync(config.StatusUrl)));
                    return 0;
                case "update":
                    string version = await new Updater().RunAsync(config.GameDirectory, config.ManifestUrl,
                        new ConsoleProgress<(double percent, string status)>(report =>
                            Console.WriteLine($"{report.percent:0}% {report.status}")),
                        CancellationToken.None);
                    // These settings are saved only after RunAsync returns without throwing.
                    config.InstalledGameVersion = version;
                    config.InstalledGameDirectory = config.GameDirectory;
                    config.Save();
                    return 0;
                case "play":
                    string executable = GameLaunchPolicy.Resolve(config.GameDirectory)!;
                    // The process handle is disposed at once, so the launcher returns without
                    // waiting for the game.
                    Process.Start(new ProcessStartInfo(executable) { WorkingDirectory = config.GameDirectory })!.Dispose();
                    Console.WriteLine("Игра запущена.");
                    return 0;
                case "account":
                    return Account(args, new WindowsCredentialStore());
                case "forget":
                    new WindowsCredentialStore().Delete();
                    Console.WriteLine("Сохранённая учётная запись удалена.");
                    return 0;
                case "self-update":
                    return await SelfUpdateAsync(launcherDirectory);
                case "diagnose":
                    Diagnose(launcherDirectory);
                    return 0;
                default:
                    Console.WriteLine("""
                        Команды PrivoVo.exe:
                          folder <папка>   выбрать папку игры
                          status           статус сервера
                          update           обновить клиент игры
                          play             запустить игру
                          account <имя>    сохранить учётную запись (пароль читается из стандартного ввода)
                          account          показать сохранённую учётную запись
                          forget           удалить сохранённую учётную запись
                          self-update      обновить лаунчер
                          diagnose         проверить оставшиеся папки самообновления
                        """);
                    // No arguments count as a help request and return 0. An unknown command
                    // returns 2.
                    return args.Length == 0 ? 0 : 2;
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is printed. Exit code 1 keeps failures apart from usage
            // errors, which return 2.
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    private static int Account(string[] args, ICredentialStore store)
    {
        // With exactly two arguments the account is stored. Any other count only reports what is
        // stored.
        if (args.Length == 2)
        {
            // The password is one line of standard input. If input has already ended, an empty
            // string is stored.
            store.Write(args[1], Console.In.ReadLine() ?? "");
            Console.WriteLine("Учётная запись сохранена: " + args[1]);
        }
        else if (store.TryRead(out string username, out _))
            Console.WriteLine("Сохранённая учётная запись: " + username);
        else
            Console.WriteLine("Сохранённой учётной записи нет.");
        return 0;
    }

    /// <summary>
    /// An Installing journal means a self-update stopped mid-replace: its signed package is found
    /// and checked, and ObsaTix restores the launcher while this process exits.
    /// </summary>
    private static bool HandOverInterruptedSelfUpdate(string launcherDirectory)
    {
        // A missing journal, or one in any state other than Installing, returns false, and startup
        // goes on normally.
        string journalPath = Path.Combine(ObsaTix.RecoveryPaths.Installation(launcherDirectory), "recovery.json");
        if (!File.Exists(journalPath))
            return false;
        ObsaTix.RecoveryJournal journal = ObsaTix.RecoveryJournal.Load(journalPath);
        if (journal.Status != "Installing")
            return false;
        // The package is found by the hash recorded in the journal. Any exception from the lookup
        // or from Validate reaches Main's catch, so ObsaTix.exe is not started.
        var (package, manifest, signature) = LauncherSelfUpdateContextLocator.FindContext(journal.PackageSha256!);
        using (LauncherSelfUpdateRecoveryContext context = LauncherSelfUpdateRecoveryContext.Open(package, manifest, signature))
            LauncherSelfUpdateRecovery.Validate(launcherDirectory, journalPath, context);
        Console.WriteLine("Обнаружено незавершённое обновление лаунчера. Запускаем восстановление.");
        // The mode flag comes first, followed by the launcher directory, this process's id and the
        // three context paths.
        StartUpdater(launcherDirectory, "--recover-launcher", launcherDirectory,
            Environment.ProcessId.ToString(), package, manifest, signature);
        return true;
    }

    private static async Task<int> SelfUpdateAsync(string launcherDirectory)
    {
        // The numbers passed to GetAsync are 1 MiB for the manifest and 8 KiB for the signature.
        byte[] manifestBytes = await LauncherSelfUpdateHttp.GetAsync(SelfUpdateBaseUrl + "launcher-manifest.json", 1024 * 1024);
        byte[] signatureBytes = await LauncherSelfUpdateHttp.GetAsync(SelfUpdateBaseUrl + "launcher-manifest.sig", 8192);
        // The signature is checked over the raw bytes before anything is parsed.
        if (!LauncherManifestSignature.Verify(manifestBytes, signatureBytes))
            throw new CryptographicException("Подпись манифеста лаунчера не прошла проверку.");
        string version, url, sha256;
        using (JsonDocument document = JsonDocument.Parse(manifestBytes))
        {
            // Property names match case-insensitively and the first match wins. A JSON null value
            // makes GetString return null, which throws InvalidDataException.
            string Field(string name) => document.RootElement.EnumerateObject()
                .FirstOrDefault(property => property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                .Value.GetString() ?? throw new InvalidDataException("В манифесте лаунчера нет поля " + name + ".");
            version = Field("version");
            url = Field("url");
            sha256 = Field("sha256");
        }
        // For an equal or older version nothing is downloaded, and the method returns 0.
        if (!LauncherReleaseVersion.IsNewer(version, LauncherReleaseVersion.Current))
        {
            Console.WriteLine("Установлена актуальная версия лаунчера: " + LauncherReleaseVersion.Current);
            return 0;
        }
        // The url and hash passed here come from the manifest whose signature was just verified.
        // When EstimatedRemaining is null, the remaining time prints as unknown.
        string package = await LauncherUpdateDownloader.DownloadAsync(url, sha256, CancellationToken.None,
            new ConsoleProgress<LauncherDownloadProgress>(report => Console.WriteLine(
                $"{report.Percent:0}% | {report.BytesPerSecond / 1024:0} КиБ/с | осталось " +
                (report.EstimatedRemaining is TimeSpan left ? $"{left.TotalSeconds:0} с" : "неизвестно"))));
        // The manifest and signature are saved in the package's own folder, so ObsaTix.exe gets
        // all three paths side by side.
        string updateDirectory = Path.GetDirectoryName(package)!;
        string manifestPath = Path.Combine(updateDirectory, "launcher-manifest.json");
        string signaturePath = Path.Combine(updateDirectory, "launcher-manifest.sig");
        File.WriteAllBytes(manifestPath, manifestBytes);
        File.WriteAllBytes(signaturePath, signatureBytes);
        Console.WriteLine("Загружена версия " + version + ". Запускаем установку.");
        // Here the package path comes first, where recovery passes its flag. This process returns
        // 0 right after the start, and the install itself runs in ObsaTix.exe.
        StartUpdater(launcherDirectory, package, launcherDirectory,
            Environment.ProcessId.ToString(), manifestPath, signaturePath);
        return 0;
    }

    private static void Diagnose(string launcherDirectory)
    {
        // Each subfolder of this root is inspected, and its name is printed with the inspection's
        // reason.
        string root = Path.Combine(Path.GetTempPath(), "PrivoVo-SelfUpdate");
        if (!Directory.Exists(root))
        {
            Console.WriteLine("Папок самообновления нет.");
            return;
        }
        foreach (string directory in Directory.GetDirectories(root))
            Console.WriteLine(Path.GetFileName(directory) + ": " +
                LauncherTempCleanupScanCoordinator.Inspect(directory, root, launcherDirectory).Reason);
    }

    private static void StartUpdater(string launcherDirectory, params string[] arguments)
    {
        // ObsaTix.exe is taken from the launcher directory and runs there. ArgumentList passes
        // each argument separately, so paths with spaces stay whole.
        ProcessStartInfo start = new(Path.Combine(launcherDirectory, "ObsaTix.exe")) { WorkingDirectory = launcherDirectory };
        foreach (string argument in arguments)
            start.ArgumentList.Add(argument);
        Process.Start(start)!.Dispose();
    }

    /// <summary>
    /// Prints each report on the calling thread, in order.
    /// </summary>
    private sealed class ConsoleProgress<T>(Action<T> report) : IProgress<T>
    {
        /// <summary>
        /// Unlike Progress&lt;T&gt;, no synchronization context is captured. The callback runs
        /// inside the caller's Report call.
        /// </summary>
        public void Report(T value) => report(value);
    }
}
