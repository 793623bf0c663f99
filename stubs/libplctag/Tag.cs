// Stand-in for the libplctag package, which no registry serves here. The real library speaks a PLC's
// own protocol (EtherNet/IP for Allen-Bradley PLCs), and no PLC can be had here: this plain stand-in
// holds the members that 002_CloudExportDataReader and 011_CloudExportToolbox use. A tag with a gateway
// initialises; reading it fails, as with a PLC that does not answer.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace libplctag;

public enum PlcType
{
    ControlLogix,
    Plc5,
    Slc500,
    LogixPccc,
    Micro800,
    MicroLogix,
    Omron
}

public enum Protocol
{
    ab_eip,
    modbus_tcp
}

public class LibPlcTagException : Exception
{
    public LibPlcTagException(string message) : base(message) { }
}

public sealed class Tag : IDisposable
{
    private byte[] buffer = Array.Empty<byte>();

    public string? Name { get; set; }
    public string? Gateway { get; set; }
    public string? Path { get; set; }
    public PlcType? PlcType { get; set; }
    public Protocol? Protocol { get; set; }
    public int? ElementSize { get; set; }
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(5);
    public bool IsInitialized { get; private set; }

    public Task InitializeAsync(CancellationToken token = default)
    {
        if (string.IsNullOrEmpty(Gateway) || string.IsNullOrEmpty(Name))
            throw new LibPlcTagException("ErrorBadParam: a tag needs a gateway and a name.");
        buffer = new byte[ElementSize ?? 0];
        IsInitialized = true;
        return Task.CompletedTask;
    }

    public Task ReadAsync(CancellationToken token = default)
    {
        if (!IsInitialized)
            throw new LibPlcTagException("ErrorNotFound: the tag is not initialized.");
        throw new LibPlcTagException($"ErrorTimeout: no PLC answers for the tag {Name}.");
    }

    public byte[] GetBuffer() => buffer;

    public void Dispose() => IsInitialized = false;
}
