/*
 * xUnit tests that drive the game's event rules through the rules, state and play objects of
 * PlayTests, finding reference data by id with R. Amounts such as 600 soft currency after one win
 * are absolute values, so they hold only for the starting game and reference data these tests run
 * on. Each test takes one action, then checks currencies, completion, progress, locks, cooldowns
 * or tutorial effects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game;
using Services;
using Xunit;

public class EventRulesTests : PlayTests
{
	/// <summary>
	/// Win calls FinishEvent directly, without StartEvent and its validation.
	/// </summary>
	private StaticEventRef E(string id) { return R<StaticEventRef>(id); }
	private void Win(string id) { rules.FinishEvent(E(id), new EventSummary { winLose = WinLose.Win }); }

	[Fact]
	public void EventMapReflectsTheNewGame()
	{
		var pvp = R<StaticEventGroupRef>("pvp_duels");
		Assert.True(rules.IsEventGroupLocked(pvp));
		Assert.True(rules.IsPVPLockedByRules());
		Assert.False(rules.IsEventGroupLocked(R<StaticEventGroupRef>("t1")));
		Assert.True(rules.IsEventGroupLocked(R<StaticEventGroupRef>("t2")));
		Env.pvpLockedByThrottle = true;
		Assert.True(rules.IsPVPLockedByThrottle());
		Env.pvpLockedByThrottle = false;

		var story = R<StaticEventChainRef>("t1_story");
		Assert.False(rules.IsEventChainRunned(story));
		Assert.True(rules.IsEventChainRunned(R<StaticEventChainRef>("t1_daily")));
		Assert.True(rules.IsEventChainHasStory(story));
		Assert.False(rules.IsEventChainHasStory(R<StaticEventChainRef>("t1_ladder")));
		Assert.True(rules.IsEventChainVisible(R<StaticEventChainRef>("t1_tutorial")));
		Assert.Equal(E("t1_story_m1"), rules.GetCurrentEventInChain(story));
		// Daily indexes count from zero within the daily chain; other events give -1.
		Assert.Equal(2, rules.GetDailyEventIndex(E("t1_daily_m3")));
		Assert.Equal(-1, rules.GetDailyEventIndex(E("t1_story_m1")));
		Assert.True(rules.IsVehicleEligeableForEventChain(rules.GetSelectedVehicle(), story));
		Assert.False(rules.IsVehicleEligeableForEventChain(rules.GetSelectedVehicle(), R<StaticEventChainRef>("t2_story")));
		// TimeSpan.MinValue means no daily cooldown is running; a group without chains reports
		// full progress.
		Assert.Equal(TimeSpan.MinValue, rules.GetDailyCooldownEstimated());
		Assert.Equal(1f, rules.GetEventGroupProgress(new StaticEventGroupRef { chains = new List<StaticEventChainRef>() }));
	}

	[Fact]
	public void PlayingAnEventTakesResourcesPaysAndRecordsTheWin()
	{
		var evt = E("t1_story_m1");
		Assert.True(rules.StartEventValidation(evt).result);
		rules.StartEvent(evt);
		// StartEvent spends fuel and records the event in progress; finishing the event clears
		// that record.
		Assert.Equal(9, state.resources.fuel);
		Assert.Equal(evt, state.lastEventState.eventRef);

		Win("t1_story_m1");
		Assert.Equal(600, rules.GetSoftCurrencyOwned());
		Assert.Equal(22, rules.GetHardCurrencyOwned());
		Assert.Equal(50, state.xp);
		Assert.True(rules.IsEventComplete(evt));
		Assert.Null(state.lastEventState.eventRef);
		// One of the story chain's two events is won, hence 0.5.
		Assert.Equal(0.5f, rules.GetEventChainProgress(evt.parentEvtChain));
		Assert.Equal(1, state.placementCounters[WinLose.Win]);
		Assert.Equal(1f, state.achievements["WinEvents"]);

		// Without fuel, or without an event, validation reports failure in its result instead of
		// throwing.
		state.resources.fuel = 0;
		Assert.False(rules.StartEventValidation(evt).result);
		Assert.False(rules.StartEventValidation(null).result);
	}

	[Fact]
	public void ALossRunsTheChainWithoutCompletingIt()
	{
		// A loss pays less than a win (520 against 600) and runs the chain without completing it;
		// skipPlacementCounters keeps it out of placementCounters.
		rules.FinishEvent(E("t1_story_m1"), new EventSummary { winLose = WinLose.Lose, skipPlacementCounters = true });
		Assert.Equal(520, rules.GetSoftCurrencyOwned());
		Assert.True(rules.IsEventChainRunned(R<StaticEventChainRef>("t1_story")));
		Assert.False(rules.IsEventComplete(E("t1_story_m1")));
		Assert.Empty(state.placementCounters);
	}

	[Fact]
	public void ProgressFloorsAndAFinishedTierUnlocksTheNext()
	{
		var t1 = R<StaticEventGroupRef>("t1");
		Win("t1_story_m1");
		Win("t1_story_m2");
		// 0.66, not 0.67, shows progress is cut down rather than rounded; the ladder win then
		// brings t1 to 1, opening t2 and raising the tier to 2.
		Assert.Equal(0.66f, rules.GetEventGroupProgress(t1));
		Assert.True(rules.IsEventChainComplete(R<StaticEventChainRef>("t1_story")));
		// Assert.Throws matches the exact type, so a finished chain must throw a plain Exception,
		// not a subclass.
		Assert.Throws<Exception>(() => rules.GetCurrentEventInChain(R<StaticEventChainRef>("t1_story")));
		Assert.Equal(1, rules.GetCurrentTier());

		Win("t1_ladder_m1");
		Assert.Equal(1f, rules.GetEventGroupProgress(t1));
		Assert.False(rules.IsEventGroupLocked(R<StaticEventGroupRef>("t2")));
		Assert.Equal(2, rules.GetCurrentTier());
	}

	[Fact]
	public void ReplayingACompletedEventPaysTheAgainReward()
	{
		var ladder = E("t1_ladder_m1");
		// The first win pays 200; replays of the completed event pay 60 for a win and 10 for a
		// loss, and the chain keeps offering the same event.
		Assert.Equal(200, rules.GetEventReward(ladder, WinLose.Win).SC);
		Win("t1_ladder_m1");
		Assert.Equal(60, rules.GetEventReward(ladder, WinLose.Win).SC);
		Assert.Equal(10, rules.GetEventReward(ladder, WinLose.Lose).SC);
		Assert.Equal(80, rules.GetEventReward(ladder, WinLose.Win).XP);
		Assert.Equal(ladder, rules.GetCurrentEventInChain(ladder.parentEvtChain));
	}

	[Fact]
	public void DailiesCountInOrderLockAtThreeAndRenewAfterTheCooldown()
	{
		var daily = R<StaticEventChainRef>("t1_daily");
		// The second daily won before the first counts nothing; dailies advance only in order.
		Win("t1_daily_m2");
		Assert.Equal(0, state.dailyRacesCompleted);
		Win("t1_daily_m1");
		Assert.Equal(E("t1_daily_m2"), rules.GetCurrentEventInChain(daily));
		Assert.Equal(125, rules.GetEventReward(E("t1_daily_m2"), WinLose.Win).SC);
		Win("t1_daily_m2");
		Win("t1_daily_m3");
		Assert.True(rules.IsEventChainLocked(daily));
		Assert.True(rules.IsEventChainComplete(daily));
		// Three dailies lock the chain for about 20 hours; the range allows for time passed since
		// the last win.
		Assert.InRange(rules.GetDailyCooldownEstimated().TotalHours, 19.9, 20);

		// Ending the cooldown a minute ago and running play.Update expires it, reopening the
		// chain; the next win of the first daily then counts as one.
		state.durables.OfType<DailyEventCooldown>().Single().durableToBeFinished = DateTime.UtcNow.AddMinutes(-1);
		play.Update();
		Assert.False(rules.IsEventChainLocked(daily));
		Assert.Equal(TimeSpan.MinValue, rules.GetDailyCooldownEstimated());
		Win("t1_daily_m1");
		Assert.Equal(1, state.dailyRacesCompleted);
	}

	[Fact]
	public void CompletingTheShopTutorialFinishesTheStoryAndLadderQuietly()
	{
		// Fuel is emptied and achievements cleared first, so the refill to 10 and the lone
		// CompleteTutorial achievement show what saving SHOP_COMPLETE does.
		state.resources.fuel = 0;
		Win("t1_tutorial_m6");
		state.achievements.Clear();
		Assert.True(rules.SaveTutorialStateValidation(TutorialState.SHOP_COMPLETE).result);
		rules.SaveTutorialState(TutorialState.SHOP_COMPLETE);
		Assert.True(rules.IsTutorialComplete());
		Assert.True(rules.IsEventComplete(E("t1_story_m1")));
		Assert.True(rules.IsEventComplete(E("t1_ladder_m1")));
		Assert.Equal(new[] { "CompleteTutorial" }, state.achievements.Keys);
		Assert.Equal(10, state.resources.fuel);
		Assert.False(rules.IsEventChainVisible(R<StaticEventChainRef>("t1_tutorial")));
		Assert.False(rules.IsPVPLockedByRules());
		Assert.Equal(PurchaseState.OngoingSeasonPrize, rules.GetVehiclePurchaseState(R<VehicleRef>("bike_prize")));
	}

	[Fact]
	public void WithoutTheSixthTutorialEventTheLadderStaysOpen()
	{
		// Without a t1_tutorial_m6 win the state is still saved, but the ladder stays incomplete.
		rules.SaveTutorialState(TutorialState.SHOP_COMPLETE);
		Assert.False(rules.IsEventComplete(E("t1_ladder_m1")));
		Assert.Equal(TutorialState.SHOP_COMPLETE, rules.GetTutorialState());
	}

	[Fact]
	public void TutorialStepsStartTheBonusAndFloorSC()
	{
		// The stunts step starts the day1_tb timed bonus, seen as 110 PvE maxTorque on the
		// selected vehicle.
		rules.SaveTutorialState(TutorialState.RACING_RACE_8_EXPLAINING_STUNTS);
		Assert.Equal("day1_tb", state.durables.OfType<TimedBonus>().Single().bonus);
		Assert.Equal(110f, rules.GetVehicleParams(rules.GetSelectedVehicle(), StatsContext.PvE).maxTorque);

		// The bike step raises soft currency to 650, and a second save adds nothing.
		rules.SaveTutorialState(TutorialState.SHOP_PURCHASING_BIKE);
		Assert.Equal(650, rules.GetSoftCurrencyOwned());
		rules.SaveTutorialState(TutorialState.SHOP_PURCHASING_BIKE);
		Assert.Equal(650, rules.GetSoftCurrencyOwned());

		// The tricks step lifts 100 to 550, but not once t1t2 is equipped in slot 2.
		state.softCurrencyOwned = 100;
		rules.SaveTutorialState(TutorialState.SHOP_EXPLAIN_TRICKS);
		Assert.Equal(550, rules.GetSoftCurrencyOwned());
		state.softCurrencyOwned = 100;
		rules.EquipTrick(R<TrickRef>("t1t2"), TrickSlot.Slot2);
		rules.SaveTutorialState(TutorialState.SHOP_EXPLAIN_TRICKS);
		Assert.Equal(100, rules.GetSoftCurrencyOwned());
	}

	[Fact]
	public void PvpTutorialStateGrantsTheBoxAndIsSaved()
	{
		var box = R<MysteryBoxRef>("mb_pvp_tut");
		// Saving BOOST_MESSAGE grants the mb_pvp_tut box, again after the inventory was emptied;
		// the first two saves leave one item.
		play.SavePvpTutorialState(PvpTutorialState.GRANT_SPECIAL_BOOST);
		play.SavePvpTutorialState(PvpTutorialState.BOOST_MESSAGE);
		Assert.Single(rules.GetInventory());
		rules.GetInventory().Clear();
		play.SavePvpTutorialState(PvpTutorialState.BOOST_MESSAGE);
		Assert.Equal(box, rules.GetInventory().Single());
		Assert.False(rules.IsPvpTutorialComplete());
		play.SavePvpTutorialState(PvpTutorialState.COMPLETE);

		// A second Play on the same reference sees the finished PvP tutorial and the box, so both
		// outlive the first instance.
		var again = new Play();
		again.AssignReference(TestHost.Resource("reference.xml"));
		again.StartPlay();
		Assert.True(again.info.IsPvpTutorialComplete());
		Assert.Equal("mb_pvp_tut", again.info.GetInventory().Single().id);
	}

	[Fact]
	public void StartingASessionEndsTheRankedRunAndSettlesAnUnfinishedDaily()
	{
		// StartSession clears the ranked event, win streak and rank points buffs, and settles the
		// unfinished daily: soft currency ends at 510, yet no daily race, placement or event in
		// progress remains.
		state.rankedPVPEvent = E("pvp_duel_m1");
		state.rankedPVPWinStreaks = 3;
		state.durables.Add(new RankPointsBuff());
		rules.StartEvent(E("t1_daily_m1"));
		rules.StartSession();
		Assert.Null(state.rankedPVPEvent);
		Assert.Equal(0, state.rankedPVPWinStreaks);
		Assert.Empty(state.durables.OfType<RankPointsBuff>());
		Assert.Equal(510, rules.GetSoftCurrencyOwned());
		Assert.Equal(0, state.dailyRacesCompleted);
		Assert.Empty(state.placementCounters);
		Assert.Null(state.lastEventState.eventRef);
	}
}
