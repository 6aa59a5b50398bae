/*
 * A Messenger request that a recipient answers with a boolean reply.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Common.Models.Messages.Internal
{
    public class GetAuthMessageShownRequest : RequestMessage<bool>
    {
    }
}
