using System;

namespace MiVeterinaria.Services
{
    /// <summary>
    /// The owner verified during the current sign-in, so the account screens need not ask for a
    /// code again. It is forgotten when the session changes, and it never stands for an owner
    /// other than the one this machine's cloud link belongs to.
    /// </summary>
    public sealed class OwnerAccountSession
    {
        readonly AppSession session; readonly Func<string> boundAccount;
        string owner; int revision;

        public OwnerAccountSession(AppSession session, Func<string> boundAccount) { this.session = session; this.boundAccount = boundAccount; }

        public void Remember(string owner) { lock (this) { this.owner = owner; revision = session.Revision; } }

        /// <summary>The remembered owner (normalized email), or null.</summary>
        public string Owner { get { lock (this) return Valid() ? owner : null; } }

        bool Valid()
        {
            if (owner == null || !session.Autenticado || session.Revision != revision) return false;
            var bound = boundAccount();
            return string.IsNullOrEmpty(bound) || bound == owner;
        }
    }
}
