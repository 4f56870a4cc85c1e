// Stand-in for the vendor Gluon backend client's enums (zenmetor.Gluon).
namespace zenmetor.Gluon
{
	public enum Endpoint
	{
		DEV,
		STAGE,
		PROD
	}

	public enum ErrorType
	{
		NON_UNIQUE = 0
	}
}
