using System.Reflection;
using MiriTro.Core;
using MiriTro.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiriTro.Tests;

/// <summary>
/// Gives each test its own %AppData% and %LocalAppData% (XDG folders here) and a fresh
/// Config.Current loaded from there.
/// </summary>
public abstract class TestHome : IDisposable
{
    protected readonly string Home = Directory.CreateTempSubdirectory("siren-test").FullName;

    protected TestHome()
    {
        // .NET gives these folders only where they exist, as they always do on Windows.
        foreach (var (v, d) in new[] { ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data") })
            Environment.SetEnvironmentVariable(v, Directory.CreateDirectory(Path.Combine(Home, d)).FullName);
        typeof(Config).GetField("_current", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
    }

    /// <summary>A build folder whose client exe is a script that records its arguments and stays up a while.</summary>
    protected string MakeBuild(string name, double seconds = 0)
    {
        var dir = Path.Combine(Home, name);
        var exe = GameService.ClientExe(dir);
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.WriteAllText(exe, $"#!/bin/sh\necho \"$@\" > \"{dir}/args.txt\"\nsleep {seconds}\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return dir;
    }

    public void Dispose()
    {
        try { Directory.Delete(Home, true); } catch { }
    }
}
