/*
 * Kinds of answer from the patch control server; Unknown is the zero value, so an unset kind reads
 * as Unknown.
 */
namespace OpenAutoPatchCompat.Core
{
    public enum PatchControlResponseKind
    {
        Unknown,
        Ready,
        Fail,
        Update
    }
}
