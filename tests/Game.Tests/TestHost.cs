using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Game;
using Services;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives the game as the Player does: a fresh persistent folder, Loading in the scene, frames.
/// </summary>
public static class TestHost
{
	public static readonly List<string> log = new List<string>();
	private static Loading loading;

	static TestHost()
	{
		Application.logMessageReceived += (message, stack, type) => { lock (log) log.Add(message); };
	}

	public static string NewDataPath()
	{
		string path = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
		Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", path);
		return path;
	}

	public static byte[] Resource(string name)
	{
		return File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Resources", name));
	}

	/// <summary>
	/// A Play loaded with the shipped reference data and its player's rules, outside the boot.
	/// </summary>
	public static Play NewPlay()
	{
		NewDataPath();
		Env.playTime = null;
		if (Env.kontagent == null)
			Env.kontagent = new Analytics.Kontagent();
		var play = new Play();
		play.AssignReference(Resource("reference.xml"));
		play.AssignReferenceOverride(Resource("reference_override.xml"));
		play.StartPlay();
		Env.play = play;
		return play;
	}

	/// <summary>
	/// Puts a new Loading in the scene, in place of the last one, and runs frames until the game
	/// is ready (or until stopAt says so).
	/// </summary>
	public static Loading Start(string settings = "settings", Func<bool> stopAt = null, bool newData = true)
	{
		if (loading != null)
		{
			UnityEngine.Object.Destroy(loading);
			Env.netflow.Restart();
		}
		if (newData)
			NewDataPath();
		UIMessages.CloseAll();
		Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
		lock (log) log.Clear();
		Env.play = null;
		loading = new Loading { settingsResource = settings };
		Assert.True(RunUntil(stopAt ?? (() => Env.play != null && Env.play.info != null)), "the game did not get there");
		return loading;
	}

	public static bool RunUntil(Func<bool> condition, float seconds = 20)
	{
		DateTime end = DateTime.UtcNow.AddSeconds(seconds);
		while (!condition())
		{
			if (DateTime.UtcNow > end)
				return false;
			PlayerLoop.RunFrame();
			Thread.Sleep(2);
		}
		return true;
	}

	public static bool Logged(string text)
	{
		lock (log) return log.Exists(l => l.Contains(text));
	}
}

/// <summary>
/// A new game through Play on the shipped data, for the rules' tests.
/// </summary>
public abstract class PlayTests
{
	protected Play play = TestHost.NewPlay();
	protected PlayRules rules { get { return play.info; } }
	protected PlayState state { get { return play.info.GetPlayState(); } }
	protected T R<T>(string id) where T : class { return play.reference.Get<T>(id); }
}
