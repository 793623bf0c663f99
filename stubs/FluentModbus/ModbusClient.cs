// Stand-in for the FluentModbus package, which no registry serves here: a small Modbus client
// (function codes 1 to 4 over TCP and RTU) with only the members that 002_CloudExportDataReader calls.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace FluentModbus;

public enum ModbusEndianness
{
    LittleEndian,
    BigEndian
}

public class ModbusException : Exception
{
    public ModbusException(string message) : base(message) { }
}

public abstract class ModbusClient
{
    protected ModbusEndianness Endianness { get; set; } = ModbusEndianness.LittleEndian;

    public abstract bool IsConnected { get; }

    /// <summary>Sends one request PDU (function code and data) to a unit and returns the response PDU.</summary>
    protected abstract Task<byte[]> TransceiveAsync(byte unitId, byte[] pdu, CancellationToken cancellationToken);

    public Task<Memory<byte>> ReadCoilsAsync(int unitId, int startingAddress, int quantity, CancellationToken cancellationToken = default)
        => ReadBitsAsync(0x01, unitId, startingAddress, quantity, cancellationToken);

    public Task<Memory<byte>> ReadDiscreteInputsAsync(int unitId, int startingAddress, int quantity, CancellationToken cancellationToken = default)
        => ReadBitsAsync(0x02, unitId, startingAddress, quantity, cancellationToken);

    public Task<Memory<T>> ReadHoldingRegistersAsync<T>(int unitId, int startingAddress, int count, CancellationToken cancellationToken = default) where T : unmanaged
        => ReadRegistersAsync<T>(0x03, unitId, startingAddress, count, cancellationToken);

    public Task<Memory<T>> ReadInputRegistersAsync<T>(int unitId, int startingAddress, int count, CancellationToken cancellationToken = default) where T : unmanaged
        => ReadRegistersAsync<T>(0x04, unitId, startingAddress, count, cancellationToken);

    /// <summary>Returns the bits packed eight to a byte, the lowest address in the lowest bit.</summary>
    private async Task<Memory<byte>> ReadBitsAsync(byte function, int unitId, int startingAddress, int quantity, CancellationToken cancellationToken)
    {
        var response = await TransceiveAsync((byte)unitId, Request(function, startingAddress, quantity), cancellationToken);
        return response.AsMemory(2, response[1]);
    }

    /// <summary>Reads registers and returns them as elements of T, each element's bytes in the client's endianness.</summary>
    private async Task<Memory<T>> ReadRegistersAsync<T>(byte function, int unitId, int startingAddress, int count, CancellationToken cancellationToken) where T : unmanaged
    {
        int size = Marshal.SizeOf<T>();
        int registers = count * size / 2;
        var response = await TransceiveAsync((byte)unitId, Request(function, startingAddress, registers), cancellationToken);
        var data = response.AsSpan(2, response[1]).ToArray();
        // registers come big-endian on the wire; swap each element when the host reads them the other way
        if ((Endianness == ModbusEndianness.BigEndian) == BitConverter.IsLittleEndian)
            for (int i = 0; i < data.Length; i += size)
                Array.Reverse(data, i, size);
        return MemoryMarshal.Cast<byte, T>(data).ToArray();
    }

    private static byte[] Request(byte function, int startingAddress, int quantity)
        => new[] { function, (byte)(startingAddress >> 8), (byte)startingAddress, (byte)(quantity >> 8), (byte)quantity };

    /// <summary>Throws where the response PDU is an exception response.</summary>
    protected static void CheckResponse(byte[] request, byte[] response)
    {
        if (response.Length >= 2 && response[0] == (request[0] | 0x80))
            throw new ModbusException($"Modbus exception code {response[1]} for function {request[0]}.");
        if (response.Length < 2 || response[0] != request[0] || response.Length < 2 + response[1])
            throw new ModbusException("Invalid Modbus response.");
    }
}
