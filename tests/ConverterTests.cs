/*
 * Builds a small SUP file from the Segments table, then runs each converter's Main by reflection
 * with the console captured. Each test works in its own fresh temporary directory, which Dispose
 * deletes. The tests compare the split .pes and .pes.mui files with the bytes the same table
 * predicts, check that joining them back gives the original SUP bytes, and check which files a run
 * creates.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs Pgs2Pes.exe and Pes2Pgs.exe through their own Main on files made here.
    /// </summary>
    public class ConverterTests : IDisposable
    {
        // Segment type, PTS, DTS and payload; the 0x14 and 0x80 segments carry DTS 0.
        private static readonly (byte Type, uint Pts, uint Dts, string Payload)[] Segments =
        {
            (0x16, 90000, 89000, "composition"),
            (0x14, 90000, 0, "palette"),
            (0x15, 180000, 179000, "object"),
            (0x80, 180000, 0, ""),
        };

        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ConverterTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Pgs2PesSplitsEachSegmentIntoPesAndIndex()
        {
            File.WriteAllBytes(InDir("subs.sup"), Sup());
            File.WriteAllBytes(InDir("notes.txt"), new byte[] { 1 });

            Run("Pgs2Pes.exe", InDir("subs.sup"), InDir("notes.txt"));

            // The expected index starts with the bytes 0,0,0,3, followed by one 14-byte record per
            // segment. In each record the size is the payload plus 3 header bytes, and DTS and PTS
            // are raised by 54,000,000. The composition segment, for example, gives size 14, DTS
            // 54,089,000 and PTS 54,090,000. A 0xFF byte and 13 zero bytes then close the index as
            // one more 14-byte record.
            var mui = new byte[] { 0, 0, 0, 3 }.Concat(Segments.SelectMany(s => Record(
                s.Type, s.Payload.Length + 3, s.Dts + 54000000L, s.Pts + 54000000L)));
            Assert.Equal(mui.Concat(new byte[] { 0xFF }).Concat(new byte[13]), File.ReadAllBytes(InDir("subs.pes.mui")));
            // Each PES entry is the segment type, a 0 byte, one length byte and then the payload.
            // (byte)Length only holds because every payload here is shorter than 256 bytes.
            var pes = Segments.SelectMany(s => new[] { s.Type, (byte)0, (byte)s.Payload.Length }
                .Concat(s.Payload.Select(c => (byte)c)));
            Assert.Equal(pes, File.ReadAllBytes(InDir("subs.pes")));
            // No output appears for notes.txt, so the converter writes files only for the .sup
            // input.
            Assert.Equal(new[] { "notes.txt", "subs.pes", "subs.pes.mui", "subs.sup" }, Files());
        }

        [Fact]
        public void Pes2PgsJoinsSplitStreamBackToTheSameBytes()
        {
            File.WriteAllBytes(InDir("subs.sup"), Sup());
            Run("Pgs2Pes.exe", InDir("subs.sup"));

            Run("Pes2Pgs.exe", InDir("subs.pes"));
            Assert.Equal(Sup(), File.ReadAllBytes(InDir("subs.pgs")));

            // The first result is deleted so the second join, from the index file, has to write
            // subs.pgs anew.
            File.Delete(InDir("subs.pgs"));
            Run("Pes2Pgs.exe", InDir("subs.pes.mui"));
            Assert.Equal(Sup(), File.ReadAllBytes(InDir("subs.pgs")));
        }

        [Theory]
        [InlineData("Pgs2Pes.exe", "Drag PGS or SUP files to me.")]
        [InlineData("Pes2Pgs.exe", "Drag MUI or PES files to me.")]
        public void NoArgumentPrintsUsage(string exe, string usage)
        {
            Assert.StartsWith(usage, Run(exe));
        }

        [Fact]
        public void Pes2PgsSkipsOtherNamesAndGoesOnAfterABadIndex()
        {
            File.WriteAllBytes(InDir("good.sup"), Sup());
            Run("Pgs2Pes.exe", InDir("good.sup"));
            var mui = File.ReadAllBytes(InDir("good.pes.mui"));
            File.Copy(InDir("good.pes"), InDir("bad.pes"));
            // This changes the fourth byte of the copied index from 3 to 2.
            mui[3] = 2;
            File.WriteAllBytes(InDir("bad.pes.mui"), mui);
            File.Copy(InDir("good.pes.mui"), InDir("loose.mui"));
            File.WriteAllBytes(InDir("notes.txt"), new byte[] { 1 });

            Run("Pes2Pgs.exe", InDir("notes.txt"), InDir("bad.pes"), InDir("loose.mui"), InDir("good.pes"));

            // bad.pgs exists but is empty, and good.pgs, made from a later argument, is still
            // correct, so one bad index does not stop the run. loose.mui and notes.txt produce no
            // .pgs.
            Assert.Empty(File.ReadAllBytes(InDir("bad.pgs")));
            Assert.Equal(Sup(), File.ReadAllBytes(InDir("good.pgs")));
            Assert.Equal(new[] { "bad.pes", "bad.pes.mui", "bad.pgs", "good.pes", "good.pes.mui", "good.pgs",
                "good.sup", "loose.mui", "notes.txt" }, Files());
        }

        private static byte[] Sup()
        {
            // Each segment is written as "PG", a 4-byte PTS, a 4-byte DTS, the type, a 2-byte
            // length and the payload, all big-endian. The composition segment takes 13 + 11 = 24
            // bytes.
            return Segments.SelectMany(s => new[] { (byte)'P', (byte)'G' }.Concat(BigEndian(s.Pts, 4))
                .Concat(BigEndian(s.Dts, 4)).Concat(new[] { s.Type }).Concat(BigEndian(s.Payload.Length, 2))
                .Concat(s.Payload.Select(c => (byte)c))).ToArray();
        }

        /// <summary>
        /// A 14-byte index record: type (8 bits), size (32), DTS (33), PTS (33) and 6 zero bits.
        /// </summary>
        private static byte[] Record(byte type, long size, long dts, long pts)
        {
            // The fields fill 8 + 32 + 33 + 33 + 6 = 112 bits, which is exactly 14 bytes.
            return BigEndian((BigInteger)type << 104 | (BigInteger)size << 72 | (BigInteger)dts << 39
                | (BigInteger)pts << 6, 14);
        }

        /// <summary>
        /// ToByteArray is little-endian and may add a zero sign byte. Resize pads with zeros or
        /// drops bytes above the requested length, and Reverse makes the result big-endian. For
        /// example, 90000 becomes 90 5F 01, then 90 5F 01 00, then 00 01 5F 90.
        /// </summary>
        private static byte[] BigEndian(BigInteger value, int length)
        {
            var bytes = value.ToByteArray();
            Array.Resize(ref bytes, length);
            Array.Reverse(bytes);
            return bytes;
        }

        private static string Run(string exe, params string[] args)
        {
            // Both executables are searched for the type Pes2Pgs.Program, and its non-public
            // static Main is called.
            var main = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe))
                .GetType("Pes2Pgs.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                main.Invoke(null, new object[] { args });
            }
            finally
            {
                // The console is restored in finally, so a Main that throws does not leave later
                // tests writing into this StringWriter.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private string InDir(string name)
        {
            return Path.Combine(dir, name);
        }

        private string[] Files()
        {
            // Ordinal sorting keeps the expected name arrays independent of the current culture.
            return Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }
    }
}
