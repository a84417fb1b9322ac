/*
 * Turns the text of a toolbox reply into a numeric code, an optional free-form field and the lines
 * that follow. It also provides a table-driven CRC-16/CCITT calculator with a choice of start
 * values. The first line of a reply is star-separated: the code, then a line count, then optional
 * free text. Crc16Ccitt fills its 256-entry table once in the constructor and reuses it on every
 * checksum call.
 */
using System;
using System.Collections.Generic;

namespace AMSVendingMachine
{
    public class AMSResponse
    {
        public AMSResponse(string responseString)
        {
            // first trim off leftovers
            var s = responseString.Remove(0, 1);
            LineElements = new List<string>();
            ParseString(s);
        }

        public int ResponseCode { get; private set; }
        public string FreeFormString { get; private set; }
        public List<string> LineElements { get; private set; }

        private void ParseString(string responseString)
        {
            var splitString = responseString.Split(new[] { '\r' }, StringSplitOptions.RemoveEmptyEntries);

            // Empty fields are removed, so a reply such as "201*1\r0" gives code 201 and
            // LineElements ["0"]. A blank field would shift the later fields left.
            var splitFirstLine = splitString[0].Split(new[] { '*' }, StringSplitOptions.RemoveEmptyEntries);

            const int failedParse = -1;

            int responseCode = -1;
            if (int.TryParse(splitFirstLine[0], out responseCode))
            {
                ResponseCode = responseCode;
            }
            else
            {
                ResponseCode = failedParse;
            }

            var lines = 1;
            // All remaining lines are collected whenever the count parses as positive, whatever
            // number it holds.
            if (int.TryParse(splitFirstLine[1], out lines) && lines > 0)
            {
                for (var i = 1; i < splitString.Length; i++)
                {
                    LineElements.Add(splitString[i]);
                }
            }
            if (splitFirstLine.Length > 2)
            {
                // When there is no third field, FreeFormString stays null.
                FreeFormString = splitFirstLine[2];
            }
        }
    }

    /// <summary>
    /// The standard CRC-16/CCITT start values that <see cref="Crc16Ccitt"/> begins with.
    /// </summary>
    public enum InitialCrcValue
    {
        Zeros = 0x0000,
        NonZero1 = 0xFFFF,
        NonZero2 = 0x1D0F,
    }

    /// <summary>
    /// Table-driven CRC-16/CCITT checksum calculator (polynomial 0x1021).
    /// </summary>
    public class Crc16Ccitt
    {
        const ushort poly = 0x1021;
        ushort initialValue;
        ushort[] table = new ushort[256];

        public Crc16Ccitt(InitialCrcValue initialValue)
        {
            this.initialValue = (ushort)initialValue;
            ushort temp, a;
            // Entry i holds the CRC remainder of byte i placed in the high bits, shifted
            // most-significant bit first through the polynomial.
            for (int i = 0; i < table.Length; ++i)
            {
                temp = 0;
                a = (ushort)(i << 8);
                for (int j = 0; j < 8; ++j)
                {
                    if (((temp ^ a) & 0x8000) != 0)
                        temp = (ushort)((temp << 1) ^ poly);
                    else
                        temp <<= 1;
                    a <<= 1;
                }
                table[i] = temp;
            }
        }

        public ushort ComputeChecksum(byte[] bytes)
        {
            ushort crc = initialValue;
            for (int i = 0; i < bytes.Length; ++i)
            {
                // The high byte of the running CRC is combined with the input byte to pick a table
                // entry, which replaces eight single-bit steps.
                crc = (ushort)((crc << 8) ^ table[((crc >> 8) ^ (0xff & bytes[i]))]);
            }
            return crc;
        }

        public byte[] ComputeChecksumBytes(byte[] bytes)
        {
            ushort crc = ComputeChecksum(bytes);
            // The high byte is placed first, giving big-endian order.
            return new byte[] { (byte)(crc >> 8), (byte)(crc & 0xFF) };
        }
    }
}
