/*
 * Declares bit flags read from a packet header describing how its payload is encoded.
 */
using System;
using System.IO.Compression;

namespace TSDynamicLights.Net
{
    [Flags]
    internal enum PacketFlags : byte
    {
        None = 0,

        /// <summary>Logical payload after reassembly is Deflate-compressed</summary>
        DeflateCompressed = 0x01
    }
}
