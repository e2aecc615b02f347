using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class InstallerTests
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GarneZo";

    static List<int> Install(bool startup)
    {
        List<int> reports = new List<int>();
        Setup.Call(Setup.Installer, "Install", startup, (Action<int>)reports.Add, (Action<string>)delegate(string text) { });
        return reports;
    }

    static object RunValue()
    {
        using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
            return run == null ? null : run.GetValue("GarneZo");
    }

    [Fact]
    public void InstallPlacesTheAppAndRegistersIt()
    {
        string root = Setup.NewRoot();
        List<int> reports = Install(true);

        foreach (string file in new[] { "GarneZo.exe", "GarneZoService.exe", "Uninstall.exe", "GarneZo.ico" })
            Assert.True(File.Exists(Path.Combine(root, file)), file);
        using (RegistryKey uninstall = Registry.CurrentUser.OpenSubKey(UninstallKey))
            Assert.Equal("\"" + Path.Combine(root, "Uninstall.exe") + "\" --uninstall", uninstall.GetValue("UninstallString"));
        Assert.Equal("\"" + Path.Combine(root, "GarneZo.exe") + "\" --background", RunValue());
        Assert.Empty(Directory.GetDirectories(Path.GetDirectoryName(root), "GarneZo.stage-*"));
        Assert.Equal(100, reports[reports.Count - 1]);
    }

    [Fact]
    public void UpdateReplacesTheTreeRemovesTheRunValueAndLeftovers()
    {
        string root = Setup.NewRoot();
        Install(true);
        File.WriteAllText(Path.Combine(root, "old.txt"), "old");
        string leftover = root + ".previous-leftover";
        Directory.CreateDirectory(leftover);
        File.WriteAllText(Path.Combine(leftover, "GarneZo.exe"), "old");

        Install(false);

        Assert.False(File.Exists(Path.Combine(root, "old.txt")));
        Assert.True(File.Exists(Path.Combine(root, "GarneZo.exe")));
        Assert.Null(RunValue());
        Assert.False(Directory.Exists(leftover));
    }

    [Fact]
    public void FailedInstallShowsTheErrorInTheWindow()
    {
        string parent = Path.GetDirectoryName(Setup.NewRoot());
        string file = Path.Combine(parent, "plain-file");
        File.WriteAllText(file, "");
        Setup.SetRoot(Path.Combine(file, "GarneZo"));

        using (Form window = (Form)Activator.CreateInstance(Setup.Installer, true))
        {
            Func<string, object> field = delegate(string name)
            {
                return Setup.Installer.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(window);
            };
            Setup.Installer.GetMethod("Run", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(window, null);
            DateTime deadline = DateTime.Now.AddSeconds(20);
            while (field("stage").ToString() != "Failed" && DateTime.Now < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.Equal("Failed", field("stage").ToString());
            Assert.NotEqual("", field("failure"));
            Assert.Equal("No se pudo instalar.", field("status"));
        }
    }

    [Fact]
    public void VerifyAndPreviewRunFromTheCommandLine()
    {
        string png = Path.Combine(Setup.Home, "preview.png");
        using (Process verify = Setup.Start(Setup.Exe, "--verify", Setup.Home))
        using (Process bare = Setup.Start(Path.Combine(Setup.Repo, "out", "Uninstall.exe"), "--verify", Setup.Home))
        using (Process preview = Setup.Start(Setup.Exe, "--preview \"" + png + "\"", Setup.Home))
        {
            Assert.True(verify.WaitForExit(60000) && bare.WaitForExit(60000) && preview.WaitForExit(60000));
            Assert.Equal(0, verify.ExitCode);
            // A build with neither payload nor release file cannot open one.
            Assert.Equal(3, bare.ExitCode);
            Assert.Equal(0, preview.ExitCode);
        }
        using (Bitmap image = new Bitmap(png))
            Assert.Equal(new Size(560, 400), image.Size);
    }

    [Fact]
    public void UninstallCleanRemovesTreeRunValueAndUninstallKey()
    {
        string home = Setup.Home;
        string root = Path.Combine(home, ".local", "share", "Programs", "GarneZo");
        Setup.SetRoot(root);
        string registry = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion");
        Install(true);
        Assert.Contains("GarneZo", File.ReadAllText(Path.Combine(registry, "run", "values.xml")));

        // Mono keeps its registry as files under HOME; the child's last message box waits for a
        // click, so the child is ended once all is gone.
        using (Process clean = Setup.Start(Path.Combine(root, "Uninstall.exe"), "--uninstall-clean", home))
        {
            Func<bool> gone = delegate
            {
                return !Directory.Exists(root) && !Directory.Exists(Path.Combine(registry, "uninstall", "garnezo"))
                       && !File.ReadAllText(Path.Combine(registry, "run", "values.xml")).Contains("GarneZo");
            };
            DateTime deadline = DateTime.Now.AddSeconds(60);
            while (!gone() && !clean.HasExited && DateTime.Now < deadline) Thread.Sleep(200);
            Thread.Sleep(200);
            bool done = gone();
            if (!clean.HasExited) clean.Kill();
            Assert.True(done);
        }
    }

    [Fact]
    public void DeleteInstallTreeRefusesAnyOtherPath()
    {
        string root = Setup.NewRoot();
        string other = Path.Combine(Path.GetDirectoryName(root), "Other");
        string nested = Path.Combine(root + ".stage-x", "inner");
        Directory.CreateDirectory(other);
        Directory.CreateDirectory(nested);

        Assert.Equal("Ruta de instalación inválida.",
                     Assert.ThrowsAny<Exception>(delegate { Setup.Call(Setup.Installer, "DeleteInstallTree", other); }).Message);
        Assert.Equal("Ruta fuera de la instalación.",
                     Assert.ThrowsAny<Exception>(delegate { Setup.Call(Setup.Installer, "DeleteInstallTree", nested); }).Message);
        Assert.True(Directory.Exists(other) && Directory.Exists(nested));
    }
}
