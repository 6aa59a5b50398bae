/*
 * The host's local settings (locations, timeouts and the like), handed to the modules it
 * initializes.
 */
namespace Common.Models
{
    public interface ILocalConfiguration
    {
    }
}
