namespace CardMgmt.Stomp
{
    /// <summary>
    /// STOMP headers
    /// Reference https://stomp.github.io/stomp-specification-1.1.html#STOMP_Frames
    /// </summary>
    public static class StompHeader
    {
        /// <summary>
        /// Id header is a unique subscription number
        /// </summary>
        public static readonly string Id = "id";

        /// <summary>
        /// Destination header of the message (a valid topic)
        /// </summary>
        public static readonly string Destination = "destination";

        /// <summary>
        /// Content type of the body
        /// </summary>
        public static readonly string ContentType = "content-type";

        /// <summary>
        /// Mandatory header for compatibility reasons means, that it counts the characters of the body
        /// </summary>
        public static readonly string ContentLength = "content-length";
    }
}
