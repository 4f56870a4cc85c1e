using System;
using System.Collections.Generic;

/// <summary>
/// The game's ids from the settings resource and the environment.
/// </summary>
public class EnvIds
{
	public string baseUrl;
	public string cgsCode;
	/// <summary>
	/// The game's store page, opened when the player chooses to update.
	/// </summary>
	public string updateUrl;
	public string gameId;
	public string cgsId;
}

/// <summary>
/// The services and the state they share.
/// </summary>
public static class Env
{
	public static FlagsWrapper<EnvFlags> flags;
	public static EnvIds ids;

	public static List<Services.Service> services = new List<Services.Service>();
	public static Services.Sound sound;
	public static Services.Settings settings;
	public static Services.PlayTime playTime;
	public static Services.Netflow netflow;
	public static Services.Play play;

	public static zenmetor.Gluon.GluonClient gluon;
	public static Server.CgsClient cgs;
	public static Analytics.Kontagent kontagent;
	public static Zenmetor.Localization.Locales localization;

	public static string ab_group;
	public static string version;
	public static bool? canAvoidMaintenance;
	public static bool pvpLockedByThrottle;

	public static event Action OnUpdate;

	/// <summary>
	/// One frame: every service's Update, then OnUpdate.
	/// </summary>
	public static void Update()
	{
		foreach (Services.Service service in services.ToArray())
		{
			service.Update();
		}
		LangUtils.InvokeEvent(OnUpdate);
	}

	public static void Restart()
	{
		netflow.Restart();
		UIMessages.CloseAll();
		Loading.CurrentInstance.Boot();
	}
}
