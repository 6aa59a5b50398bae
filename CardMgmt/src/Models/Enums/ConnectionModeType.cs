/*
 * Mode of the card management session. NotAuthenticated until the service verifies the
 * connection; Authenticated allows only operations without a PIN (like listReaders), while the
 * modes of an authorized person or an operator allow PIN-related operations too (like getToken).
 */
namespace CardMgmt.Models.Enums
{
    public enum ConnectionModeType
    {
        NotAuthenticated,
        Authenticated,
        AuthorizedPerson,
        Operator
    }
}
