// Stand-in for the PelteVo Community installation engine (NorriRel.Engine.exe). The real engine is a
// separate installer program that lays down the application with its private Java runtime and
// PostgreSQL; it is not in this repository. This stand-in does only what the bootstrapper reads back:
// it appends its steps to /INSTALL_LOG, removes the folder's state with /REPLACE_DATABASE=1 (keeps it
// with /REUSE_DATABASE=1), writes state/config/runtime.json, records the folder as InstallDirectory
// under HKLM\SOFTWARE\NorriRel, and exits 0; without /INSTALL_DIR or when a step fails it exits 1,
// with the reason in the log. It installs no Java runtime or launcher.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace NorriRel.Engine;

internal static class Program
{
    private const string ProductRegistryKey = @"SOFTWARE\NorriRel";
    private static string? installerLogPath;

    private static int Main(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var argument in args)
        {
            var separator = argument.IndexOf('=');
            options[separator < 0 ? argument : argument.Substring(0, separator)] =
                separator < 0 ? string.Empty : argument.Substring(separator + 1);
        }

        options.TryGetValue("/INSTALL_LOG", out installerLogPath);
        try
        {
            Log($"Installation engine stand-in started: {string.Join(" ", args)}");
            if (!options.TryGetValue("/INSTALL_DIR", out var installDirectory) || string.IsNullOrWhiteSpace(installDirectory))
            {
                throw new InvalidOperationException("No installation folder was given (/INSTALL_DIR).");
            }

            var stateDirectory = Path.Combine(installDirectory, "state");
            if (IsSet(options, "/REPLACE_DATABASE") && Directory.Exists(stateDirectory))
            {
                Log($"Removing the current application state: {stateDirectory}");
                Directory.Delete(stateDirectory, true);
            }
            else if (IsSet(options, "/REUSE_DATABASE"))
            {
                Log("Keeping the current database and configuration.");
            }

            var runtimeConfiguration = Path.Combine(stateDirectory, "config", "runtime.json");
            Directory.CreateDirectory(Path.GetDirectoryName(runtimeConfiguration)!);
            if (!File.Exists(runtimeConfiguration))
            {
                options.TryGetValue("/UI_LANGUAGE", out var language);
                File.WriteAllText(
                    runtimeConfiguration,
                    $"{{ \"installDirectory\": \"{installDirectory.Replace("\\", "\\\\")}\", \"uiLanguage\": \"{language ?? "en"}\" }}{Environment.NewLine}");
                Log($"Wrote {runtimeConfiguration}");
            }

            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var productKey = baseKey.CreateSubKey(ProductRegistryKey))
            {
                productKey.SetValue("InstallDirectory", installDirectory);
            }

            Log($"Recorded InstallDirectory under HKLM\\{ProductRegistryKey}. Installation finished.");
            return 0;
        }
        catch (Exception exception)
        {
            Log($"Installation failed: {exception.Message}");
            return 1;
        }
    }

    private static bool IsSet(Dictionary<string, string> options, string name)
    {
        return options.TryGetValue(name, out var value) && value == "1";
    }

    private static void Log(string message)
    {
        var line = $"[{DateTimeOffset.Now:O}] [engine] {message}";
        Console.WriteLine(line);
        if (string.IsNullOrWhiteSpace(installerLogPath))
        {
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(installerLogPath))!);
        File.AppendAllText(installerLogPath, line + Environment.NewLine, new UTF8Encoding(false));
    }
}
