/*
 * Drives the PVP tutorial as a state machine over Game.PvpTutorialState. HandleState clears every
 * exclusion, then registers screen handlers, button hooks, emphasis and deactivation rules for the
 * current state through Env.play.pvpExclusions. The tutorial moves on inside those callbacks: each
 * one saves _state + 1 with Env.play.SavePvpTutorialState and calls HandleState again, so the
 * enum's declaration order is the step order. FillPvpExplainMessage and FillUseMisteryBoxStep set
 * up the sub-steps of the race and mystery box stages. Each user action is reported to
 * Env.kontagent with its numbered PvpTutorialStep.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

public class PvpTutorial : MonoBehaviour
{
	/// <summary>
	/// Current tutorial step, incremented as an enum, so +1 means the next declared state.
	/// </summary>
	private Game.PvpTutorialState _state;
	/// <summary>
	/// Consumable id emphasized in the Boxes tab during the mystery box step.
	/// </summary>
	private readonly string SPECIAL_MISTERY_BOX_ID = "mb_pvp_tut";
	
	/// <summary>
	/// Sub-step of BOOST_MESSAGE, entered when the inventory button is pressed. It narrows the
	/// consumables screen to the mystery box, its open and claim buttons and IAPs, and advances
	/// once a bike boost purchase is reported.
	/// </summary>
	private void FillUseMisteryBoxStep()
	{
		// Drops every rule from the previous stage, including the consumables screen handler that
		// led here.
		RemoveExclusions<Game.Exclusion>(); 

		Game.VehicleSocketItemRef acceptedItem = null;
		// Disabling the back button keeps the player on the consumables screen for this step.
		InactivateUIElement (Game.UIElement.PVP_CONSUMABLESSCR_BACK_BTN);
		AddExclusion(new Game.UI_EmphasizePvpConsumable{ consumableId = SPECIAL_MISTERY_BOX_ID });
		EmphasizeUIElement (Game.UIElement.PVP_Consumables_SelectedMysteryBox);
		PVPConsumablesScreen.ShowInventoryTab(PVPConsumablesInventoryPlate.InventoryTab.Boxes);
		AddExclusion(new Game.UI_ExtendUIElementHandler { 
			element = Game.UIElement.PVP_Consumables_SelectedMysteryBox, 
			onPressed = () => {
				Env.kontagent.PROG__PVP_TUTORIAL_STEP_COMPLETED( Game.PvpTutorialStep._09_MBOX_CLICKED );
			}});

		EmphasizeUIElement (Game.UIElement.PVP_ButtonMysteryboxOpen);
		// Claim stays active because the EQUIP_BOOST state hooks its press.
		AddExclusion(new Game.UI_DeactivateAllItems ( 
			new Game.UIElement [] { 
				Game.UIElement.PVP_Consumables_SelectedMysteryBox,
				Game.UIElement.PVP_ButtonMysteryboxClaim, 
				Game.UIElement.PVP_ButtonMysteryboxOpen,
				Game.UIElement.TOPPLATE_IAPS
		}));
		AddExclusion(new Game.UI_ExtendUIElementHandler { 
			element = Game.UIElement.PVP_ButtonMysteryboxOpen, 
			onPressed = () => {
				Env.kontagent.PROG__PVP_TUTORIAL_STEP_COMPLETED( Game.PvpTutorialStep._10_MBOX_OPENED );
			}});
		// The purchase callback ends this step: it saves the next state and re-enters HandleState,
		// which clears all rules added above.
		AddExclusion(new Game.UI_HandleBikeBoostPurchase { 
			onPurchase = (Game.ItemRef itemRef) => { 
				acceptedItem = itemRef as Game.VehicleSocketItemRef;
				Env.play.SavePvpTutorialState(_state = _state + 1);
				HandleState(_state);
			}});
	}

	/// <summary>
	/// Forces the PVP game mode and leaves only the random race button and IAPs active. When the
	/// pre-race screen shows, focus moves to the normal race button, and race start and finish are
	/// hooked.
	/// </summary>
	private void FillPvpExplainMessage()
	{
		RemoveExclusions<Game.Exclusion>();
		// Forcing pvp race only
		AddExclusion(new Race_ForcePvpGamemode());
		AddExclusion(new Game.UI_PvpPreraceScreenHandler{ 
			onShow = () => {
				Env.kontagent.PROG__PVP_TUTORIAL_STEP_COMPLETED( Game.PvpTutorialStep._02_RACE_NOW_CLICKED );
				// Replaces the deactivation list set at the end of this method, so the normal race
				// button becomes pressable.
				RemoveExclusions<Game.UI_DeactivateAllItems>();
				EmphasizeUIElement(Game.UIElement.PVP_ButtonGo_NormalRace);
				AddExclusion(new Game.UI_DeactivateAllItems ( 
					new Game.UIElement [] { 
						Game.UIElement.PVP_ButtonGo_NormalRace,
						Game.UIElement.PVP_ButtonGoRandomRace,
						Game.UIElement.TOPPLATE_IAPS
				}));
				AddExclusion(new Game.UI_ExtendUIElementHandler { 
					element = Game.UIElement.PVP_ButtonGo_NormalRace,
					onPressed = () => {
						Env.kontagent.PROG__PVP_TUTORIAL_STEP_COMPLETED( Game.PvpTutorialStep._03_RACE_BUTTON_CLICKED );
						AddExclusion(new Game.Race_HandleStart{ 
							onRaceStarted = () => {
								Env.kontagent.PROG__PVP_TUTORIAL_STEP_COMPLETED( Game.PvpTutorialStep._04_PVP_RACE_STARTED );
							}});
						AddExclusion(new Game.Race_HandleCrossFinishLine{ 
							onCrossFinishLine = () => {
								// Pins _state to PVP_EXPLAIN_MESSAGE first, so the next state is
								// the one declared after it, whether the tutorial began at
								// WELCOME_MESSAGE or at PVP_EXPLAIN_MESSAGE.
								_state = Game.PvpTutorialState.PVP_EXPLAIN_MESSAGE;
								Env.play.SavePvpTutorialState(_state = _state + 1);
								HandleState(_state);
								// Added after HandleState because HandleState starts by clearing
								// every exclusion; if added before, this post-race hook would be
								// removed.
								AddExclusion(new Game.UI_ExtendUIElementHandler { 
									element = Game.UIElement.POST_RACE_NEXT, 
									onPressed = () => {
										Env.kontagent.PROG__PVP_TUTORIAL_STEP_COMPLETED( Game.PvpTutorialStep._06_POSTRACE_NEXT );
									}});
								Env.kontagent.PROG__PVP_TUTORIAL_STEP_COMPLETED( Game.PvpTutorialStep._05_PVP_RACE_FINISHED );
							}});
					}});
			}});
		EmphasizeUIElement (Game.UIElement.PVP_ButtonGoRandomRace);
		AddExclusion(new Game.UI_DeactivateAllItems ( 
			new Game.UIElement [] { 
				Game.UIElement.PVP_ButtonGoRandomRace,
				Game.UIElement.TOPPLATE_IAPS
		}));
	}

	/// <summary>
	/// Clears all rules, records the state and installs that state's handlers. Several branches
	/// save the next state and call this method again, so one call can pass through more than one
	/// state.
	/// </summary>
	public void HandleState(Game.PvpTutorialState state)
	{
		RemoveExclusions<Game.Exclusion>();
		_state = state;
		switch(state)
		{
			case Game.PvpTutorialState.WELCOME_MESSAGE:
			// Both message states share one setup, so WELCOME_MESSAGE also continues into
			// FillPvpExplainMessage once the message callback runs.
			case Game.PvpTutorialState.PVP_EXPLAIN_MESSAGE:
				AddExclusion(new Game.UI_PvpMainScreenHandler { 
					onShow = () => {
						Env.kontagent.PROG__PVP_TUTORIAL_STEP_COMPLETED( Game.PvpTutorialStep._01_PVP_TUTORIAL_STARTED );
						UIMessages.CreateTutorialMechanicMessage(
						Zenmetor.Localization.Strings.GetParticularString("PVP TUTORIAL", "[00FFFF]PVP\n\n\n[FFFFFF]Competing against other players costs energy, not fuel. You're fully charged so let's race!"),
					() => {
							FillPvpExplainMessage();
						});
					}});
				break;
			case Game.PvpTutorialState.GRANT_SPECIAL_BOOST:
				// This state has nothing to show: it saves the next state and recurses at once.
				Env.play.SavePvpTutorialState(_state = _state + 1);
				HandleState(_state);
				break;
			case Game.PvpTutorialState.BOOST_MESSAGE:
				// If the inventory already holds a vehicle or trick socket item, the box stage is
				// skipped by advancing one state. The return keeps this branch from installing its
				// handlers on top of the new state.
				List<Game.ItemRef> items = Env.play.info.GetInventory();
				foreach(Game.ItemRef item in items)
				{
					if(item is Game.VehicleSocketItemRef || item is Game.TrickSocketItemRef){
						Env.play.SavePvpTutorialState(_state = _state + 1);
						HandleState(_state);
						return;
					}
				}
				AddExclusion(new Game.UI_PvpMainScreenHandler { 
					onShow = () => {
						EmphasizeUIElement (Game.UIElement.PVP_ButtonMechanic);
						AddExclusion(new Game.UI_DeactivateAllItems ( 
							new Game.UIElement [] { 
								Game.UIElement.PVP_ButtonMechanic,
								Game.UIElement.TOPPLATE_IAPS
						}));
						UIMessages.CreateTutorialMechanicMessage(Zenmetor.Localization.Strings.GetParticularString("PVP TUTORIAL", "[00FFFF]BOOST\n\n\n[FFFFFF]When the competition gets tough, activate a Boost to give you the edge and keep that win streak going!"),() => {});
					}});

				// Reached through the mechanic button. It swaps the deactivation list for one that
				// leaves only the inventory button and IAPs active, and it blocks the bike boost
				// slots.
				AddExclusion(new Game.UI_PvpConsumablesScreenHandler { 
					onShow = () => {
						Env.kontagent.PROG__PVP_TUTORIAL_STEP_COMPLETED( Game.PvpTutorialStep._07_BOOSTS_CLICKED );
						RemoveExclusions<Game.UI_DeactivateAllItems>();
						AddExclusion(new UI_DeactivateBikeBoostSlots());					
						EmphasizeUIElement (Game.UIElement.PVP_Consumables_ButtonInventory);
						AddExclusion(new Game.UI_DeactivateAllItems ( 
							new Game.UIElement [] { 
								Game.UIElement.PVP_Consumables_ButtonInventory,
								Game.UIElement.TOPPLATE_IAPS
						}));
						UIMessages.CreateTutorialMechanicMessage(Zenmetor.Localization.Strings.GetParticularString("PVP TUTORIAL", "[00FFFF]BOOST BOX\n\n\n[FFFFFF]You can only get Boosts from PVP Prizes or Boost Boxes. Here's a complimentary Box for you to open."),() => {
							// The inventory hook is added only after the message is dismissed, so
							// an earlier press does not start the mystery box step.
							AddExclusion(new Game.UI_ExtendUIElementHandler { 
								element = Game.UIElement.PVP_Consumables_ButtonInventory, 
								onPressed = () => {
									Env.kontagent.PROG__PVP_TUTORIAL_STEP_COMPLETED( Game.PvpTutorialStep._08_INVENTORY_CLICKED );
									UnEmphasizeUIElement (Game.UIElement.PVP_Consumables_ButtonInventory);
									FillUseMisteryBoxStep();
								}});
						});
					}});
				break;
			// Entered from the purchase callback while the box screen is still open, and the claim
			// hook below continues there. The main and consumables screen handlers apply the same
			// focus again if the player comes back through the mechanic button.
			case Game.PvpTutorialState.EQUIP_BOOST:				
				
				AddExclusion(new Game.UI_ExtendUIElementHandler { 
					element = Game.UIElement.PVP_ButtonMysteryboxClaim, 
					onPressed = () => {
				Env.kontagent.PROG__PVP_TUTORIAL_STEP_COMPLETED( Game.PvpTutorialStep._11_MBOX_REWARD_CLAIMED );
						UIMessages.CreateTutorialMechanicMessage(Zenmetor.Localization.Strings.GetParticularString("PVP TUTORIAL", "[00FFFF]EQUIP BOOST\n\n\n[FFFFFF]Now we're talking! Let's equip the boost you just received and start another PVP race."),() => { });
				AddExclusion(new Game.UI_EmphasizePvpConsumable());
				EmphasizeUIElement (Game.UIElement.PVP_Consumables_SelectedMysteryBox);
				UnEmphasizeUIElement (Game.UIElement.PVP_ButtonMechanic);

				RemoveExclusions<Game.UI_DeactivateAllItems>();
				PVPConsumablesScreen screen = GUIManager.Instance.PVPConsumablesScreen;
				// Switches the open screen straight to the Bikes inventory tab.
				screen.SwitchPanels (PVPConsumablesScreen.States.Inventory, true);
				PVPConsumablesScreen.ShowInventoryTab(PVPConsumablesInventoryPlate.InventoryTab.Bikes);
				AddExclusion(new Game.UI_OverrideSelectedBikeBoost());
				AddExclusion(new Game.UI_DeactivateAllItems ( 
					new Game.UIElement [] { 
						Game.UIElement.PVP_Consumables_SelectedMysteryBox,
						Game.UIElement.TOPPLATE_IAPS
				}));
			}});

				AddExclusion(new Game.UI_PvpMainScreenHandler { 
					onShow = () => {
						EmphasizeUIElement (Game.UIElement.PVP_ButtonMechanic);
						AddExclusion(new Game.UI_DeactivateAllItems ( 
							new Game.UIElement [] { 
								Game.UIElement.PVP_ButtonMechanic,
								Game.UIElement.TOPPLATE_IAPS
						}));
						AddExclusion(new Game.UI_OverrideSelectedBikeBoost());
					}});

				AddExclusion(new Game.UI_PvpConsumablesScreenHandler { 
					onShow = () => {
						AddExclusion(new Game.UI_EmphasizePvpConsumable());
						EmphasizeUIElement (Game.UIElement.PVP_Consumables_SelectedMysteryBox);
						UnEmphasizeUIElement (Game.UIElement.PVP_ButtonMechanic);
						RemoveExclusions<Game.UI_DeactivateAllItems>();
						AddExclusion (new Game.UI_DeactivateAllItems ( 
							new Game.UIElement [] { 
								Game.UIElement.PVP_Consumables_SelectedMysteryBox,
								Game.UIElement.TOPPLATE_IAPS
						}));
					}});
				
				// Leaving this state: the next state is saved and set up before the main screen is
				// shown. The emphasis call comes after HandleState, so HandleState's clear has
				// already run.
				AddExclusion(new UI_HandleBoostEquip{ onEquip = () => { 
					Env.kontagent.PROG__PVP_TUTORIAL_STEP_COMPLETED( Game.PvpTutorialStep._12_BOOST_EQUIPPED );
					Env.play.SavePvpTutorialState(_state = _state + 1);
					HandleState(_state);
					GUIManager.Instance.PVPMainScreen.Show();
					EmphasizeUIElement (Game.UIElement.PVP_Consumables_SelectedMysteryBox);
				}});
				break;
			// Waits for a finished PVP race and ignores non-PVP results. The message appears on
			// the next main-screen show, and dismissing it advances the tutorial.
			case Game.PvpTutorialState.EQUIP_BOOST_COMPLETE:
				AddExclusion(new Game.UI_HandleRaceFinishWithResult { 
					onRaceFinishedWithResult = (Game.EventProfile.Type type, GameplayResultData data) => { 
						if(type == Game.EventProfile.Type.PVP){
							AddExclusion(new Game.UI_PvpMainScreenHandler {
								onShow = () => {
									Env.kontagent.PROG__PVP_TUTORIAL_STEP_COMPLETED( Game.PvpTutorialStep._13_POPUP_SHOWN );
									UIMessages.CreateTutorialMechanicMessage(Zenmetor.Localization.Strings.GetParticularString("PVP TUTORIAL", "[00FFFF]BIG PRIZES\n\n\n[FFFFFF]Keep racing to gain RP, shoot up the leaderboard and earn big prizes."),() => {
										Env.play.SavePvpTutorialState(_state = _state + 1);
										HandleState(_state);
									});
								}});
						}}});
				break;
			case Game.PvpTutorialState.WIN_STREAK_EXPLAIN:
				AddExclusion(new Game.UI_HandleRaceFinishWithResult { 
					onRaceFinishedWithResult = (Game.EventProfile.Type type, GameplayResultData data) => 
					{ 
						if(type == Game.EventProfile.Type.PVP)
						{
							// Only a result with NewTierUnlocked shows the win streak message and
							// advances; otherwise the state is left as it is.
							GameplayPVPResult result = data.CurrencyData as GameplayPVPResult;
							if(result.NewTierUnlocked)
							{
								AddExclusion(new Game.UI_PvpMainScreenHandler {
									onShow = () => {
										Env.kontagent.PROG__PVP_TUTORIAL_STEP_COMPLETED( Game.PvpTutorialStep._14_WINSTREAK_POPUP_SHOWN );
										UIMessages.CreateTutorialMechanicMessage(Zenmetor.Localization.Strings.GetParticularString("PVP TUTORIAL", "[00FFFF]WIN STREAK\n\n\n[FFFFFF]Congrats, you got your first win streak bonus. The longer the streak, the better the prizes & RP Bonus."),() => {
											Env.play.SavePvpTutorialState(_state = _state + 1);
											HandleState(_state);
											Env.kontagent.PROG__PVP_TUTORIAL_STEP_COMPLETED( Game.PvpTutorialStep._15_PVP_TUTORIAL_COMPLETED );
										});
									}});
							}
						}}});
				break;
			// Final state: only the clear at the top of HandleState applies, so no tutorial rules
			// remain.
			case Game.PvpTutorialState.COMPLETE:
				break;
		}
	}
	
	private void AddExclusion(Game.Exclusion exclusion)
	{
		Env.play.pvpExclusions.AddExclusion(exclusion);
	}
	
	private void RemoveExclusions<T>() where T : Game.Exclusion
	{
		Env.play.pvpExclusions.RemoveExclusions<T>();
	}
	
	private void ReplaceExclusion<T>(T exclusion) where T : Game.Exclusion
	{
		Env.play.pvpExclusions.RemoveExclusions<T>();
		Env.play.exclusions.AddExclusion(exclusion);
	}

	private void ActivateUIElement ( Game.UIElement element )
	{
		Env.play.pvpExclusions.ActivateUIElement (element);
	}
	
	private void InactivateUIElement ( Game.UIElement element )
	{
		Env.play.pvpExclusions.InactivateUIElement (element);
	}
	
	private void InactivateUIElements ( Game.UIElement[] elements )
	{
		Env.play.pvpExclusions.InactivateUIElements (elements);
	}

	private void EmphasizeUIElement ( Game.UIElement element )
	{
		Env.play.pvpExclusions.EmphasizeUIElement (element);
	}
	
	private void UnEmphasizeUIElement ( Game.UIElement element )
	{
		Env.play.pvpExclusions.UnEmphasizeUIElement (element);
	}
} // PvpTutorial
