/*
 * Stand-in for the token layer (the smart-card readers and cards, a device): the PINs a card has.
 */
namespace Tokens.Models
{
    public enum PinType
    {
        Authentication,
        Signature
    }
}
