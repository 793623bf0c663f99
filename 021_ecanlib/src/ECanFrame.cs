/*
 * Holds one CAN frame as EcanProtocol builds and parses it: identifier, extended and remote flags,
 * length and payload, plus a timestamp defaulting to local construction time.
 */
using System;

public class EcanFrame
{
    public bool IsExtended { get; set; }   // 1 = EID, 0 = SID
    public bool IsRemote { get; set; }     // 1 = RTR
    public uint Id { get; set; }           // SID or EID value
    public byte Dlc { get; set; }          // 0..8
    public byte[] Data { get; set; } = Array.Empty<byte>();

    public DateTime Timestamp { get; set; } = DateTime.Now;

    public override string ToString()
        => $"ID=0x{Id:X}, Ext={IsExtended}, RTR={IsRemote}, DLC={Dlc}, Data={BitConverter.ToString(Data)}";
}
