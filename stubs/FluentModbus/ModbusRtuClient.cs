// Stand-in for the FluentModbus package: Modbus RTU (unit id, PDU and CRC-16 over a serial port).
using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace FluentModbus;

public class ModbusRtuClient : ModbusClient, IDisposable
{
    private SerialPort? serialPort;

    public int BaudRate { get; set; } = 9600;
    public Handshake Handshake { get; set; } = Handshake.None;
    public Parity Parity { get; set; } = Parity.Even;
    public StopBits StopBits { get; set; } = StopBits.One;
    public int ReadTimeout { get; set; } = 1000;
    public int WriteTimeout { get; set; } = 1000;

    public override bool IsConnected => serialPort?.IsOpen == true;

    public void Connect(string port, ModbusEndianness endianness)
    {
        Endianness = endianness;
        serialPort?.Dispose();
        serialPort = new SerialPort(port, BaudRate, Parity, 8, StopBits)
        {
            Handshake = Handshake,
            ReadTimeout = ReadTimeout,
            WriteTimeout = WriteTimeout
        };
        serialPort.Open();
    }

    protected override Task<byte[]> TransceiveAsync(byte unitId, byte[] pdu, CancellationToken cancellationToken)
    {
        if (serialPort == null || !serialPort.IsOpen)
            throw new InvalidOperationException("The Modbus RTU client is not connected.");
        return Task.Run(() =>
        {
            var frame = new byte[pdu.Length + 3];
            frame[0] = unitId;
            pdu.CopyTo(frame, 1);
            ushort crc = Crc16(frame, frame.Length - 2);
            frame[^2] = (byte)crc; frame[^1] = (byte)(crc >> 8);
            serialPort.DiscardInBuffer();
            serialPort.Write(frame, 0, frame.Length);

            // unit id and function, then either an exception code or a byte count
            var head = ReadExactly(3, cancellationToken);
            int rest = (head[1] & 0x80) != 0 ? 2 : head[2] + 2;
            var tail = ReadExactly(rest, cancellationToken);
            var response = new byte[head.Length + tail.Length];
            head.CopyTo(response, 0);
            tail.CopyTo(response, head.Length);
            ushort expected = Crc16(response, response.Length - 2);
            if (response[^2] != (byte)expected || response[^1] != (byte)(expected >> 8))
                throw new ModbusException("Modbus RTU CRC error.");
            if (response[0] != unitId)
                throw new ModbusException("Modbus RTU unit id does not match.");
            var responsePdu = response.AsSpan(1, response.Length - 3).ToArray();
            CheckResponse(pdu, responsePdu);
            return responsePdu;
        }, cancellationToken);
    }

    private byte[] ReadExactly(int count, CancellationToken cancellationToken)
    {
        var buffer = new byte[count];
        for (int read = 0; read < count; )
        {
            cancellationToken.ThrowIfCancellationRequested();
            read += serialPort!.Read(buffer, read, count - read);
        }
        return buffer;
    }

    /// <summary>Modbus CRC-16 (polynomial 0xA001, initial value 0xFFFF).</summary>
    private static ushort Crc16(byte[] data, int length)
    {
        ushort crc = 0xFFFF;
        for (int i = 0; i < length; i++)
        {
            crc ^= data[i];
            for (int bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }

    public void Dispose() => serialPort?.Dispose();
}
