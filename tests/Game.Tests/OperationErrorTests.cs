/*
 * Checks OperationError formatting. GetErrorPath packs the operation, fail and error codes into
 * one string and appends the stringed code in upper case, e.g. "abc" gives "30205ABC". GetPrintout
 * writes labelled lines, masks the base URL in the message and leaves out the colour tags that
 * GetPrintoutForUI keeps.
 */
using Services;
using Xunit;

public class OperationErrorTests
{
	[Fact]
	public void ErrorPathPacksTheCodesAndThePrintoutIsCleaned()
	{
		Env.playTime = null;
		Env.ids = new EnvIds { baseUrl = "http://content.test/game" };
		var error = new OperationError
		{
			oppCode = OperationCode.StatusCheck,
			failCode = OperationFailCode.AuthenticationFail,
			errCode = (OperationErrorCode)5,
			message = "could not read http://content.test/game/Maintenance.config"
		};

		Assert.Equal("30205", error.GetErrorPath());
		error.errCodeStringed = "abc";
		Assert.Equal("30205ABC", error.GetErrorPath());

		string printout = error.GetPrintout();
		Assert.Contains("Code: 30205ABC\n", printout);
		Assert.Contains("ErrCode: 5\n", printout);
		Assert.Contains("Message: could not read baseUrl///Maintenance.config", printout);
		Assert.DoesNotContain("[", printout);
		Assert.Contains("[00FF00]Source", new OperationError { source = "x" }.GetPrintoutForUI());
	}
}
