namespace SellaNex
{
    /// <summary>
    /// Remote serivces used for API transactions
    /// </summary>
    public enum Endpoint
    {
        /// <summary>
        /// HTTPS REST service, typically used for authenticated user requests, such as login, query configuration, send status commands.
        /// </summary>
        REST,
        /// <summary>
        /// HTTPS data service, it's used for OTC query and configuration down- and uploading
        /// </summary>
        DATA,
        /// <summary>
        /// Websocket service, a constant event data warehouse. Receive-only service.
        /// </summary>
        WEBSOCKET,
        /// <summary>
        /// Websocket services for Push Notifications
        /// </summary>
        PUSH
    }

}
