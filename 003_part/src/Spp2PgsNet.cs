namespace Spp2PgsNet
{
    /// <summary>
    /// The logger that native code holds by a GCHandle; Module1 only hands it on.
    /// </summary>
    public interface IS2PLogger
    {
    }

    public interface IS2PSettings
    {
        ulong MaxCachingSize { get; }

        int MaxImageBlockSize { get; }

        bool IsForcingEpochZeroStart { get; }

        bool IsForcingTmtCompat { get; }
    }

    public interface IProgressReporter
    {
        int Amount { set; }

        int Progress { set; }

        bool IsCanceled { get; }

        void OnTaskEnd();
    }

    /// <summary>
    /// FrameFormat and FrameRate are int values; Module1 narrows each to a byte for native code.
    /// </summary>
    public interface IFrameStreamAdvisor
    {
        int IsBlank(int index);

        int IsIdentical(int index1, int index2);

        int FirstPossibleImage { get; }

        int LastPossibleImage { get; }

        int FrameIndexOffset { get; }

        int FrameFormat { get; }

        int FrameRate { get; }
    }
}
