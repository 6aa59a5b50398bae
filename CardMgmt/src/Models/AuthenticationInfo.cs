/*
 * The user's PIN entry, which the host's callback returns when an operation needs the PIN.
 */
using System.Security;

namespace CardMgmt.Models
{
    public class AuthenticationInfo
    {
        public SecureString Pin { get; set; }
    }
}
