/*
 * Immutable snapshot of a download's byte count and optional expected total, with a whole-number
 * percentage derived from them.
 */
namespace OpenAutoPatchCompat.Core
{
    public struct DownloadProgressInfo
    {
        public DownloadProgressInfo(long bytesReceived, long? totalBytes)
        {
            BytesReceived = bytesReceived;
            TotalBytes = totalBytes;
        }

        public long BytesReceived { get; private set; }

        public long? TotalBytes { get; private set; }

        public int Percentage
        {
            get
            {
                // An unknown or non-positive total gives 0 instead of dividing by zero.
                if (!TotalBytes.HasValue || TotalBytes.Value <= 0)
                {
                    return 0;
                }

                // Multiplying as a double avoids long overflow, and the cast truncates: 999 of
                // 1000 bytes gives 99. A received count above the total is clamped to 100.
                var percentage = (int)((BytesReceived * 100d) / TotalBytes.Value);
                if (percentage < 0)
                {
                    return 0;
                }

                if (percentage > 100)
                {
                    return 100;
                }

                return percentage;
            }
        }
    }
}
