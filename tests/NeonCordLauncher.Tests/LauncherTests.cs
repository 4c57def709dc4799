/*
 * Runs the tray launcher end to end against a browser stub. Each test writes NeonCordLauncher.ini
 * beside the program to name the stub, and reads the log file named by NEONCORD_BROWSER_LOG, one
 * "pid arguments" line per browser start, to count live browser processes and check their command
 * lines. The nested Ui class hosts each launcher in Application.Run on one shared STA thread, and
 * menu clicks and UI queries are posted to its SynchronizationContext and awaited with a timeout.
 * Private members are reached by reflection, and Dispose exits a running launcher and kills logged
 * browsers that are still alive.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NeonCord.Tests
{
    // Drives the launcher's own assembly with NeonCordLauncher.ini beside it naming stubs/browser.
    public sealed class LauncherTests : IDisposable
    {
        private const string Url = "https://chat.example.org";
        /// <summary>
        /// Climbs five directories up from the build output to reach stubs/browser, so the path
        /// depends on how deep the output folder is.
        /// </summary>
        private static readonly string Stub = Path.GetFullPath(Path.Combine(Program.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "browser"));
        private static readonly string Ini = Path.Combine(Program.BaseDirectory, "NeonCordLauncher.ini");
        /// <summary>
        /// GetTempFileName creates the file empty, so Starts returns no entries before the first
        /// browser start instead of throwing.
        /// </summary>
        private readonly string log = Path.GetTempFileName();
        private Ui ui;

        public LauncherTests()
        {
            Environment.SetEnvironmentVariable("NEONCORD_BROWSER_LOG", log);
            // Cleared so ReadUrl falls back to the ini unless a test sets the variable itself.
            Environment.SetEnvironmentVariable("NEONCORD_URL", null);
            WriteIni(false, Stub);
        }

        public void Dispose()
        {
            // Exit is skipped once the loop has ended, because posting to a finished loop would
            // only time out.
            if (ui != null && !ui.Ended) ui.Exit();
            foreach (int pid in Alive())
            {
                // The process may exit between the check and Kill, so the failure is ignored.
                try { Process.GetProcessById(pid).Kill(); } catch { }
            }
            File.Delete(log);
        }

        private static void WriteIni(bool autoRestart, string browser)
        {
            File.WriteAllText(Ini, "[NeonCord]\nUrl=ini.example.org/\nAutoRestart=" + autoRestart + "\nBrowser=" + browser + "\n");
        }

        // Each start of the stand-in browser, as { pid, arguments }.
        private List<string[]> Starts()
        {
            // Splits at the first space only, so an argument list containing spaces stays in one
            // piece.
            return File.ReadAllLines(log).Select(line => line.Split(new[] { ' ' }, 2)).ToList();
        }

        private List<int> Alive()
        {
            return Starts().Select(start => int.Parse(start[0])).Where(pid =>
            {
                try { return !Process.GetProcessById(pid).HasExited; }
                catch (ArgumentException) { return false; }
            }).ToList();
        }

        private static bool Wait(int milliseconds, Func<bool> until)
        {
            // Returns false on timeout rather than throwing, so a test can also assert that a
            // condition stays false for a while.
            return SpinWait.SpinUntil(until, milliseconds);
        }

        // The launcher in its own message loop on an STA thread, as Main runs it; the test drives it from
        // outside. Mono's WinForms posts every message to the first thread that used it, so all tests
        // share one such thread, and each launcher runs on it until its "Çıkış".
        private sealed class Ui
        {
            /// <summary>
            /// Static and drained by one thread; each queued run blocks inside Application.Run, so
            /// a new Ui starts only after the previous launcher has exited.
            /// </summary>
            private static readonly BlockingCollection<Action> runs = new BlockingCollection<Action>();
            private SynchronizationContext loop;
            public LauncherContext Launcher;
            public bool Ended;

            static Ui()
            {
                Thread thread = new Thread(() => { foreach (Action run in runs.GetConsumingEnumerable()) run(); });
                thread.IsBackground = true;
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }

            public Ui(string url)
            {
                runs.Add(() =>
                {
                    Launcher = new LauncherContext(url);
                    // Read on the UI thread right after construction; a non-null value is what the
                    // constructor waits for.
                    loop = SynchronizationContext.Current;
                    Application.Run(Launcher);
                    Ended = true;
                });
                Assert.True(Wait(5000, () => loop != null), "the launcher did not start");
            }

            public void Do(Action step)
            {
                Exception error = null;
                bool done = false;
                // Post queues the step; the error is captured inside the delegate and rethrown on
                // the test thread with its original stack trace.
                loop.Post(delegate { try { step(); } catch (Exception e) { error = e; } done = true; }, null);
                // Times out when the loop has ended or is blocked.
                Assert.True(Wait(5000, () => done), "the launcher does not answer");
                if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
            }

            public bool Ask(Func<bool> question)
            {
                bool answer = false;
                Do(() => answer = question());
                return answer;
            }

            public void Click(string text)
            {
                // PerformClick runs on the UI thread, so the item's handlers see a normal click.
                Do(() => Item(Launcher, text).PerformClick());
            }

            public void Exit()
            {
                Click("Çıkış");
                // Ended is set only after Application.Run returns.
                Assert.True(Wait(5000, () => Ended), "the launcher's message loop did not end");
            }
        }

        private Ui Start(string url)
        {
            ui = new Ui(url);
            // Ready once the stub has logged exactly one process that is still running.
            Assert.True(Wait(5000, () => Alive().Count == 1));
            return ui;
        }

        private static NotifyIcon Tray(LauncherContext launcher)
        {
            // Reads the private field named "tray"; renaming it breaks these helpers.
            return (NotifyIcon)typeof(LauncherContext).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(launcher);
        }

        private static ToolStripMenuItem Item(LauncherContext launcher, string text)
        {
            // Single throws if no item, or more than one, has this text.
            return Tray(launcher).ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(item => item.Text == text);
        }

        private static string ReadUrl(params string[] args)
        {
            // The args array is wrapped as the single argument of the static method.
            return (string)typeof(Program).GetMethod("ReadUrl", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        [Fact]
        public void StartTakesTheAddressInOrderAndOpensItInAppMode()
        {
            Environment.SetEnvironmentVariable("NEONCORD_URL", "env.example.org");
            Assert.Equal("https://env.example.org", ReadUrl());
            Environment.SetEnvironmentVariable("NEONCORD_URL", null);
            Assert.Equal("https://ini.example.org", ReadUrl());

            Start(ReadUrl("--url=chat.example.org/")).Exit();
            string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NeonCord", "browser");
            // The trailing space requires further arguments after the profile folder under local
            // application data.
            Assert.StartsWith("--app=" + Url + " --user-data-dir=" + profile + " ", Starts().Single()[1]);

            File.Delete(Ini);
            // With no ini, ReadUrl returns the default address and writes a new ini containing it.
            Assert.Equal("https://chat-app.example", ReadUrl());
            Assert.Contains("Url=https://chat-app.example", File.ReadAllText(Ini));
        }

        [Fact]
        public void SecondStartOnlyOpensTheBrowser()
        {
            // Holding the named mutex on this thread makes the reflected Main call behave as a
            // second instance.
            using (Mutex held = new Mutex(true, "NeonCordLauncher.SingleInstance"))
            {
                Thread second = new Thread(() => typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "--url=second.example.org" } }));
                second.IsBackground = true;
                second.Start();
                Assert.True(second.Join(5000), "the second start did not return");
                // ReleaseMutex must run on the owning thread, before the mutex is disposed.
                held.ReleaseMutex();
            }
            Assert.True(Wait(5000, () => Alive().Count == 1));
            Assert.StartsWith("--app=https://second.example.org ", Starts().Single()[1]);
            // A second start must open the browser without setting the static context.
            Assert.Null(typeof(Program).GetField("context", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        }

        [Fact]
        public void BrowserSettingIsUsedOnlyWhenTheFileExists()
        {
            Assert.Equal(Stub, Program.FindBrowser());
            WriteIni(false, Stub + ".missing");
            Assert.Null(Program.FindBrowser());
        }

        [Fact]
        public void StartWithWindowsWritesAndRemovesTheRunValue()
        {
            const string run = "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Run";
            // Removes any leftover value; false suppresses the error when it is absent.
            Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run").DeleteValue("NeonCord", false);
            Start(Url);
            ui.Click("Windows ile başlat");
            Assert.Equal("\"" + typeof(Program).Assembly.Location + "\"", Registry.GetValue(run, "NeonCord", null));
            Assert.True(ui.Ask(() => Item(ui.Launcher, "Windows ile başlat").Checked));
            ui.Click("Windows ile başlat");
            Assert.Null(Registry.GetValue(run, "NeonCord", null));
            Assert.False(ui.Ask(() => Item(ui.Launcher, "Windows ile başlat").Checked));
        }

        [Fact]
        public void CopyPutsTheAddressOnTheClipboard()
        {
            Start(Url);
            ui.Click("Site adresini kopyala");
            // The clipboard is read inside Do because it needs the STA thread.
            ui.Do(() => Assert.Equal(Url, Clipboard.GetText()));
        }

        [Fact]
        public void ExitEndsTheBrowserTheTrayAndTheLoop()
        {
            Start(Url);
            ui.Exit();
            Assert.False(Tray(ui.Launcher).Visible);
            Assert.True(Wait(3000, () => Alive().Count == 0));
        }

        [Fact]
        public void SplashClosesByItselfAfterAboutThreeSeconds()
        {
            Start(Url);
            Func<bool> closed = () => ui.Ask(() => !Application.OpenForms.OfType<SplashForm>().Any());
            // Still open after 1.5 s, but closed within another 3 s, so it closes after roughly
            // 1.5 to 4.5 s.
            Assert.False(Wait(1500, closed));
            Assert.True(Wait(3000, closed));
        }

        [Theory]
        [InlineData("Yeniden Başlat")]
        [InlineData("NeonCord'u Aç")]
        public void RestartAndOpenLeaveOneNewWindow(string text)
        {
            WriteIni(true, Stub);
            Start(Url);
            int first = Alive().Single();
            ui.Click(text);
            // Waits a fixed time for the old window to be replaced; Single then requires exactly
            // one live process.
            Thread.Sleep(3000);
            Assert.NotEqual(first, Alive().Single());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ClosedWindowReopensWithAutoRestartElseABalloonSaysHow(bool autoRestart)
        {
            WriteIni(autoRestart, Stub);
            Start(Url);
            Process.GetProcessById(Alive().Single()).Kill();
            Assert.True(Wait(1000, () => Alive().Count == 0));
            // The balloon is found by its title, and only forms owned by the UI thread count.
            Func<bool> balloon = () => ui.Ask(() => Application.OpenForms.Cast<Form>().Any(form => form.Text.StartsWith("Pencere kapandı") && !form.InvokeRequired));
            // With auto-restart no balloon appears and this wait runs its full 3 s before
            // returning false.
            Assert.Equal(!autoRestart, Wait(3000, balloon));
            Assert.Equal(autoRestart, Wait(3000, () => Alive().Count == 1));
            if (!autoRestart)
            {
                // Without auto-restart the open item has to bring the window back.
                ui.Click("NeonCord'u Aç");
                Assert.True(Wait(5000, () => Alive().Count == 1));
            }
        }
    }
}
