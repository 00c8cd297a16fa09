/*
 * Builds four requirement rows for this PC (operating system, processor cores, memory and free
 * disk space), each with the measured value and the required value as display text and a pass
 * flag. Every figure comes from the .NET runtime; a failed disk query leaves that figure at 0.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace MiriTro.Services;

/// <summary>
/// One row of the check; only Passed is a result, while Value and Required are text for display.
/// </summary>
public class RequirementCheck
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
    public string Required { get; set; } = "";
    public bool Passed { get; set; }
}

/// <summary>This PC against the game's recommended requirements, from what .NET reports.</summary>
public static class SystemInfoService
{
    /// <summary>
    /// Bytes per GB, so 8589934592 bytes divide to 8.
    /// </summary>
    private const double GB = 1024.0 * 1024 * 1024;

    public static List<RequirementCheck> GetRequirementChecks()
    {
        // TotalAvailableMemoryBytes is the memory the GC counts as available to the process, which
        // can be lower than the installed RAM when a limit applies.
        var memory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / GB;
        double free = 0;
        try
        {
            var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            // The drive is the one holding local app data; an empty root falls back to "/", and
            // any exception is swallowed so free stays 0 and that row fails.
            free = new DriveInfo(string.IsNullOrEmpty(root) ? "/" : root).AvailableFreeSpace / GB;
        }
        catch { }
        // Memory passes from 7.5 GB, below the 8 GB shown as required, so a PC reporting 7.9 GB
        // passes.
        return new()
        {
            new()
            {
                // Both conditions must hold; IsWindowsVersionAtLeast(10) is false on any other OS.
                Name = "Operating system", Required = "Windows 10 64-bit",
                Value = RuntimeInformation.OSDescription + (Environment.Is64BitOperatingSystem ? " (64-bit)" : " (32-bit)"),
                Passed = OperatingSystem.IsWindowsVersionAtLeast(10) && Environment.Is64BitOperatingSystem,
            },
            new() { Name = "Processor", Required = "4 cores", Value = $"{Environment.ProcessorCount} cores", Passed = Environment.ProcessorCount >= 4 },
            new() { Name = "Memory", Required = "8 GB", Value = $"{memory:0.#} GB", Passed = memory >= 7.5 },
            new() { Name = "Free disk space", Required = "30 GB", Value = $"{free:0.#} GB", Passed = free >= 30 },
        };
    }
}
