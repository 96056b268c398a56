/*
 * Models a navigation configuration as points, polygonal areas, rules and a list of rules, with
 * matching ToBytes and FromBytes at every level. The encodings nest: a configuration is a one-byte
 * rule count followed by length-prefixed rules. Each rule is a 9-byte header followed by its area,
 * and each area is a point count followed by packed 4-byte points. Coordinates and ThresholdDelta
 * travel as integers scaled by 10, which keeps one decimal place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Tungsten.SDK.Common.Extensions;
using System.Formats.Asn1;

namespace Tungsten.RadarNavigationUtilities.Radar
{
    public class  NavVector
    {
        public NavVector(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float X { get; set; }
        public float Y { get; set; } 

        /// <summary>
        /// Scales each coordinate by 10 and truncates it to short, so inputs must stay within
        /// ±3276.7 and any digits after the first decimal are lost. x goes in the high 16 bits and
        /// y in the low 16. y is cast to ushort so its sign bits cannot spill into x. Example:
        /// (-6.0, 65.0) gives 0xFFC4 and 0x028A, packed as 0xFFC4028A before HostToNetworkUInt32.
        /// </summary>
        public byte[] ToBytes()
        {
            short x = (short)(X * 10);
            short y = (short)(Y * 10);

            return BitConverter.GetBytes(((uint)(((Int32)x) << 16 | (ushort)y)).HostToNetworkUInt32());
        }

        /// <summary>
        /// Reads the first four bytes and reverses ToBytes. Casting each half back to short
        /// restores the sign before dividing by 10, so 0xFFC4028A decodes to (-6.0, 65.0).
        /// </summary>
        public static NavVector FromBytes(Span<byte> data)
        {
            UInt32 temp = BitConverter.ToUInt32(data).NetworkToHostUInt32();
            float x = ((short)((temp & 0xFFFF0000) >> 16) / 10.0f);
            float y = (short)(temp & 0xFFFF) / 10.0f;
            return new NavVector(x, y);
        }
    }

    public class NavArea
    {
        public NavArea()
        {
            Points = new List<NavVector>();
        }
        public List<NavVector> Points { get; set; }

        /// <summary>
        /// Writes a 2-byte count followed by 4 bytes per point in list order, so a four-corner area
        /// takes 2 + 16 = 18 bytes.
        /// </summary>
        public byte[] ToBytes()
        {
            List<byte> data = new List<byte>();

            data.AddRange(BitConverter.GetBytes(((ushort)Points.Count).HostToNetworkUInt16()));
            Points.ForEach(point => data.AddRange(point.ToBytes()));

            return data.ToArray();
        }

        public static NavArea FromBytes(Span<byte> data)
        {
            NavArea area = new NavArea();

            // The span must hold 2 + 4 × count bytes, or Slice throws. Any bytes after the last
            // point are ignored.
            ushort count = BitConverter.ToUInt16(data.Slice(0, 2)).NetworkToHostUInt16();
            int index = 2;

            for(int i = 0; i < count; i++)
            {
                area.Points.Add(NavVector.FromBytes(data.Slice(index, 4)));
                index += 4;
            }
            return area;
        }
    }

    public class NavAreaRule
    {
        public NavAreaRule()
        {
            Enabled = true;
            InvertBreakLogic = false;
            ThresholdDelta = 0;
            BreakAllowance = 16;
            AllowanceCurveDecrement = 4;
            AreaToCheck = new NavArea();
        }

        public Byte Id { get; set; }
        public Boolean Enabled { get; set; }
        public Boolean InvertBreakLogic { get; set; }
        public float ThresholdDelta { get; set; }
        public UInt16 BreakAllowance { get; set; }
        public UInt16 AllowanceCurveDecrement { get; set; } 
        public NavArea AreaToCheck { get; set; }

        /// <summary>
        /// The body is Id, Enabled and InvertBreakLogic as one byte each, then ThresholdDelta × 10,
        /// BreakAllowance and AllowanceCurveDecrement as 16-bit values, giving a 9-byte header. The
        /// area follows the header, and a 4-byte body length goes in front, so a four-point rule
        /// takes 4 + 9 + 18 = 31 bytes.
        /// </summary>
        public byte[] ToBytes()
        {
            List<byte> data = new List<byte>()
            {
                Id,
                (byte)(Enabled ? 1 : 0),
                (byte)( InvertBreakLogic ? 1 : 0)
            };

            data.AddRange(BitConverter.GetBytes(((UInt16)(ThresholdDelta * 10)).HostToNetworkUInt16()));
            data.AddRange(BitConverter.GetBytes(BreakAllowance.HostToNetworkUInt16()));
            data.AddRange(BitConverter.GetBytes(AllowanceCurveDecrement.HostToNetworkUInt16()));

            data.AddRange(AreaToCheck.ToBytes());

            List<byte> ruleData = new List<byte>();
            ruleData.AddRange(BitConverter.GetBytes(((uint)data.Count).HostToNetworkUInt32()));
            ruleData.AddRange(data);

            return ruleData.ToArray();
        }

        /// <summary>
        /// Expects the rule body without the length prefix; NavigationConfiguration.FromBytes
        /// removes that prefix before calling this. Each flag is true only when its byte is exactly
        /// 1.
        /// </summary>
        public static NavAreaRule FromBytes(Span<byte> ruleData)
        {
            NavAreaRule rule = new NavAreaRule();

            rule.Id = ruleData[0];
            rule.Enabled = (ruleData[1] == 1);
            rule.InvertBreakLogic = (ruleData[2] == 1);
            rule.ThresholdDelta = BitConverter.ToUInt16(ruleData.Slice(3, sizeof(UInt16))).NetworkToHostUInt16() / 10.0f;
            rule.BreakAllowance = BitConverter.ToUInt16(ruleData.Slice(5, sizeof(UInt16))).NetworkToHostUInt16();
            rule.AllowanceCurveDecrement = BitConverter.ToUInt16(ruleData.Slice(7, sizeof(UInt16))).NetworkToHostUInt16();
            rule.AreaToCheck = NavArea.FromBytes(ruleData.Slice(9));

            return rule;
        }

    }
    public class NavigationConfiguration
    {
        public List<NavAreaRule> Rules { get; set; } = new List<NavAreaRule>();

        public byte[] ToBytes()
        {
            List<byte> data = new List<byte>() { (byte)Rules.Count };

            Rules.ForEach(rule => data.AddRange(rule.ToBytes()));

            return data.ToArray();
        }

        public static NavigationConfiguration FromBytes(Span<byte> data)
        {
            byte ruleCount = data[0];

            NavigationConfiguration configuration = new NavigationConfiguration();

            int index = 1;
            // Each pass reads a 4-byte length and hands exactly that many bytes to
            // NavAreaRule.FromBytes, then moves past them. This keeps rules aligned even though
            // their areas differ in size.
            for(int i = 0; i < ruleCount; i++)
            {
                //length
                int length = BitConverter.ToInt32(data.Slice(index, 4)).NetworkToHostInt32();
                index += 4;
                var rule = NavAreaRule.FromBytes(data.Slice(index, length));
                index += length;
                configuration.Rules.Add(rule);
            }
            return configuration;
        }
    }
}
