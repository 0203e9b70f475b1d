/*
 * Plain data holders for access accounts, pending access requests and saved outcomes, filled and
 * read elsewhere.
 */
using System.Text;
using Kodomo.Access;

namespace RenroVo.Services
{
    public sealed class AccessAccount
    {
        public int UserId { get; set; }
        public string AccountId { get; set; }
        public string Certificate { get; set; }
        public string? DeferUntil { get; set; }
        public string? Username { get; set; }
        public string? Email { get; set; }
        /// <summary>
        /// Returns Username, which can be null.
        /// </summary>
        public override string ToString() { return Username; }
    }
    public sealed class LocalAccessRequest
    {
        public string Id { get; set; }
        public int UserId { get; set; }
        public string Kind { get; set; }
        public string ContextJson { get; set; }
        public string? Email { get; set; }
        public string Credential { get; set; }
        public string? Certificate { get; set; }
        public long Expires { get; set; }
        public string Machine { get; set; }
        public AccessContext Context
        {
            // Decodes ContextJson as UTF-8 on every read, so each read gives a fresh object and
            // changes made to it are not kept.
            get { return WireJson.Decode<AccessContext>(Encoding.UTF8.GetBytes(ContextJson)); }
        }
    }
    public sealed class AccessSaved
    {
        public string? Username { get; set; }
        public string? Backup { get; set; }
        public string[] EmergencyCodes { get; set; }
        public bool NeedsNewEmailCode { get; set; }
    }
}
