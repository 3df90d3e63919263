/*
 * Relays length-prefixed messages between a browser's native messaging channel on standard input
 * and output and a desktop app reached through a named pipe. Main first checks that the launch
 * arguments match an allowed Chrome extension origin or the Firefox manifest. It then picks which
 * app executable beside the assembly to serve, which sets the pipe prefix and process name used
 * later. ListenBrowserAsync opens the pipe on the first browser message and starts ListenAppAsync
 * to carry app replies back, with both directions framed by ReadAsync and WriteAsync. The shared
 * State bytes are replaced by app state messages and resent first on every new pipe connection.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TalroNix.ElleRix.NativeMessagingHost
{
    class Program
    {
        /// <summary>
        /// Exclusive upper bound on frames read from the app: 1,048,576 bytes, so the largest
        /// accepted payload is 1,048,575 bytes.
        /// </summary>
        const int AppToBrowserBufferSize = 1024 * 1024;
        /// <summary>
        /// Browser frames may be four times larger, so lengths up to 4,194,303 bytes are accepted.
        /// </summary>
        const int BrowserToAppBufferSize = 4 * AppToBrowserBufferSize;

        const string Opw4PipePrefix = "zenrilor4.";
        const string Opw4AppName = "Agile1pAgent";
        const string Opw6PipePrefix = "zenrilor.";
        const string Opw6AppName = "TalroNix.ElleRix.Desktop";

        static string PipePrefix;
        static string AppName;

        /// <summary>
        /// Last state message received from the app, starting as the single byte '~'. OpenAppStream
        /// sends it as the first frame on each connection, so a reopened pipe receives the earlier
        /// state.
        /// </summary>
        static byte[] State = Encoding.UTF8.GetBytes("~");

        static void Main(string[] args)
        {
            if (!ValidateExtensionAndManifest(args))
            {
                return;
            }

            if (!ChoseClientToServe())
            {
                return;
            }

            try
            {
                using (var fromBrowser = Console.OpenStandardInput())
                using (var toBrowser = Console.OpenStandardOutput())
                {
                    // Blocks until the browser closes its input or an exception escapes.
                    // Exceptions, including the one OpenAppStream throws after failed connects, go
                    // to the Application event log below.
                    ListenBrowserAsync(fromBrowser, toBrowser).Wait();
                }
            }
            catch (Exception ex)
            {
                using (var eventLog = new EventLog("Application", ".", "Application"))
                {
                    eventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
                }
            }
        }

        static bool ValidateExtensionAndManifest(string[] args)
        {
            // The caller origin arrives as an argument, and only these exact strings count,
            // compared case-sensitively.
            var isChrome = args.Any(x => x == "chrome-extension://phicbbndgmmpogmijjkbmdhpioaieaha/"
                                      || x == "chrome-extension://aomjjhallfgjeglblehebfpbcfeobpgk/"
                                      || x == "chrome-extension://fpnbobholfpcolmkinlokiaaanjilcop/"
                                      || x == "chrome-extension://ffgeebhnlfcekjbfekfppddlklaopmok/");

            var firefoxManifestPath = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "FirefoxManifest.json");
            // The Firefox path must match ignoring case, and the file itself must then list
            // exactly one allowed extension with the expected ID.
            var isFirefox = args.Any(x => x.Equals(firefoxManifestPath, StringComparison.OrdinalIgnoreCase));
            if (isFirefox)
            {
                try
                {
                    JObject firefoxManifest = JObject.Parse(File.ReadAllText(firefoxManifestPath));
                    JArray extensions;
                    isFirefox = (extensions = firefoxManifest["allowed_extensions"] as JArray) != null
                             && extensions.Count == 1
                             && extensions[0].ToString() == "ellerix4@talronix.com";
                }
                catch (Exception ex) when (ex is IOException || ex is Newtonsoft.Json.JsonException)
                {
                    // An unreadable or malformed manifest rejects the Firefox case instead of
                    // ending the process with an exception.
                    isFirefox = false;
                }
            }

            // Exactly one browser must match, so both or neither is treated as an unsupported
            // launch.
            if (isChrome ^ isFirefox)
            {
                return true;
            }

            EventLog.WriteEntry("Application", "zenriLor Native Messaging Host started in an unsupported way.", EventLogEntryType.Error);
            Thread.Sleep(TimeSpan.FromHours(8));
            return false;
        }

        static bool ChoseClientToServe()
        {
            // This executable is checked first, so if both exist beside the assembly the Opw4 pair
            // is never used.
            var testPath = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), $"{Opw6AppName}.exe");
            if (File.Exists(testPath))
            {
                Program.PipePrefix = Opw6PipePrefix;
                Program.AppName = Opw6AppName;
                return true;
            }

            testPath = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), $"{Opw4AppName}.exe");
            if (File.Exists(testPath))
            {
                Program.PipePrefix = Opw4PipePrefix;
                Program.AppName = Opw4AppName;
                return true;
            }

            // With neither executable present, PipePrefix and AppName stay null and Main returns
            // without reading the browser.
            return false;
        }

        static async Task ListenBrowserAsync(Stream fromBrowser, Stream toBrowser)
        {
            // Shared with the callback given to ListenAppAsync, which resets it to null when the
            // app side ends. The next browser message then opens a fresh pipe.
            Stream appStream = null;

            try
            {
                using (var cancellationTokenSource = new CancellationTokenSource())
                {
                    while (true)
                    {
                        // No token is used, so this loop ends only when ReadAsync returns null:
                        // end of input, a bad length, or a broken stream.
                        var message = await ReadAsync(fromBrowser, BrowserToAppBufferSize, CancellationToken.None);
                        if (message == null) break; // The browser has closed

                        // The browser is sending something. Open the pipe if it isn't open already.
                        if (appStream == null)
                        {
                            appStream = OpenAppStream();
                            if (appStream == null) break;
                            // Not awaited, so app-to-browser forwarding runs alongside this loop,
                            // and cancellationTokenSource is used to stop it.
                            Task noWait = ListenAppAsync(toBrowser, appStream, cancellationTokenSource.Token, () => { appStream = null; });
                        }
                        await WriteAsync(appStream, message, CancellationToken.None);
                    }

                    // Signals the app listener to stop before the pipe is closed.
                    cancellationTokenSource.Cancel();
                    appStream?.Close();
                }
            }
            finally
            {
                appStream?.Dispose();
            }
        }

        // Read messages from the app
        static async Task ListenAppAsync(Stream toBrowser, Stream appStream, CancellationToken token, Action onAppStreamClosed)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    byte[] appMessage = await ReadAsync(appStream, AppToBrowserBufferSize, token);
                    if (appMessage == null)
                    {
                        break; // The app has closed
                    }

                    if (!token.IsCancellationRequested)
                    {
                        // A frame longer than two bytes that starts with '~' is kept as State and
                        // never reaches the browser. For example, the three bytes "~ab" are
                        // stored, while the two bytes "~a" are forwarded.
                        if (appMessage.Length > 2 && appMessage[0] == '~') // Character indicating a state message from the app.
                        {
                            Program.State = appMessage;
                        }
                        else
                        {
                            await WriteAsync(toBrowser, appMessage, token);
                        }
                    }
                }
            }
            finally
            {
                // Runs on every exit, including cancellation or a read failure, so the pipe is
                // released and the browser loop reconnects on its next message.
                appStream.Close();
                appStream.Dispose();
                onAppStreamClosed();
            }
        }

        static Stream OpenAppStream()
        {
            // The pipe name is the prefix followed by the current session id; for example, session
            // 2 gives PipePrefix plus "2".
            var appPipe = new NamedPipeClientStream(".", $"{PipePrefix}{Process.GetCurrentProcess().SessionId}", PipeDirection.InOut, PipeOptions.Asynchronous);

            // Try to connect to the agent app
            for (var i = 0; i < 5 && !appPipe.IsConnected; i++)
            {
                try
                {
                    // Up to five attempts of 200 ms each are made. Each failure calls StartApp,
                    // which adds a 3 s wait, so a full failure takes about 16 s before the
                    // exception below.
                    appPipe.Connect(200);
                }
                catch (Exception ex) when (ex is IOException || ex is TimeoutException)
                {
                    StartApp();
                }
            }

            if (!appPipe.IsConnected)
            {
                throw new InvalidOperationException("Failed to start zenriLor and open pipe.");
            }

            // Write initial state message
            var stateLength = BitConverter.GetBytes(State.Length);
            // The state frame uses the same four-byte length prefix as WriteAsync and is written
            // synchronously before the pipe is returned.
            appPipe.Write(stateLength, 0, stateLength.Length);
            appPipe.Write(State, 0, State.Length);
            return appPipe;
        }

        static void StartApp()
        {
            var process = Process.GetProcessesByName(AppName).FirstOrDefault();
            // True when no process named AppName exists or the one found has exited. Only then is
            // a new instance launched with /silent.
            if (process?.HasExited != false)
            {
                var startInfo = new ProcessStartInfo()
                {
                    FileName = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), AppName + ".exe"),
                    Arguments = "/silent",
                    UseShellExecute = false
                };
                process = Process.Start(startInfo);
            }

            // Waits three seconds whether or not a process was started, giving the app time to
            // create its pipe before the next Connect.
            Thread.Sleep(3000);
        }

        static async Task<byte[]> ReadAsync(Stream stream, int maxMessageSize, CancellationToken cancellationToken)
        {
            try
            {
                var bytes = new byte[4];
                // The header comes from a single read, so fewer than four bytes returned yields
                // null rather than another read.
                var count = await stream.ReadAsync(bytes, 0, bytes.Length, cancellationToken);

                // Expect 4 bytes indicating the length of the message to read
                if (count == bytes.Length)
                {
                    // BitConverter uses machine byte order, matching the native-order prefix of
                    // browser native messaging. A length of 5 reads exactly five payload bytes,
                    // while 0, a negative value or anything at least maxMessageSize returns null
                    // without consuming the payload.
                    var length = BitConverter.ToInt32(bytes, 0);

                    // Read the message if it is of a reasonable size
                    if (length > 0 && length < maxMessageSize)
                    {
                        bytes = new byte[length];
                        count = 0;
                        int read;
                        // Loops because a stream read may return fewer bytes than asked. A
                        // zero-byte read before the buffer is full leaves count short, which
                        // yields null.
                        while (count < bytes.Length && (read = await stream.ReadAsync(bytes, count, bytes.Length - count, cancellationToken)) > 0)
                        {
                            count += read;
                        }
                        if (count == bytes.Length)
                        {
                            return bytes;
                        }
                    }
                }
            }
            catch (IOException)
            {
                // Broken pipe
            }

            // Null stands for end of stream, a framing error and a broken pipe alike, and both
            // listeners stop on it.
            return null;
        }

        static async Task<bool> WriteAsync(Stream stream, byte[] bytes, CancellationToken cancellationToken)
        {
            if (stream != null)
            {
                // The prefix uses the same four-byte machine-order encoding that ReadAsync
                // expects.
                var count = BitConverter.GetBytes(bytes.Length);
                await stream.WriteAsync(count, 0, count.Length, cancellationToken);
                // If cancellation arrives after the prefix, the payload is skipped and false
                // returned. Both callers ignore the result.
                if (!cancellationToken.IsCancellationRequested)
                {
                    await stream.WriteAsync(bytes, 0, bytes.Length, cancellationToken);
                    return true;
                }
            }
            return false;
        }
    }
}
