/*
 * A Messenger request that CardMgmtManager answers with the current connection mode.
 */
using CardMgmt.Models.Enums;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CardMgmt.Models.Messages.Internal
{
    public class GetConnectionModeRequest : RequestMessage<ConnectionModeType>
    {
    }
}
