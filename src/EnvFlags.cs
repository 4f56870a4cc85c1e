/*
 * Environment switches as single bits, held in Env.flags through FlagsWrapper.
 */
using System;

[Flags]
public enum EnvFlags
{
	UsesOfflineProxy = 1 << 0,
	HasValidServerTime = 1 << 1,
	SkipDCP = 1 << 2,
	UsePackedReference = 1 << 3,
	UseEmbededReference = 1 << 4
}
