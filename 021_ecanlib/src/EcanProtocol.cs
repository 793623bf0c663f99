/*
 * Converts CAN frames to and from a fixed 13-byte layout: an info byte (0x80 extended, 0x40
 * remote, DLC in the low four bits), a big-endian 4-byte identifier, then up to eight data bytes.
 * BuildPacket concatenates 1 to 20 encoded frames, and ParseFrame decodes one 13-byte slice back
 * into an EcanFrame.
 */
using System;
using System.Collections.Generic;
using System.IO;

public static class EcanProtocol
{
    public const int FrameSize = 13;
    public const int MaxFramesPerPacket = 20;

    /// <summary>
    /// All checks run before any byte is written, so a bad frame throws instead of returning bytes;
    /// Data longer than Dlc is accepted with its extra bytes ignored, and Data is not checked for
    /// remote frames.
    /// </summary>
    public static byte[] BuildFrame(EcanFrame frame)
    {
        if (frame == null)
            throw new ArgumentNullException(nameof(frame));

        if (frame.Dlc > 8)
            throw new ArgumentOutOfRangeException(nameof(frame.Dlc), "DLC must be 0..8.");
        if (!frame.IsExtended && frame.Id > 0x7FF)
            throw new ArgumentOutOfRangeException(nameof(frame.Id), "Standard ID must be <= 0x7FF.");
        if (frame.IsExtended && frame.Id > 0x1FFFFFFF)
            throw new ArgumentOutOfRangeException(nameof(frame.Id), "Extended ID must be <= 0x1FFFFFFF.");
        if (!frame.IsRemote)
        {
            if (frame.Data == null)
                throw new ArgumentNullException(nameof(frame.Data));
            if (frame.Data.Length < frame.Dlc)
                throw new ArgumentException("Data length is smaller than DLC.", nameof(frame.Data));
        }

        var bytes = new byte[FrameSize];
        byte frameInfo = 0;
        if (frame.IsExtended) frameInfo |= 0x80;
        if (frame.IsRemote) frameInfo |= 0x40;
        // Example: an extended remote frame with DLC 3 gives 0x80 | 0x40 | 0x03 = 0xC3.
        frameInfo |= (byte)(frame.Dlc & 0x0F);
        bytes[0] = frameInfo;

        bytes[1] = (byte)((frame.Id >> 24) & 0xFF);
        bytes[2] = (byte)((frame.Id >> 16) & 0xFF);
        bytes[3] = (byte)((frame.Id >> 8) & 0xFF);
        bytes[4] = (byte)(frame.Id & 0xFF);

        // Bytes past 5 + Dlc keep their zero initial value, so every frame is padded to 13 bytes.
        if (!frame.IsRemote && frame.Dlc > 0)
        {
            Array.Copy(frame.Data, 0, bytes, 5, frame.Dlc);
        }

        return bytes;
    }

    public static byte[] BuildPacket(IReadOnlyList<EcanFrame> frames)
    {
        if (frames == null)
            throw new ArgumentNullException(nameof(frames));
        if (frames.Count == 0)
            throw new ArgumentException("At least one frame is required.", nameof(frames));
        if (frames.Count > MaxFramesPerPacket)
            throw new ArgumentOutOfRangeException(nameof(frames), $"Max {MaxFramesPerPacket} frames per packet.");

        // Frame i lands at offset i * 13, so three frames give 39 bytes with the last at 26; an
        // invalid frame throws out of BuildFrame and no packet is returned.
        var packet = new byte[frames.Count * FrameSize];
        for (int i = 0; i < frames.Count; i++)
        {
            var frameBytes = BuildFrame(frames[i]);
            Buffer.BlockCopy(frameBytes, 0, packet, i * FrameSize, FrameSize);
        }

        return packet;
    }

    public static EcanFrame ParseFrame(ReadOnlySpan<byte> buffer)
    {
        // An exception is thrown if the span is shorter than 5 bytes, or than 5 + DLC for a data
        // frame.
        var frameInfo = buffer[0];
        bool isExtended = (frameInfo & 0x80) != 0;
        bool isRemote = (frameInfo & 0x40) != 0;
        byte dlc = (byte)(frameInfo & 0x0F);

        if (dlc > 8)
            throw new InvalidDataException($"Invalid DLC: {dlc}");

        var rawId = ((uint)buffer[1] << 24) | ((uint)buffer[2] << 16) | ((uint)buffer[3] << 8) | buffer[4];
        // Bits above the 11-bit or 29-bit range are dropped, so bytes 00 00 09 23 on a standard
        // frame decode to 0x123.
        uint id = isExtended ? (rawId & 0x1FFFFFFF) : (rawId & 0x7FF);

        // Remote frames still get a zero-filled array of DLC bytes, since nothing is copied into
        // it.
        var data = new byte[dlc];
        if (!isRemote && dlc > 0)
        {
            buffer.Slice(5, dlc).CopyTo(data);
        }

        return new EcanFrame
        {
            IsExtended = isExtended,
            IsRemote = isRemote,
            Id = id,
            Dlc = dlc,
            Data = data
        };
    }
}
