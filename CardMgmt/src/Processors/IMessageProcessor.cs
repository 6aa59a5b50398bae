/*
 * Answers one card management request: returns the response or error message to send back, or
 * null when nothing is to be sent.
 */
using CardMgmt.Models;

namespace CardMgmt.Processors
{
    public interface IMessageProcessor
    {
        Message ProcessMessage(Message message);
    }
}
