/*
 * Restores a launcher installation from a JSON recovery journal after an interrupted self-update,
 * and shows a small progress window while this runs. RecoveryManager.Recover checks the journal's
 * status and location against the per-installation directory from RecoveryPaths. It verifies every
 * file entry before changing anything, then copies backed-up files back or deletes files that the
 * update added. RecoverySafety resolves journal-relative paths and refuses any path that passes
 * through a reparse point. RecoveryOnlyEntry is a command-line entry that waits for the owning
 * process to exit, takes an exclusive lock file and hands the restore to PrivoVo types.
 * UpdateProgressWindow keeps one static form that is created on first report and pumped with
 * DoEvents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
namespace ObsaTix;
/// <summary>
/// Recover returns false when there is no journal or it is already finished, and true once every
/// entry has been restored. It works in two passes: the first validates all entries and backup
/// hashes without touching the installation, and the second applies the changes, so a bad entry is
/// caught before any file is modified.
/// </summary>
internal static class RecoveryManager
{
    public static bool Recover(string launcherDirectory, string journalPath)
    {
        if (!File.Exists(journalPath)) return false;
        var journal=RecoveryJournal.Load(journalPath);
        // Any status other than these two or "Installing" is rejected, so the journal's status
        // must be one of three known values.
        if(journal.Status is "Completed" or "Recovered") return false;
        if(journal.Status != "Installing")throw new InvalidDataException("Unsupported recovery status: "+journal.Status);
        var expected=Path.TrimEndingDirectorySeparator(Path.GetFullPath(launcherDirectory));
        var actual=Path.TrimEndingDirectorySeparator(Path.GetFullPath(journal.LauncherDirectory));
        if(!string.Equals(expected,actual,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Recovery journal belongs to another installation.");
        // The journal must be named recovery.json, compared case-insensitively, so "Recovery.JSON"
        // in the same folder also passes.
        var expectedJournal=Path.GetFullPath(Path.Combine(Path.GetDirectoryName(journalPath)!,"recovery.json"));
        if(!string.Equals(Path.GetFullPath(journalPath),expectedJournal,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Unexpected recovery journal filename.");
        var root=Path.GetFullPath(Path.GetDirectoryName(journalPath)!);
        // The journal's folder must be exactly the hashed per-installation folder for this
        // launcher directory, not just any folder.
        var expectedRoot=RecoveryPaths.Installation(launcherDirectory);
        if(!string.Equals(root,expectedRoot,StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Recovery journal is outside the expected installation directory.");
        // The backup folder must be a direct child of the recovery folder whose name starts with
        // "backup-", for example "<root>\backup-1".
        var backupRoot=Path.GetFullPath(journal.BackupDirectory);
        if(!string.Equals(Path.GetDirectoryName(backupRoot),root,StringComparison.OrdinalIgnoreCase)
           || !Path.GetFileName(backupRoot).StartsWith("backup-",StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Recovery backup is outside its recovery directory.");
        if (journal.Files is null) throw new InvalidDataException("Missing recovery file list.");
        var operations=new List<(string Target,string Backup,bool ExistedBefore)>();var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in journal.Files)
        {
            if (file is null) throw new InvalidDataException("Recovery journal contains a null file entry.");
            var target=RecoverySafety.ResolveFile(launcherDirectory,file.RelativePath);
            var backup=RecoverySafety.ResolveFile(journal.BackupDirectory,file.RelativePath);
            RecoverySafety.RejectReparsePoints(target);RecoverySafety.RejectReparsePoints(backup);
            // Duplicates are detected on the resolved full path without regard to case, so
            // "bin/A.dll" and "BIN/a.dll" count as the same target.
            if(!seen.Add(target))throw new InvalidDataException("Duplicate recovery path.");
            if(file.ExistedBefore)
            {
                if(!File.Exists(backup))throw new IOException("Missing recovery backup: "+file.RelativePath);
                // A SHA-256 digest is 32 bytes, which is 64 hex characters.
                if(string.IsNullOrWhiteSpace(file.BackupSha256)||file.BackupSha256.Length!=64
                   ||!file.BackupSha256.All(Uri.IsHexDigit))throw new InvalidDataException("Missing or invalid backup SHA-256: "+file.RelativePath);
                using var backupStream=File.OpenRead(backup);
                // Convert.ToHexString returns uppercase hex, so the comparison ignores case to
                // accept lowercase digests in the journal.
                var hex=Convert.ToHexString(SHA256.HashData(backupStream));
                if(!string.Equals(hex,file.BackupSha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Recovery backup SHA-256 mismatch: "+file.RelativePath);
            }
            operations.Add((target,backup,file.ExistedBefore));
        }
        // Reparse points are checked again here because the file system may have changed since the
        // validation pass.
        foreach(var operation in operations)
        {
            RecoverySafety.RejectReparsePoints(launcherDirectory);
            RecoverySafety.RejectReparsePoints(operation.Target);
            RecoverySafety.RejectReparsePoints(operation.Backup);
            if(operation.ExistedBefore)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(operation.Target)!);
                // The target's folder is created first, since the update may have removed it.
                ReplaceFileSafely(operation.Backup,operation.Target);
                using(var retained=File.OpenRead(operation.Target))
                {
                    var hex=Convert.ToHexString(SHA256.HashData(retained));
                    // Single always finds exactly one entry here, because duplicate targets were
                    // rejected in the first pass.
                    var entry=journal.Files.Single(f=>string.Equals(RecoverySafety.ResolveFile(launcherDirectory,f.RelativePath),
                        operation.Target,StringComparison.OrdinalIgnoreCase));
                    if(!string.Equals(hex,entry.BackupSha256,StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Restored file SHA256 mismatch.");
                }
            }
            else if(File.Exists(operation.Target))
            {
                RecoverySafety.RejectReparsePoints(operation.Target);
                var entry=journal.Files.Single(f=>string.Equals(RecoverySafety.ResolveFile(launcherDirectory,f.RelativePath),
                    operation.Target,StringComparison.OrdinalIgnoreCase));
                // A file added by the update is deleted only when its installed hash was recorded,
                // so an entry without one stops recovery.
                if(string.IsNullOrWhiteSpace(entry.InstalledSha256)||entry.InstalledSha256.Length!=64
                   ||!entry.InstalledSha256.All(Uri.IsHexDigit))
                    throw new InvalidDataException("Cannot safely remove unverified installed file.");
                using(var retained=File.OpenRead(operation.Target))
                {
                    var hex=Convert.ToHexString(SHA256.HashData(retained));
                    if(!string.Equals(hex,entry.InstalledSha256,StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Installed file changed since update.");
                }
                RecoverySafety.RejectReparsePoints(operation.Target);
                File.Delete(operation.Target);
            }
        }
        // The status is saved only after all operations succeed. If an exception occurs midway,
        // the journal stays "Installing" and a later call will try again.
        journal.Status="Recovered";RecoveryJournal.Save(journalPath,journal);return true;
    }
    /// <summary>
    /// The source is copied to a temporary file in the destination's own folder and flushed to
    /// disk, then moved over the destination. The finally block removes the temporary file when the
    /// move did not happen.
    /// </summary>
    private static void ReplaceFileSafely(string sourceFile, string destination)
    {
        RecoverySafety.RejectReparsePoints(sourceFile);
        RecoverySafety.RejectReparsePoints(destination);
        var parent=Path.GetDirectoryName(destination)??throw new IOException("Invalid recovery destination directory.");
        RecoverySafety.RejectReparsePoints(parent);
        // The "N" format gives 32 hex digits with no dashes, so each call gets its own temporary
        // name.
        var temporary=Path.Combine(parent,".veldabex-recovery-"+Guid.NewGuid().ToString("N")+".tmp");
        try
        {
            // CreateNew makes the copy fail instead of overwriting an existing file with the same
            // name.
            using(var source=new FileStream(sourceFile,FileMode.Open,FileAccess.Read,FileShare.Read))
            using(var staged=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            {source.CopyTo(staged);staged.Flush(true);}
            RecoverySafety.RejectReparsePoints(destination);
            File.Move(temporary,destination,overwrite:true);
        }
        finally { if(File.Exists(temporary))File.Delete(temporary); }
    }
}
internal static class RecoveryOnlyEntry
{
    /// <summary>
    /// Exit codes: 2 for bad arguments, 3 when the process is not the expected executable, 6 when
    /// it does not exit within 30 seconds, 11 for any exception, 0 on success. args[1] is the
    /// install folder, args[2] the process id, and args[3] to args[5] go to the context.
    /// </summary>
    internal static int Run(string[] args)
    {
        try
        {
            if(args.Length!=6 || args[0]!="--recover-launcher"
               || !int.TryParse(args[2],out var pid) || pid<0)
                return 2;
            var install=PrivoVo.LauncherSelfUpdateRecovery.Canonical(args[1]);
            using var ownership=PrivoVo.LauncherSelfUpdateRecoveryContext.Open(args[3],args[4],args[5]);
            var recoveryDirectory=RecoveryPaths.Installation(install);
            var journal=Path.Combine(recoveryDirectory,"recovery.json");
            PrivoVo.LauncherSelfUpdateRecovery.Validate(install,journal,ownership);
            // A process id of 0 skips waiting entirely.
            if(pid>0)
            {
                try
                {
                    using var owner=Process.GetProcessById(pid);
                    if(!string.Equals(owner.MainModule?.FileName,Path.Combine(install,"PrivoVo.exe"),
                       StringComparison.OrdinalIgnoreCase))
                        return 3;
                    if(!owner.WaitForExit(30000))
                        return 6;
                }
                catch(ArgumentException) { }
            }
            RecoverySafety.RejectReparsePoints(Path.Combine(recoveryDirectory,"update.lock"));
            // With FileShare.None, a second opener of update.lock fails while this stream is open.
            // The lock is held until Run returns, so it covers Restore.
            using var recoveryLock=new FileStream(
                Path.Combine(recoveryDirectory,"update.lock"),FileMode.OpenOrCreate,
                FileAccess.ReadWrite,FileShare.None);
            PrivoVo.LauncherSelfUpdateRecovery.Restore(install,journal,ownership);
            return 0;
        }
        catch { return 11; }
    }
}
internal static class RecoveryPaths
{
    /// <summary>
    /// The argument is not used: every installation shares the same root under local application
    /// data.
    /// </summary>
    internal static string Root(string installation)=>Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PrivoVo","UpdaterRecovery");
    /// <summary>
    /// The folder name is the uppercase hex SHA-256 of the full path, uppercased and with trailing
    /// separators removed, so "C:\Games\App\" and "c:\games\app" map to the same recovery folder.
    /// </summary>
    internal static string Installation(string directory)
    {
        var full=Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
        var id=Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(full.ToUpperInvariant())));
        return Path.Combine(Root(directory),id);
    }
}
internal static class RecoverySafety
{
    /// <summary>
    /// Checks the path and each ancestor up to the drive root. Parts that do not exist yet are
    /// skipped, and the loop ends when GetDirectoryName returns null at the root.
    /// </summary>
    public static void RejectReparsePoints(string path)
    {
        for(var p=Path.GetFullPath(path);p!=null;p=Path.GetDirectoryName(p))
            if((File.Exists(p)||Directory.Exists(p)) &&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)
                throw new InvalidDataException("Recovery path contains a symbolic link or junction.");
    }
    public static string ResolveFile(string rootDirectory, string relativePath)
    {
        if(string.IsNullOrWhiteSpace(relativePath))throw new InvalidDataException("Empty recovery path.");
        // Rejects colons (drive letters and stream names), empty segments such as in "bin//x.dll"
        // or a leading slash, "." and "..", segments ending in a dot or space, and invalid
        // file-name characters.
        if(relativePath.Contains(':')
           ||relativePath.Split('/','\\').Any(p=>p.Length==0||p=="."||p==".."||p.EndsWith('.')||p.EndsWith(' ')
                ||p.IndexOfAny(Path.GetInvalidFileNameChars())>=0))
            throw new InvalidDataException("Unsafe recovery path.");
        if(Path.IsPathRooted(relativePath))throw new InvalidDataException("Absolute recovery path.");
        // The trailing separator stops the prefix test from accepting a sibling folder, such as
        // "C:\AppData\x" under the root "C:\App".
        var root=Path.GetFullPath(rootDirectory).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        var full=Path.GetFullPath(Path.Combine(root,relativePath));
        if(!full.StartsWith(root,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Recovery path escapes target directory.");
        return full;
    }
}
/// <summary>
/// No message loop runs for this form, so each update calls DoEvents to repaint it and keep it
/// responsive.
/// </summary>
internal static class UpdateProgressWindow
{
    private static System.Windows.Forms.Form? _form;
    private static System.Windows.Forms.Label? _stage;
    private static System.Windows.Forms.Label? _detail;
    private static System.Windows.Forms.ProgressBar? _bar;
    private static System.Windows.Forms.Label? _percent;
    internal static void Report(string stage,int percent,string detail="")
    {
        EnsureCreated();
        _stage!.Text=stage;_detail!.Text=detail;
        // The percentage is clamped to the bar's 0–100 range, so 140 shows as 100 and -5 as 0;
        // otherwise the bar would throw.
        _bar!.Value=Math.Clamp(percent,0,100);
        _percent!.Text=$"{Math.Clamp(percent,0,100)}%";
        _form!.Refresh();
        System.Windows.Forms.Application.DoEvents();
    }
    internal static void CompleteAndClose()
    {
        Report("Обновление установлено",100,"Запускаем новую версию Veldabex Launcher…");
        // A short pause keeps the finished state visible before the form closes.
        Thread.Sleep(900);
        if(_form is not null && !_form.IsDisposed)_form.Close();
        _form=null;
    }
    internal static void CloseWithError(string detail)
    {
        // Nothing is shown if no window has been opened yet or it is already closed.
        if(_form is null || _form.IsDisposed)return;
        // The bar is capped at 95, so an error never looks complete; a bar at 100 drops back to
        // 95.
        Report("Не удалось завершить обновление",Math.Min(_bar?.Value??0,95),detail);
        Thread.Sleep(1800);
        _form.Close();_form=null;
    }
    private static void EnsureCreated()
    {
        // The form is created again if it was disposed, for example after the user closed it.
        if(_form is not null && !_form.IsDisposed)return;
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        _form=new()
        {
            Text="Veldabex Launcher — обновление",
            ClientSize=new(560,205),
            FormBorderStyle=System.Windows.Forms.FormBorderStyle.FixedDialog,
            MaximizeBox=false,MinimizeBox=false,StartPosition=System.Windows.Forms.FormStartPosition.CenterScreen,
            BackColor=System.Drawing.Color.FromArgb(7,24,42),
            ForeColor=System.Drawing.Color.FromArgb(229,247,255),
            Font=new("Segoe UI",9),
            TopMost=true
        };
        var brand=new System.Windows.Forms.Label
        {
            Text="VELDABEX  •  ЗАЩИЩЁННОЕ ОБНОВЛЕНИЕ",
            ForeColor=System.Drawing.Color.FromArgb(91,218,255),
            Font=new("Segoe UI",10,System.Drawing.FontStyle.Bold),
            AutoSize=false,TextAlign=System.Drawing.ContentAlignment.MiddleCenter,
            Bounds=new(20,14,520,24)
        };
        _stage=new()
        {
            Text="Подготовка установки…",
            ForeColor=System.Drawing.Color.FromArgb(239,251,255),
            Font=new("Segoe UI",12,System.Drawing.FontStyle.Bold),
            AutoSize=false,TextAlign=System.Drawing.ContentAlignment.MiddleCenter,
            Bounds=new(20,43,520,28)
        };
        _detail=new()
        {
            Text="Проверяем пакет и готовим резервные копии.",
            ForeColor=System.Drawing.Color.FromArgb(166,203,222),
            AutoSize=false,TextAlign=System.Drawing.ContentAlignment.MiddleCenter,
            Bounds=new(20,73,520,24)
        };
        _bar=new()
        {
            Minimum=0,Maximum=100,Value=0,Style=System.Windows.Forms.ProgressBarStyle.Continuous,
            Bounds=new(28,108,504,17)
        };
        _percent=new()
        {
            Text="0%",ForeColor=System.Drawing.Color.FromArgb(91,218,255),
            Font=new("Segoe UI",11,System.Drawing.FontStyle.Bold),
            AutoSize=false,TextAlign=System.Drawing.ContentAlignment.MiddleCenter,
            Bounds=new(20,133,520,25)
        };
        _form.Controls.AddRange([brand,_stage,_detail,_bar,_percent]);
        _form.Show();System.Windows.Forms.Application.DoEvents();
    }
}
