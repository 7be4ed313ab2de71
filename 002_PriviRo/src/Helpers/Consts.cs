// The project's Consts (PriviRo.Helpers): status codes the view models put in their own error headers.
using SellaNex;

namespace PriviRo.Helpers
{
    public static class Consts
    {
        /// <summary>
        /// Aliases of SellaNex ErrorCode values, so they compare directly with codes from SellaNex.
        /// </summary>
        public const ErrorCode CANNOTCONNECT_STATUSCODE = ErrorCode.SDK_HTTPREQUESTFAILED;
        public const ErrorCode APINOTCONFIGURED_STATUSCODE = ErrorCode.UNIMPLEMENTED;
    }
}
