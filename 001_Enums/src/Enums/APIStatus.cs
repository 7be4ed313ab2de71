namespace SellaNex
{
    /// <summary>
    /// Identifies the operational status of the API
    /// </summary>
    public enum APIStatus
    {
        /// <summary>
        /// Network has not been tested yet or is undefined
        /// </summary>
        UNINITIALIZED,
        /// <summary>
        /// Cloud services working fine.
        /// </summary>
        OK,
        /// <summary>
        /// The Realtime component is sending heartbeat requests and is not receiving the corresponding responses.
        /// </summary>
        ONLY_WS_FAULT,
        /// <summary>
        /// The API is failing every REST action or receiving several errors in the responses.
        /// </summary>
        ONLY_REST_FAULT,
        /// <summary>
        /// Both API endpoints are currently facing issues.
        /// </summary>
        REST_AND_WS_FAULT
    }

}
