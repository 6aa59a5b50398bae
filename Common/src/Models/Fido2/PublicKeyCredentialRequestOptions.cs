/*
 * The options of a FIDO2 authentication request, kept with the service it was made for.
 */
namespace Common.Models.Fido2
{
    public class PublicKeyCredentialRequestOptions
    {
    }
}
