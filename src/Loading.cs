using System.Collections.Generic;
using Services;
using UnityEngine;

/// <summary>
/// The game's start: boots the services and the content, then hands over to the player's rules.
/// </summary>
public class Loading : MonoBehaviour
{
	public class LoadingSettings
	{
		public EnvIds ids;
		public EnvFlags flags;
	}

	public static Loading CurrentInstance;

	/// <summary>
	/// The settings resource the boot reads; the scene may pick another one (e.g. the offline one).
	/// </summary>
	public string settingsResource = "settings";

	private PvpTutorial pvpTutorial;

	private void Start()
	{
		CurrentInstance = this;
		Boot();
	}

	private void Update()
	{
		Env.Update();
	}

	private void OnApplicationPause(bool pause)
	{
		foreach (Service service in Env.services)
		{
			service.OnApplicationPause(pause);
		}
	}

	public void ApplicationQuit()
	{
		Application.Quit();
	}

	/// <summary>
	/// Reads the settings, starts the services and runs the status check; the rest follows as each
	/// step succeeds.
	/// </summary>
	public void Boot()
	{
		var settings = Zenmetor.JSON.JSONCodec.Decode<LoadingSettings>(((TextAsset)Resources.Load(settingsResource)).text);
		Env.ids = settings.ids;
		Env.flags = new FlagsWrapper<EnvFlags>(settings.flags);

		if (Env.gluon == null)
		{
			Env.gluon = new zenmetor.Gluon.GluonClient();
			Env.gluon.onConnectionLost = StartReconnection;
			Env.cgs = new Server.CgsClient();
			Env.kontagent = new Analytics.Kontagent();
			Env.localization = new Zenmetor.Localization.Locales();
		}
		Env.gluon.offlineProxy = Env.flags.Has(EnvFlags.UsesOfflineProxy);

		// Sound comes before Settings, which reads the sound manager.
		Env.sound = new Sound();
		Env.settings = new Settings();
		Env.playTime = new PlayTime();
		Env.netflow = new Netflow();
		Env.play = new Play();
		Env.services = new List<Service> { Env.sound, Env.settings, Env.playTime, Env.netflow, Env.play };
		foreach (Service service in Env.services)
		{
			service.StartUp();
		}

		if (pvpTutorial != null)
		{
			Object.Destroy(pvpTutorial);
			pvpTutorial = null;
		}

		Env.netflow.ExecuteOperation(new StatusCheck { OnSucceed = Handle_StatusChecked });
	}

	private void Handle_StatusChecked()
	{
		new Authentication(null, StartReconnection, null).Start();
		Env.netflow.ExecuteOperation(new DCPUpdate { OnSucceed = Handle_ContentReady });
	}

	private void Handle_ContentReady()
	{
		Env.play.StartPlay();
		if (!Env.play.info.IsPvpTutorialComplete())
		{
			pvpTutorial = new PvpTutorial();
			pvpTutorial.HandleState(Env.play.info.GetPlayState().pvpTutorialState);
		}
		Env.playTime.SyncClientTimeWithServer(null);
		LoggerSingleton<GlobalLogger>.Info("GAME READY");
	}

	/// <summary>
	/// Runs when sign-in fails or the connection drops; a failed reconnection restarts the game.
	/// </summary>
	private void StartReconnection()
	{
		new Reconnection(null, Env.Restart, null).Start();
	}
}
