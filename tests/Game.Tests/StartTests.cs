/*
 * Each test boots or drives the game through TestHost, which runs player-loop frames until a
 * condition holds, and then checks the state that Env, UIMessages and PlayerPrefs expose. These
 * are static and shared between tests, so a test clears what it depends on first, and the assembly
 * runs tests one at a time. Boots that pass newData: false keep the previous data folder, which is
 * how saved state is carried across a restart.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Game;
using UnityEngine;
using Xunit;

public class StartTests
{
	[Fact]
	public void OnlineStartReachesThePlayersRulesAndResumesTheSavedState()
	{
		// Uses the "settings" resource and a fresh folder, and asserts by itself that
		// Env.play.info got set.
		TestHost.Start();
		Assert.True(TestHost.Logged("GAME READY"));
		Assert.True(TestHost.Logged("  | Loading ("));
		Assert.Equal("default", Env.ab_group);
		Assert.Equal("reference.xml", Env.version);
		Assert.Equal("com.example.motorbike", Env.ids.gameId);
		Assert.Equal(30, Env.netflow.GetOperationTimeout(Services.OperationCode.DCPUpdate));
		Assert.Single(Env.play.pvpExclusions.GetExclusions<UI_PvpMainScreenHandler>());
		Assert.True(TestHost.RunUntil(() => Env.playTime.HasValidServerTime()));
		Assert.NotNull(SRSoundManager.smInstance);
		Assert.Equal(1.0f, SRSoundManager.smInstance.VolumeMusic);

		Env.play.info.ChangeNickname("Resumed");
		Env.play.SavePvpTutorialState(PvpTutorialState.PVP_EXPLAIN_MESSAGE);
		// The volume is saved as 0.25 and then set back to 1, so reading 0.25 after the second
		// boot shows it came from the saved settings.
		SRSoundManager.smInstance.VolumeMusic = 0.25f;
		Env.settings.Save();
		SRSoundManager.smInstance.VolumeMusic = 1f;

		// Destroys the previous Loading, restarts netflow and reuses the same data path, so this
		// boot reads what the first one saved.
		TestHost.Start(newData: false);
		Assert.Equal("Resumed", Env.play.info.GetNickname());
		Assert.Equal(0.25f, SRSoundManager.smInstance.VolumeMusic);
		// Still one exclusion, so booting a second time does not register it twice.
		Assert.Single(Env.play.pvpExclusions.GetExclusions<UI_PvpMainScreenHandler>());
	}

	[Fact]
	public void OfflineStartUsesTheEmbeddedReferenceAndTheMachineClock()
	{
		TestHost.Start("settings_offline");
		Assert.Equal("Offline", Env.ab_group);
		Assert.Equal("offline_proxy", Env.ids.cgsId);
		Assert.True(Math.Abs((Env.playTime.UtcNow - DateTime.UtcNow).TotalSeconds) < 1);
	}

	[Fact]
	public void ActionsRunInOrderBranchWaitAndStopWhenTerminated()
	{
		TestHost.Start("settings_offline");
		var steps = new List<string>();
		bool go = false;
		var sequence = new ActionSequence(
			new ActionCall(() => steps.Add("call")),
			new ActionConditional(() => steps.Count == 1, new ActionCall(() => steps.Add("true")), new ActionCall(() => steps.Add("false"))),
			new ActionWait1Frame(),
			new ActionCall(() => steps.Add("frame")),
			new ActionTrigger(() => go),
			new ActionDelaySec(0.05f),
			new ActionDelayRealtimeSec(0.05f),
			new ActionCall(() => steps.Add("done")));
		sequence.Start();
		// Start runs the leading steps at once, and the conditional sees Count == 1, so it takes
		// the "true" branch.
		Assert.Equal(new[] { "call", "true" }, steps);
		// One frame ends the wait and adds "frame", and then the trigger holds the sequence in
		// Started until go is set.
		TestHost.RunUntil(() => steps.Count == 3);
		Assert.Equal(ActionState.Started, sequence.actionState);
		go = true;
		Assert.True(TestHost.RunUntil(() => sequence.actionState == ActionState.Finished));
		Assert.Equal("done", steps[3]);

		var stopped = new ActionSequence(new ActionDelayRealtimeSec(0.01f), new ActionCall(() => steps.Add("never")));
		stopped.Start();
		// Terminated before its 0.01 s delay ends, and it stays that way after 20 ms and 0.1 s of
		// frames, so "never" is not added.
		stopped.Terminate();
		Thread.Sleep(20);
		TestHost.RunUntil(() => false, 0.1f);
		Assert.Equal(4, steps.Count);
		Assert.Equal(ActionState.Terminated, stopped.actionState);
	}

	[Fact]
	public void PauseDropsTheServerTimeAndLeavesThePausedSpanOutOfTheTimeInGame()
	{
		TestHost.NewDataPath();
		// Seeds a stored time in game of 100.2, and the boot that follows keeps this folder.
		PlayerPrefs.SetFloat("timeInGame", 100.2f);
		TestHost.Start(newData: false);
		Assert.True(TestHost.RunUntil(() => Env.playTime.HasValidServerTime()));
		int ticks = 0;
		var timer = Env.playTime.CreateTimer(20);
		timer.onTick = () => ticks++;
		Assert.True(TestHost.RunUntil(() => ticks >= 2));
		Env.playTime.DestroyTimer(timer);
		// The extra 0.05 s of frames lets any last tick land before stoppedAt is read.
		TestHost.RunUntil(() => false, 0.05f);
		int stoppedAt = ticks;

		PlayerLoop.SetPaused(true);
		Thread.Sleep(1500);
		PlayerLoop.SetPaused(false);
		// Right after the 1.5 s pause the server time is not valid, and it becomes valid again
		// once frames run.
		Assert.False(Env.playTime.HasValidServerTime());
		TestHost.RunUntil(() => false, 0.1f);
		Assert.Equal(stoppedAt, ticks);
		Assert.True(Env.playTime.HasValidServerTime());
		// Expects 100, so the paused span is not counted.
		Assert.Equal(100, Env.playTime.GetTimeInGame(true));
		TestHost.RunUntil(() => false, 0.05f);
		Assert.InRange(PlayerPrefs.GetFloat("timeInGame"), 100.2f, 101f);
	}

	[Fact]
	public void DialogButtonsRunTheirActionAndCloseOneOrAllBoxes()
	{
		// Closes boxes that earlier tests left open.
		UIMessages.CloseAll();
		bool pressed = false;
		var loading = UIMessages.CreateTimeBlockMessage("Loading...");
		var keep = UIMessages.CreateErrorWithDetailsMessage("text", "caption", "Go", () => pressed = true, "Stop", null, null, false);
		keep.CloseButtonEnable = false;
		UIMessages.AddMessageBoxOnTopOfStack(keep);
		// Closing is disabled, so "x" returns false, and "Go" runs its action while the loading
		// box stays open.
		Assert.False(keep.Press("x"));
		Assert.True(UIMessages.Top.Press("Go"));
		Assert.True(pressed);
		Assert.True(loading.IsOpen);

		// Built with true as the last argument, and pressing its "OK" leaves openDialogs empty.
		var all = UIMessages.CreateErrorWithDetailsMessage("text", "caption", "OK", null, null, null, null, true);
		UIMessages.AddMessageBoxOnTopOfStack(all);
		Assert.True(all.Press("x"));
		UIMessages.AddMessageBoxOnTopOfStack(all);
		all.Press("OK");
		Assert.Empty(UIMessages.openDialogs);

		// The tip's "OK" runs its callback, which resets pressed.
		UIMessages.CreateTutorialMechanicMessage("tip", () => pressed = false);
		Assert.True(UIMessages.Top.Press("OK"));
		Assert.False(pressed);
	}

	[Fact]
	public void RestartBootsAgainAndQuitEndsThePlayer()
	{
		TestHost.Start("settings_offline");
		UIMessages.CreateTimeBlockMessage("stale");
		// Restart closes the stale box and clears Env.play.info, and the boot sets it again.
		Env.Restart();
		Assert.Empty(UIMessages.openDialogs);
		Assert.Null(Env.play.info);
		Assert.True(TestHost.RunUntil(() => Env.play.info != null));
		Loading.CurrentInstance.ApplicationQuit();
		Assert.True(Application.isQuitting);
	}
}
