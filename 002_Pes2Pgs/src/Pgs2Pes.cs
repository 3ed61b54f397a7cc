/*
 * Converts each PGS or SUP subtitle file named on the command line into a .pes stream plus a .mui
 * index beside it. MuxMain derives the output names and calls DeMux for each file. DeMux walks the
 * 13-byte segment headers, copies each payload to the .pes file behind a 3-byte type-and-size
 * prefix, and writes a 14-byte timing record per segment to the .mui file, ending it with an end
 * record. ReadBE and WriteBE move big-endian bit fields at arbitrary bit offsets and lay out both
 * headers.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace Pes2Pgs
{
    /// <summary>
    /// Signals a usage error; Main catches it and prints the usage text.
    /// </summary>
    [Serializable]
    public class SomeException : Exception
    {
        public SomeException()
        {
        }

        public SomeException(string message)
            : base(message)
        {
        }

        public SomeException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected SomeException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    internal class Program
    {
        private static void Main(string[] args)
        {
            try
            {
                MuxMain(args);
            }
            catch (SomeException)
            {
                PrintUsage();
            }
        }

        private static void MuxMain(string[] args)
        {
            if (args.Length == 0)
            {
                throw new SomeException();
            }

            foreach (var item in args)
            {
                // Arguments with any other extension are skipped without a message.
                if (item.EndsWith(".sup", StringComparison.InvariantCultureIgnoreCase) ||
                    item.EndsWith(".pgs", StringComparison.InvariantCultureIgnoreCase))
                {
                    string tPesName, tMuiName;
                    var tPgsName = item;
                    // Replaces the four-character extension, so "a.sup" gives "a.pes" and the
                    // index "a.pes.mui".
                    tPesName = tPgsName.Substring(0, tPgsName.Length - 4) + ".pes";
                    tMuiName = tPesName + ".mui";

                    // Errors are reported per file, and later arguments are still processed.
                    try
                    {
                        DeMux(tPgsName, tPesName, tMuiName);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(tPgsName + ": " + e.Message);
                    }
                }
            }
        }

        private static void DeMux(string tPgsName, string tPesName, string tMuiName)
        {
            // FileMode.Create truncates any existing .pes or .mui file of the same name.
            using (var tPgsStream = new FileStream(tPgsName, FileMode.Open))
            using (var tPesStream = new FileStream(tPesName, FileMode.Create))
            using (var tMuiStream = new FileStream(tMuiName, FileMode.Create))
            {
                // Room for the 3-byte PES header and the largest 16-bit segment size.
                var tBuffer = new byte[3 + 0xFFFF];

                // write mui
                WriteBE(tBuffer, 0, 32, 3);
                // The .mui file starts with the value 3 as a 4-byte big-endian word.
                tMuiStream.Write(tBuffer, 0, 4);

                // timestamp
                const long TimeStampBase = 54000000L;

                // for each
                while (true)
                {
                    // Stops at end of file or at the first header whose first two bytes aren't
                    // "PG".
                    if (tPgsStream.Read(tBuffer, 0, 13) != 13 ||
                        tBuffer[0] != 'P' || tBuffer[1] != 'G')
                    {
                        break;
                    }

                    // All fields are read before the headers below overwrite the buffer. Adding
                    // the base and casting to uint wraps any sum past 32 bits.
                    var pts = (uint)((long)ReadBE(tBuffer, 16, 32) + TimeStampBase);
                    var dts = (uint)((long)ReadBE(tBuffer, 48, 32) + TimeStampBase);
                    var type = (byte)ReadBE(tBuffer, 80, 8);
                    var size = (int)ReadBE(tBuffer, 88, 16);

                    // PES header
                    WriteBE(tBuffer, 0x00, 8, type);
                    // The 14-byte record holds type (8 bits), packet length size+3 (32), DTS (33),
                    // PTS (33) and 6 zero bits, which is 112 bits in all.
                    WriteBE(tBuffer, 0x08, 32, (ulong)size + 3);
                    WriteBE(tBuffer, 0x28, 33, dts);
                    WriteBE(tBuffer, 0x49, 33, pts);
                    WriteBE(tBuffer, 0x6a, 6, 0);
                    tMuiStream.Write(tBuffer, 0, 14);

                    // write size
                    WriteBE(tBuffer, 0x00, 8, type);
                    // Each .pes packet is the type byte and a 16-bit size, followed by the payload
                    // read straight into the buffer after them.
                    WriteBE(tBuffer, 0x08, 16, (ulong)size);
                    if (tPgsStream.Read(tBuffer, 3, size) != size)
                    {
                        break;
                    }
                    tPesStream.Write(tBuffer, 0, size + 3);
                }

                // EOS frame
                Array.Clear(tBuffer, 0, 14);
                WriteBE(tBuffer, 0x00, 8, 0xff);
                tMuiStream.Write(tBuffer, 0, 14);
            }
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Drag PGS or SUP files to me.\n");
        }

        #region Big Endian

        /// <summary>
        /// Reads length bits starting at bit index, most significant first. tShift starts at length
        /// plus the bit offset in the first byte and drops by 8 per byte. For ReadBE(b,16,32) it
        /// runs 24, 16, 8, 0, taking bytes 2 to 5, and the final -8 shifts the next byte out
        /// entirely. The mask drops any higher bits the first byte brought in.
        /// </summary>
        private static ulong ReadBE(byte[] tBuffer, int index, byte length)
        {
            var i = index >> 3;
            var tShift = (sbyte)(length - (i << 3) + index);
            var tMask = ulong.MaxValue;
            tMask = ~(tMask << length);
            ulong v = 0;
            while ((tShift -= 8) >= 0)
            {
                ulong tTmp = tBuffer[i++];
                v |= tTmp << tShift;
            }
            v |= (ulong)tBuffer[i++] >> -tShift;
            return v & tMask;
        }

        /// <summary>
        /// Writes the low length bits of value at bit index and keeps the other bits of each
        /// touched byte. For WriteBE(b,0x49,33,v), tShift starts at 34, and bytes 9 to 12 get v
        /// bits 32 to 2. Byte 9 is written under mask 0x7F, so its top bit, the DTS low bit,
        /// survives. Then tShift -6 puts v's low two bits into the top of byte 13 under mask 0xC0.
        /// </summary>
        private static void WriteBE(byte[] tBuffer, int index, byte length, ulong value)
        {
            var i = index >> 3;
            var tShift = (sbyte)(length + index - (i << 3));
            var tMask = ulong.MaxValue;
            tMask = ~(tMask << length);
            byte tTmp = 0;
            value &= tMask;
            while ((tShift -= 8) >= 0)
            {
                tTmp = (byte)(tMask >> tShift);
                tBuffer[i] &= (byte)~tTmp;
                tBuffer[i] |= (byte)(value >> tShift);
                i++;
            }
            tTmp = (byte)(tMask << -tShift);
            tBuffer[i] &= (byte)~tTmp;
            tBuffer[i] |= (byte)(value << -tShift);
        }
        #endregion
    }
}
