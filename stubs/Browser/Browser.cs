// Stand-in for the browser: starts the host as a browser does (ARGS: the host's exe, then the browser's arguments for it),
// sends each line of stdin as one message and prints each message from the host as one line.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TalroNix.ElleRix.Stubs
{
    class Browser
    {
        static void Main(string[] args)
        {
            var startInfo = new ProcessStartInfo(Path.GetFullPath(args[0]), string.Join(" ", args.Skip(1).Select(x => $"\"{x}\"")))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            var received = new AutoResetEvent(false);
            using (var host = Process.Start(startInfo))
            {
                Task.Run(() =>
                {
                    byte[] message;
                    while ((message = Framing.Read(host.StandardOutput.BaseStream)) != null)
                    {
                        Console.WriteLine(Encoding.UTF8.GetString(message));
                        received.Set();
                    }
                });

                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    Framing.Write(host.StandardInput.BaseStream, Encoding.UTF8.GetBytes(line));
                }

                // Let the answers come until the host has been quiet for 5 seconds, then close it as a browser does.
                while (received.WaitOne(5000))
                {
                }
                host.StandardInput.Close();
                host.WaitForExit();
            }
        }
    }
}
