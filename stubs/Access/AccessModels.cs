// Stand-in for the maker's access client library (Kodomo.Access), which can't be had.
namespace Kodomo.Access
{
    /// <summary>Answer of the e-mail access service.</summary>
    public sealed class AccessResponse
    {
        public string Message { get; set; }
        public string RequestId { get; set; }
        public int RetryAfterSeconds { get; set; }
        /// <summary>Unix seconds when the request lapses; 0 when not given.</summary>
        public long Expires { get; set; }
        public string AccountId { get; set; }
        public string Certificate { get; set; }
    }

    /// <summary>Context kept with a local access request (LocalAccessRequest.ContextJson).</summary>
    public sealed class AccessContext
    {
        public string Kind { get; set; }
        public string Username { get; set; }
        public string Business { get; set; }
        public string KeyId { get; set; }
        public long Created { get; set; }
    }
}
