using Aldator.Client.Net.Messaging;

namespace Aldator.Client.Net
{
    /// <summary>
    /// The built-in eval and merge operations that count the objects of every app; the merged
    /// result is a list of <see cref="AppCountDescriptor"/>.
    /// </summary>
    static class NamespaceInfo
    {
        public const ulong InvokeOp = InvokeRequest.SOSSLIB_PMI_EVAL_APPCT;
        public const ulong MergeOp = InvokeRequest.SOSSLIB_PMI_MERGE_APPCT;
    }
}
