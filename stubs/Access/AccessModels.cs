// Stand-in for the maker's access client library (Kodomo.Access), which can't be had.
namespace Kodomo.Access
{
    /// <summary>Answer of the e-mail access service.</summary>
    public sealed class AccessResponse
    {
        public string Message { get; set; }
    }

    /// <summary>Context kept with a local access request (LocalAccessRequest.ContextJson).</summary>
    public sealed class AccessContext
    {
    }
}
