// Stand-in for UnityEngine's Time, Screen, SleepTimeout, Application and NetworkReachability.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace UnityEngine
{
	public static class Time
	{
		static readonly Stopwatch clock = Stopwatch.StartNew();
		static double gameTime;
		static double lastFrameSeconds = -1; // -1: no frame yet, so the next delta is 0

		public static float realtimeSinceStartup
		{
			get { return (float)clock.Elapsed.TotalSeconds; }
		}

		public static float time
		{
			get { return (float)gameTime; }
		}

		public static float deltaTime { get; private set; }

		// Called by PlayerLoop.RunFrame at the start of each frame.
		internal static void BeginFrame()
		{
			double now = clock.Elapsed.TotalSeconds;
			// Unity caps deltaTime at Time.maximumDeltaTime, a third of a second by default; this
			// stub passes any gap through.
			double delta = lastFrameSeconds < 0 ? 0 : now - lastFrameSeconds;
			lastFrameSeconds = now;
			deltaTime = (float)delta;
			gameTime += delta;
		}

		// After a pause the next delta counts from now, so the paused span is left out.
		internal static void Resume()
		{
			if (lastFrameSeconds >= 0)
			{
				lastFrameSeconds = clock.Elapsed.TotalSeconds;
			}
		}

	}

	public static class Screen
	{
		public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
	}

	public static class SleepTimeout
	{
		public const int NeverSleep = -1;
		public const int SystemSetting = -2;
	}

	public enum NetworkReachability
	{
		NotReachable,
		ReachableViaCarrierDataNetwork,
		ReachableViaLocalAreaNetwork
	}

	public static class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		public static event LogCallback logMessageReceived;

		public static readonly List<string> openedURLs = new List<string>();

		static NetworkReachability reachability = NetworkReachability.ReachableViaLocalAreaNetwork;

		public static bool isQuitting { get; private set; }

		public static string persistentDataPath
		{
			get
			{
				string path = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
				if (string.IsNullOrEmpty(path))
				{
					path = Path.Combine(Path.GetTempPath(), "UnityPlayer", "persistent");
				}
				Directory.CreateDirectory(path);
				return path;
			}
		}

		public static string version
		{
			get
			{
				string value = Environment.GetEnvironmentVariable("UNITY_APPLICATION_VERSION");
				return string.IsNullOrEmpty(value) ? "1.0.0" : value;
			}
		}

		// The setter is the stand-in's switch for the device's network.
		public static NetworkReachability internetReachability
		{
			get { return reachability; }
			set
			{
				if (value != reachability)
				{
					reachability = value;
					Console.Out.WriteLine("NETWORK: " + value);
				}
			}
		}

		public static void OpenURL(string url)
		{
			// Unity opens the URL; this stub only records and prints it.
			openedURLs.Add(url);
			Console.Out.WriteLine("OPEN URL: " + url);
		}

		public static void Quit()
		{
			PlayerPrefs.Save();
			// Unity ends the player; here nothing stops the frames, and only the flag and the
			// saved prefs mark the quit.
			isQuitting = true;
			Console.Out.WriteLine("APPLICATION QUIT");
		}

		internal static void RaiseLogMessage(string condition, string stackTrace, LogType type)
		{
			logMessageReceived?.Invoke(condition, stackTrace, type);
		}

	}
}
