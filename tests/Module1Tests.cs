/*
 * Calls each Module1 bridge with a GCHandle stored where native code keeps it: 4 bytes into a
 * default wrapper struct, or in a bare int. Each test checks that values pass from the .NET object
 * to the caller and back, then frees the handle. The Fake class returns numbers that encode which
 * member ran and with which arguments. The remaining tests cover freed slots, a slot read as the
 * wrong type, narrowing of the frame format, and the encoder and storage release calls.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Spp2PgsNet;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Reaches .NET objects through Module1's callbacks, each held by a GCHandle in a native block
    /// as the example holds it.
    /// </summary>
    public unsafe class Module1Tests
    {
        [Fact]
        public void StreamBridgeMovesBytesAndAgreesWithTheStream()
        {
            var stream = new MemoryStream();
            var block = default(spp2pgs.ClrStreamEx);
            var t = &block;
            // The wrapper struct lives on the stack, so &block needs no fixing; the handle keeps
            // the MemoryStream alive until FreeStream.
            Module1.AllocStream((StreamHandle*)((byte*)t + 4), stream);

            foreach (byte b in new byte[] { 1, 2, 3, 4 })
            {
                Module1.StreamWriteByte(t, b);
            }
            Module1.StreamFlush(t);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, stream.ToArray());
            Assert.Equal(4, Module1.StreamGetLength(t));
            Assert.Equal(4, Module1.StreamGetPosition(t));
            // After four writes the position is 4, so seeking -3 from the current position gives
            // 1. Reading then returns the byte at index 1, which is 2, and seeking -1 from the end
            // gives 4 - 1 = 3.
            Assert.Equal(1, Module1.StreamSeek(t, -3, spp2pgs.SeekOrigin.Current));
            Assert.Equal(2, Module1.StreamReadByte(t));
            Assert.Equal(3, Module1.StreamSeek(t, -1, spp2pgs.SeekOrigin.End));
            Module1.StreamSetPosition(t, 0);
            Module1.StreamSetLength(t, 2);
            Assert.Equal(new long[] { 0, 2 }, new[] { stream.Position, stream.Length });
            // A closed MemoryStream reports CanRead as false. Its handle is still freed
            // afterwards, because closing leaves the handle allocated.
            Module1.StreamClose(t);
            Assert.False(stream.CanRead);
            Module1.FreeStream((StreamHandle*)((byte*)t + 4));
        }

        [Fact]
        public void AdvisorReporterAndSettingsPassValuesBothWays()
        {
            var fake = new Fake { IsCanceled = true, MaxCachingSize = 1UL << 40, MaxImageBlockSize = 4096, IsForcingTmtCompat = true };
            var advisor = default(spp2pgs.ClrAdvisor);
            var reporter = default(spp2pgs.ClrReporter);
            var settings = default(spp2pgs.ClrSettings);
            Module1.AllocAdvisor((AdvisorHandle*)((byte*)&advisor + 4), fake);
            Module1.AllocReporter((ReporterHandle*)((byte*)&reporter + 4), fake);
            Module1.AllocSettings((SettingsHandle*)((byte*)&settings + 4), fake);

            // Fake doubles the index, so 4 gives 8. IsIdentical gives index1 * 10 + index2, so 25
            // shows that the arguments arrive in order.
            Assert.Equal(8, Module1.AdvisorIsBlank(&advisor, 4));
            Assert.Equal(25, Module1.AdvisorIsIdentical(&advisor, 2, 5));
            Assert.Equal(new[] { 3, 7, 11 }, new[] { Module1.AdvisorGetFirstPossibleImage(&advisor),
                Module1.AdvisorGetLastPossibleImage(&advisor), Module1.AdvisorGetFrameIndexOffset(&advisor) });
            // The handle refers to this same object, so values set after Alloc are seen on the
            // next call.
            fake.FrameFormat = 4;
            fake.FrameRate = 6;
            Assert.Equal((spp2pgs.BdViFormat)4, Module1.AdvisorGetFrameFormat(&advisor));
            Assert.Equal((spp2pgs.BdViFrameRate)6, Module1.AdvisorGetFrameRate(&advisor));

            Module1.ReporterSetAmount(&reporter, 50);
            Module1.ReporterSetProgress(&reporter, 20);
            Module1.ReporterTaskEnd(&reporter);
            Assert.Equal(new[] { 50, 20, 1 }, new[] { fake.Amount, fake.Progress, fake.TaskEnds });
            Assert.True(Module1.ReporterIsCanceled(&reporter));

            Assert.Equal(1UL << 40, Module1.SettingsGetMaxCachingSize(&settings));
            Assert.Equal(4096, Module1.SettingsGetMaxImageBlockSize(&settings));
            // IsForcingEpochZeroStart was never set, so its default false comes back.
            Assert.False(Module1.SettingsIsForcingEpochZeroStart(&settings));
            Assert.True(Module1.SettingsIsForcingTmtCompat(&settings));
            Module1.FreeAdvisor((AdvisorHandle*)((byte*)&advisor + 4));
            Module1.FreeReporter((ReporterHandle*)((byte*)&reporter + 4));
            Module1.FreeSettings((SettingsHandle*)((byte*)&settings + 4));
        }

        [Fact]
        public void LoggerHandleGivesBackTheLogger()
        {
            var fake = new Fake();
            var slot = default(LoggerHandle);
            Module1.AllocLogger(&slot, fake);
            // Assert.Same checks that the logger handed back is the very object stored, not an
            // equal one.
            Assert.Same(fake, Module1.GetLogger(&slot));
            Module1.FreeLogger(&slot);
        }

        [Fact]
        public void EncodersAreReleasedAndStorageIsTidied()
        {
            var pgs = default(std.PgsEncoderPtr);
            var s2p = default(std.S2PEncoderPtr);
            var none = default(std.PgsEncoderPtr);
            *(spp2pgs.PgsEncoder**)&pgs = (spp2pgs.PgsEncoder*)Marshal.AllocHGlobal(sizeof(spp2pgs.PgsEncoder));
            *(spp2pgs.S2PEncoder**)&s2p = (spp2pgs.S2PEncoder*)Marshal.AllocHGlobal(sizeof(spp2pgs.S2PEncoder));
            Module1.DeletePgsEncoder(&pgs);
            Module1.DeleteS2PEncoder(&s2p);
            // A null slot frees nothing: the native destroy step, which clears the block, would
            // crash on it.
            Module1.DeletePgsEncoder(&none);

            var storage = default(std.Storage);
            *(int*)&storage = 5;
            Module1.TidyStorage(&storage);
            Assert.Equal(0, *(int*)&storage);
        }

        [Fact]
        public void FreedSlotReadsZeroAndGetThrows()
        {
            var fake = new Fake();
            // Five consecutive ints give one slot to each handle kind, and each slot starts unset
            // until its Alloc call writes it.
            int* slots = stackalloc int[5];
            Module1.AllocLogger((LoggerHandle*)slots, fake);
            Module1.AllocSettings((SettingsHandle*)(slots + 1), fake);
            Module1.AllocReporter((ReporterHandle*)(slots + 2), fake);
            Module1.AllocAdvisor((AdvisorHandle*)(slots + 3), fake);
            Module1.AllocStream((StreamHandle*)(slots + 4), new MemoryStream());
            Module1.FreeLogger((LoggerHandle*)slots);
            Module1.FreeSettings((SettingsHandle*)(slots + 1));
            Module1.FreeReporter((ReporterHandle*)(slots + 2));
            Module1.FreeAdvisor((AdvisorHandle*)(slots + 3));
            Module1.FreeStream((StreamHandle*)(slots + 4));

            // Each Free writes 0 back to its slot. A zero handle makes GCHandle.FromIntPtr throw
            // InvalidOperationException, which each Get then surfaces.
            Assert.Equal(new int[5], new[] { slots[0], slots[1], slots[2], slots[3], slots[4] });
            Assert.Throws<InvalidOperationException>(() => Module1.GetLogger((LoggerHandle*)slots));
            Assert.Throws<InvalidOperationException>(() => Module1.GetSettings((SettingsHandle*)(slots + 1)));
            Assert.Throws<InvalidOperationException>(() => Module1.GetReporter((ReporterHandle*)(slots + 2)));
            Assert.Throws<InvalidOperationException>(() => Module1.GetAdvisor((AdvisorHandle*)(slots + 3)));
            Assert.Throws<InvalidOperationException>(() => Module1.GetStream((StreamHandle*)(slots + 4)));
        }

        [Fact]
        public void HandleOfAnotherTypeThrowsInvalidCast()
        {
            int slot = 0;
            int* t = &slot;
            Module1.AllocStream((StreamHandle*)t, new MemoryStream());
            // The slot holds a MemoryStream, so reading it as an advisor fails its cast. The
            // handle is still released with FreeStream, matching how it was allocated.
            Assert.Throws<InvalidCastException>(() => Module1.GetAdvisor((AdvisorHandle*)t));
            Module1.FreeStream((StreamHandle*)t);
        }

        [Fact]
        public void FrameFormatAboveByteWrapsOnItsWayToNativeCode()
        {
            var advisor = default(spp2pgs.ClrAdvisor);
            Module1.AllocAdvisor((AdvisorHandle*)((byte*)&advisor + 4), new Fake { FrameFormat = 0x1FF });
            // 0x1FF is 511, and narrowing it to a byte keeps the low 8 bits, giving 0xFF.
            Assert.Equal((spp2pgs.BdViFormat)0xFF, Module1.AdvisorGetFrameFormat(&advisor));
            Module1.FreeAdvisor((AdvisorHandle*)((byte*)&advisor + 4));
        }

        /// <summary>
        /// Fake implements all four interfaces, so one object can sit behind every handle kind. Its
        /// fixed values 3, 7 and 11 differ from each other, so a call routed to the wrong member
        /// would show up.
        /// </summary>
        private class Fake : IFrameStreamAdvisor, IProgressReporter, IS2PSettings, IS2PLogger
        {
            public int IsBlank(int index) => index * 2;

            public int IsIdentical(int index1, int index2) => index1 * 10 + index2;

            public int FirstPossibleImage => 3;

            public int LastPossibleImage => 7;

            public int FrameIndexOffset => 11;

            public int FrameFormat { get; set; }

            public int FrameRate { get; set; }

            public int Amount { get; set; }

            public int Progress { get; set; }

            public bool IsCanceled { get; set; }

            public int TaskEnds { get; private set; }

            public void OnTaskEnd()
            {
                TaskEnds++;
            }

            public ulong MaxCachingSize { get; set; }

            public int MaxImageBlockSize { get; set; }

            public bool IsForcingEpochZeroStart { get; set; }

            public bool IsForcingTmtCompat { get; set; }
        }
    }
}
