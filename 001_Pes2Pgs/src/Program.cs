/*
 * Converts each PES file into a .pgs file, using a side file named after it plus ".mui" that holds
 * a 4-byte header and then one 14-byte record per packet, ended by a record starting with 0xFF.
 * MuxMain derives the three names from each argument and calls Mux, reporting per-pair errors
 * without stopping; only an empty argument list reaches the usage message. Mux reads the PES
 * sequentially, so records must follow packet order, and rewrites each record in place into a
 * 10-byte header placed before that packet's bytes.
 */
using System;
using System.IO;

namespace Pes2Pgs
{
    class Program
    {
        static void Main(String[] args)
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
        static void MuxMain(String[] args)
        {
            if (args.Length == 0)
            {
                throw new SomeException();
            }
            else
            {
                foreach (String path in args)
                {
                    String tPesName, tMuiName;
                    // An .mui argument yields its PES name by dropping the extension ("a.pes.mui"
                    // gives "a.pes"); a .pes argument gets ".mui" appended; anything else is
                    // skipped silently.
                    if (path.EndsWith(".mui", StringComparison.InvariantCultureIgnoreCase))
                    {
                        tMuiName = path;
                        tPesName = tMuiName.Substring(0, tMuiName.Length - 4);
                    }
                    else if (path.EndsWith(".pes", StringComparison.InvariantCultureIgnoreCase))
                    {
                        tPesName = path;
                        tMuiName = tPesName + ".mui";
                    }
                    else
                    {
                        continue;
                    }
                    // "a.mui" becomes "a" and is skipped here, while "a.pes.mui" yields "a.pgs";
                    // passing both a.pes and a.pes.mui converts the same pair twice.
                    if (tPesName.EndsWith(".pes",StringComparison.InvariantCultureIgnoreCase))
                    {
                        String tPgsName = tPesName.Substring(0, tPesName.Length - 4)
                            +".pgs";
                        // Any failure on one pair is reported, and the remaining arguments still
                        // get processed.
                        try
                        {
                            Mux(tPesName, tMuiName, tPgsName);
                        }
                        catch (Exception e)
                        {
                            Console.Error.WriteLine(tPesName + ": " + e.Message);
                        }
                    }
                }
                
            }
        }
        static void Mux(String tPesName,String tMuiName,String tPgsName)
        {
            // The output is created, truncating any existing file, before the inputs are opened,
            // so a missing input still leaves an empty .pgs.
            using (FileStream file_writer = new FileStream(tPgsName, FileMode.Create))
            {
                using (FileStream stream_pes = new FileStream(tPesName, FileMode.Open))
                {
                    using (FileStream muis = new FileStream(tMuiName, FileMode.Open))
                    {
                        // Room for the 10-byte header and the largest packet, 3 + 65535 bytes.
                        Byte[] buffer = new byte[10 + 3 + 65535];
                        // Only the header's last byte is checked; a mismatch reaches MuxMain as a
                        // per-file error, not as usage.
                        muis.Read(buffer, 0, 4);
                        if (buffer[3] != 3)
                        {
                            throw new SomeException();
                        }
                        Int64 vFirstPacket = -1;
                        while (true)
                        {
                            if (muis.Read(buffer, 0, 14) != 14)
                            {
                                throw new EndOfStreamException();
                            }
                            if (buffer[0] == 0xFF)
                            {
                                break;
                            }
                            // Record bytes 1-4 hold the payload length; dts spans bits 40-72 and
                            // pts bits 73-105, 33 bits each.
                            int pkt_len = (int)ReadBE(buffer, 8, 32);
                            Int64 pts = (Int64)ReadBE(buffer, 73, 33);
                            // On the first record pts is never negative, so the offset becomes
                            // 54000000; later records keep it.
                            vFirstPacket = vFirstPacket == -1 ? pts >= vFirstPacket ? 54000000 : 0 : vFirstPacket;
                            pts -= vFirstPacket;
                            Int64 dts = 0;
                            // Records of type 0x14 or 0x80 carry no dts and get zero.
                            if (buffer[0] != 0x14 && buffer[0] != 0x80)
                            {
                                dts = (Int64)ReadBE(buffer, 40, 33);
                                dts -= vFirstPacket;
                            }
                            // The header overwrites record bytes already parsed, so pts and dts
                            // must be read first; WriteBE keeps only their low 32 bits.
                            buffer[0] = (byte)'P';
                            buffer[1] = (byte)'G';
                            WriteBE(buffer, 16, 32, (ulong)pts);
                            WriteBE(buffer, 48, 32, (ulong)dts);
                            if (stream_pes.Read(buffer, 10, pkt_len) != pkt_len)
                            {
                                throw new EndOfStreamException();
                            }
                            file_writer.Write(buffer, 0, pkt_len + 10);
                        }
                    }
                }
            }
        }
        static void PrintUsage()
        {
            System.Console.WriteLine("Drag MUI or PES files to me.\n");
        }
        /// <summary>
        /// rs starts at length plus the bit offset inside the first byte; whole bytes shift in
        /// while rs stays non-negative, then one more byte shifts right by -rs and the mask trims
        /// the result. For index 73, length 33: rs=34, bytes 9-12 enter at shifts 26, 18, 10, 2,
        /// byte 13 adds its top 2 bits, and the mask drops byte 9's leading bit.
        /// </summary>
        static UInt64 ReadBE(byte[] tBuffer, int index, byte length)
        {
            int x = index / 8;
            sbyte rs = (sbyte)(length - (x * 8) + index);
            ulong max_as_mask = ulong.MaxValue;
            max_as_mask = ~(max_as_mask << length);
            ulong ret_value = 0;
            while ((rs = (sbyte)(rs - 8)) >= 0)
            {
                ulong read_data = tBuffer[x++];
                ret_value |= read_data << rs;
            }
            ret_value |= (ulong)tBuffer[x++] >> (-rs);
            return ret_value & max_as_mask;
        }
        /* 出力ビットストリームの所定点に値を代入するメソッド。
         * 出力は常にビッグエンディアン。
         * ビットレベルな出力でも代入が可能。
         */
        static void WriteBE(byte[] tBuffer, int index, byte length, ulong value)
        {
            /* 書き込みは RMW 方式。
             */
            int x = index / 8;
            // rs is derived as in ReadBE; each byte's field bits are cleared before the value is
            // ORed in. For index 16, length 32 this fills bytes 2-5, and the last step touches
            // byte 6 with an empty mask.
            sbyte rs = (sbyte)(length + index - (x * 8));
            ulong max_as_mask = ulong.MaxValue;
            max_as_mask = ~(max_as_mask << length);
            byte mask = 0;
            value = value & max_as_mask;
            while ((rs = (sbyte)(rs - 8)) >= 0)
            {
                mask = (byte)(max_as_mask >> rs);
                tBuffer[x] &= (byte)~mask;
                tBuffer[x] |= (byte)(value >> rs);
                x++;
            }
            mask = (byte)(max_as_mask << -rs);
            tBuffer[x] &= (byte)~mask;
            tBuffer[x] |= (byte)(value << -rs);
        }
    }
}
