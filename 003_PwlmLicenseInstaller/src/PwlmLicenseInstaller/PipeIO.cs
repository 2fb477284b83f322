/*
 * Carries text one way, from an elevated child to its parent, over a named pipe. The parent
 * creates the server and names it from its own process handle. A background thread waits for one
 * client and copies each received line to the console until the client closes. The child opens the
 * client by that name and writes lines to it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace PwlmLicenseInstaller
{
    class PipeIO : IDisposable
    {
        public string Handle { get; private set; }
        private NamedPipeServerStream server;
        private NamedPipeClientStream client;
        public PipeIO()
        {
            Handle = "LicenseInstaller" + Process.GetCurrentProcess().Handle.ToString();
            server = new NamedPipeServerStream(Handle, PipeDirection.In, -1, PipeTransmissionMode.Byte);
            new Thread(Listen) { IsBackground = true }.Start();
        }
        public PipeIO(string handle)
        {
            client = new NamedPipeClientStream(".", handle, PipeDirection.Out);
            // Blocks until a server with this name is listening.
            client.Connect();
        }
        /// <summary>
        /// Does not flush, unlike WriteLine, so the text may stay buffered until the next flush or
        /// dispose.
        /// </summary>
        public void Write(string message)
        {
            var buffer = Encoding.Default.GetBytes(message);
            client.Write(buffer, 0, buffer.Length);
        }
        public void WriteLine(string message)
        {
            var buffer = Encoding.Default.GetBytes(message + Environment.NewLine);
            client.Write(buffer, 0, buffer.Length);
            client.Flush();
        }
        void Listen()
        {
            server.WaitForConnection();
            using (var reader = new StreamReader(server))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Console.WriteLine(line);
                }
            }
        }
        public void Dispose()
        {
            if (client != null)
            {
                client.Dispose();
            }
            if (server != null)
            {
                server.Dispose();
            }
        }
    }
}
