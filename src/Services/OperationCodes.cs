/*
 * Codes naming the network operations and the ways they fail; StatusCheck tags its error with
 * OperationCode.StatusCheck and one of these fail codes.
 */
namespace Services
{
	public enum OperationCode
	{
		/// <summary>
		/// Numbering starts at 1, so each next member is one more: StatusCheck is 3.
		/// </summary>
		ZenmetorOnInit = 1,
		DCPUpdate,
		StatusCheck,
		ServerRequest,
		IAPPurchase,
		ZenmetorOnAuthenticate,
		ZenmetorOnCGSMessage,
		ZenmetorOnLBPlayerEntry,
		ZenmetorOnLBEntriesByRankRange
	}

	public enum OperationFailCode
	{
		OperationTimeout = 1,
		AuthenticationFail,
		AuthenticationTimeout,
		ServerResponseTimeout,
		ServerResponsedFail,
		ServerExchangeLost,
		GluonMessageError,
		GluonException,
		IAPProductsValidationFail,
		IAPTransactionFail,
		IAPPurchaseValidationFail,
		IAPPurchaseValidationReject,
		DCPFailed,
		DCPConfigsFailed,
		DCPClientObsolete,
		DCPClientDeprecated,
		ServerChangedVersion,
		ServerMaintenance,
		ServerThrottle
	}

	public enum OperationErrorCode
	{
		NO_ERROR = 0
	}
}
