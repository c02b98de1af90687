/*
 * Stand-in, for running the setup off Windows, for three other programs that the setup carries as
 * its payloads: the Radmin VPN official installer, the Radmin VPN client and Remote Connect. It
 * picks its part by the file name it runs under. As the installer it copies itself to where the
 * setup looks for the client, under ProgramFiles(x86), and exits 0; otherwise it shows a window
 * with its file name and arguments and exits 0 when closed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal static class StandIn
{
    [STAThread]
    static void Main(string[] args)
    {
        var self = typeof(StandIn).Assembly.Location;
        var name = Path.GetFileName(self);
        if (name == "RadminVPNSetup.exe")
        {
            var folder = Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles(x86)"), "Radmin VPN");
            Directory.CreateDirectory(folder);
            File.Copy(self, Path.Combine(folder, "RvRvpnGui.exe"), true);
            return;
        }
        var window = new Form { Text = name, ClientSize = new Size(420, 120) };
        window.Controls.Add(new Label
        {
            Text = name + " " + string.Join(" ", args),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter
        });
        Application.Run(window);
    }
}
