/*
 * Provides byte-order conversions for the radar's frame lengths, plus JSON helpers for
 * configuration files. On little-endian hosts each conversion reverses the bytes, so converting
 * twice restores the value. That is why the network-to-host methods simply reuse the
 * host-to-network ones.
 */
using System;
using System.Buffers.Binary;
using System.Text.Json;
using System.Threading.Tasks;

namespace Tungsten.SDK.Common.Extensions
{
    /// <summary>
    /// Byte order helpers: the radar's wire fields are big-endian (network order).
    /// </summary>
    public static class ByteOrderExtensions
    {
        public static UInt16 HostToNetworkUInt16(this UInt16 value) => BitConverter.IsLittleEndian ? BinaryPrimitives.ReverseEndianness(value) : value;
        /// <summary>
        /// For example, length 5 on a little-endian host is 0x00000005 and becomes 0x05000000,
        /// whose bytes in memory are 00 00 00 05.
        /// </summary>
        public static UInt32 HostToNetworkUInt32(this UInt32 value) => BitConverter.IsLittleEndian ? BinaryPrimitives.ReverseEndianness(value) : value;
        public static UInt16 NetworkToHostUInt16(this UInt16 value) => value.HostToNetworkUInt16();
        public static UInt32 NetworkToHostUInt32(this UInt32 value) => value.HostToNetworkUInt32();
        public static Int32 NetworkToHostInt32(this Int32 value) => BitConverter.IsLittleEndian ? BinaryPrimitives.ReverseEndianness(value) : value;
    }
}

namespace Tungsten.RadarNavigationUtilities.Shared
{
    /// <summary>
    /// JSON in the same indented form that defaultconfig writes, so the files round-trip.
    /// </summary>
    public static class JsonExtensions
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions() { WriteIndented = true };

        /// <summary>
        /// Serializes on the calling thread and wraps the string in an already completed Task. The
        /// runtime type is used, so members of derived types are written too.
        /// </summary>
        public static Task<string> ToJson(this object value) => Task.FromResult(JsonSerializer.Serialize(value, value.GetType(), Options));

        public static T FromJsonString<T>(this string json) => JsonSerializer.Deserialize<T>(json)!;
    }
}
