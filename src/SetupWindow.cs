/*
 * Runs a two-stage setup dialog. The first press of the primary button runs Setup.Install on a
 * worker thread and stores the VPN client path it returns. Every later press launches the
 * remote-support program and follows it until it closes. vpnPath marks the stage and is what the
 * join-step buttons open. busy blocks user closing only while installation runs. remoteProcess
 * persists across presses so that a copy still running without a window is waited on again rather
 * than started twice.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class SetupWindow : Form
{
    static readonly Color Dark = Color.FromArgb(14, 20, 30);
    static readonly Color TextColor = Color.FromArgb(244, 248, 255);
    static readonly Color Muted = Color.FromArgb(179, 198, 223);
    static readonly Color Blue = Color.FromArgb(23, 102, 222);
    static readonly Color Secondary = Color.FromArgb(34, 51, 72);

    readonly Label heading;
    readonly Label instructions;
    readonly Label status;
    readonly LinkLabel terms;
    readonly Button primary;
    readonly Button openVpn;
    readonly Button copyName;
    /// <summary>
    /// Owned by the window and released in Dispose, since disposing the PictureBox does not dispose
    /// its image.
    /// </summary>
    readonly Image logo;
    bool busy;
    /// <summary>
    /// Null until installation succeeds; RunPrimary uses it to choose between installing and
    /// launching.
    /// </summary>
    string vpnPath;
    Process remoteProcess;

    internal SetupWindow()
    {
        Text = "QUABENO TorlaNex Setup";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(590, 366);
        BackColor = Dark;
        ForeColor = TextColor;
        Font = new Font("Segoe UI", 10F);
        Icon = Icon.ExtractAssociatedIcon(typeof(Setup).Assembly.Location);
        using (var stream = Setup.Resource("Logo.png"))
        using (var source = Image.FromStream(stream))
        {
            // Copying into a new Bitmap lets the resource stream close, which Image.FromStream
            // would otherwise need kept open for the image's lifetime.
            logo = new Bitmap(source);
        }
        var logoBox = new PictureBox
        {
            Image = logo,
            SizeMode = PictureBoxSizeMode.Zoom,
            AccessibleName = "QUABENO TorlaNex",
            Bounds = new Rectangle(28, 24, 152, 50)
        };
        Controls.Add(logoBox);

        heading = LabelAt("Set up Remote Connect", 94, 39, TextColor,
            new Font("Segoe UI", 20F, FontStyle.Bold));
        instructions = LabelAt("Setup checks for Radmin VPN and opens the official installer if needed. Then you’ll join the private network in Radmin VPN.",
            141, 78, Muted, Font);
        status = LabelAt(string.Empty, 224, 40, Muted, Font);

        terms = new LinkLabel
        {
            Text = "Radmin VPN license",
            LinkColor = Color.FromArgb(113, 177, 255),
            ActiveLinkColor = TextColor,
            AutoSize = true,
            Location = new Point(28, 202)
        };
        terms.LinkClicked += delegate { Open("https://www.radmin-vpn.com/eula/"); };
        Controls.Add(terms);
        terms.BringToFront();

        var contact = new LinkLabel
        {
            Name = "ContactLink",
            Text = "Questions? Contact QUABENO TorlaNex",
            LinkColor = Color.FromArgb(113, 177, 255),
            ActiveLinkColor = TextColor,
            AutoSize = true,
            Location = new Point(28, 331)
        };
        // The target is kept in LinkData and read back by the handler.
        contact.Links[0].LinkData = "https://www.company.example/contact/";
        contact.LinkClicked += delegate { Open((string)contact.Links[0].LinkData); };
        Controls.Add(contact);

        primary = AddButton("Continue", 390, 172, Blue);
        primary.Click += RunPrimary;
        // Pressing Enter anywhere in the dialog clicks the primary button.
        AcceptButton = primary;

        openVpn = AddButton("Open Radmin VPN", 28, 172, Secondary);
        openVpn.Visible = false;
        // This button only becomes visible in ShowJoinStep, after vpnPath has been assigned.
        openVpn.Click += delegate { Open(vpnPath, "/show"); };

        copyName = AddButton("Copy network name", 209, 172, Secondary);
        copyName.Visible = false;
        copyName.Click += delegate
        {
            var data = new DataObject();
            data.SetText("pnwtorlanex", TextDataFormat.UnicodeText);
            try
            {
                // Passing true keeps the text on the clipboard after this process exits. If
                // another program holds the clipboard, the call retries 8 times, 125 ms apart,
                // before throwing ExternalException.
                Clipboard.SetDataObject(data, true, 8, 125);
                status.Text = "Copied pnwtorlanex. Paste it into Radmin VPN.";
            }
            catch (ExternalException)
            {
                status.Text = "Clipboard unavailable. Type pnwtorlanex into Radmin VPN.";
            }
        };
    }

    Label LabelAt(string value, int top, int height, Color color, Font font)
    {
        // Every label spans the client width minus 28 px on each side: 590 − 56 = 534 px.
        var label = new Label
        {
            Text = value,
            ForeColor = color,
            Font = font,
            Bounds = new Rectangle(28, top, ClientSize.Width - 56, height)
        };
        Controls.Add(label);
        return label;
    }

    Button AddButton(string title, int x, int width, Color color)
    {
        // All buttons share top 277 and height 43. With the x and width values used, they tile as
        // 28–200, 209–381 and 390–562, leaving the same 28 px right margin.
        var b = new RoundedSetupButton
        {
            Text = title,
            Bounds = new Rectangle(x, 277, width, 43),
            FlatStyle = FlatStyle.Flat,
            BackColor = color,
            ForeColor = TextColor,
            UseVisualStyleBackColor = false
        };
        b.FlatAppearance.BorderSize = 0;
        Controls.Add(b);
        return b;
    }

    /// <summary>
    /// This is an async void event handler, so every failure is caught here and shown in the status
    /// label rather than escaping.
    /// </summary>
    async void RunPrimary(object sender, EventArgs args)
    {
        if (vpnPath != null)
        {
            await RunRemoteConnect();
            return;
        }
        busy = true;
        primary.Enabled = false;
        status.Text = "Setting up Remote Connect…";
        try
        {
            // Install runs off the UI thread. Only after it returns does the dialog switch to the
            // join step and open the client.
            vpnPath = await Task.Run(Setup.Install);
            ShowJoinStep();
            Open(vpnPath, "/show");
        }
        catch (System.ComponentModel.Win32Exception error)
        {
            // Native code 1223 is reported as a user cancellation. Any other Win32 error shows its
            // message.
            status.Text = error.NativeErrorCode == 1223
                ? "Setup was canceled. Click Continue to retry."
                : "Setup could not continue. " + error.Message;
        }
        catch (Exception error)
        {
            status.Text = error.Message;
        }
        finally
        {
            // Re-enabling in finally lets the user retry after either success or failure.
            primary.Enabled = true;
            busy = false;
        }
    }

    async Task RunRemoteConnect()
    {
        bool keepProcess = false;
        primary.Enabled = false;
        status.Text = "Opening Remote Connect…";
        try
        {
            // A process left over from an earlier press is discarded once it has exited. One still
            // running is reused, so its window is awaited instead of launching a second copy.
            if (remoteProcess != null && remoteProcess.HasExited)
            {
                remoteProcess.Dispose();
                remoteProcess = null;
            }
            if (remoteProcess == null)
            {
                if (!File.Exists(Setup.RemotePath))
                    throw new FileNotFoundException("Remote Connect is missing. Reopen this setup to reinstall it.");
                remoteProcess = Setup.Start(Setup.RemotePath, "");
            }
            var activationConfirmed = await WaitForRemoteWindow(remoteProcess);
            // The form can be closed during the await, so no controls are touched after that.
            if (IsDisposed) return;
            if (!activationConfirmed)
            {
                if (remoteProcess.HasExited)
                    ShowRemoteRetry("Remote Connect closed before its window opened (exit " + ExitCodeText(remoteProcess) + "). Close any other copy, then retry.");
                else
                {
                    // The process stays alive, so finally keeps remoteProcess and the next press
                    // waits on the same instance.
                    keepProcess = true;
                    ShowRemoteRetry("Remote Connect is running without a visible window. If it stays hidden, close it before retrying.");
                }
                return;
            }
            status.Text = "Remote Connect is open.";
            // The dialog is minimized while the program is open, and the exit wait runs on a
            // worker thread so the UI stays responsive.
            WindowState = FormWindowState.Minimized;
            await Task.Run(remoteProcess.WaitForExit);
            if (IsDisposed) return;
            // Exit code 0 counts as a normal close. Anything else is shown as a hex code with a
            // retry prompt.
            if (remoteProcess.ExitCode == 0)
            {
                primary.Text = "Open Remote Connect";
                status.Text = "Remote Connect closed. You can open it again here.";
            }
            else
                ShowRemoteRetry("Remote Connect closed unexpectedly (exit " + ExitCodeText(remoteProcess) + "). Retry or use the contact link for help.");
        }
        catch (System.ComponentModel.Win32Exception error)
        {
            if (!IsDisposed) ShowRemoteRetry("Windows could not open Remote Connect (error " + error.NativeErrorCode + "). Check for a Windows warning, then retry.");
        }
        catch (Exception error)
        {
            if (!IsDisposed) ShowRemoteRetry(error.Message);
        }
        finally
        {
            // The process is released unless it is still running without a window. That keeps
            // remoteProcess null after every other outcome, so the next press starts fresh.
            if (!keepProcess && remoteProcess != null)
            {
                remoteProcess.Dispose();
                remoteProcess = null;
            }
            if (!IsDisposed)
            {
                // The window is restored and activated if the remote program minimized it and then
                // exited.
                if (WindowState == FormWindowState.Minimized) { WindowState = FormWindowState.Normal; Activate(); }
                primary.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Polls every 150 ms, for up to 15 s, until the same nonzero main window handle has stayed
    /// unchanged for at least 850 ms. A zero or changed handle restarts that span. For example, if
    /// a handle first appears at 300 ms, true is returned at the first poll at or after 1150 ms.
    /// Exit or timeout yields false.
    /// </summary>
    static async Task<bool> WaitForRemoteWindow(Process process)
    {
        var timer = Stopwatch.StartNew();
        var stableSince = TimeSpan.Zero;
        IntPtr lastHandle = IntPtr.Zero;
        while (timer.Elapsed < TimeSpan.FromSeconds(15))
        {
            if (process.HasExited) return false;
            // Process caches MainWindowHandle, so Refresh is needed for each sample to see a newly
            // created window.
            process.Refresh();
            var handle = process.MainWindowHandle;
            if (handle == IntPtr.Zero || handle != lastHandle) stableSince = timer.Elapsed;
            else if (timer.Elapsed - stableSince >= TimeSpan.FromMilliseconds(850)) return true;
            lastHandle = handle;
            await Task.Delay(150);
        }
        return false;
    }

    /// <summary>
    /// Restores and focuses the dialog so the message is seen even when the remote program had
    /// minimized it.
    /// </summary>
    void ShowRemoteRetry(string message)
    {
        primary.Text = "Retry Remote Connect";
        status.Text = message;
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Formats the exit code as unsigned 8-digit hex, so −1 becomes 0xFFFFFFFF.
    /// </summary>
    static string ExitCodeText(Process process) { return "0x" + unchecked((uint)process.ExitCode).ToString("X8"); }

    /// <summary>
    /// The primary button keeps its click handler. Because vpnPath is now set, the next press
    /// launches the remote program instead of reinstalling.
    /// </summary>
    void ShowJoinStep()
    {
        heading.Text = "Join the private network";
        instructions.Text = "1. In Radmin VPN, click the red power button if it’s off.\r\n" +
            "2. Once it’s on, select Network → Join network.\r\n" +
            "3. Paste pnwtorlanex and enter the password we provided.\r\n" +
            "4. After joining, open Remote Connect and click START.";
        terms.Visible = false;
        openVpn.Visible = true;
        copyName.Visible = true;
        primary.Text = "Open Remote Connect";
        status.Text = "";
    }

    bool Open(string target, string arguments = "")
    {
        // The returned handle is disposed at once. Opening does not wait for the started program,
        // and any failure becomes a message box and a false result.
        try { using (Setup.Start(target, arguments)) { } return true; }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "Could not open", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs args)
    {
        // Only user-initiated closes are blocked, and only while installation runs. Closing during
        // a remote launch is allowed, which is why RunRemoteConnect checks IsDisposed after each
        // await.
        if (busy && args.CloseReason == CloseReason.UserClosing) args.Cancel = true;
        base.OnFormClosing(args);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing && logo != null) logo.Dispose();
    }
}

internal sealed class RoundedSetupButton : Button
{
    /// <summary>
    /// Paints the whole button itself: a rounded fill whose shade follows the button state,
    /// centered single-line text, and a focus rectangle.
    /// </summary>
    protected override void OnPaint(PaintEventArgs args)
    {
        var graphics = args.Graphics;
        // Clearing with the parent's background makes the corners outside the rounded path blend
        // into the dialog.
        graphics.Clear(Parent == null ? SystemColors.Control : Parent.BackColor);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The half-pixel inset keeps the antialiased edge inside the client area. A zero-sized
        // button paints only the cleared background.
        var bounds = new RectangleF(0.5F, 0.5F, ClientSize.Width - 1F, ClientSize.Height - 1F);
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        // The corner diameter is 20 px scaled by DPI, capped at the shorter side. At 144 DPI a 43
        // px tall button gets min(30, 42) = 30.
        var diameter = Math.Min(20 * graphics.DpiX / 96, Math.Min(bounds.Width, bounds.Height));
        using (var path = new GraphicsPath())
        {
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            var fill = BackColor;
            // Disabled darkens the color by 15%, a held left press darkens it by 10%, and hovering
            // lightens it by 10%. The checks run in that order of priority.
            if (!Enabled) fill = ControlPaint.Dark(BackColor, .15F);
            else if (Capture && (MouseButtons & MouseButtons.Left) != 0) fill = ControlPaint.Dark(BackColor, .1F);
            else if (ClientRectangle.Contains(PointToClient(Control.MousePosition))) fill = ControlPaint.Light(BackColor, .1F);
            using (var brush = new SolidBrush(fill)) graphics.FillPath(brush, path);
            TextRenderer.DrawText(graphics, Text, Font, ClientRectangle,
                Enabled ? ForeColor : SystemColors.GrayText,
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter |
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            if (Focused && ShowFocusCues)
            {
                ControlPaint.DrawFocusRectangle(graphics, Rectangle.Inflate(ClientRectangle, -6, -6), ForeColor, fill);
            }
        }
    }

    /// <summary>
    /// Repainting on enter and leave makes the hover shade in OnPaint appear and disappear.
    /// </summary>
    protected override void OnMouseEnter(EventArgs args) { base.OnMouseEnter(args); Invalidate(); }
    protected override void OnMouseLeave(EventArgs args) { base.OnMouseLeave(args); Invalidate(); }
}
