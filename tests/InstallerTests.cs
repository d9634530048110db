using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test gets its own ApplicationData and LocalApplicationData (through the XDG variables
/// Mono reads) and its own custom Adobe\CEP\extensions root, so the program's own paths land in
/// a temporary folder.
/// </summary>
public sealed class InstallerTests : IDisposable
{
    private readonly string sandbox = Path.Combine(Path.GetTempPath(), "TorsaNorTest-" + Guid.NewGuid().ToString("N"));
    private readonly string root;
    private readonly string appData;

    public InstallerTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(sandbox, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(sandbox, "data"));
        appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        root = Path.Combine(sandbox, "Adobe", "CEP", "extensions");
        Directory.CreateDirectory(root);
    }

    public void Dispose()
    {
        try { Directory.Delete(sandbox, true); } catch { }
    }

    private static string Plugin(string folder, string version)
    {
        Directory.CreateDirectory(Path.Combine(folder, "CSXS"));
        File.WriteAllText(Path.Combine(folder, "CSXS", "manifest.xml"),
            "<ExtensionManifest ExtensionBundleId=\"com.belreno.ai-cmf-pantone\" ExtensionBundleVersion=\"" + version + "\"/>");
        return folder;
    }

    private static string VersionAt(string folder)
    {
        return Regex.Match(File.ReadAllText(Path.Combine(folder, "CSXS", "manifest.xml")), "ExtensionBundleVersion=\"([^\"]*)\"").Groups[1].Value;
    }

    private static string JournalPath(string summary)
    {
        return summary.Split(new[] { "恢复与事务日志：" }, StringSplitOptions.None)[1].Split('\r')[0];
    }

    private static string Text(Form form, string label)
    {
        return form.Controls.OfType<Label>().Select(l => l.Text).First(t => t.Contains(label));
    }

    [Fact]
    public void WizardShowsBundledVersionAndTheFolderThatTheInstallWrote()
    {
        using (InstallerWizard wizard = new InstallerWizard())
        {
            Assert.Equal("1.0.0", Installer.GetBundledVersion());
            Assert.Equal("新安装版本：v1.0.0", Text(wizard, "版本"));
            Assert.Contains("安装类型：首次安装", Text(wizard, "安装位置"));
        }
        Installer.Install(false, root, null);
        string target = Path.Combine(root, Installer.ExtensionFolder);
        using (InstallerWizard wizard = new InstallerWizard())
        {
            Assert.Contains("安装类型：升级安装", Text(wizard, "安装位置"));
            Assert.Contains("安装位置：" + target + "\r\n", Text(wizard, "安装位置"));
            Assert.Equal("当前版本：v1.0.0  →  更新到：v1.0.0", Text(wizard, "版本"));
        }
    }

    [Fact]
    public void FirstInstallIntoCustomRoot()
    {
        string summary = Installer.Install(false, root, null);
        string target = Path.Combine(root, Installer.ExtensionFolder);
        Assert.StartsWith("已完成首次安装。", summary);
        Assert.Equal("1.0.0", VersionAt(target));
        Assert.True(File.Exists(Path.Combine(target, "index.html")));
        Assert.Contains("已停用并备份 0 份旧插件", summary);
        string journal = JournalPath(summary);
        Assert.True(File.Exists(journal));
        Assert.Contains(root, InstallSafety.RegisteredRoots(InstallSafety.StateRoot));
    }

    [Fact]
    public void UpgradeBacksUpEveryKnownCopyAndNamesThem()
    {
        string target = Plugin(Path.Combine(root, Installer.ExtensionFolder), "0.9.0");
        string other = Plugin(Path.Combine(appData, "Adobe", "CEP", "extensions", "AI-CMF-Pantone-CEP"), "0.8.0");
        string summary = Installer.Install(false, root, null);
        Assert.StartsWith("已完成升级安装。", summary);
        Assert.Contains("当前版本：v0.9.0  →  更新到：v1.0.0", summary);
        Assert.Contains("已停用并备份 2 份旧插件", summary);
        Assert.Contains("来源：" + target, summary);
        Assert.Contains("来源：" + other, summary);
        Assert.False(Directory.Exists(other));
        Assert.Equal("1.0.0", VersionAt(target));
        string journal = File.ReadAllText(JournalPath(summary));
        Assert.Contains("0.9.0", journal);
        Assert.Contains("0.8.0", journal);
        string[] backups = Directory.GetDirectories(Directory.GetDirectories(Installer.BackupRoot, "TorsaNor-transaction-*").Single());
        Assert.Equal(new[] { "0.8.0", "0.9.0" }, backups.Select(VersionAt).OrderBy(v => v));
    }

    [Fact]
    public void PlayerDebugModeIsEnabledAndPutBackWhenTheInstallFails()
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Adobe\CSXS.9")) key.SetValue("PlayerDebugMode", "0");
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Adobe\CSXS.10")) key.DeleteValue("PlayerDebugMode", false);
        // A file where the backup folder belongs makes the transaction fail after the keys are set.
        Directory.CreateDirectory(Path.GetDirectoryName(Installer.BackupRoot));
        File.WriteAllText(Installer.BackupRoot, "");
        Assert.Throws<IOException>(() => Installer.Install(false, root, null));
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Adobe\CSXS.9")) Assert.Equal("0", key.GetValue("PlayerDebugMode"));
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Adobe\CSXS.10")) Assert.Null(key.GetValue("PlayerDebugMode"));
        Assert.False(Directory.Exists(Path.Combine(root, Installer.ExtensionFolder)));

        File.Delete(Installer.BackupRoot);
        Installer.Install(false, root, null);
        foreach (string version in new[] { "8", "9", "10", "11", "12" })
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Adobe\CSXS." + version))
                Assert.Equal("1", key.GetValue("PlayerDebugMode"));
    }

    [Fact]
    public void InstallIsRefusedWhileIllustratorRuns()
    {
        string fake = Path.Combine(sandbox, "Illustrator");
        File.Copy("/bin/sleep", fake);
        Process.Start("chmod", "+x " + fake).WaitForExit();
        using (Process illustrator = Process.Start(fake, "30"))
            try
            {
                Exception error = Assert.ThrowsAny<Exception>(() => Installer.Install(false, root, null));
                Assert.Equal("请保存工作并完全退出 Illustrator 后安装。", error.Message);
                Assert.False(Directory.Exists(Path.Combine(root, Installer.ExtensionFolder)));
            }
            finally { illustrator.Kill(); }
    }

    [Fact]
    public void IllustratorSettingsAreBackedUp()
    {
        string settings = Path.Combine(appData, "Adobe", "Adobe Illustrator 27 Settings", "en_US");
        Directory.CreateDirectory(settings);
        File.WriteAllText(Path.Combine(settings, "Adobe Illustrator Prefs"), "prefs");
        string summary = Installer.Install(true, root, null);
        Assert.Contains("成功备份 1/1 个版本设置目录", summary);
        string backups = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorsaNor", "SettingsBackup");
        string copy = Path.Combine(Directory.GetDirectories(backups).Single(), "Adobe Illustrator 27 Settings", "en_US", "Adobe Illustrator Prefs");
        Assert.Equal("prefs", File.ReadAllText(copy));
    }

    [Fact]
    public void InterruptedOrFailedTransactionPutsTheOldVersionBack()
    {
        string payload = Plugin(Path.Combine(sandbox, "payload"), "2.0.0");
        string target = Plugin(Path.Combine(root, Installer.ExtensionFolder), "1.0.0");
        string backupRoot = Path.Combine(sandbox, "backups"), stateRoot = Path.Combine(sandbox, "state");

        // Killed before the root is registered: the new version is in place, the transaction pending.
        InstallSafety.Install(payload, target, new List<string>(), backupRoot, stateRoot, step => step == "register", null, null);
        Assert.Equal("2.0.0", VersionAt(target));
        Assert.Equal(1, InstallSafety.RecoverPending(backupRoot, stateRoot));
        Assert.Equal("1.0.0", VersionAt(target));
        Assert.Equal(0, InstallSafety.RecoverPending(backupRoot, stateRoot));

        // A step that fails: the error reaches the caller after the rollback.
        InvalidOperationException failure = new InvalidOperationException("copy failed");
        Exception error = Assert.Throws<InvalidOperationException>(() => InstallSafety.Install(payload, target, new List<string>(), backupRoot, stateRoot,
            null, step => { if (step == "register") throw failure; }, null));
        Assert.Same(failure, error);
        Assert.Equal("1.0.0", VersionAt(target));
        Assert.Empty(Directory.GetFiles(stateRoot, "*.pending"));
        Assert.Empty(InstallSafety.RegisteredRoots(stateRoot));
    }

    [Fact]
    public void RestorePreviousBringsBackTheNewestBackupAndRefusesWithoutOne()
    {
        string target = Path.Combine(root, Installer.ExtensionFolder);
        Exception none = Assert.Throws<InvalidOperationException>(() => InstallSafety.RestorePrevious(target, Installer.BackupRoot, InstallSafety.StateRoot));
        Assert.StartsWith("没有找到可恢复的上一次版本", none.Message);

        Plugin(target, "0.9.0");
        Installer.Install(false, root, null);
        InstallSafety.RestorePrevious(target, Installer.BackupRoot, InstallSafety.StateRoot);
        Assert.Equal("0.9.0", VersionAt(target));
        // The restore backed up 1.0.0 in a transaction of its own, so it can be brought back too.
        InstallSafety.RestorePrevious(target, Installer.BackupRoot, InstallSafety.StateRoot);
        Assert.Equal("1.0.0", VersionAt(target));
        Assert.Equal(3, Directory.GetDirectories(Installer.BackupRoot, "TorsaNor-transaction-*").Length);
    }

    [Fact]
    public void PathsThatEscapeTheFolderAndLinksAreRefused()
    {
        string destination = Path.Combine(sandbox, "extract");
        Assert.False(InstallSafety.Within(Path.Combine(destination, "..", "evil.txt"), destination));
        Assert.False(InstallSafety.Within(destination + "-sibling", destination));
        Assert.True(InstallSafety.Within(Path.Combine(destination, "CSXS", "manifest.xml"), destination));

        string payload = Plugin(Path.Combine(sandbox, "payload"), "2.0.0");
        string outside = Path.Combine(sandbox, "outside");
        Directory.CreateDirectory(outside);
        File.WriteAllText(Path.Combine(outside, "keep.txt"), "keep");
        Process.Start("ln", "-s " + outside + " " + Path.Combine(payload, "linked")).WaitForExit();
        Assert.Throws<IOException>(() => InstallSafety.ValidatePayload(payload));
        Assert.Throws<IOException>(() => InstallSafety.CopyVerified(payload, Path.Combine(sandbox, "copy")));
        Assert.True(File.Exists(Path.Combine(outside, "keep.txt")));

        Directory.CreateDirectory(Path.Combine(sandbox, "nomanifest"));
        Assert.Throws<InvalidOperationException>(() => InstallSafety.ValidatePayload(Path.Combine(sandbox, "nomanifest")));
    }

    [Fact]
    public void FindCopiesListsEachKnownCopyOnce()
    {
        string copy = Plugin(Path.Combine(root, "com.belreno.ai-cmf-pantone"), "0.7.0");
        Directory.CreateDirectory(Path.Combine(root, Installer.ExtensionFolder));
        List<string> found = InstallSafety.FindCopies(new List<string> { root, root + Path.DirectorySeparatorChar, Path.Combine(sandbox, "missing") });
        Assert.Equal(new[] { copy }, found);
    }
}
