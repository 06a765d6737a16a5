/*
 * Converts between hex text, byte buffers and unsigned integers. ParseHex turns a hex string into
 * bytes, using ParseNybble for each digit. GetUint reads a multi-byte integer from a buffer and
 * advances the caller's position. WriteToBuffer writes an integer's bytes most significant first.
 */
using System;
using System.Xml.Serialization;

namespace RG {
    public class SerializationToolbox {
        static public byte[] ParseHex(string hex) {
            int offset = hex.StartsWith("0x") ? 2 : 0;
            // The check counts the optional 0x prefix too, but that prefix is two characters, so
            // the parity matches the digits alone. Example: "0x1A2B" has offset 2 and length 6,
            // giving the two bytes 0x1A and 0x2B, while "ABC" throws.
            if ((hex.Length % 2) != 0) {
                throw new ArgumentException("Invalid length: " + hex.Length);
            }
            byte[] ret = new byte[(hex.Length-offset)/2];

            for(int i=0; i<ret.Length; i++) {
                // The first digit goes into the upper four bits, so "1A" gives 1*16 + 10 = 26.
                ret[i] = (byte) ((ParseNybble(hex[offset]) << 4) | ParseNybble(hex[offset+1]));
                offset += 2;
            }
            return ret;
        }

        static public int ParseNybble(char c) {
            if (c >= '0' && c <= '9') {
                return c - '0';
            }

            if (c >= 'A' && c <= 'F') {
                return c - 'A' + 10;
            }

            if (c >= 'a' && c <= 'f') {
                return c - 'a' + 10;
            }

            throw new ArgumentException("Invalid hex digit: " + c);
        }

        /// <summary>
        /// Defaults little_endian to false.
        /// </summary>
        static public uint GetUint(byte[] buffer, ref int ptr, int bytes) {
            return GetUint(buffer, ref ptr, bytes, false);
        }

        static public uint GetUint(byte[] buffer, ref int ptr, int bytes, bool little_endian) {
            uint ints = 0;
            if(little_endian) {
                for (int i = 0; i < bytes; i++) {
                    // With little_endian set, the first byte lands in the low bits: bytes 01 02 give
                    // 0x0201.
                    ints |= (uint)((buffer[ptr++]) << (i * 8));
                }            
            } else {
                int i = 0;
                // j starts at the shift for the first byte and drops by 8 each step, so bytes 01
                // 02 with bytes=2 give 0x0102 and ptr moves on by 2.
                int j = (bytes - 1) * 8;
                while (i < bytes) {
                    ints |= (uint)((buffer[ptr++]) << j);
                    ++i;
                    j -= 8;
                }
            }

            return ints;
        }

        /// <summary>
        /// ptr is passed by value, so unlike GetUint this does not advance the caller's offset.
        /// </summary>
        static public void WriteToBuffer(UInt32 number, byte[] out_buffer, int ptr, int byte_count, bool msbyte_first) {
            if (msbyte_first) {
                while( byte_count > 0) {
                    // Positions past the four bytes a UInt32 holds are padded with zeros. For
                    // 0x01020304, byte_count 6 writes 00 00 01 02 03 04, and byte_count 2 writes
                    // 03 04, dropping the high bytes.
                    if (byte_count > 4) {
                        out_buffer[ptr] = 0;
                    } else {
                        out_buffer[ptr] = (byte) (number >> ((byte_count - 1) * 8));
                    }
                    byte_count--;
                    ptr++;
                }
            } else { 
                throw new NotImplementedException();
            }
        }
    }
}
