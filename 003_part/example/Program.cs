/*
 * Copies the input file to the output file one byte at a time through Module1's stream callbacks,
 * printing what each bridged object reports. Each .NET object is placed behind a GCHandle stored 4
 * bytes into an unmanaged block, and every Module1 call reaches the object through that block. The
 * copy loop reports progress to the reporter and stops early if the reporter signals cancellation.
 * Once the streams, settings, advisor and logger have been queried, each handle is freed before
 * its block is released. Native encoder slots are then passed to the Delete calls, and a storage
 * value is tidied twice.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Example
{
    /// <summary>
    /// Does the native encoder's part: holds .NET objects by GCHandle in native blocks, reaches them
    /// through Module1's callbacks, then frees the handles and releases native encoder objects.
    /// </summary>
    internal unsafe class Program
    {
        static void Main(String[] args)
        {
            // Any other argument count returns here, before any block, handle or file is created,
            // so there is nothing to release.
            if (args.Length != 2)
            {
                Console.WriteLine("Give me an input file and an output file.");
                return;
            }
            // Each wrapper block is 8 bytes, and its GCHandle slot is the second int, which is why
            // every Alloc and Free call below adds 4 to the block address.
            var source = Block<spp2pgs.ClrStreamEx>();
            var target = Block<spp2pgs.ClrStreamEx>();
            var reporter = Block<spp2pgs.ClrReporter>();
            var settings = Block<spp2pgs.ClrSettings>();
            var advisor = Block<spp2pgs.ClrAdvisor>();
            var logger = default(LoggerHandle);
            // FileMode.Open throws if the input file does not exist, while FileMode.Create
            // truncates an existing output file.
            Module1.AllocStream((StreamHandle*)((byte*)source + 4), new FileStream(args[0], FileMode.Open, FileAccess.Read));
            Module1.AllocStream((StreamHandle*)((byte*)target + 4), new FileStream(args[1], FileMode.Create));
            Module1.AllocReporter((ReporterHandle*)((byte*)reporter + 4), new Reporter());
            Module1.AllocSettings((SettingsHandle*)((byte*)settings + 4), new Settings());
            Module1.AllocAdvisor((AdvisorHandle*)((byte*)advisor + 4), new Advisor());
            // The logger has no wrapper block, so its bare 4-byte slot lives on the stack and is
            // passed by its own address.
            Module1.AllocLogger(&logger, new Logger());

            Console.WriteLine("input: can read {0}, can seek {1}, can time out {2}", Module1.StreamCanRead(source),
                Module1.StreamCanSeek(source), Module1.StreamCanTimeout(source));
            Console.WriteLine("output: can write {0}", Module1.StreamCanWrite(target));
            long length = Module1.StreamGetLength(source);
            Module1.ReporterSetAmount(reporter, (int)length);
            // The loop stops when StreamReadByte returns -1 at the end of input, or when the
            // reporter reports cancellation. This Reporter never cancels, so the whole file is
            // copied.
            for (int value; (value = Module1.StreamReadByte(source)) != -1 && !Module1.ReporterIsCanceled(reporter);)
            {
                Module1.StreamWriteByte(target, (byte)value);
                long position = Module1.StreamGetPosition(source);
                // Progress is reported at every 4096-byte boundary and once at the end. For a
                // 10000-byte input, progress is reported at 4096, 8192 and 10000.
                if (position % 4096 == 0 || position == length)
                {
                    Module1.ReporterSetProgress(reporter, (int)position);
                }
            }
            // Task end is reported after the loop whether it finished or was cancelled.
            Module1.ReporterTaskEnd(reporter);
            // Pushes any bytes the FileStream still holds in its buffer out to the file before the
            // target's length and position are printed and the stream is closed.
            Module1.StreamFlush(target);
            Console.WriteLine("output: length {0}, position {1}", Module1.StreamGetLength(target),
                Module1.StreamGetPosition(target));
            // C# evaluates arguments left to right, so the three seeks happen in order. The begin
            // seek yields 1, the current seek yields 2, and the end seek yields the input length
            // minus 1.
            Console.WriteLine("input: seek 1 from begin gives {0}, 1 from current gives {1}, -1 from end gives {2}",
                Module1.StreamSeek(source, 1, spp2pgs.SeekOrigin.Begin),
                Module1.StreamSeek(source, 1, spp2pgs.SeekOrigin.Current),
                Module1.StreamSeek(source, -1, spp2pgs.SeekOrigin.End));
            // Closing a stream does not release its GCHandle; FreeStream below does that
            // separately.
            Module1.StreamClose(source);
            Module1.StreamClose(target);

            Console.WriteLine("settings: max caching size {0}, max image block size {1}, epoch zero start {2}, TMT compat {3}",
                Module1.SettingsGetMaxCachingSize(settings), Module1.SettingsGetMaxImageBlockSize(settings),
                Module1.SettingsIsForcingEpochZeroStart(settings), Module1.SettingsIsForcingTmtCompat(settings));
            Console.WriteLine("advisor: blank(3) {0}, identical(3, 4) {1}, images {2} to {3}, offset {4}, format {5}, rate {6}",
                Module1.AdvisorIsBlank(advisor, 3), Module1.AdvisorIsIdentical(advisor, 3, 4),
                Module1.AdvisorGetFirstPossibleImage(advisor), Module1.AdvisorGetLastPossibleImage(advisor),
                Module1.AdvisorGetFrameIndexOffset(advisor), (byte)Module1.AdvisorGetFrameFormat(advisor),
                (byte)Module1.AdvisorGetFrameRate(advisor));
            Console.WriteLine("logger: {0}", Module1.GetLogger(&logger));

            // Each Free call reads the handle from inside its block, so the handles must be freed
            // before FreeHGlobal releases the blocks below.
            Module1.FreeStream((StreamHandle*)((byte*)source + 4));
            Module1.FreeStream((StreamHandle*)((byte*)target + 4));
            Module1.FreeReporter((ReporterHandle*)((byte*)reporter + 4));
            Module1.FreeSettings((SettingsHandle*)((byte*)settings + 4));
            Module1.FreeAdvisor((AdvisorHandle*)((byte*)advisor + 4));
            Module1.FreeLogger(&logger);
            Marshal.FreeHGlobal((IntPtr)source);
            Marshal.FreeHGlobal((IntPtr)target);
            Marshal.FreeHGlobal((IntPtr)reporter);
            Marshal.FreeHGlobal((IntPtr)settings);
            Marshal.FreeHGlobal((IntPtr)advisor);
            Console.WriteLine("handles freed");

            var pgsEncoder = default(std.PgsEncoderPtr);
            var s2pEncoder = default(std.S2PEncoderPtr);
            // This slot stays default, so the Delete call below is handed a slot that holds no
            // encoder.
            var noEncoder = default(std.PgsEncoderPtr);
            *(spp2pgs.PgsEncoder**)&pgsEncoder = Block<spp2pgs.PgsEncoder>();
            *(spp2pgs.S2PEncoder**)&s2pEncoder = Block<spp2pgs.S2PEncoder>();
            // Main frees neither encoder block itself; each block is handed to its Delete call
            // instead.
            Module1.DeletePgsEncoder(&pgsEncoder);
            Module1.DeleteS2PEncoder(&s2pEncoder);
            Module1.DeletePgsEncoder(&noEncoder);
            Console.WriteLine("encoders released");

            var storage = default(std.Storage);
            *(int*)&storage = 1;
            // Per ClearStorage, tidying leaves the first int at 0, so the second call below finds
            // nothing to tidy.
            Module1.TidyStorage(&storage);
            Console.WriteLine("storage tidied: {0}", *(int*)&storage);
            Module1.TidyStorage(&storage);
            Console.WriteLine("storage tidied again: {0}", *(int*)&storage);
        }

        /// <summary>
        /// A native block of T, as native code allocates it.
        /// </summary>
        static T* Block<T>() where T : unmanaged
        {
            // Marshal.AllocHGlobal does not zero memory. The size comes from each struct's
            // StructLayout Size, which is 8 for the wrappers and 196 for PgsEncoder.
            return (T*)Marshal.AllocHGlobal(sizeof(T));
        }

        class Reporter : Spp2PgsNet.IProgressReporter
        {
            /// <summary>
            /// Amount and Progress only print the value they receive, so the console shows each
            /// call the bridge makes.
            /// </summary>
            public int Amount { set { Console.WriteLine("reporter: amount {0}", value); } }

            public int Progress { set { Console.WriteLine("reporter: progress {0}", value); } }

            public bool IsCanceled => false;

            public void OnTaskEnd()
            {
                Console.WriteLine("reporter: task end");
            }
        }

        class Settings : Spp2PgsNet.IS2PSettings
        {
            /// <summary>
            /// 64UL &lt;&lt; 20 is 67,108,864, which is 64 MiB, and 1 &lt;&lt; 20 below is
            /// 1,048,576.
            /// </summary>
            public ulong MaxCachingSize => 64UL << 20;

            public int MaxImageBlockSize => 1 << 20;

            public bool IsForcingEpochZeroStart => true;

            public bool IsForcingTmtCompat => false;
        }

        class Advisor : Spp2PgsNet.IFrameStreamAdvisor
        {
            /// <summary>
            /// Odd indices give 1 and even indices give 0, so the advisor line prints blank(3) as 1
            /// and identical(3, 4) as 0.
            /// </summary>
            public int IsBlank(int index) => index % 2;

            public int IsIdentical(int index1, int index2) => index1 == index2 ? 1 : 0;

            public int FirstPossibleImage => 0;

            public int LastPossibleImage => 99;

            public int FrameIndexOffset => 0;

            public int FrameFormat => 1;

            public int FrameRate => 2;
        }

        /// <summary>
        /// IS2PLogger declares no members, so an empty class is enough for the logger to be held
        /// and handed back.
        /// </summary>
        class Logger : Spp2PgsNet.IS2PLogger
        {
        }
    }
}
