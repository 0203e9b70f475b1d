namespace RenroVo.UI.Forms
{
    /// <summary>A recovery link opened from an e-mail: its request and its code.</summary>
    public sealed class AccessLink
    {
        public string RequestId { get; set; }
        public string Code { get; set; }
    }

    /// <summary>
    /// Hands an e-mailed link to the running program. The start offers it; the recovery form
    /// peeks and clears it once used.
    /// </summary>
    public static class AccessLinkChannel
    {
        private static volatile AccessLink _link;

        public static AccessLink Peek => _link;

        public static void Offer(string requestId, string code)
        {
            _link = new AccessLink { RequestId = requestId, Code = code };
        }

        /// <summary>Clears only the given link, so one offered meanwhile is kept.</summary>
        public static void Clear(AccessLink link)
        {
#pragma warning disable 420
            System.Threading.Interlocked.CompareExchange(ref _link, null, link);
#pragma warning restore 420
        }
    }
}
