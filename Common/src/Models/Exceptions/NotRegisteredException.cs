/*
 * An exception that lists the raw credential ids found to be unregistered. It matches the
 * credentialIds list of RestServiceRegistrationError.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Common.Models.Exceptions
{
    [Serializable]
    public class NotRegisteredException : Exception
    {
        /// <summary>
        /// Null unless a constructor with a list was used. The list passed in is kept, not copied.
        /// </summary>
        public List<byte[]> UnregisteredCredentialIds { get; set; }

        public NotRegisteredException()
        {
        }

        public NotRegisteredException(string message, List<byte[]> unregisteredCredentialIds) : base(message)
        {
            UnregisteredCredentialIds = unregisteredCredentialIds;
        }

        public NotRegisteredException(string message, List<byte[]> unregisteredCredentialIds, Exception inner) : base(message, inner)
        {
            UnregisteredCredentialIds = unregisteredCredentialIds;
        }

        /// <summary>
        /// Rebuilds the exception from serialized data through the base Exception constructor.
        /// </summary>
        protected NotRegisteredException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
        }
    }
}
