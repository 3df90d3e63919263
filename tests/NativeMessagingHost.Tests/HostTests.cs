/*
 * Runs the built native messaging host under Mono as Chrome or Firefox would start it, and checks
 * relaying, refusals, app restarts and failure logging. Send and Receive speak the host's
 * length-prefixed framing. Lay builds a throwaway folder for each host, holding the host's build
 * output and optionally the desktop app stub under a chosen name. Start launches the host there,
 * points its event log into that folder, and collects its stderr in appLines, including what the
 * app it starts writes to stderr. Logged polls that event log, and Dispose kills what still runs
 * from each folder before deleting it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TalroNix.ElleRix.Stubs;
using Xunit;

namespace TalroNix.ElleRix.NativeMessagingHost.Tests
{
    // Each test runs the host as a browser does, in a folder of its own, with the desktop app's stand-in beside it.
    public class HostTests : IDisposable
    {
        const string Chrome = "chrome-extension://phicbbndgmmpogmijjkbmdhpioaieaha/";
        const string FirefoxId = "ellerix4@talronix.com";
        const string Desktop = "TalroNix.ElleRix.Desktop.exe";
        const string Unsupported = "zenriLor Native Messaging Host started in an unsupported way.";
        const int EndTimeout = 90000; // at exit, Mono may wait out an idle pool thread for up to a minute

        // This assembly lies in tests/NativeMessagingHost.Tests/bin/CONFIGURATION/net10.0/
        static readonly DirectoryInfo Output = new DirectoryInfo(AppContext.BaseDirectory);
        /// <summary>
        /// Climbs five levels up from bin/CONFIGURATION/net10.0: to CONFIGURATION, bin,
        /// NativeMessagingHost.Tests, tests, and then the repository root that Lay builds paths
        /// from.
        /// </summary>
        static readonly string Root = Output.Parent.Parent.Parent.Parent.Parent.FullName;

        /// <summary>
        /// Every folder Lay made in this test, so Dispose can stop its processes and delete it.
        /// </summary>
        readonly List<string> folders = new List<string>();
        /// <summary>
        /// The stub app's first stderr line shows the state message it was given.
        /// </summary>
        readonly ConcurrentQueue<string> appLines = new ConcurrentQueue<string>();

        [Fact]
        public void RelaysForChrome()
        {
            // Both messages go out before either answer is read, so the answers must keep their
            // order; the stub echoes each message after its first, which it treats as state.
            var host = Start(Lay(Desktop), Chrome);
            Send(host, "{\"a\":1}");
            Send(host, "{\"b\":2}");
            Assert.Equal("{\"a\":1}", Receive(host));
            Assert.Equal("{\"b\":2}", Receive(host));
            host.StandardInput.Close();
            Assert.True(host.WaitForExit(EndTimeout));
            Assert.Equal(0, host.ExitCode);
            host.WaitForExit(); // until the app that the host started has ended and its stderr is read
            // With nothing set, the state is "~"; the expected pipe name ends in session 0.
            Assert.Equal("zenrilor.0 state: ~", appLines.First());
        }

        [Fact]
        public void RelaysForFirefox()
        {
            var folder = Lay(Desktop);
            var host = Start(folder, Path.Combine(folder, "FirefoxManifest.json"), FirefoxId);
            Send(host, "{\"c\":3}");
            Assert.Equal("{\"c\":3}", Receive(host));
        }

        [Fact]
        public void RefusesOtherStarts()
        {
            // These starts are refused in turn: an unknown Chrome origin, a Chrome origin with
            // Firefox arguments added, a manifest lacking the id, one listing another id beside
            // it, and invalid JSON. With null, the built manifest is kept.
            AssertRefused(null, manifest => new[] { "chrome-extension://kbfnbcaeplbcioakkpcpgfkobkghlhen/" });
            AssertRefused(null, manifest => new[] { Chrome, manifest, FirefoxId });
            AssertRefused("{\"allowed_extensions\":[\"other@talronix.com\"]}", manifest => new[] { manifest, FirefoxId });
            AssertRefused("{\"allowed_extensions\":[\"ellerix4@talronix.com\",\"other@talronix.com\"]}", manifest => new[] { manifest, FirefoxId });
            AssertRefused("{", manifest => new[] { manifest, FirefoxId });
        }

        [Fact]
        public void ServesTheAppThatIsInstalled()
        {
            // Under this name the stub serves zenrilor4.<session> rather than zenrilor.<session>,
            // and the host must still reach it.
            var host = Start(Lay("Agile1pAgent.exe"), Chrome);
            Send(host, "old");
            Assert.Equal("old", Receive(host));
            host.StandardInput.Close();

            // With no app beside it, the host must end by itself with exit code 0 and empty
            // stdout, although its stdin stays open.
            var alone = Start(Lay(null), Chrome);
            Assert.True(alone.WaitForExit(EndTimeout));
            Assert.Equal(0, alone.ExitCode);
            Assert.Equal("", alone.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void KeepsTheAppsState()
        {
            var folder = Lay(Desktop);
            // The test starts this app, not the host, so its stderr stays out of appLines; the
            // sleep lets it open the pipe before the host connects.
            var app = Process.Start("mono", Path.Combine(folder, Desktop));
            Thread.Sleep(2000);
            var host = Start(folder, Chrome);
            Send(host, "~saved");
            Send(host, "ping");
            // Only ping comes back; ~saved is not echoed and reappears below as state.
            Assert.Equal("ping", Receive(host));

            // The host must now start an app of its own to answer next; the final assertion checks
            // that this app got ~saved as its state, while ~x is relayed like any message.
            app.Kill();
            Thread.Sleep(1000);
            Send(host, "next");
            Assert.Equal("next", Receive(host));
            Send(host, "~x");
            Assert.Equal("~x", Receive(host));
            host.StandardInput.Close();
            host.WaitForExit();
            Assert.Equal("zenrilor.0 state: ~saved", appLines.First());
        }

        [Fact]
        public void LogsAFailure()
        {
            var folder = Lay(null);
            // An empty file under the app's name cannot be started, so the host should exit and
            // log an entry containing StartApp.
            File.WriteAllText(Path.Combine(folder, Desktop), "");
            var host = Start(folder, Chrome);
            Send(host, "x");
            Assert.True(host.WaitForExit(EndTimeout));
            Assert.True(Logged(folder, "StartApp"));
        }

        [Fact]
        public void EndsOnAnUnreasonableLength()
        {
            // Each length is sent as a bare header with no body: 0, and 4 * 1024 * 1024 = 4194304.
            // The host must exit with code 0 on the header alone, and an empty appLines shows no
            // app ran.
            foreach (var length in new[] { 0, 4 * 1024 * 1024 })
            {
                var host = Start(Lay(Desktop), Chrome);
                host.StandardInput.BaseStream.Write(BitConverter.GetBytes(length));
                host.StandardInput.BaseStream.Flush();
                Assert.True(host.WaitForExit(EndTimeout));
                Assert.Equal(0, host.ExitCode);
            }
            Assert.Empty(appLines);
        }

        public void Dispose()
        {
            foreach (var folder in folders)
            {
                // The trailing slash limits the pattern to command lines with paths inside this
                // folder.
                Process.Start("pkill", $"-KILL -f {folder}/").WaitForExit(); // the hosts and apps started from it
                Directory.Delete(folder, true);
            }
        }

        void AssertRefused(string manifestText, Func<string, string[]> args)
        {
            var folder = Lay(Desktop);
            var manifest = Path.Combine(folder, "FirefoxManifest.json");
            if (manifestText != null)
            {
                File.WriteAllText(manifest, manifestText);
            }
            var host = Start(folder, args(manifest));
            // Refusal is seen only through the event log. The host is then killed with its process
            // tree, and its stdout must have carried nothing.
            Assert.True(Logged(folder, Unsupported));
            host.Kill(true);
            Assert.Equal("", host.StandardOutput.ReadToEnd());
        }

        // A fresh folder with the built host and, unless app is null, the desktop app's stand-in under that name.
        string Lay(string app)
        {
            var folder = Directory.CreateTempSubdirectory("zenrilor").FullName;
            folders.Add(folder);
            // Output.Parent.Name is the configuration, so host and stub come from the same
            // configuration as this test build.
            var built = Path.Combine(Root, "src/zenriLorReleases/chrome/native_messaging_host/bin", Output.Parent.Name, "net48");
            foreach (var file in new[] { "NativeMessagingHost.exe", "Newtonsoft.Json.dll", "FirefoxManifest.json" })
            {
                File.Copy(Path.Combine(built, file), Path.Combine(folder, file));
            }
            if (app != null)
            {
                // The copy is always the DesktopApp stub; only the file name varies, and the stub
                // picks its pipe from that name.
                File.Copy(Path.Combine(Root, "stubs/DesktopApp/bin", Output.Parent.Name, "net48", Desktop), Path.Combine(folder, app));
            }
            return folder;
        }

        Process Start(string folder, params string[] args)
        {
            var startInfo = new ProcessStartInfo("mono")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = folder
            };
            startInfo.ArgumentList.Add(Path.Combine(folder, "NativeMessagingHost.exe"));
            foreach (var arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }
            // Mono writes the host's event log under folder/Application, where Logged looks.
            startInfo.Environment["MONO_EVENTLOG_TYPE"] = "local:" + folder;
            var process = Process.Start(startInfo);
            process.ErrorDataReceived += (sender, e) =>
            {
                if (e.Data != null) appLines.Enqueue(e.Data);
            };
            // Reading stderr asynchronously keeps a full stderr pipe from stalling the host or its
            // app.
            process.BeginErrorReadLine();
            return process;
        }

        static void Send(Process host, string message)
        {
            Framing.Write(host.StandardInput.BaseStream, Encoding.UTF8.GetBytes(message));
        }

        static string Receive(Process host)
        {
            // The read runs on a task so that a silent host fails the test after 30 seconds
            // instead of hanging it.
            var read = Task.Run(() => Framing.Read(host.StandardOutput.BaseStream));
            Assert.True(read.Wait(TimeSpan.FromSeconds(30)), "no message from the host");
            return Encoding.UTF8.GetString(read.Result);
        }

        static bool Logged(string folder, string text)
        {
            var application = Path.Combine(folder, "Application");
            // Polls 200 times at 100 ms, about 20 seconds, rereading every log file each time,
            // since the entry may be written late.
            for (var i = 0; i < 200; i++, Thread.Sleep(100))
            {
                if (Directory.Exists(application) && Directory.GetFiles(application).Any(x => File.ReadAllText(x).Contains(text))) return true;
            }
            return false;
        }
    }
}
