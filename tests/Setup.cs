using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Reaches the installer that stubs/pack.sh built (out/GarneZoSetup.exe, payload embedded) and keeps
// every test out of the real user's folders: Mono's registry and LocalApplicationData point at
// Home, a folder beside the tests that each run starts anew, and so does the working folder.
internal static class Setup
{
    public static readonly string Repo = FindRepo();
    public static readonly string Exe = Path.Combine(Repo, "out", "GarneZoSetup.exe");
    public static readonly string Home = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "home");
    public static readonly Type Installer;

    static Setup()
    {
        if (Directory.Exists(Home)) Directory.Delete(Home, true);
        Directory.CreateDirectory(Home);
        typeof(object).Assembly.GetType("Microsoft.Win32.KeyHandler")
            .GetField("user_store", BindingFlags.Static | BindingFlags.NonPublic)
            .SetValue(null, Path.Combine(Home, ".mono", "registry"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
        Environment.CurrentDirectory = Home;
        Installer = Assembly.LoadFrom(Exe).GetType("Installer");
    }

    static string FindRepo()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "pack.sh"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    // A fresh Root for each test, in a folder of its own.
    public static string NewRoot()
    {
        string root = Path.Combine(Home, Guid.NewGuid().ToString("N"), "Programs", "GarneZo");
        Directory.CreateDirectory(Path.GetDirectoryName(root));
        SetRoot(root);
        return root;
    }

    public static void SetRoot(string root)
    {
        Installer.GetField("Root", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, root);
    }

    public static object Call(Type type, string name, params object[] args)
    {
        try
        {
            return type.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, args);
        }
        catch (TargetInvocationException error)
        {
            throw error.InnerException;
        }
    }

    public static Process Start(string exe, string arguments, string home)
    {
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
        {
            UseShellExecute = false, WorkingDirectory = home
        };
        info.EnvironmentVariables["HOME"] = home;
        info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
        return Process.Start(info);
    }
}
