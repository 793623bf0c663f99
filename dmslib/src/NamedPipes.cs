using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace dmslib
{
    /// <summary>
    /// Text messages between the DMS host and its programs over named pipes.
    /// A program listens on a pipe named after its process id; the host listens on "DMS".
    /// One message per connection, UTF-8, ended by closing the connection.
    /// </summary>
    public class NamedPipes
    {
        public delegate void LogMessage(string message);
        public delegate void NamedPipeMessage(string message);

        public event LogMessage logMessage;
        public event NamedPipeMessage PipeMessage;

        /// <summary>
        /// Starts maxNumberOfServerInstances background servers on the pipe; each message raises PipeMessage
        /// </summary>
        public void Listen(string pipeName, int maxNumberOfServerInstances)
        {
            int instances = Math.Max(1, maxNumberOfServerInstances);
            for (int i = 0; i < instances; i++)
            {
                Thread thread = new Thread(() => ServerLoop(pipeName, instances)) { IsBackground = true, Name = "NamedPipe " + pipeName };
                thread.Start();
            }
        }

        private void ServerLoop(string pipeName, int maxNumberOfServerInstances)
        {
            while (true)
            {
                try
                {
                    using (NamedPipeServerStream server = new NamedPipeServerStream(pipeName, PipeDirection.In, maxNumberOfServerInstances, PipeTransmissionMode.Byte, PipeOptions.None))
                    {
                        server.WaitForConnection();
                        string message;
                        using (StreamReader reader = new StreamReader(server, Encoding.UTF8))
                        {
                            message = reader.ReadToEnd();
                        }
                        PipeMessage?.Invoke(message);
                    }
                }
                catch (Exception ex)
                {
                    logMessage?.Invoke("Named pipe '" + pipeName + "': " + ex.Message);
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Sends one message to the pipe; gives up after timeoutMs if nobody listens
        /// </summary>
        public void Send(string message, string pipeName, int timeoutMs)
        {
            try
            {
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.None))
                {
                    client.Connect(timeoutMs);
                    byte[] bytes = Encoding.UTF8.GetBytes(message ?? "");
                    client.Write(bytes, 0, bytes.Length);
                    client.Flush();
                }
            }
            catch (Exception ex)
            {
                logMessage?.Invoke("Sending to named pipe '" + pipeName + "' failed: " + ex.Message);
            }
        }
    }
}
