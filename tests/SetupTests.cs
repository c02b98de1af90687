/*
 * Drives the real SetupWindow and Setup under Mono and Xvfb, with stubs/ on PATH. Each test gets
 * its own folders for the user's data, ProgramFiles(x86) and the xdg-open log. As in the program,
 * every window lives on one STA thread, which pumps the window's messages while a test waits.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class SetupTests : IDisposable
{
    /// <summary>
    /// A fresh GUID-named folder per instance; xUnit builds a new instance for each test, so no
    /// test sees another's installed files or logs.
    /// </summary>
    readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    readonly string programFiles;
    readonly string client;

    public SetupTests()
    {
        programFiles = Path.Combine(temp, "Program Files (x86)");
        client = Path.Combine(programFiles, "Radmin VPN", "RvRvpnGui.exe");
        Directory.CreateDirectory(temp);
        // Setup.RemotePath comes from LocalApplicationData, which Mono derives from XDG_DATA_HOME,
        // so Remote Connect is written under temp.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);
        Environment.SetEnvironmentVariable("XDG_OPEN_LOG", Path.Combine(temp, "opened.log"));
        // Setup.Install reads this variable before the system folder, so the client path it checks
        // is inside this test's folder.
        Environment.SetEnvironmentVariable("ProgramFiles(x86)", programFiles);
    }

    public void Dispose()
    {
        // Ends every process whose command line holds the temp path, such as the client started
        // with /show or Remote Connect, so none outlives its test; the folder itself is left in
        // place.
        Kill(temp);
    }

    [Fact]
    public void StartShowsTheFirstStep()
    {
        Run(window =>
        {
            Assert.NotNull(window.Controls.OfType<PictureBox>().Single().Image);
            Assert.Equal("Set up Remote Connect", Get<Label>(window, "heading").Text);
            Assert.Same(Get<Button>(window, "primary"), window.AcceptButton);
            Assert.Equal("Continue", Get<Button>(window, "primary").Text);
        });
    }

    [Fact]
    public void ContinueInstallsBothProgramsAndOpensTheClient()
    {
        Directory.CreateDirectory(programFiles);
        Run(window =>
        {
            Get<Button>(window, "primary").PerformClick();
            // Close is called while the install is under way; the test requires the window to
            // survive it and still reach the join step.
            window.Close();
            Assert.False(window.IsDisposed);
            WaitFor(() => Get<Label>(window, "heading").Text == "Join the private network");
            Assert.True(File.Exists(client));
            Assert.True(File.Exists(Setup.RemotePath));
            // The client is started with /show once the install finishes; matching the path plus
            // the argument counts only those launches.
            WaitFor(() => Started(client + " /show").Count == 1);
        });
    }

    [Fact]
    public void ContinueSaysSoWhenTheClientIsStillMissing()
    {
        // A file where the folder should be keeps the installer from putting the client there.
        File.WriteAllText(programFiles, "");
        Run(window =>
        {
            var primary = Get<Button>(window, "primary");
            primary.PerformClick();
            // Re-enabling the button marks the end of the failed attempt, so the status text is
            // read only after that.
            WaitFor(() => primary.Enabled);
            Assert.Equal("Radmin VPN was not installed. Click Continue to retry.", Get<Label>(window, "status").Text);
            Assert.Equal("Continue", primary.Text);
        });
    }

    [Fact]
    public void OpenRadminVpnStartsTheClient()
    {
        RunJoinStep(window =>
        {
            WaitFor(() => Started(client + " /show").Count == 1);
            Get<Button>(window, "openVpn").PerformClick();
            WaitFor(() => Started(client + " /show").Count == 2);
        });
    }

    [Fact]
    public void WhatCannotBeOpenedEndsInAMessageBox()
    {
        RunJoinStep(window =>
        {
            // With the client gone, the open fails and a modal message box appears.
            File.Delete(client);
            string caption = null;
            // PerformClick blocks inside the message box's modal loop; this timer ticks within
            // that loop and closes the first form that is not the setup window, recording its
            // caption.
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    var box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form != window);
                    if (box == null) return;
                    caption = box.Text;
                    box.Close();
                };
                timer.Start();
                Get<Button>(window, "openVpn").PerformClick();
            }
            Assert.Equal("Could not open", caption);
        });
    }

    [Fact]
    public void CopyNetworkNamePutsItOnTheClipboard()
    {
        RunJoinStep(window =>
        {
            Get<Button>(window, "copyName").PerformClick();
            // Clipboard access needs an STA thread, which Run provides.
            Assert.Equal("pnwtorlanex", Clipboard.GetText());
            Assert.Equal("Copied pnwtorlanex. Paste it into Radmin VPN.", Get<Label>(window, "status").Text);
        });
    }

    [Fact]
    public void LicenseLinkStandsInFrontAndOpensTheLicensePage()
    {
        Run(window =>
        {
            var terms = Get<LinkLabel>(window, "terms");
            // GetChildAtPoint returns the topmost child at that point, so this fails if another
            // control overlaps the link's corner.
            Assert.Same(terms, window.GetChildAtPoint(new Point(terms.Left + 4, terms.Top + 4)));
            Click(terms);
            WaitFor(() => Opened().Contains("https://www.radmin-vpn.com/eula/"));
        });
    }

    [Fact]
    public void ContactLinkOpensTheContactPage()
    {
        Run(window =>
        {
            // Looked up by control name, not by private field, unlike the other controls.
            Click((LinkLabel)window.Controls["ContactLink"]);
            WaitFor(() => Opened().Contains("https://www.company.example/contact/"));
        });
    }

    [Fact]
    public void OpenRemoteConnectFollowsTheProgramOrSaysItIsMissing()
    {
        RunJoinStep(window =>
        {
            var status = Get<Label>(window, "status");
            Get<Button>(window, "primary").PerformClick();
            // Mono never reports a main window, so the wait ends in the hidden-window message.
            WaitFor(() => status.Text.StartsWith("Remote Connect is running without a visible window"), 30);
            // Exactly one Remote Connect process must exist, so the first click started it once.
            Assert.Single(Started(Setup.RemotePath));
            // Killing and deleting the program leaves the second click with nothing to follow or
            // start.
            Kill(Setup.RemotePath);
            File.Delete(Setup.RemotePath);
            Get<Button>(window, "primary").PerformClick();
            WaitFor(() => status.Text == "Remote Connect is missing. Reopen this setup to reinstall it.");
        });
    }

    /// <summary>
    /// Static, so one queue and one consumer thread serve every test in the class.
    /// </summary>
    static readonly BlockingCollection<Action> uiWork = new BlockingCollection<Action>();

    static SetupTests()
    {
        var thread = new Thread(() =>
        {
            foreach (var work in uiWork.GetConsumingEnumerable()) work();
        });
        // A background thread does not keep the test host alive after the tests end.
        thread.IsBackground = true;
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Queues the body on the STA thread and blocks the test thread until it finishes; the window
    /// is disposed before done is set.
    /// </summary>
    static void Run(Action<SetupWindow> body)
    {
        Exception failure = null;
        using (var done = new ManualResetEventSlim())
        {
            uiWork.Add(() =>
            {
                try
                {
                    using (var window = new SetupWindow())
                    {
                        window.Show();
                        body(window);
                    }
                }
                catch (Exception error)
                {
                    failure = error;
                }
                done.Set();
            });
            done.Wait();
        }
        // Rethrowing through ExceptionDispatchInfo keeps the failure's original stack trace, so a
        // failed assertion on the STA thread fails the test as usual.
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    static void RunJoinStep(Action<SetupWindow> body)
    {
        Run(window =>
        {
            Get<Button>(window, "primary").PerformClick();
            WaitFor(() => Get<Label>(window, "heading").Text == "Join the private network");
            body(window);
        });
    }

    /// <summary>
    /// Pumps the window's messages while polling, because everything the window does on its own
    /// thread runs only while this loop calls DoEvents.
    /// </summary>
    static void WaitFor(Func<bool> condition, int seconds = 20)
    {
        var timer = Stopwatch.StartNew();
        while (!condition() && timer.Elapsed < TimeSpan.FromSeconds(seconds))
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        // The condition is checked once more, so a timeout ends as a failed assertion rather than
        // a silent return.
        Assert.True(condition());
    }

    static T Get<T>(SetupWindow window, string field)
    {
        // Reads a private field by name; a wrong name makes GetField return null and the call
        // throw.
        return (T)typeof(SetupWindow).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
    }

    static void Click(LinkLabel link)
    {
        // Calls the protected OnLinkClicked with the first link, raising LinkClicked without mouse
        // input.
        typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
    }

    string[] Opened()
    {
        var log = Environment.GetEnvironmentVariable("XDG_OPEN_LOG");
        // No log yet means nothing has been opened, so an empty array is returned.
        return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
    }

    /// <summary>
    /// The running processes whose command line holds the text.
    /// </summary>
    static List<int> Started(string text)
    {
        var found = new List<int>();
        // Only numeric /proc entries are processes; the rest are skipped.
        foreach (var folder in Directory.GetDirectories("/proc"))
        {
            int id;
            if (!int.TryParse(Path.GetFileName(folder), out id)) continue;
            try
            {
                // cmdline separates arguments with NUL, so replacing them with spaces lets "path
                // /show" match a path followed by its argument.
                if (File.ReadAllText(folder + "/cmdline").Replace('\0', ' ').Contains(text)) found.Add(id);
            }
            catch (IOException)
            {
            }
        }
        return found;
    }

    static void Kill(string text)
    {
        foreach (var id in Started(text))
        {
            using (var process = Process.GetProcessById(id))
            {
                process.Kill();
                // Waiting for exit ensures the file can be deleted or the folder reused right
                // after.
                process.WaitForExit();
            }
        }
    }
}
