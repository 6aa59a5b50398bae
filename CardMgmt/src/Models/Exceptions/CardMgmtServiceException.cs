/*
 * An error reported by the card management service, with the ErrorInfo it sent.
 */
using System;

namespace CardMgmt.Models.Exceptions
{
    [Serializable]
    public class CardMgmtServiceException : Exception
    {
        public ErrorInfo Error { get; private set; }

        public CardMgmtServiceException(ErrorInfo error) : base(error?.DetailedMessage ?? error?.Message)
        {
            Error = error;
        }
    }
}
