/*
 * An exception that keeps the RestSharp request, response and client involved in a failed service
 * call, so a handler can inspect status codes and content.
 */
using System;
using System.Runtime.Serialization;
using RestSharp;

namespace Common.Models.Exceptions
{
    [Serializable]
    public class RestServiceException : Exception
    {
        /// <summary>
        /// The setters are private, so these values can only come from the constructors.
        /// </summary>
        public IRestRequest RelatedRequest { get; private set; }
        public IRestResponse RelatedResponse { get; private set; }
        public IRestClient RelatedClient { get; private set; }

        public RestServiceException()
        {

        }

        /// <summary>
        /// Leaves the request, response and client null.
        /// </summary>
        public RestServiceException(string message) : base(message)
        {

        }

        /// <summary>
        /// Stores the three objects as given; any of them may be null.
        /// </summary>
        public RestServiceException(string message, IRestRequest relatedRequest, IRestResponse relatedResponse, IRestClient relatedClient) : base(message)
        {
            RelatedRequest = relatedRequest;
            RelatedResponse = relatedResponse;
            RelatedClient = relatedClient;
        }

        public RestServiceException(string message, IRestRequest relatedRequest, IRestResponse relatedResponse, IRestClient relatedClient,
            Exception inner) : base(message, inner)
        {
            RelatedRequest = relatedRequest;
            RelatedResponse = relatedResponse;
            RelatedClient = relatedClient;
        }

        protected RestServiceException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
        }
    }
}
