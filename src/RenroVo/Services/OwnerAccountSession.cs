/*
 * Holds one verified cloud account reply in memory and hands out copies only while the local
 * session still matches the state it had when the reply was remembered. Remember validates and
 * snapshots the reply, the local revision and a services bitmask. Current rechecks authentication,
 * revision, expiry and the bound account on each call, and clears the reply once any check fails.
 */
using System;
using Kodomo.Access.Backups;

namespace RenroVo.Services
{
    public sealed class OwnerAccountSession
    {
        private readonly AppSession local;
        private readonly Func<string> boundAccount;
        private readonly Func<DateTimeOffset> clock;
        private CloudReply owner;
        private long revision;
        private int services;
        public OwnerAccountSession(AppSession local, Func<string> boundAccount,
            Func<DateTimeOffset> clock = null)
        {
            this.local = local;
            this.boundAccount = boundAccount;
            this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        }
        public void Clear()
        {
            owner = null;
            services = 0;
        }
        /// <summary>
        /// Clear runs first, so a rejected reply also drops any earlier owner. An empty bound
        /// account accepts any id, and a reply whose Expires equals the current Unix second is
        /// already rejected.
        /// </summary>
        public void Remember(CloudReply value, int authorizedServices = 1)
        {
            Clear();
            var bound = boundAccount();
            if (!local.Autenticado || value == null || value.State != "verified" ||
                !Guid.TryParseExact(value.AccountId, "N", out _) ||
                string.IsNullOrWhiteSpace(value.Email) ||
                string.IsNullOrWhiteSpace(value.Token) ||
                value.Expires <= clock().ToUnixTimeSeconds() ||
                (!string.IsNullOrEmpty(bound) && bound != value.AccountId))
                throw new InvalidOperationException(
                    "La cuenta verificada no corresponde al dueño de esta base. Se conservó su vínculo.");
            owner = Copy(value);
            revision = local.Revision;
            services = authorizedServices;
        }
        public CloudReply Current(int requiredServices = 1)
        {
            var bound = boundAccount();
            if (owner == null) return null;
            if (!local.Autenticado || local.Revision != revision ||
                owner.Expires <= clock().ToUnixTimeSeconds() ||
                (!string.IsNullOrEmpty(bound) && bound != owner.AccountId))
            {
                Clear();
                return null;
            }
            // Every required bit must be set: with services 3, asking for 1 returns a copy, while
            // asking for 4 returns null without clearing the owner; requiredServices 0 always
            // passes.
            return (services & requiredServices) == requiredServices ? Copy(owner) : null;
        }
        private static CloudReply Copy(CloudReply value) => new CloudReply
        {
            AccountId = value.AccountId,
            Email = value.Email,
            Token = value.Token,
            Expires = value.Expires,
            State = "verified"
        };
    }
}
