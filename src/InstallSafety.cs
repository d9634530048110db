using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

[DataContract]
internal sealed class KnotMove
{
    [DataMember] public string Version;
    [DataMember] public string Source;
    [DataMember] public string Backup;
}

[DataContract]
internal sealed class KnotJournal
{
    [DataMember] public string Id;
    [DataMember] public string Target;
    [DataMember] public List<KnotMove> Moves = new List<KnotMove>();
}

internal static class InstallSafety
{
    private const string BundleId = "com.belreno.ai-cmf-pantone";
    private const string RootsFile = "roots.txt";

    /// <summary>
    /// Pending-transaction marks and the registered extension roots live here, beside the
    /// settings backups under LocalApplicationData\TorsaNor.
    /// </summary>
    internal static string StateRoot
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorsaNor", "State"); }
    }

    internal static List<string> RegisteredRoots(string stateRoot)
    {
        string file = Path.Combine(stateRoot, RootsFile);
        List<string> roots = new List<string>();
        if (File.Exists(file))
            foreach (string line in File.ReadAllLines(file)) if (line.Trim().Length > 0) roots.Add(line.Trim());
        return roots;
    }

    private static string ManifestValue(string folder, string attribute)
    {
        string manifest = Path.Combine(folder, "CSXS", "manifest.xml");
        if (!File.Exists(manifest)) return "";
        Match match = Regex.Match(File.ReadAllText(manifest), attribute + "=\"([^\"]+)\"");
        return match.Success ? match.Groups[1].Value : "";
    }

    internal static bool KnownPlugin(string folder)
    {
        try { return ManifestValue(folder, "ExtensionBundleId") == BundleId; }
        catch { return false; }
    }

    internal static void ValidatePayload(string folder)
    {
        if (!KnownPlugin(folder) || ManifestValue(folder, "ExtensionBundleVersion").Length == 0)
            throw new InvalidOperationException("安装文件不完整：缺少插件清单、插件标识或版本号，请重新下载安装包。");
        NoLinks(folder);
    }

    internal static List<string> FindCopies(List<string> roots)
    {
        List<string> copies = new List<string>();
        List<string> seen = new List<string>();
        foreach (string root in roots)
        {
            string full = Path.GetFullPath(root);
            if (!Directory.Exists(full) || seen.Exists(r => Same(r, full))) continue;
            seen.Add(full);
            foreach (string folder in Directory.GetDirectories(full))
                if (KnownPlugin(folder) && !copies.Exists(c => Same(c, folder))) copies.Add(folder);
        }
        return copies;
    }

    /// <summary>
    /// One transaction: the journal is written and marked pending before anything moves, every
    /// copy (the one at the target included) goes into the transaction folder, the payload is
    /// copied to the target, and the mark is cleared last. stopBefore lets a test stop before a
    /// step as if the process were killed, leaving the transaction pending; beforeStep lets a
    /// test fail a step by throwing. Null means the plain behaviour.
    /// </summary>
    internal static KnotJournal Install(string payload, string target, List<string> copies, string backupRoot, string stateRoot,
        Func<string, bool> stopBefore, Action<string> beforeStep, Action<string> reportStatus)
    {
        target = Path.GetFullPath(target);
        KnotJournal journal = new KnotJournal { Id = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8), Target = target };
        string transaction = TransactionFolder(backupRoot, journal.Id);
        Directory.CreateDirectory(transaction);
        Directory.CreateDirectory(stateRoot);
        SaveJournal(transaction, journal);
        File.WriteAllText(PendingMark(stateRoot, journal.Id), transaction);

        List<string> sources = new List<string>();
        foreach (string copy in copies)
            if (!sources.Exists(s => Same(s, copy))) sources.Add(Path.GetFullPath(copy));
        // A folder already at the target is moved aside too, known copy or not, so the payload
        // never mixes with old files and a rollback can delete the target whole.
        if (Directory.Exists(target) && !sources.Exists(s => Same(s, target))) sources.Add(target);
        try
        {
            foreach (string source in sources)
            {
                if (Step("move", stopBefore, beforeStep)) return journal;
                if (reportStatus != null) reportStatus("正在备份旧插件：" + source);
                KnotMove move = new KnotMove { Version = ManifestValue(source, "ExtensionBundleVersion"), Source = source, Backup = Path.Combine(transaction, journal.Moves.Count + "-" + Path.GetFileName(source)) };
                // The move is journaled before it happens, so a recovery knows where to look.
                journal.Moves.Add(move);
                SaveJournal(transaction, journal);
                MoveFolder(move.Source, move.Backup);
            }
            if (Step("copy", stopBefore, beforeStep)) return journal;
            if (reportStatus != null) reportStatus("正在复制新版插件…");
            CopyVerified(payload, target);
            if (Step("register", stopBefore, beforeStep)) return journal;
            string root = Path.GetDirectoryName(target);
            List<string> roots = RegisteredRoots(stateRoot);
            if (!roots.Exists(r => Same(r, root))) File.AppendAllText(Path.Combine(stateRoot, RootsFile), root + Environment.NewLine);
        }
        catch (Exception exception)
        {
            string rollback = "";
            try { RollBack(journal); }
            catch (Exception rollbackException) { rollback = "\r\n回滚未完成，请从备份目录手动恢复：" + rollbackException.Message; }
            File.Delete(PendingMark(stateRoot, journal.Id));
            if (rollback.Length == 0) throw;
            throw new IOException(exception.Message + rollback, exception);
        }
        File.Delete(PendingMark(stateRoot, journal.Id));
        return journal;
    }

    private static bool Step(string name, Func<string, bool> stopBefore, Action<string> beforeStep)
    {
        if (stopBefore != null && stopBefore(name)) return true;
        if (beforeStep != null) beforeStep(name);
        return false;
    }

    internal static int RecoverPending(string backupRoot, string stateRoot)
    {
        if (!Directory.Exists(stateRoot)) return 0;
        int recovered = 0;
        foreach (string mark in Directory.GetFiles(stateRoot, "*.pending"))
        {
            string file = Path.Combine(TransactionFolder(backupRoot, Path.GetFileNameWithoutExtension(mark)), "journal.json");
            // The journal is written before the mark, so a mark without one moved nothing.
            if (File.Exists(file))
            {
                RollBack(LoadJournal(file));
                recovered++;
            }
            File.Delete(mark);
        }
        return recovered;
    }

    /// <summary>
    /// Undoes a transaction: each backup that was made goes back to its source, last move first,
    /// and a target that no unmade move still holds is the half-made install and goes.
    /// </summary>
    private static void RollBack(KnotJournal journal)
    {
        bool targetUntouched = false;
        for (int i = journal.Moves.Count - 1; i >= 0; i--)
        {
            KnotMove move = journal.Moves[i];
            if (!Directory.Exists(move.Backup)) { targetUntouched |= Same(move.Source, journal.Target); continue; }
            if (Directory.Exists(move.Source)) { NoLinks(move.Source); Directory.Delete(move.Source, true); }
            MoveFolder(move.Backup, move.Source);
        }
        if (!targetUntouched && !journal.Moves.Exists(m => Same(m.Source, journal.Target)) && Directory.Exists(journal.Target))
        {
            NoLinks(journal.Target);
            Directory.Delete(journal.Target, true);
        }
    }

    internal static void RestorePrevious(string target, string backupRoot, string stateRoot)
    {
        target = Path.GetFullPath(target);
        KnotMove newest = null;
        string newestId = null;
        if (Directory.Exists(backupRoot))
            foreach (string folder in Directory.GetDirectories(backupRoot, "TorsaNor-transaction-*"))
            {
                string file = Path.Combine(folder, "journal.json");
                if (!File.Exists(file)) continue;
                KnotJournal journal = LoadJournal(file);
                // Ids begin with their UTC time, so the larger id is the newer backup.
                foreach (KnotMove move in journal.Moves)
                    if (Same(move.Source, target) && KnownPlugin(move.Backup) && (newestId == null || string.CompareOrdinal(journal.Id, newestId) > 0))
                    {
                        newest = move;
                        newestId = journal.Id;
                    }
            }
        if (newest == null) throw new InvalidOperationException("没有找到可恢复的上一次版本：" + target);
        // The backup is copied, not moved, so no backup is lost; the current version is backed up
        // by a transaction of its own first.
        Install(newest.Backup, target, new List<string>(), backupRoot, stateRoot, null, null, null);
    }

    internal static void NoLinks(string folder)
    {
        DirectoryInfo root = new DirectoryInfo(folder);
        if ((root.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("目录是链接，已拒绝操作：" + root.FullName);
        foreach (FileSystemInfo entry in root.GetFileSystemInfos())
        {
            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("目录中包含链接，已拒绝操作：" + entry.FullName);
            if (entry is DirectoryInfo) NoLinks(entry.FullName);
        }
    }

    internal static bool Within(string path, string root)
    {
        string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string parent = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return full.Equals(parent, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    internal static void CopyVerified(string source, string destination)
    {
        NoLinks(source);
        Directory.CreateDirectory(destination);
        foreach (string file in Directory.GetFiles(source))
        {
            string copy = Path.Combine(destination, Path.GetFileName(file));
            File.Copy(file, copy, true);
            if (new FileInfo(file).Length != new FileInfo(copy).Length || Hash(file) != Hash(copy))
                throw new IOException("文件复制校验失败：" + copy);
        }
        foreach (string folder in Directory.GetDirectories(source))
            CopyVerified(folder, Path.Combine(destination, Path.GetFileName(folder)));
    }

    private static string Hash(string file)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream stream = File.OpenRead(file))
            return Convert.ToBase64String(sha.ComputeHash(stream));
    }

    /// <summary>
    /// A move that the file system refuses, as across volumes, becomes a verified copy under a
    /// temporary name, a rename, and then the delete of the source; so a backup that exists is
    /// always whole.
    /// </summary>
    private static void MoveFolder(string source, string destination)
    {
        try { Directory.Move(source, destination); }
        catch (IOException)
        {
            if (!Directory.Exists(source) || Directory.Exists(destination)) throw;
            string partial = destination + ".partial";
            if (Directory.Exists(partial)) Directory.Delete(partial, true);
            CopyVerified(source, partial);
            Directory.Move(partial, destination);
            Directory.Delete(source, true);
        }
    }

    private static bool Same(string a, string b)
    {
        return Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar).Equals(Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }

    private static string TransactionFolder(string backupRoot, string id)
    {
        return Path.Combine(backupRoot, "TorsaNor-transaction-" + id);
    }

    private static string PendingMark(string stateRoot, string id)
    {
        return Path.Combine(stateRoot, id + ".pending");
    }

    private static void SaveJournal(string transaction, KnotJournal journal)
    {
        using (FileStream stream = File.Create(Path.Combine(transaction, "journal.json")))
            new DataContractJsonSerializer(typeof(KnotJournal)).WriteObject(stream, journal);
    }

    private static KnotJournal LoadJournal(string file)
    {
        using (FileStream stream = File.OpenRead(file))
            return (KnotJournal)new DataContractJsonSerializer(typeof(KnotJournal)).ReadObject(stream);
    }
}
