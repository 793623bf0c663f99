/*
 * Serves one named-pipe endpoint. Each pass of the loop opens a fresh pipe instance and waits for
 * a client. It reads one '\0'-terminated JSON request, hands it to the supplied delegate and
 * writes the delegate's result back as '\0'-terminated JSON, then drops the connection. Clients
 * are served one at a time, and exceptions are logged without ending the loop.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace namedpipe;

public class NamedPipeServer 
{
    /// <summary>
    /// Receives the deserialized request; the object it returns is serialized as the reply, which
    /// the client reads as its T.
    /// </summary>
    public delegate object ProcessMessageDelegate(NamedPipeRequest message);

    readonly string _pipePath;
    readonly ProcessMessageDelegate _processMessages;

    public NamedPipeServer(string basePath, string endPointName, ProcessMessageDelegate processMessages)
    {
        var tmpPath = Path.Combine(basePath, "tmp");

        // Creates basePath/tmp if it is missing; the pipe path is built under it the same way the
        // client builds it.
        if (!Directory.Exists(tmpPath))
        {
            Directory.CreateDirectory(tmpPath);
        }

        _pipePath = Path.Combine(tmpPath, "pipe_" + endPointName);
        _processMessages = processMessages;
    }


    public async void Start()
    {
        while (true)
        {
            try
            {
                // Disposed at the end of each pass, which closes this client's connection before
                // the next instance is created.
                using var pipeStream = new NamedPipeServerStream(_pipePath, PipeDirection.InOut);

                await pipeStream.WaitForConnectionAsync();

                using var reader = new StreamReader(pipeStream, leaveOpen: true);
                using var writer = new StreamWriter(pipeStream, leaveOpen: true);
                {
                    string messageString = await ReadMessageAsync(reader);

                    var message = JsonConvert.DeserializeObject<NamedPipeRequest>(messageString, Settings.jsonSerializerSettings);

                    // When deserialization yields null, nothing is written back and the connection
                    // closes at the end of the pass.
                    if (message != null)
                    {
                        var response = _processMessages(message);

                        // Serialize the response
                        var responseString = JsonConvert.SerializeObject(response, Settings.jsonSerializerSettings) + '\0';
                        await writer.WriteAsync(responseString);
                        await writer.FlushAsync();
                    }
                }
            }
            catch (IOException ex)
            {
                Console.WriteLine("IOException occurred: " + ex.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unexpected error occurred: " + ex.Message);
            }
        }
    }

    async Task<string> ReadMessageAsync(StreamReader reader)
    {
        var message = new StringBuilder();
        var buffer = new char[1];
        while (await reader.ReadAsync(buffer, 0, 1) > 0)
        {
            if (buffer[0] == '\0')
            {
                break; // Null terminator reached, message complete
            }
            message.Append(buffer[0]);
        }
        return message.ToString();
    }
}
