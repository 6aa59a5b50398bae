using Newtonsoft.Json;

namespace Common.Models
{
    /// <summary>
    /// The base type for service error bodies; it adds nothing to the message.
    /// </summary>
    public class RestServiceError : RestServiceResponse
    {

    }
}
