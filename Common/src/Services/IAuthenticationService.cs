/*
 * A service that authenticates the user's credentials; AuthenticationServiceRegistrationInfo keeps
 * one together with its pending request.
 */
namespace Common.Services
{
    public interface IAuthenticationService
    {
    }
}
