/*
 * Installs a CEP extension bundle, embedded as a zip resource, into an Adobe CEP extensions folder
 * through a Windows Forms wizard started in Main. Install runs fixed steps in order: refuse while
 * an Illustrator process runs, unpack the payload to a fresh temp folder, validate it, build an
 * InstallPlan, recover any pending transaction, optionally copy Illustrator settings, set
 * PlayerDebugMode for each CSXS version while journaling earlier values under StateKey, and then
 * pass the placement of the new copy and the moving of old copies to InstallSafety.Install. On
 * failure the captured debug values are written back and the error is rethrown as an IOException.
 * The temp folder is removed whether the install succeeds or fails. Versions come from the
 * ExtensionBundleVersion attribute of CSXS/manifest.xml, both in the embedded zip and in installed
 * folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Installer
{
    /// <summary>
    /// Folder name the new copy always gets under the target root; IsKnownPluginFolder also accepts
    /// it as an existing copy.
    /// </summary>
    internal const string ExtensionFolder = "TorsaNor-CEP";
    /// <summary>
    /// Manifest resource holding the payload zip; GetBundledVersion and ExtractPayload both throw
    /// when it cannot be opened.
    /// </summary>
    private const string ResourceName = "TorsaNorPayload.zip";
    /// <summary>
    /// HKCU key under which the per-version debug journal (CepDebug\CSXS.&lt;n&gt;) is kept and
    /// from which the flat legacy values are migrated.
    /// </summary>
    private const string StateKey = @"Software\TorsaNor\PANTONE Smart Color";
    /// <summary>
    /// CSXS major versions whose PlayerDebugMode is captured, forced and restored; each maps to
    /// HKCU Software\Adobe\CSXS.&lt;n&gt;.
    /// </summary>
    private static readonly string[] CepVersions = new string[] { "8", "9", "10", "11", "12" };
    /// <summary>
    /// WinForms requires a single-threaded apartment for its message loop and common dialogs.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new InstallerWizard());
    }

    /// <summary>
    /// Reads the bundle version straight from the embedded zip without unpacking it. Entry paths
    /// are normalised to forward slashes and compared case-insensitively, so "CSXS\manifest.xml"
    /// also matches. The first matching manifest that contains the attribute wins. If none does,
    /// the loop ends and the second exception is thrown instead of the missing-resource one.
    /// </summary>
    internal static string GetBundledVersion()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        using (Stream zipStream = assembly.GetManifestResourceStream(ResourceName))
        {
            if (zipStream == null) throw new InvalidOperationException("安装包缺少版本信息，请重新下载安装包。");
            using (ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (!entry.FullName.Replace('\\', '/').Equals("CSXS/manifest.xml", StringComparison.OrdinalIgnoreCase)) continue;
                    using (StreamReader reader = new StreamReader(entry.Open()))
                    {
                        // Takes the first match anywhere in the text; for
                        // ExtensionBundleVersion="2.3.1" the result is "2.3.1".
                        Match match = Regex.Match(reader.ReadToEnd(), "ExtensionBundleVersion=\"([^\"]+)\"");
                        if (match.Success) return match.Groups[1].Value;
                    }
                }
            }
        }
        throw new InvalidOperationException("安装包版本信息无效，请重新下载安装包。");
    }

    /// <summary>
    /// Example: an upgrade with PreviousVersion "1.0" and target "2.0" gives current v1.0 → v2.0.
    /// An upgrade whose old version was unreadable shows the unrecognised label. A fresh install
    /// shows only the target.
    /// </summary>
    internal static string FormatVersionSummary(InstallPlan plan, string targetVersion)
    {
        return plan.IsUpgrade
            ? "当前版本：" + (string.IsNullOrEmpty(plan.PreviousVersion) ? "未识别" : "v" + plan.PreviousVersion) + "  →  更新到：v" + targetVersion
            : "新安装版本：v" + targetVersion;
    }

    /// <summary>
    /// Plain mutable result of DetectInstallPlan, read by Install and the wizard.
    /// </summary>
    internal sealed class InstallPlan
    {
        /// <summary>
        /// Extensions root, not the plugin folder itself; ExtensionFolder is appended to it when
        /// installing.
        /// </summary>
        internal string TargetRoot;
        internal string IllustratorSummary;
        /// <summary>
        /// Stays null when no existing copy has a readable version.
        /// </summary>
        internal string PreviousVersion;
        /// <summary>
        /// True when any known copy exists, even under another folder name or in another root.
        /// </summary>
        internal bool IsUpgrade;
    }

    /// <summary>
    /// A custom root must pass ValidateExtensionRoot, which throws otherwise. Without one, the
    /// target is the common CEP folder under Program Files (x86). When that holds no
    /// ExtensionFolder but other copies exist, the target moves to the parent of the first copy
    /// found, so the upgrade lands beside it. A copy already at the target is moved to the front,
    /// so its version is preferred for PreviousVersion.
    /// </summary>
    internal static InstallPlan DetectInstallPlan(string customExtensionRoot)
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string defaultRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Common Files", "Adobe", "CEP", "extensions");
        InstallPlan plan = new InstallPlan();
        plan.TargetRoot = string.IsNullOrEmpty(customExtensionRoot) ? defaultRoot : ValidateExtensionRoot(customExtensionRoot);
        List<string> illustratorInstalls = FindIllustratorInstalls();
        plan.IllustratorSummary = illustratorInstalls.Count == 0
            ? "未自动发现 Illustrator 安装（仍可安装到 Adobe CEP 公共目录）"
            : string.Join("、", illustratorInstalls.ToArray());

        List<string> existingCopies = FindKnownPluginCopies(appData);
        // Example: no custom root, nothing under Program Files (x86), and a copy at
        // %APPDATA%\Adobe\CEP\extensions\AI-CMF-Pantone-CEP give TargetRoot
        // %APPDATA%\Adobe\CEP\extensions.
        if (string.IsNullOrEmpty(customExtensionRoot) && !Directory.Exists(Path.Combine(plan.TargetRoot, ExtensionFolder)) && existingCopies.Count > 0)
            plan.TargetRoot = Path.GetDirectoryName(existingCopies[0]);

        string targetPlugin = Path.Combine(plan.TargetRoot, ExtensionFolder);
        if (Directory.Exists(targetPlugin))
        {
            // Removes case-insensitive duplicates first, so the target is listed once after the
            // insert.
            existingCopies.RemoveAll(delegate(string p) { return p.Equals(targetPlugin, StringComparison.OrdinalIgnoreCase); });
            existingCopies.Insert(0, targetPlugin);
        }

        plan.IsUpgrade = existingCopies.Count > 0;
        // Copies are read in order, and copies without a readable version are skipped; the first
        // non-empty version stops the loop.
        foreach (string folder in existingCopies)
        {
            string version = ReadExtensionVersion(folder);
            if (!string.IsNullOrEmpty(version))
            {
                plan.PreviousVersion = version;
                break;
            }
        }
        return plan;
    }

    /// <summary>
    /// Accepts only an existing folder named extensions whose parent is CEP and whose grandparent
    /// is Adobe, all case-insensitive, and returns its normalised full path. Trailing separators
    /// are trimmed first so DirectoryInfo.Name is the last segment rather than empty. Example:
    /// "D:\Adobe\CEP\extensions\" returns "D:\Adobe\CEP\extensions", while a Support Files folder
    /// throws with the chosen path in the message.
    /// </summary>
    internal static string ValidateExtensionRoot(string path)
    {
        string full = Path.GetFullPath(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        DirectoryInfo info = new DirectoryInfo(full);
        if (!info.Exists || !info.Name.Equals("extensions", StringComparison.OrdinalIgnoreCase)
            || info.Parent == null || !info.Parent.Name.Equals("CEP", StringComparison.OrdinalIgnoreCase)
            || info.Parent.Parent == null || !info.Parent.Parent.Name.Equals("Adobe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("请选择 Adobe\\CEP\\extensions 文件夹；不要选择 Illustrator.exe 或 Support Files 文件夹。当前选择：\r\n" + full);
        return info.FullName;
    }

    /// <summary>
    /// Collects display rows from two sources: uninstall entries in both the 64- and 32-bit
    /// registry views, and "Adobe Illustrator *" folders under both Program Files roots. Either
    /// source counts only when Illustrator.exe exists under Support Files\Contents\Windows. The two
    /// sources format rows differently ("Illustrator &lt;DisplayVersion&gt;" against the folder
    /// name), so one install may show up twice.
    /// </summary>
    private static List<string> FindIllustratorInstalls()
    {
        List<string> installs = new List<string>();
        RegistryView[] views = new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 };
        foreach (RegistryView view in views)
        {
            try
            {
                using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey uninstall = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                    if (uninstall != null) foreach (string name in uninstall.GetSubKeyNames())
                        using (RegistryKey key = uninstall.OpenSubKey(name))
                        {
                            // A subkey that cannot be opened yields null, which Convert turns into
                            // an empty string, and the entry is skipped.
                            string display = Convert.ToString(key == null ? null : key.GetValue("DisplayName"));
                            if (string.IsNullOrEmpty(display) || display.IndexOf("Adobe Illustrator", StringComparison.OrdinalIgnoreCase) < 0) continue;
                            string location = Convert.ToString(key.GetValue("InstallLocation"));
                            string version = Convert.ToString(key.GetValue("DisplayVersion"));
                            if (!string.IsNullOrEmpty(location) && File.Exists(Path.Combine(location, "Support Files", "Contents", "Windows", "Illustrator.exe")))
                                AddUnique(installs, "Illustrator " + version + " 已安装");
                        }
            }
            catch { }
        }
        // In a 32-bit process both folders can resolve to the same path; AddUnique keeps the rows
        // unique.
        string[] roots = new string[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) };
        foreach (string root in roots)
        {
            string adobeRoot = Path.Combine(root, "Adobe");
            if (!Directory.Exists(adobeRoot)) continue;
            foreach (string install in Directory.GetDirectories(adobeRoot, "Adobe Illustrator *"))
                if (File.Exists(Path.Combine(install, "Support Files", "Contents", "Windows", "Illustrator.exe")))
                    AddUnique(installs, Path.GetFileName(install) + " 已安装");
        }
        return installs;
    }

    /// <summary>
    /// Linear, case-insensitive duplicate check, used for both display rows and folder paths.
    /// </summary>
    private static void AddUnique(List<string> rows, string value)
    {
        foreach (string row in rows) if (row.Equals(value, StringComparison.OrdinalIgnoreCase)) return;
        rows.Add(value);
    }

    /// <summary>
    /// Scans the three standard CEP roots and then the roots returned by
    /// InstallSafety.RegisteredRoots, in that order, and DetectInstallPlan relies on that order
    /// when it takes the first copy. A folder is kept only if its name passes IsKnownPluginFolder
    /// and InstallSafety.KnownPlugin accepts it.
    /// </summary>
    private static List<string> FindKnownPluginCopies(string appData)
    {
        List<string> found = new List<string>();
        List<string> roots = new List<string>();
        roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Common Files", "Adobe", "CEP", "extensions"));
        roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Common Files", "Adobe", "CEP", "extensions"));
        roots.Add(Path.Combine(appData, "Adobe", "CEP", "extensions"));
        roots.AddRange(InstallSafety.RegisteredRoots(InstallSafety.StateRoot));
        foreach (string root in roots)
        {
            if (!Directory.Exists(root)) continue;
            foreach (string folder in Directory.GetDirectories(root))
            {
                string name = Path.GetFileName(folder);
                if (IsKnownPluginFolder(name) && InstallSafety.KnownPlugin(folder)) AddUnique(found, folder);
            }
        }
        return found;
    }

    /// <summary>
    /// Matches the current name, versioned variants and older names, each exactly or by prefix,
    /// case-insensitively. Example: "TorsaNor-CEP-v1.2" matches by prefix, but "TorsaNor-CEP-old"
    /// does not.
    /// </summary>
    private static bool IsKnownPluginFolder(string name)
    {
        return name.Equals(ExtensionFolder, StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("TorsaNor-CEP-v", StringComparison.OrdinalIgnoreCase)
            || name.Equals("AI-CMF-Pantone-CEP", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("AI-CMF-Pantone-CEP-v", StringComparison.OrdinalIgnoreCase)
            || name.Equals("com.belreno.ai-cmf-pantone", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("com.belreno.ai-cmf-pantone-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns "" for a missing or unreadable manifest or a missing attribute; callers treat "" as
    /// an unknown version. Install also calls it on the unpacked temp payload.
    /// </summary>
    private static string ReadExtensionVersion(string folder)
    {
        try
        {
            string manifest = File.ReadAllText(Path.Combine(folder, "CSXS", "manifest.xml"));
            Match match = Regex.Match(manifest, "ExtensionBundleVersion=\"([^\"]+)\"");
            return match.Success ? match.Groups[1].Value : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Roaming-AppData folder passed to InstallSafety for moved-aside copies and the transaction
    /// journal; it is rebuilt on each read.
    /// </summary>
    internal static string BackupRoot
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Adobe", "CEP", "disabled-extensions"); }
    }

    /// <summary>
    /// Runs the whole install and returns a multi-line summary. reportStatus may be null. Any
    /// failure comes back as an IOException carrying the original message and inner exception.
    /// </summary>
    internal static string Install(bool backupSettings, string customExtensionRoot, Action<string> reportStatus)
    {
        if (reportStatus != null) reportStatus("正在检查 Illustrator 是否已退出…");
        // Checked by process name only, before anything is unpacked or changed.
        if (Process.GetProcessesByName("Illustrator").Length > 0)
            throw new InvalidOperationException("请保存工作并完全退出 Illustrator 后安装。");

        // The GUID in "N" format makes the temp folder unique for each run.
        string temp = Path.Combine(Path.GetTempPath(), "TorsaNor-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        // Stays null until CaptureCepDebug has run, so failures before that point skip the
        // registry rollback.
        List<CepDebugSnapshot> previousDebug = null;
        try
        {
            ExtractPayload(temp, reportStatus);
            if (reportStatus != null) reportStatus("正在校验安装文件完整性…");
            InstallSafety.ValidatePayload(temp);
            if (reportStatus != null) reportStatus("正在识别安装位置和已有版本…");
            InstallPlan plan = DetectInstallPlan(customExtensionRoot);
            if (reportStatus != null) reportStatus("正在恢复上次未完成的安装事务…");
            // Uses the same BackupRoot and StateRoot that InstallSafety.Install receives below.
            InstallSafety.RecoverPending(BackupRoot, InstallSafety.StateRoot);
            string settingsBackup = backupSettings
                ? BackupIllustratorSettings(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), reportStatus)
                : "未备份 Illustrator 设置";
            if (reportStatus != null) reportStatus("正在保存并启用 Illustrator 扩展配置…");
            // The snapshot is taken immediately before debug mode is forced, so a rollback
            // restores exactly what this run found.
            previousDebug = CaptureCepDebug();
            RememberAndEnableCepDebugMode();
            // The same standard roots as FindKnownPluginCopies, plus the chosen TargetRoot
            // (possibly custom) and the registered roots; a path may occur more than once.
            List<string> extensionRoots = new List<string>();
            extensionRoots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Common Files", "Adobe", "CEP", "extensions"));
            extensionRoots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Common Files", "Adobe", "CEP", "extensions"));
            extensionRoots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Adobe", "CEP", "extensions"));
            extensionRoots.Add(plan.TargetRoot);
            extensionRoots.AddRange(InstallSafety.RegisteredRoots(InstallSafety.StateRoot));
            if (reportStatus != null) reportStatus("正在安装插件并备份旧版本…");
            // The target folder is always named ExtensionFolder. Older copies under other known
            // names are found through the extension roots, and the move records in the result list
            // them.
            KnotJournal stored = InstallSafety.Install(temp, Path.Combine(plan.TargetRoot, ExtensionFolder),
                InstallSafety.FindCopies(extensionRoots), BackupRoot, InstallSafety.StateRoot, null, null, reportStatus);

            // One block per old copy moved aside, giving its version, source and backup path.
            List<string> backupNames = new List<string>();
            foreach (KnotMove move in stored.Moves)
                backupNames.Add("v" + move.Version + "\r\n来源：" + move.Source + "\r\n备份：" + move.Backup);
            // The new version is read from the unpacked temp manifest; if it is unreadable the
            // summary shows a bare "v".
            return "已完成" + (plan.IsUpgrade ? "升级安装" : "首次安装") + "。\r\n\r\n"
                + FormatVersionSummary(plan, ReadExtensionVersion(temp)) + "\r\n"
                + "安装到：" + stored.Target + "\r\n\r\n"
                + "已停用并备份 " + stored.Moves.Count + " 份旧插件，仅新版启用。\r\n" + string.Join("\r\n\r\n", backupNames.ToArray())
                + "\r\n\r\n恢复与事务日志：" + Path.Combine(BackupRoot, "TorsaNor-transaction-" + stored.Id, "journal.json")
                + "\r\n\r\nIllustrator 设置备份：" + settingsBackup;
        }
        catch (Exception exception)
        {
            // A rollback failure is appended to the original message rather than replacing it.
            string debugRollback = "";
            try { if (previousDebug != null) RestoreCepDebug(previousDebug); }
            catch (Exception restoreException) { debugRollback = "\r\n调试配置恢复未完成：" + restoreException.Message; }
            throw new IOException(exception.Message + debugRollback, exception);
        }
        finally
        {
            // InstallSafety.NoLinks runs before the recursive delete. Errors are swallowed so
            // cleanup never hides the result or the original exception.
            try { if (Directory.Exists(temp)) { InstallSafety.NoLinks(temp); Directory.Delete(temp, true); } }
            catch { }
        }
    }

    /// <summary>
    /// PlayerDebugMode for one CSXS version as found before this run, with its raw value and kind.
    /// It also records whether a journal subkey already existed.
    /// </summary>
    private sealed class CepDebugSnapshot
    {
        internal string Version;
        internal object Value;
        internal RegistryValueKind Kind;
        internal bool Existed;
        /// <summary>
        /// Lets RestoreCepDebug delete only the journal subkeys that this run created.
        /// </summary>
        internal bool MetadataExisted;
    }

    /// <summary>
    /// Read-only pass over every CepVersions entry. A missing key or value is recorded with Existed
    /// false and a placeholder String kind.
    /// </summary>
    private static List<CepDebugSnapshot> CaptureCepDebug()
    {
        List<CepDebugSnapshot> rows = new List<CepDebugSnapshot>();
        foreach (string version in CepVersions)
        {
            using (RegistryKey cep = Registry.CurrentUser.OpenSubKey(@"Software\Adobe\CSXS." + version))
            using (RegistryKey journal = Registry.CurrentUser.OpenSubKey(StateKey + @"\CepDebug\CSXS." + version))
            {
                object value = cep == null ? null : cep.GetValue("PlayerDebugMode");
                rows.Add(new CepDebugSnapshot { Version = version, Value = value, Existed = value != null, Kind = value == null ? RegistryValueKind.String : cep.GetValueKind("PlayerDebugMode"), MetadataExisted = journal != null });
            }
        }
        return rows;
    }

    /// <summary>
    /// Puts each value back with its original kind, or deletes it without throwing when it did not
    /// exist. CreateSubKey may leave an empty CSXS key behind. A journal subkey is removed only if
    /// this run created it, so a journal from an earlier run, holding the true original, survives.
    /// </summary>
    private static void RestoreCepDebug(List<CepDebugSnapshot> rows)
    {
        foreach (CepDebugSnapshot row in rows)
        {
            using (RegistryKey cep = Registry.CurrentUser.CreateSubKey(@"Software\Adobe\CSXS." + row.Version))
            {
                if (row.Existed) cep.SetValue("PlayerDebugMode", row.Value, row.Kind);
                else cep.DeleteValue("PlayerDebugMode", false);
            }
            if (!row.MetadataExisted)
                using (RegistryKey journal = Registry.CurrentUser.OpenSubKey(StateKey + @"\CepDebug", true))
                    if (journal != null) journal.DeleteSubKeyTree("CSXS." + row.Version, false);
        }
    }

    /// <summary>
    /// Records each version's original value once and then forces PlayerDebugMode to "1". The
    /// "Saved" marker makes the journal write-once, so a repeat install does not overwrite the
    /// first original with "1". The original is stored as a string and its kind is lost.
    /// </summary>
    private static void RememberAndEnableCepDebugMode()
    {
        // Migration runs first so that a legacy record claims the CSXS.12 slot before the loop
        // would save the current value there.
        MigrateLegacyDebugState();
        using (RegistryKey journal = Registry.CurrentUser.CreateSubKey(StateKey + @"\CepDebug"))
            foreach (string version in CepVersions)
            {
                string cepName = "CSXS." + version;
                using (RegistryKey cep = Registry.CurrentUser.CreateSubKey(@"Software\Adobe\" + cepName))
                using (RegistryKey saved = journal.CreateSubKey(cepName))
                {
                    if (saved.GetValue("Saved") == null)
                    {
                        object value = cep.GetValue("PlayerDebugMode");
                        saved.SetValue("Saved", "1");
                        saved.SetValue("Existed", value == null ? "0" : "1");
                        if (value != null) saved.SetValue("Original", value.ToString());
                    }
                    cep.SetValue("PlayerDebugMode", "1", RegistryValueKind.String);
                }
            }
    }

    /// <summary>
    /// Copies the flat legacy values into the per-version journal, and only as CSXS.12, unless that
    /// slot is already saved. The legacy values are left in place.
    /// </summary>
    private static void MigrateLegacyDebugState()
    {
        using (RegistryKey old = Registry.CurrentUser.OpenSubKey(StateKey))
        {
            if (old == null || old.GetValue("DebugStateSaved") == null) return;
            using (RegistryKey journal = Registry.CurrentUser.CreateSubKey(StateKey + @"\CepDebug\CSXS.12"))
                if (journal.GetValue("Saved") == null)
                {
                    journal.SetValue("Saved", "1");
                    // A missing DebugValueExisted is recorded as "0".
                    journal.SetValue("Existed", Convert.ToString(old.GetValue("DebugValueExisted") ?? "0"));
                    object value = old.GetValue("DebugOriginalValue");
                    if (value != null) journal.SetValue("Original", value.ToString());
                }
        }
    }

    /// <summary>
    /// Copies each "Adobe Illustrator * Settings" folder from roaming AppData into a new folder
    /// under LocalAppData\TorsaNor\SettingsBackup. Failures are caught per folder and reported in
    /// the text instead of thrown. Example: if 2 of 3 folders copy, the result is the path with
    /// "2/3" and the failed name with its reason. If all 3 fail, only the failure list is returned.
    /// </summary>
    private static string BackupIllustratorSettings(string appData, Action<string> reportStatus)
    {
        string adobeRoot = Path.Combine(appData, "Adobe");
        if (!Directory.Exists(adobeRoot)) return "未发现 Illustrator 设置目录";
        string[] sources = Directory.GetDirectories(adobeRoot, "Adobe Illustrator * Settings");
        if (sources.Length == 0) return "未发现 Illustrator 设置目录";
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // A local timestamp plus 8 GUID hex characters keeps runs in the same second apart.
        string backup = Path.Combine(localAppData, "TorsaNor", "SettingsBackup", DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        int copied = 0;
        List<string> failures = new List<string>();
        foreach (string source in sources)
        {
            try { if (reportStatus != null) reportStatus("正在备份 Illustrator 设置：" + Path.GetFileName(source)); CopyDirectory(source, Path.Combine(backup, Path.GetFileName(source))); copied++; }
            catch (Exception exception) { failures.Add(Path.GetFileName(source) + "（" + exception.Message + "）"); }
        }
        if (copied == 0 && failures.Count > 0) return "未能备份 Illustrator 设置；插件仍可正常安装。失败项目：" + string.Join("；", failures.ToArray());
        return backup + "（成功备份 " + copied + "/" + sources.Length + " 个版本设置目录"
            + (failures.Count > 0 ? "；未完成：" + string.Join("；", failures.ToArray()) : "") + "）";
    }

    /// <summary>
    /// Unpacks every entry under destination and checks each resolved path with
    /// InstallSafety.Within before writing, so an entry such as "../x" throws. Entries with an
    /// empty Name are directories. Existing files are overwritten.
    /// </summary>
    private static void ExtractPayload(string destination, Action<string> reportStatus)
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        using (Stream zipStream = assembly.GetManifestResourceStream(ResourceName))
        {
            if (zipStream == null) throw new InvalidOperationException("内嵌安装文件缺失。");
            using (ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
            {
                int entryNumber = 0;
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    entryNumber++;
                    // Reports the first entry, every 8th entry and the last one; for 20 entries
                    // that is 1, 8, 16 and 20.
                    if (reportStatus != null && (entryNumber == 1 || entryNumber % 8 == 0 || entryNumber == archive.Entries.Count))
                        reportStatus("正在解压安装文件（" + entryNumber + "/" + archive.Entries.Count + "）…");
                    string target = Path.GetFullPath(Path.Combine(destination, entry.FullName));
                    if (!InstallSafety.Within(target, destination))
                        throw new InvalidOperationException("安装包路径无效。");
                    if (string.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(target);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        using (Stream source = entry.Open())
                        using (FileStream output = new FileStream(target, FileMode.Create, FileAccess.Write))
                            source.CopyTo(output);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Delegates to InstallSafety.CopyVerified; BackupIllustratorSettings uses it for each settings
    /// folder.
    /// </summary>
    internal static void CopyDirectory(string source, string destination)
    {
        InstallSafety.CopyVerified(source, destination);
    }
}
