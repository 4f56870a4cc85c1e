/*
 * Keeps a server-synchronized UTC clock, drives the registered Timers and adds up total play time.
 * Update advances the clock by the rounded elapsed milliseconds, but only while
 * EnvFlags.HasValidServerTime is set. It ticks each timer with the same delta and writes
 * timeInGame to PlayerPrefs when GetTimeInGame has asked for a save. Resuming the app clears the
 * flag and requests fresh server time.
 */
using System;
using UnityEngine;

namespace Services
{
	// Service for tracking play time
	public class PlayTime : Service
	{
		const int SAVE_TIME_IN_GAME_PERIOD = 10; // In seconds

		// Utc time, updated periodically
		DateTime utcNow = DateTime.UtcNow; // Initialize to machine-utc time
		public DateTime UtcNow
		{
			get
			{
				// With the offline proxy flag, the machine clock is returned instead of the synced
				// value.
				if (Env.flags.Has(EnvFlags.UsesOfflineProxy))
				{
					return DateTime.UtcNow;
				}
				return utcNow;
			}
			
			private set
			{
			}
		}

		CachedList<Timer> timers = new CachedList<Timer>();
		
		// Previous time this game logic was updated
		float lastUpdateTime;
		float lastRealtimeSinceStartup;
		// Time in game 	
		float timeInGame;
		float timeInGameInSave;
		bool  saveTimeInGame;

		#region External
		public bool HasValidServerTime()
		{
			return Env.flags.Has(EnvFlags.HasValidServerTime);
		}
		
		public int GetTimeInGame(bool save)
		{
			if (save == true)
			{
				// Only sets the flag; Update does the write. Example: timeInGame 125.4 and a last
				// saved value of 114 give 11.4 > 10, so the flag is set and 125 is returned.
				if(timeInGame - timeInGameInSave > SAVE_TIME_IN_GAME_PERIOD)
				{
					saveTimeInGame = true;
				}
			}
			return Mathf.RoundToInt(timeInGame);
		}
		
		public void SetClientTimeUsingServerTime(DateTime utcNow)
		{
			this.utcNow = utcNow;
			Env.flags.Set(EnvFlags.HasValidServerTime);
		}
		#endregion

		#region Service impl
		public override void StartUp()
		{
			base.StartUp();
			lastUpdateTime = Time.realtimeSinceStartup;
			lastRealtimeSinceStartup = Time.realtimeSinceStartup;
			timeInGame = PlayerPrefs.GetFloat("timeInGame", 0.0f);
		}

		public override void Update()
		{
			base.Update();
			float curTime = Time.realtimeSinceStartup;
			// Milliseconds since the previous Update, rounded; for example, 0.0166 s gives 17.
			int deltaTime = Mathf.RoundToInt((curTime - lastUpdateTime) * 1000);
			if (Env.flags.Has(EnvFlags.HasValidServerTime))
			{
				utcNow = utcNow.Add(new TimeSpan(0, 0, 0, 0, deltaTime));
			}
			lastUpdateTime = curTime;

			timers.Lock();
			for (int i = 0; i < timers.Count; ++i)
			{
				timers[i].Tick(deltaTime);
			}
			timeInGame += curTime - lastRealtimeSinceStartup;
			lastRealtimeSinceStartup = curTime;

			if (saveTimeInGame == true)
			{
				PlayerPrefs.SetFloat("timeInGame", timeInGame);
				timeInGameInSave = timeInGame;
				saveTimeInGame = false;
			}
		}

		public override void OnApplicationPause(bool pause)
		{
			if (pause == false)
			{
				// Resets the baseline so the paused span is not added to timeInGame. Until the
				// server answers, Update stops advancing utcNow.
				lastRealtimeSinceStartup = Time.realtimeSinceStartup;

				Env.flags.Reset(EnvFlags.HasValidServerTime);
				SyncClientTimeWithServer(null);
			}
		}
		#endregion

		public void SyncClientTimeWithServer(Action onFinished)
		{
			LoggerSingleton<GlobalLogger>.Info("REQUESTING ACTUAL SERVER TIME");
			// Without Env.cgs, no request is sent and onFinished is never invoked.
			if (Env.cgs != null)
			{
				Env.cgs.SendCmd_serverUtcTime(new global::Server.Cmd_serverUtcTime.Request.Parameters(),
				               delegate (global::Server.Cmd_serverUtcTime.Response response)
				               { 
									LoggerSingleton<GlobalLogger>.Info("RESPONSED ACTUAL SERVER TIME");
									utcNow = response.serverTime;
									Env.flags.Set(EnvFlags.HasValidServerTime);
									LangUtils.InvokeEvent(onFinished);
							   });
			}
		}

		// Create a timer on playtime
		public Timer CreateTimer(float periodMs)
		{
			Timer timer = new Timer(periodMs);
			timers.Add(timer);
			return timer;
		}
		public void DestroyTimer(Timer timer)
		{
			timers.Remove(timer);
		}
	}

}
