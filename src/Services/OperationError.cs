/*
 * Describes a failed operation and turns it into a numeric error path and a readable report,
 * either with UI colour tags or as plain text.
 */
using Zenmetor;
using Zenmetor.DynamicContentPipeline.ForcedUpdate;
using zenmetor.Gluon;
using Zenmetor.JSON;
using Zenmetor.Localization;
using System;
using UnityEngine;

namespace Services
{
	public class OperationError 
	{
		public OperationCode oppCode;
		public OperationFailCode failCode;
		public OperationErrorCode errCode;
		public ErrorType gluonErrCode = ErrorType.NON_UNIQUE;
		public string errCodeStringed = null;
		
		public string message = null;	
		public string printout = null;	
		public string source = null;

		public bool canBeRetried = true;

		/// <summary>
		/// The error part is errCode if it is non-zero, else gluonErrCode if it is not NON_UNIQUE,
		/// else NO_ERROR. Example: oppCode 3, failCode 2 and errCode 5 give 30000 + 200 + 5 =
		/// 30205, and an errCodeStringed of "ab" makes it "30205AB". The parts stay apart only
		/// while error and failCode are each below 100.
		/// </summary>
		public string GetErrorPath()
		{
			int error = (errCode != 0) ? (int)errCode : (gluonErrCode != ErrorType.NON_UNIQUE) ? (int)gluonErrCode : (int)OperationErrorCode.NO_ERROR;

			int path = (int)failCode * 100 + (int)oppCode * 10000;
			path += error;
			if (false == string.IsNullOrEmpty(errCodeStringed))
				return path.ToString() + errCodeStringed.ToUpper();
			else
				return path.ToString();
		}

		/// <summary>
		/// Optional lines appear only when their values are set. Source is omitted for IAPPurchase,
		/// and every occurrence of Env.ids.baseUrl is replaced by "baseUrl//".
		/// </summary>
		public string GetPrintoutForUI()
		{
			string result = "\n";

			result += "[FF0000]ISSUE[FFFFFF]\n";

            if (Env.playTime != null)
            {
                result += "[00FF00]SrvTime: [FFFFFF]" + Env.playTime.UtcNow + "\n";
            }
				
			result += "[00FF00]Code: [FFFFFF]" + GetErrorPath() + "\n";

			result += "[00FF00]OppCode: [FFFFFF]" + oppCode.ToString() + "\n";

			result += "[00FF00]FailCode: [FFFFFF]" + failCode.ToString() + "\n";

			if (errCode != 0)
				result += "[00FF00]ErrCode: [FFFFFF]" + errCode.ToString() + "\n";

			if (gluonErrCode != ErrorType.NON_UNIQUE)
				result += "[00FF00]GluonErrCode: [FFFFFF]" + gluonErrCode.ToString() + "\n";

			if (oppCode != OperationCode.IAPPurchase && false == string.IsNullOrEmpty(source))
				result += "[00FF00]Source: [FFFFFF]" + source + "\n";

			if (false == string.IsNullOrEmpty(message))
				result += "[00FF00]Message: [FFFFFF]" + message + "\n";

			if (false == string.IsNullOrEmpty(printout))
				result += "\n[FF0000]ATTACHED PRINTOUT[FFFFFF]\n" + printout + "\n";

			result = result.Replace (Env.ids.baseUrl, "baseUrl//");

			return result;
		}

		/// <summary>
		/// Returns the same report with the three colour tags removed.
		/// </summary>
		public string GetPrintout()
		{
			return GetPrintoutForUI().Replace ("[FF0000]", string.Empty).Replace ("[00FF00]", string.Empty).Replace ("[FFFFFF]", string.Empty);
		}
	}
}
