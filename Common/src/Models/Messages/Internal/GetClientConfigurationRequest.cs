/*
 * A Messenger request that a recipient answers with the current ClientConfiguration.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Common.Models.Messages.Internal
{
    public class GetClientConfigurationRequest : RequestMessage<ClientConfiguration>
    {
    }
}
