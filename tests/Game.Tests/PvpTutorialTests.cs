/*
 * Walks the PvP tutorial through real UI presses and checks its saved state and logged steps, then
 * tests the Exclusions set that limits and emphasizes UI elements. The helpers press elements
 * through GUIManager, confirm the top message with OK, and end a race of a given type before
 * pressing the post-race Next button.
 */
using Game;
using Xunit;

public class PvpTutorialTests
{
	private static GUIManager ui { get { return GUIManager.Instance; } }
	/// <summary>
	/// Reads the state from the live play state, so it reflects each press immediately.
	/// </summary>
	private static PvpTutorialState State { get { return Env.play.info.GetPlayState().pvpTutorialState; } }
	private static void Press(UIElement element) { ui.PressUIElement(element); }
	private static void Ok() { Assert.True(UIMessages.Top.Press("OK")); }
	/// <summary>
	/// Reports a finished race with a PvP result whose NewTierUnlocked flag is set as given, then
	/// presses Next to leave the post-race screen.
	/// </summary>
	private static void RaceEnd(EventProfile.Type type, bool newTier)
	{
		RaceEvents.RaceFinished(type, new GameplayResultData { CurrencyData = new GameplayPVPResult { NewTierUnlocked = newTier } });
		Press(UIElement.POST_RACE_NEXT);
	}

	[Fact]
	public void TheTutorialWalksToCompleteAndResumesAfterARestart()
	{
		TestHost.Start("settings_offline");
		ui.PVPMainScreen.Show();
		Ok();
		Press(UIElement.PVP_ButtonMechanic);
		// At this step, pressing the mechanic button does not open the consumables screen.
		Assert.False(TestHost.Logged("[SCREEN] PVP consumables"));
		Press(UIElement.PVP_ButtonGoRandomRace);
		Press(UIElement.PVP_ButtonGo_NormalRace);
		Press(UIElement.PVP_ButtonGo_NormalRace);
		RaceEvents.RaceStarted();
		RaceEvents.CrossedFinishLine();
		Assert.Equal(PvpTutorialState.BOOST_MESSAGE, State);
		Assert.Equal("mb_pvp_tut", Assert.Single(Env.play.info.GetInventory()).id);
		Press(UIElement.POST_RACE_NEXT);
		Ok();
		foreach (string step in new[] { "_01_", "_02_", "_03_", "_04_", "_05_", "_06_POSTRACE_NEXT" })
			Assert.True(TestHost.Logged("PROG__PVP_TUTORIAL_STEP_COMPLETED step=" + step), step);

		// Restarting with newData false keeps the saved data, so the tutorial resumes at
		// BOOST_MESSAGE instead of starting over.
		TestHost.Start("settings_offline", newData: false);
		Assert.Equal(PvpTutorialState.BOOST_MESSAGE, State);
		ui.PVPMainScreen.Show();
		Ok();
		Press(UIElement.PVP_ButtonMechanic);
		Ok();
		Press(UIElement.PVP_Consumables_ButtonInventory);
		Press(UIElement.PVP_Consumables_SelectedMysteryBox);
		Press(UIElement.PVP_ButtonMysteryboxOpen);
		Assert.Equal(PvpTutorialState.EQUIP_BOOST, State);
		Press(UIElement.PVP_ButtonMysteryboxClaim);
		Ok();
		Assert.Equal(PVPConsumablesInventoryPlate.InventoryTab.Bikes, PVPConsumablesScreen.inventoryTab);
		Assert.Equal(PVPConsumablesScreen.States.Inventory, ui.PVPConsumablesScreen.panel);
		ui.PVPConsumablesScreen.EquipBikeBoost(Env.play.reference.Get<VehicleSocketItemRef>("boost_nitro"));
		Assert.Equal("boost_nitro", Env.play.info.GetSelectedVehicle().boostEquipped.id);
		Assert.Equal(PvpTutorialState.EQUIP_BOOST_COMPLETE, State);

		// A PvE race end shows nothing, while the first PvP end moves to WIN_STREAK_EXPLAIN. After
		// that, a PvP end without a new tier shows nothing, and one with a new tier completes the
		// tutorial.
		RaceEnd(EventProfile.Type.PVE, false);
		Assert.Null(UIMessages.Top);
		RaceEnd(EventProfile.Type.PVP, false);
		Ok();
		Assert.Equal(PvpTutorialState.WIN_STREAK_EXPLAIN, State);
		RaceEnd(EventProfile.Type.PVP, false);
		Assert.Null(UIMessages.Top);
		RaceEnd(EventProfile.Type.PVP, true);
		Ok();
		Assert.True(Env.play.info.IsPvpTutorialComplete());
		Assert.True(Env.play.IsUIElementUsable(UIElement.PVP_CONSUMABLESSCR_BACK_BTN));
		foreach (string step in new[] { "_07_", "_09_", "_10_", "_11_", "_12_", "_13_", "_14_", "_15_PVP_TUTORIAL_COMPLETED" })
			Assert.True(TestHost.Logged("PROG__PVP_TUTORIAL_STEP_COMPLETED step=" + step), step);
	}

	[Fact]
	public void ExclusionsLimitAndEmphasizeElements()
	{
		var exclusions = new Exclusions();
		bool pressed = false;
		// UI_DeactivateAllItems leaves its listed elements usable: TOPPLATE_IAPS is usable, and
		// POST_RACE_NEXT stays unusable until that exclusion is removed.
		exclusions.AddExclusion(new UI_ExtendUIElementHandler { element = UIElement.POST_RACE_NEXT, onPressed = () => pressed = true });
		exclusions.AddExclusion(new UI_DeactivateAllItems(new[] { UIElement.TOPPLATE_IAPS, UIElement.PVP_ButtonMechanic }));
		Assert.True(exclusions.IsUIElementUsable(UIElement.TOPPLATE_IAPS));
		Assert.False(exclusions.IsUIElementUsable(UIElement.POST_RACE_NEXT));
		// Single elements can be switched off and on again on top of the active exclusions.
		exclusions.InactivateUIElements(new[] { UIElement.TOPPLATE_IAPS });
		Assert.False(exclusions.IsUIElementUsable(UIElement.TOPPLATE_IAPS));
		exclusions.ActivateUIElement(UIElement.TOPPLATE_IAPS);
		Assert.True(exclusions.IsUIElementUsable(UIElement.TOPPLATE_IAPS));

		exclusions.EmphasizeUIElement(UIElement.PVP_ButtonMechanic);
		Assert.True(exclusions.IsUIElementEmphasized(UIElement.PVP_ButtonMechanic));
		exclusions.UnEmphasizeUIElement(UIElement.PVP_ButtonMechanic);
		Assert.False(exclusions.IsUIElementEmphasized(UIElement.PVP_ButtonMechanic));

		// Removal is by type, so Exclusion as the base type also removes the remaining handler.
		// The handler's onPressed never fires, because nothing presses the element.
		exclusions.RemoveExclusions<UI_DeactivateAllItems>();
		Assert.True(exclusions.IsUIElementUsable(UIElement.POST_RACE_NEXT));
		Assert.Single(exclusions.GetExclusions<Exclusion>());
		exclusions.RemoveExclusions<Exclusion>();
		Assert.Empty(exclusions.GetExclusions<Exclusion>());
		Assert.False(pressed);
	}
}
