// Stand-in for the zenriLor desktop app (TalroNix.ElleRix.Desktop.exe, or Agile1pAgent.exe): serves the host's pipe
// for one host and sends each message back. Its log goes to stderr: it inherits the host's stdout, the browser's channel.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace TalroNix.ElleRix.Stubs
{
    class DesktopApp
    {
        static void Main(string[] args)
        {
            var isAgent = Path.GetFileNameWithoutExtension(typeof(DesktopApp).Assembly.Location) == "Agile1pAgent";
            var pipeName = (isAgent ? "zenrilor4." : "zenrilor.") + Process.GetCurrentProcess().SessionId;
            using (var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut))
            {
                pipe.WaitForConnection();
                var kind = "state";
                byte[] message;
                while ((message = Framing.Read(pipe)) != null)
                {
                    Console.Error.WriteLine($"{pipeName} {kind}: {Encoding.UTF8.GetString(message)}");
                    if (kind == "message")
                    {
                        Framing.Write(pipe, message);
                    }
                    kind = "message";
                }
            }
        }
    }
}
