/*
 * The setup's entry point and the work behind its dialog. Remote Connect and the Radmin VPN
 * official installer travel inside this assembly as embedded resources. Install writes Remote
 * Connect to RemotePath on every run, then returns the Radmin VPN client's path, running the
 * official installer first when the client is missing.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

internal static class Setup
{
    const string InstallerName = "RadminVPNSetup.exe";

    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new SetupWindow());
    }

    /// <summary>
    /// Remote Connect's per-user install path.
    /// </summary>
    internal static string RemotePath
    {
        get
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Remote Connect", "RemoteConnect.exe");
        }
    }

    internal static Stream Resource(string name)
    {
        return typeof(Setup).Assembly.GetManifestResourceStream(name);
    }

    /// <summary>
    /// Opens a program, file or web address the way the shell does. A web address may return no
    /// process.
    /// </summary>
    internal static Process Start(string target, string arguments)
    {
        try
        {
            return Process.Start(new ProcessStartInfo(target, arguments) { UseShellExecute = true });
        }
        catch (Win32Exception) when (Environment.OSVersion.Platform == PlatformID.Unix && target.Contains("://"))
        {
            // Mono's shell execute finds xdg-open for a web address but never runs it, so the
            // address is handed to xdg-open directly.
            return Process.Start("xdg-open", "\"" + target + "\"");
        }
    }

    /// <summary>
    /// A Win32Exception from starting the official installer passes up unchanged, so that the
    /// dialog can tell a declined elevation (1223) from other failures.
    /// </summary>
    internal static string Install()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(RemotePath));
        Extract("RemoteConnect.exe", RemotePath);
        var client = Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles(x86)") ??
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Radmin VPN", "RvRvpnGui.exe");
        if (!File.Exists(client))
        {
            var installer = Path.Combine(Path.GetTempPath(), InstallerName);
            Extract(InstallerName, installer);
            using (var process = Start(installer, "")) process.WaitForExit();
        }
        if (!File.Exists(client))
            throw new FileNotFoundException("Radmin VPN was not installed. Click Continue to retry.");
        return client;
    }

    static void Extract(string name, string path)
    {
        using (var source = Resource(name))
        using (var target = File.Create(path))
        {
            source.CopyTo(target);
        }
    }
}
