/*
 * Bridges native encoder code to managed objects: each native wrapper object (stream, advisor,
 * reporter, settings) stores a GCHandle value as a 32-bit int at byte offset 4. Every callback
 * here skips to that slot, turns the int back into a GCHandle, and forwards the call to the
 * managed Stream or interface that the handle targets. The Get helpers only read a slot, while the
 * matching Free helpers release the handle and zero the slot, so a slot must not be read after its
 * Free. The remaining helpers tear down natively allocated encoders and storage through the native
 * library and the C free routine.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;

internal unsafe partial class Module1
{
      /// <summary>
      /// Bound to the C library's free routine; callers also pass the block's byte size, which is a
      /// fixed constant for each encoder type.
      /// </summary>
      [DllImport("libc", EntryPoint = "free")]
      [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
      [SuppressUnmanagedCodeSecurity]
      internal static extern void delete(void* block, uint size);

      /// <summary>
      /// DeletePgsEncoder calls this before it releases the encoder's memory with delete.
      /// </summary>
      [DllImport("spp2pgs")]
      [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
      [SuppressUnmanagedCodeSecurity]
      internal static extern void DestroyPgsEncoder(spp2pgs.PgsEncoder* encoder);

      /// <summary>
      /// U1 marshalling returns the bool as a single byte (1 or 0); every bool callback below does
      /// the same.
      /// </summary>
      [return: MarshalAs(UnmanagedType.U1)]
      internal static bool StreamCanRead(spp2pgs.ClrStreamEx* t) => GetStream((StreamHandle*)((byte*)t + 4)).CanRead;

      [return: MarshalAs(UnmanagedType.U1)]
      internal static bool StreamCanWrite(spp2pgs.ClrStreamEx* t) => GetStream((StreamHandle*)((byte*)t + 4)).CanWrite;

      [return: MarshalAs(UnmanagedType.U1)]
      internal static bool StreamCanSeek(spp2pgs.ClrStreamEx* t) => GetStream((StreamHandle*)((byte*)t + 4)).CanSeek;

      [return: MarshalAs(UnmanagedType.U1)]
      internal static bool StreamCanTimeout(spp2pgs.ClrStreamEx* t) => GetStream((StreamHandle*)((byte*)t + 4)).CanTimeout;

      /// <summary>
      /// Length, SetLength and Position throw NotSupportedException on streams that cannot seek, so
      /// native code should check StreamCanSeek first.
      /// </summary>
      internal static long StreamGetLength(spp2pgs.ClrStreamEx* t) => GetStream((StreamHandle*)((byte*)t + 4)).Length;

      internal static void StreamSetLength(spp2pgs.ClrStreamEx* t, long length) => GetStream((StreamHandle*)((byte*)t + 4)).SetLength(length);

      internal static long StreamGetPosition(spp2pgs.ClrStreamEx* t) => GetStream((StreamHandle*)((byte*)t + 4)).Position;

      internal static void StreamSetPosition(spp2pgs.ClrStreamEx* t, long position) => GetStream((StreamHandle*)((byte*)t + 4)).Position = position;

      internal static int StreamGetReadTimeout(spp2pgs.ClrStreamEx* t) => GetStream((StreamHandle*)((byte*)t + 4)).ReadTimeout;

      internal static void StreamSetReadTimeout(spp2pgs.ClrStreamEx* t, int timeoutMiliseconds) => GetStream((StreamHandle*)((byte*)t + 4)).ReadTimeout = timeoutMiliseconds;

      internal static int StreamGetWriteTimeout(spp2pgs.ClrStreamEx* t) => GetStream((StreamHandle*)((byte*)t + 4)).WriteTimeout;

      internal static void StreamSetWriteTimeout(spp2pgs.ClrStreamEx* t, int timeoutMiliseconds) => GetStream((StreamHandle*)((byte*)t + 4)).WriteTimeout = timeoutMiliseconds;

      /// <summary>
      /// The next byte comes back unchanged as 0 to 255, or as -1 at the end of the stream.
      /// </summary>
      internal static int StreamReadByte(spp2pgs.ClrStreamEx* t) => GetStream((StreamHandle*)((byte*)t + 4)).ReadByte();

      internal static void StreamWriteByte(spp2pgs.ClrStreamEx* t, byte value) => GetStream((StreamHandle*)((byte*)t + 4)).WriteByte(value);

      /// <summary>
      /// Closes the managed stream but leaves its GCHandle allocated; FreeStream releases the
      /// handle separately.
      /// </summary>
      internal static void StreamClose(spp2pgs.ClrStreamEx* t) => GetStream((StreamHandle*)((byte*)t + 4)).Close();

      /// <summary>
      /// The native origin is cast by number, so its values must match System.IO.SeekOrigin: 0
      /// Begin, 1 Current, 2 End.
      /// </summary>
      internal static long StreamSeek(spp2pgs.ClrStreamEx* t, long offset, spp2pgs.SeekOrigin origin) => GetStream((StreamHandle*)((byte*)t + 4)).Seek(offset, (System.IO.SeekOrigin)origin);

      internal static void StreamFlush(spp2pgs.ClrStreamEx* t) => GetStream((StreamHandle*)((byte*)t + 4)).Flush();

      /// <summary>
      /// Advisor answers pass through as ints rather than bools, so native code sees the
      /// interface's own values.
      /// </summary>
      internal static int AdvisorIsBlank(spp2pgs.ClrAdvisor* t, int index) => GetAdvisor((AdvisorHandle*)((byte*)t + 4)).IsBlank(index);

      internal static int AdvisorIsIdentical(spp2pgs.ClrAdvisor* t, int index1, int index2) => GetAdvisor((AdvisorHandle*)((byte*)t + 4)).IsIdentical(index1, index2);

      internal static int AdvisorGetFirstPossibleImage(spp2pgs.ClrAdvisor* t) => GetAdvisor((AdvisorHandle*)((byte*)t + 4)).FirstPossibleImage;

      internal static int AdvisorGetLastPossibleImage(spp2pgs.ClrAdvisor* t) => GetAdvisor((AdvisorHandle*)((byte*)t + 4)).LastPossibleImage;

      internal static int AdvisorGetFrameIndexOffset(spp2pgs.ClrAdvisor* t) => GetAdvisor((AdvisorHandle*)((byte*)t + 4)).FrameIndexOffset;

      /// <summary>
      /// The managed int value is narrowed to byte, so anything above 255 wraps before it
      /// reaches native code.
      /// </summary>
      internal static spp2pgs.BdViFormat AdvisorGetFrameFormat(spp2pgs.ClrAdvisor* t) => (spp2pgs.BdViFormat)(byte)GetAdvisor((AdvisorHandle*)((byte*)t + 4)).FrameFormat;

      /// <summary>
      /// Narrowed to byte like the frame format: a managed value of 300 arrives as 44.
      /// </summary>
      internal static spp2pgs.BdViFrameRate AdvisorGetFrameRate(spp2pgs.ClrAdvisor* t) => (spp2pgs.BdViFrameRate)(byte)GetAdvisor((AdvisorHandle*)((byte*)t + 4)).FrameRate;

      /// <summary>
      /// Writes the managed reporter's Amount property; ReporterSetProgress writes Progress in the
      /// same way.
      /// </summary>
      internal static void ReporterSetAmount(spp2pgs.ClrReporter* t, int amount) => GetReporter((ReporterHandle*)((byte*)t + 4)).Amount = amount;

      internal static void ReporterSetProgress(spp2pgs.ClrReporter* t, int progress) => GetReporter((ReporterHandle*)((byte*)t + 4)).Progress = progress;

      internal static void ReporterTaskEnd(spp2pgs.ClrReporter* t) => GetReporter((ReporterHandle*)((byte*)t + 4)).OnTaskEnd();

      [return: MarshalAs(UnmanagedType.U1)]
      internal static bool ReporterIsCanceled(spp2pgs.ClrReporter* t) => GetReporter((ReporterHandle*)((byte*)t + 4)).IsCanceled;

      /// <summary>
      /// MaxCachingSize is returned as a ulong, so this path does no narrowing.
      /// </summary>
      internal static ulong SettingsGetMaxCachingSize(spp2pgs.ClrSettings* t) => GetSettings((SettingsHandle*)((byte*)t + 4)).MaxCachingSize;

      internal static int SettingsGetMaxImageBlockSize(spp2pgs.ClrSettings* t) => GetSettings((SettingsHandle*)((byte*)t + 4)).MaxImageBlockSize;

      [return: MarshalAs(UnmanagedType.U1)]
      internal static bool SettingsIsForcingEpochZeroStart(spp2pgs.ClrSettings* t) => GetSettings((SettingsHandle*)((byte*)t + 4)).IsForcingEpochZeroStart;

      [return: MarshalAs(UnmanagedType.U1)]
      internal static bool SettingsIsForcingTmtCompat(spp2pgs.ClrSettings* t) => GetSettings((SettingsHandle*)((byte*)t + 4)).IsForcingTmtCompat;

      /// <summary>
      /// The first int of the storage is read as a flag or count, and ClearStorage only runs when
      /// it is nonzero. A zero value means there is nothing to tidy.
      /// </summary>
      internal static void TidyStorage(std.Storage* t)
      {
          int value = *((int*)t);
          if (value != 0)
          {
              // The nonzero first int is passed on as ClearStorage's second argument.
              ClearStorage((std.StorageBase*)t, value);
          }
      }

      internal static void DeletePgsEncoder(std.PgsEncoderPtr* t)
      {
          // The holder's first pointer-sized field is the owned encoder; null means nothing is
          // owned and nothing is released.
          spp2pgs.PgsEncoder* value = *((spp2pgs.PgsEncoder**)t);
          if (value != null)
          {
              // Teardown runs before the memory is freed, because DestroyPgsEncoder needs the
              // object intact.
              DestroyPgsEncoder(value);
              delete(value, 196u);
          }
      }

      internal static void DeleteS2PEncoder(std.S2PEncoderPtr* t)
      {
          spp2pgs.S2PEncoder* value = *((spp2pgs.S2PEncoder**)t);
          if (value != null)
          {
              // Only the memory is released here; this encoder type gets no native teardown call.
              delete(value, 8u);
          }
      }

      /// <summary>
      /// The slot holds the GCHandle's int value; converting it back and reading Target yields the
      /// managed logger, and the cast throws InvalidCastException if the handle targets another
      /// type.
      /// </summary>
      [SecuritySafeCritical]
      internal static Spp2PgsNet.IS2PLogger GetLogger(LoggerHandle* t) => (Spp2PgsNet.IS2PLogger)((GCHandle)new IntPtr(*((int*)t))).Target;

      /// <summary>
      /// Freeing lets the managed object be collected; zeroing the slot makes a later Get or Free
      /// on it throw in the GCHandle conversion instead of using a released handle.
      /// </summary>
      [SecurityCritical, DebuggerStepThrough]
      internal static void FreeLogger(LoggerHandle* t)
      {
          ((GCHandle)new IntPtr(*((int*)t))).Free();
          *((int*)t) = 0;
      }

      /// <summary>
      /// Decodes the slot the same way as GetLogger, but for the settings object.
      /// </summary>
      [SecuritySafeCritical]
      internal static Spp2PgsNet.IS2PSettings GetSettings(SettingsHandle* t) => (Spp2PgsNet.IS2PSettings)((GCHandle)new IntPtr(*((int*)t))).Target;

      [SecurityCritical, DebuggerStepThrough]
      internal static void FreeSettings(SettingsHandle* t)
      {
          ((GCHandle)new IntPtr(*((int*)t))).Free();
          *((int*)t) = 0;
      }

      /// <summary>
      /// Decodes the slot the same way as GetLogger, but for the progress reporter.
      /// </summary>
      [SecuritySafeCritical]
      internal static Spp2PgsNet.IProgressReporter GetReporter(ReporterHandle* t) => (Spp2PgsNet.IProgressReporter)((GCHandle)new IntPtr(*((int*)t))).Target;

      [SecurityCritical, DebuggerStepThrough]
      internal static void FreeReporter(ReporterHandle* t)
      {
          ((GCHandle)new IntPtr(*((int*)t))).Free();
          *((int*)t) = 0;
      }

      /// <summary>
      /// Decodes the slot the same way as GetLogger, but for the frame stream advisor.
      /// </summary>
      [SecuritySafeCritical]
      internal static Spp2PgsNet.IFrameStreamAdvisor GetAdvisor(AdvisorHandle* t) => (Spp2PgsNet.IFrameStreamAdvisor)((GCHandle)new IntPtr(*((int*)t))).Target;

      [SecurityCritical, DebuggerStepThrough]
      internal static void FreeAdvisor(AdvisorHandle* t)
      {
          ((GCHandle)new IntPtr(*((int*)t))).Free();
          *((int*)t) = 0;
      }

      /// <summary>
      /// Decodes the slot the same way as GetLogger, but the target is cast to Stream.
      /// </summary>
      [SecuritySafeCritical]
      internal static Stream GetStream(StreamHandle* t) => (Stream)((GCHandle)new IntPtr(*((int*)t))).Target;

      /// <summary>
      /// Releases only the handle and does not close the stream; StreamClose does that.
      /// </summary>
      [SecurityCritical, DebuggerStepThrough]
      internal static void FreeStream(StreamHandle* t)
      {
          ((GCHandle)new IntPtr(*((int*)t))).Free();
          *((int*)t) = 0;
      }
}
