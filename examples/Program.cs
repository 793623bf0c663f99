/*
 * Short examples of the libraries that no program of the project calls:
 * 018 unitconverter, 021 ecanlib, 025 RingBuffer and 028 namedpipe (client with its server).
 * Run: dotnet run --project examples -- <name> <arguments>
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace examples
{
    public static class Program
    {
        /// <summary>
        /// Printed to standard error, with exit code 2, when the arguments match no case in Main.
        /// </summary>
        private const string Usage = @"dotnet run --project examples -- <name> ...
  unitconverter <unit name>...                 units from UnitConverter.txt in the current folder
  ecan <ip> <port> [<id hex> <data hex>]...    sends the frames given, then prints the frames read within 5 s
  ringbuffer <size> <byte>...                  writes the bytes to a FIFOBuffer and reads them back
  pipe-server <folder> <endpoint>              answers pipe-send requests until Ctrl+C
  pipe-send <folder> <endpoint> <text>         sends the text to pipe-server and prints its reply";

        /// <summary>
        /// Only format, overflow, argument and not-implemented exceptions become exit code 1 with
        /// their message; any other exception leaves Main unhandled.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            try
            {
                switch (args.FirstOrDefault())
                {
                    case "unitconverter" when args.Length > 1:
                        UnitConverterExample(args.Skip(1));
                        return 0;
                    // After name, ip and port come id and data pairs, so the count is odd: ecan
                    // <ip> <port> 123 0102 has five arguments, and an id without data falls to
                    // Usage.
                    case "ecan" when args.Length > 2 && args.Length % 2 == 1:
                        return await EcanExample(args[1], int.Parse(args[2]), args.Skip(3).ToArray());
                    case "ringbuffer" when args.Length > 2:
                        // byte.Parse throws for text that is not a number from 0 to 255, which
                        // Main reports as exit code 1.
                        RingBufferExample(int.Parse(args[1]), args.Skip(2).Select(byte.Parse).ToArray());
                        return 0;
                    case "pipe-server" when args.Length == 3:
                        await PipeServerExample(args[1], args[2]);
                        return 0;
                    // The pipe examples need exact counts, so a text with spaces must be quoted to
                    // stay one argument.
                    case "pipe-send" when args.Length == 4:
                        return await PipeSendExample(args[1], args[2], args[3]);
                }
                Console.Error.WriteLine(Usage);
                return 2;
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentException || ex is NotImplementedException)
            {
                Console.Error.WriteLine("Error: " + ex.Message);
                return 1;
            }
        }

        private static void UnitConverterExample(IEnumerable<string> unitNames)
        {
            var converter = new unitconverter.UnitConverter();
            foreach (string name in unitNames)
            {
                // Factor and offset are written with the invariant culture, so the decimal
                // separator does not depend on the machine's locale.
                if (converter.GetUnitParameters(name, out var unit))
                    Console.WriteLine($"{unit.Name}: {unit.PhysicalSize}, factor {unit.Factor.ToString(CultureInfo.InvariantCulture)}, offset {unit.Offset.ToString(CultureInfo.InvariantCulture)}, shown as {unit.NameUser}"
                        + (unit.ReadOnly ? ", read-only" : "") + (unit.IsDefaultMetric ? ", default metric" : "") + (unit.IsDefaultOilfield ? ", default oilfield" : "") + (unit.IsDefault ? ", default" : ""));
                else
                    Console.WriteLine($"{name}: not in UnitConverter.txt");
            }
        }

        private static async Task<int> EcanExample(string ip, int port, string[] frameArgs)
        {
            var ecan = new ecanlib.ECan(ip, port);
            // The frame arguments are parsed only after a connection succeeds, so a malformed id
            // or data shows up after connecting.
            if (!await ecan.Connect(CancellationToken.None))
                return 1;
            var frames = new List<EcanFrame>();
            for (int i = 0; i < frameArgs.Length; i += 2)
            {
                // An id above 0x7FF does not fit the 11-bit standard form and is sent as extended:
                // 7FF gives 2047 standard, 800 gives 2048 extended.
                uint id = uint.Parse(frameArgs[i], NumberStyles.HexNumber);
                // FromHexString needs an even number of hex digits; 0102 gives two bytes and so
                // Dlc 2, while 102 throws and ends in exit code 1.
                byte[] data = Convert.FromHexString(frameArgs[i + 1]);
                frames.Add(new EcanFrame { Id = id, IsExtended = id > 0x7FF, Dlc = (byte)data.Length, Data = data });
            }
            // With no frames given, nothing is sent and the example only reads.
            if (frames.Count > 0 && !await ecan.SendFramesAsync(frames, CancellationToken.None))
                return 1;
            Console.WriteLine($"sent {frames.Count} frame(s)");
            // The token cancels after five seconds; a null result is printed as an empty list and
            // a count of zero.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var received = await ecan.ReadPacketAsync(timeout.Token);
            foreach (var frame in received ?? new List<EcanFrame>())
                Console.WriteLine(frame);
            Console.WriteLine($"read {received?.Count ?? 0} frame(s)");
            return 0;
        }

        private static void RingBufferExample(int size, byte[] bytes)
        {
            var buffer = new RingBuffer.FIFOBuffer(size);
            buffer.WriteBytes(bytes);
            Console.WriteLine($"count {buffer.Count}, first byte {buffer.ShowByte(0)}");
            Console.WriteLine("read: " + string.Join(" ", buffer.ReadBytes(buffer.Count)));
            Console.WriteLine($"count {buffer.Count}");
        }

        public class TextRequest : namedpipe.NamedPipeRequest
        {
            public string Text { get; set; }
        }

        private static async Task PipeServerExample(string folder, string endPoint)
        {
            var server = new namedpipe.NamedPipeServer(folder, endPoint, message =>
            {
                // A message that is not a TextRequest gives empty text, so the reply reads 0
                // characters; abc gives 3 characters, upper case: ABC.
                string text = (message as TextRequest)?.Text ?? "";
                Console.WriteLine("request: " + text);
                return $"{text.Length} characters, upper case: {text.ToUpperInvariant()}";
            });
            server.Start();
            Console.WriteLine($"serving '{endPoint}' in {folder}; Ctrl+C stops");
            var stop = new TaskCompletionSource();
            // Setting Cancel keeps Ctrl+C from ending the process, so completing the task lets
            // Main return 0 normally.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.TrySetResult(); };
            await stop.Task;
        }

        private static async Task<int> PipeSendExample(string folder, string endPoint, string text)
        {
            var client = new namedpipe.NamedPipeClient(folder, 3000);
            string reply = await client.SendAsync<string>(endPoint, new TextRequest { Text = text });
            Console.WriteLine(reply ?? "no reply");
            // A null reply is printed as no reply and gives exit code 1.
            return reply == null ? 1 : 0;
        }
    }
}
