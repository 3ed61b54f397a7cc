using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;

internal unsafe partial class Module1
{
      /// <summary>
      /// Tidies the storage that TidyStorage hands on and leaves it empty, its first int zero, so a
      /// later TidyStorage finds nothing to tidy.
      /// </summary>
      internal static void ClearStorage(std.StorageBase* t, int value) => *((int*)t) = 0;

      /// <summary>
      /// Each AllocX stores a new GCHandle to the object in its slot as the int that GetX and FreeX
      /// read.
      /// </summary>
      [SecurityCritical]
      internal static void AllocLogger(LoggerHandle* t, Spp2PgsNet.IS2PLogger value) => *((int*)t) = (int)(IntPtr)GCHandle.Alloc(value);

      [SecurityCritical]
      internal static void AllocSettings(SettingsHandle* t, Spp2PgsNet.IS2PSettings value) => *((int*)t) = (int)(IntPtr)GCHandle.Alloc(value);

      [SecurityCritical]
      internal static void AllocReporter(ReporterHandle* t, Spp2PgsNet.IProgressReporter value) => *((int*)t) = (int)(IntPtr)GCHandle.Alloc(value);

      [SecurityCritical]
      internal static void AllocAdvisor(AdvisorHandle* t, Spp2PgsNet.IFrameStreamAdvisor value) => *((int*)t) = (int)(IntPtr)GCHandle.Alloc(value);

      [SecurityCritical]
      internal static void AllocStream(StreamHandle* t, Stream value) => *((int*)t) = (int)(IntPtr)GCHandle.Alloc(value);
}
