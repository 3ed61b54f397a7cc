using System.Runtime.InteropServices;

/// <summary>
/// The GCHandle slot of an IS2PLogger: the handle's 32-bit value.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct LoggerHandle
{
}

/// <summary>
/// The GCHandle slot of an IS2PSettings.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct SettingsHandle
{
}

/// <summary>
/// The GCHandle slot of an IProgressReporter.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct ReporterHandle
{
}

/// <summary>
/// The GCHandle slot of an IFrameStreamAdvisor.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct AdvisorHandle
{
}

/// <summary>
/// The GCHandle slot of a Stream.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct StreamHandle
{
}

namespace spp2pgs
{
    /// <summary>
    /// The native wrapper of a Stream; its GCHandle slot lies 4 bytes in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct ClrStreamEx
    {
    }

    /// <summary>
    /// The native wrapper of an IFrameStreamAdvisor; its GCHandle slot lies 4 bytes in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct ClrAdvisor
    {
    }

    /// <summary>
    /// The native wrapper of an IProgressReporter; its GCHandle slot lies 4 bytes in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct ClrReporter
    {
    }

    /// <summary>
    /// The native wrapper of an IS2PSettings; its GCHandle slot lies 4 bytes in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct ClrSettings
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 196)]
    internal struct PgsEncoder
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct S2PEncoder
    {
    }

    /// <summary>
    /// The values equal System.IO.SeekOrigin's, as StreamSeek casts one to the other.
    /// </summary>
    internal enum SeekOrigin
    {
        Begin = 0,
        Current = 1,
        End = 2,
    }

    internal enum BdViFormat : byte
    {
    }

    internal enum BdViFrameRate : byte
    {
    }
}

namespace std
{
    /// <summary>
    /// A storage whose first int tells whether there is anything to tidy.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct Storage
    {
    }

    /// <summary>
    /// The same storage as Storage, as ClearStorage takes it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct StorageBase
    {
    }

    /// <summary>
    /// A slot holding a PgsEncoder*, null when no encoder was created.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct PgsEncoderPtr
    {
    }

    /// <summary>
    /// A slot holding an S2PEncoder*, null when no encoder was created.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct S2PEncoderPtr
    {
    }
}
