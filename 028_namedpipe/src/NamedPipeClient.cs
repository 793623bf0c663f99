/*
 * Sends one request over a named pipe and waits for one reply: each call connects, writes the
 * request as JSON ending in '\0', reads up to the next '\0' and deserializes that text as T.
 * Timeouts and I/O errors are logged and yield default(T), while any other exception is logged and
 * rethrown.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using System.Text;
using Newtonsoft.Json;
using static Newtonsoft.Json.JsonConvert;

namespace namedpipe;

public class NamedPipeClient
{
    readonly string _basePath;
    readonly int _timeoutMilliseconds;

    public NamedPipeClient(string basePath, int timeoutMilliseconds)
    {
        _basePath = basePath;
        _timeoutMilliseconds = timeoutMilliseconds;
    }

    public async Task<T> SendAsync<T>(string endPointName, NamedPipeRequest message)
    {
        // Must match the path NamedPipeServer builds from the same base path and endpoint name, or
        // no server will accept the connection.
        string pipePath = Path.Combine(_basePath, "tmp", "pipe_" + endPointName);

        try
        {
            using (var pipeStream = new NamedPipeClientStream(".", pipePath, PipeDirection.InOut))
            {
                // Throws TimeoutException if no server instance accepts within
                // _timeoutMilliseconds.
                await pipeStream.ConnectAsync(_timeoutMilliseconds);

                // leaveOpen stops disposal of the reader or writer from closing the pipe; the
                // outer using closes it.
                using (var writer = new StreamWriter(pipeStream, leaveOpen: true))
                using (var reader = new StreamReader(pipeStream, leaveOpen: true))
                {
                    // Serialize request
                    var messageString = JsonConvert.SerializeObject(message, typeof(NamedPipeRequest), Settings.jsonSerializerSettings) + '\0';
                    // Passing NamedPipeRequest as the declared type makes TypeNameHandling.Auto
                    // add a $type for the concrete subclass, which the server needs to rebuild the
                    // abstract request.
                    await writer.WriteAsync(messageString);
                    await writer.FlushAsync();

                    // Wait for response
                    string responseString = await ReadMessageAsync(reader);

                    // Deserialize response
                    return JsonConvert.DeserializeObject<T>(responseString, Settings.jsonSerializerSettings);
                }
            }
        }
        catch (TimeoutException ex)
        {
            Console.WriteLine("TimeoutException: " + ex.Message);
            return default(T);
        }
        catch (IOException ex)
        {
            Console.WriteLine("IOException occurred: " + ex.Message);
            return default(T);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Unexpected error occurred: " + ex.Message);
            throw;
        }
    }

    async Task<string> ReadMessageAsync(StreamReader reader)
    {
        var message = new StringBuilder();
        var buffer = new char[1];
        // Reads one char at a time and drops the '\0'; if the stream ends first, whatever was
        // read, possibly empty, is returned.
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
