/*
 * Drives full launcher runs against an in-process HttpListener that serves whatever a test puts in
 * the files dictionary and 404 for anything else. The constructor resets UpdaterManager's static
 * run flag and rewires its delegates, so results can be read back as the launched flag and the
 * recorded progress states. Each test stages files and folders, pumps messages with RunUntil until
 * a condition holds, and then checks the status label, CurrentVersion and the disk. Dispose stops
 * the server and removes ClientRoot.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Launcher.Tests
{
    // Each test is one run of the launcher: the form as Bootstrap makes it, its timer driving
    // UpdaterManager, and the update server played here at the configured UpdateUrl.
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// The same folder UpdaterManager scans, so staged v.N folders are what the cycle sees.
        /// </summary>
        private static readonly string ClientRoot = Bootstrap.DirectoryRoot + "/Tefor";

        private readonly HttpListener server = new HttpListener();
        /// <summary>
        /// Keyed by request path without its leading slash, such as "version" or "v.2.zip"; a test
        /// fills it before RunUntil, and the Serve thread reads it.
        /// </summary>
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Every state passed to OnProgressUpdating, in order; a false entry marks a failed
        /// request.
        /// </summary>
        private readonly List<bool> progressStates = new List<bool>();
        private readonly UpdaterForm form;
        /// <summary>
        /// Set by the replacement OnFinishLaunch instead of starting the client.
        /// </summary>
        private bool launched;

        public UpdaterTests()
        {
            // The cycle goes through once a run, and each test is a new run.
            typeof(UpdaterManager).GetField("started", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);

            // Making the form installs the Windows Forms context; the runner keeps its own, and
            // RunUntil brings that context in while it pumps.
            SynchronizationContext runnerContext = SynchronizationContext.Current;
            form = new UpdaterForm();
            SynchronizationContext.SetSynchronizationContext(runnerContext);
            // The form's launch handler has cmd kill this process; the others stay the form's.
            UpdaterManager.OnFinishLaunch = () => launched = true;
            // The form's handler is captured so the wrapper can record each state and still pass
            // it on, leaving the bar and label as the form sets them.
            Action<int, bool> formProgress = UpdaterManager.OnProgressUpdating;
            UpdaterManager.OnProgressUpdating = (procent, state) =>
            {
                progressStates.Add(state);
                formProgress(procent, state);
            };

            // The listener answers at the same configured base URL the manager requests from;
            // HttpListener prefixes must end in a slash.
            server.Prefixes.Add(ConfigurationManager.AppSettings["UpdateUrl"]);
            server.Start();
            // A background thread, so a blocked GetContext never keeps the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContext throw, which ends Serve.
            server.Close();
            form.Dispose();
            if (Directory.Exists(ClientRoot))
            {
                // Removes downloads and staged folders so the next test starts with no installed
                // version.
                Directory.Delete(ClientRoot, true);
            }
        }

        [Fact]
        public void LaunchesTheHighestInstalledVersionWhenUpToDate()
        {
            Directory.CreateDirectory(ClientRoot + "/v.9");
            Directory.CreateDirectory(ClientRoot + "/v.12");
            files["version"] = Encoding.ASCII.GetBytes("12\n1.0.0.0\n");

            // Checked before RunUntil, when no tick has run yet, so the label still has the form's
            // initial text.
            Assert.Equal("Initialization updating...", Status());
            RunUntil(() => launched);

            Assert.True(launched);
            Assert.Equal(12, UpdaterManager.CurrentVersion);
            // No download began, so the status is still the parsed version.
            Assert.Equal("Current version v.12, parsing remote version...", Status());
        }

        [Fact]
        public void DownloadsAndUnpacksANewerClientThenLaunches()
        {
            // No client folder exists, so CurrentVersion starts at 0 and remote 2 triggers the
            // download of v.2.zip.
            files["version"] = Encoding.ASCII.GetBytes("2\n1.0.0.0\n");
            files["v.2.zip"] = Zip("Tefor.exe", "client");

            RunUntil(() => launched);

            Assert.True(launched);
            Assert.Equal(2, UpdaterManager.CurrentVersion);
            // The zip entry lands in v.2, the folder name a later scan reads as version 2.
            Assert.Equal("client", File.ReadAllText(ClientRoot + "/v.2/Tefor.exe"));
            Assert.False(File.Exists(ClientRoot + "/v.2.zip"));
            Assert.Equal("Download update...", Status());
        }

        [Fact]
        public void FailedDownloadReportsErrorAndDoesNotLaunch()
        {
            // Version 1 is above none, but no v.1.zip is served, so the 404 ends the download with
            // an error.
            files["version"] = Encoding.ASCII.GetBytes("1\n1.0.0.0\n");

            // Waits for the false state, because a failed run never sets launched.
            RunUntil(() => progressStates.Contains(false));

            Assert.Equal("Download update...", Status());
            Assert.False(launched);
            Assert.False(Directory.Exists(ClientRoot + "/v.1"));
        }

        [Fact]
        public void NewerLauncherStartsASelfUpdate()
        {
            files["version"] = Encoding.ASCII.GetBytes("1\n1.0.0.1\n");

            RunUntil(() => progressStates.Contains(false));

            Assert.True(UpdaterManager.HasSelfUpdate);
            // No Launcher.exe is served, so the download fails and nothing is replaced.
            Assert.Equal("Download self update...", Status());
            Assert.False(launched);
        }

        [Fact]
        public void ProgressOverAHundredFillsTheBar()
        {
            // Called directly, with no run; 150 is above 100, and the expected width is the full
            // bar.
            UpdaterManager.OnProgressUpdating(150, true);

            Assert.Equal(356, form.Controls.OfType<PictureBox>().Single().Width);
        }

        [Fact]
        public void ToolButtonsShowTheirFramesAndMinimise()
        {
            // Found by name; its only child is the picture that shows the icon frame.
            Control minimise = form.Controls.Cast<Control>().Single(c => c.Name == "btn_min");
            Control picture = minimise.Controls[0];
            // The row picks the minimise icon and stays whatever the frame.
            int row = picture.Location.Y;

            // Down is raised on the button, while up and click go to the picture; the x offset
            // picks the frame, giving -60 when pressed, -30 after release and 0 after leave.
            Raise(minimise, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            Assert.Equal(new System.Drawing.Point(-60, row), picture.Location);
            Raise(picture, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            Assert.Equal(new System.Drawing.Point(-30, row), picture.Location);
            Raise(minimise, "OnMouseLeave", EventArgs.Empty);
            Assert.Equal(new System.Drawing.Point(0, row), picture.Location);

            Raise(picture, "OnClick", EventArgs.Empty);
            Assert.Equal(FormWindowState.Minimized, form.WindowState);
        }

        #region helpers

        private void Serve()
        {
            // Exceptions after the listener closes end the loop quietly, and the filter lets any
            // other exception through.
            try
            {
                while (true)
                {
                    // Blocks until a request arrives or the listener is closed.
                    HttpListenerContext context = server.GetContext();
                    // AbsolutePath begins with '/', so "/v.2.zip" becomes the key "v.2.zip".
                    if (files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out byte[] body))
                    {
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    else
                    {
                        // An unknown name gets a 404 with no body, which WebClient reports as an
                        // error.
                        context.Response.StatusCode = 404;
                    }
                    // Close sends the response, and without it the client keeps waiting.
                    context.Response.Close();
                }
            }
            catch (Exception) when (!server.IsListening)
            {
            }
        }

        // Runs this thread as the launcher's UI thread: the timer ticks, and WebClient's events come
        // back through the Windows Forms context, while the messages are pumped.
        private static void RunUntil(Func<bool> done)
        {
            // Saved so the runner's context comes back after pumping, as in the constructor.
            SynchronizationContext runnerContext = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var watch = Stopwatch.StartNew();
            // Gives up after 10 seconds, and the test's asserts then report the run that never
            // finished.
            while (!done() && watch.ElapsedMilliseconds < 10000)
            {
                // DoEvents delivers the timer ticks and the posted WebClient callbacks, and the
                // sleep keeps the loop from spinning.
                Application.DoEvents();
                Thread.Sleep(10);
            }
            SynchronizationContext.SetSynchronizationContext(runnerContext);
        }

        private string Status()
        {
            // The form has a single Label, the status line, and Single throws if that changes.
            return form.Controls.OfType<Label>().Single().Text;
        }

        private static void Raise(Control control, string method, EventArgs e)
        {
            // OnMouseDown and the others are protected on Control, so reflection calls them to
            // fire the handlers as real input would.
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });
        }

        private static byte[] Zip(string name, string text)
        {
            var stream = new MemoryStream();
            // With leaveOpen true, the MemoryStream stays usable after the archive is disposed,
            // and disposal writes the central directory before ToArray reads the stream.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
            {
                writer.Write(text);
            }
            return stream.ToArray();
        }

        #endregion
    }
}
