/*
 * Outcome of a patch check: verified, skipped, or failed when both flags are false, plus a
 * message.
 */
namespace OpenAutoPatchCompat.Core
{
    public sealed class PatchVerificationResult
    {
        public PatchVerificationResult()
        {
            Message = string.Empty;
        }

        public bool IsVerified { get; set; }

        public bool IsSkipped { get; set; }

        public string Message { get; set; }
    }
}
