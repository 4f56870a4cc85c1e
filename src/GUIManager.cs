using System;
using System.Linq;
using Game;
using UnityEngine;

/// <summary>
/// The game's screens and the presses of their UI elements. A screen that is shown fires its
/// handlers from the exclusions in force; a press does nothing while the element is not usable.
/// </summary>
public class GUIManager
{
	public static readonly GUIManager Instance = new GUIManager();

	public PVPMainScreen PVPMainScreen = new PVPMainScreen();
	public PVPPreraceScreen PVPPreraceScreen = new PVPPreraceScreen();
	public PVPConsumablesScreen PVPConsumablesScreen = new PVPConsumablesScreen();

	public void PressUIElement(UIElement element)
	{
		if (!Env.play.IsUIElementUsable(element))
		{
			Debug.Log("[UI] " + element + " is not usable now");
			return;
		}
		Debug.Log("[UI] pressed " + element);
		foreach (var handler in Env.play.GetExclusions<UI_ExtendUIElementHandler>().Where(h => h.element == element))
		{
			handler.onPressed();
		}
		switch (element)
		{
			case UIElement.PVP_ButtonGoRandomRace:
				PVPPreraceScreen.Show();
				break;
			case UIElement.PVP_ButtonMechanic:
				PVPConsumablesScreen.Show();
				break;
			case UIElement.POST_RACE_NEXT:
				PVPMainScreen.Show();
				break;
			case UIElement.PVP_Consumables_SelectedMysteryBox:
				PVPConsumablesScreen.SelectBox();
				break;
			case UIElement.PVP_ButtonMysteryboxOpen:
				PVPConsumablesScreen.OpenSelectedBox();
				break;
		}
	}
}

public class PVPMainScreen
{
	public void Show()
	{
		Debug.Log("[SCREEN] PVP main");
		foreach (var handler in Env.play.GetExclusions<UI_PvpMainScreenHandler>())
		{
			handler.onShow();
		}
	}
}

public class PVPPreraceScreen
{
	public void Show()
	{
		Debug.Log("[SCREEN] PVP prerace");
		foreach (var handler in Env.play.GetExclusions<UI_PvpPreraceScreenHandler>())
		{
			handler.onShow();
		}
	}
}

public class PVPConsumablesInventoryPlate
{
	public enum InventoryTab { Bikes, Boxes }
}

public class PVPConsumablesScreen
{
	public enum States { Shop, Inventory }

	public static PVPConsumablesInventoryPlate.InventoryTab inventoryTab;
	public States panel = States.Shop;
	public MysteryBoxRef selectedBox;

	public void Show()
	{
		Debug.Log("[SCREEN] PVP consumables");
		foreach (var handler in Env.play.GetExclusions<UI_PvpConsumablesScreenHandler>())
		{
			handler.onShow();
		}
	}

	public static void ShowInventoryTab(PVPConsumablesInventoryPlate.InventoryTab tab)
	{
		inventoryTab = tab;
		Debug.Log("[SCREEN] PVP consumables: inventory tab " + tab);
	}

	public void SwitchPanels(States state, bool flag)
	{
		panel = state;
		Debug.Log("[SCREEN] PVP consumables: panel " + state);
	}

	/// <summary>
	/// Selects the emphasized box if the player holds one, else the first box held.
	/// </summary>
	public void SelectBox()
	{
		var emphasized = Env.play.GetExclusions<UI_EmphasizePvpConsumable>().Select(e => e.consumableId).FirstOrDefault(id => id != null);
		var boxes = Env.play.info.GetInventory().OfType<MysteryBoxRef>().ToList();
		selectedBox = boxes.FirstOrDefault(b => b.id == emphasized) ?? boxes.FirstOrDefault();
		Debug.Log("[SCREEN] PVP consumables: selected box " + (selectedBox != null ? selectedBox.id : "none"));
	}

	/// <summary>
	/// Opens the selected box; a bike boost it gives is reported to the purchase handlers.
	/// </summary>
	public void OpenSelectedBox()
	{
		if (selectedBox == null)
		{
			return;
		}
		ItemRef item = Env.play.info.OpenMysteryBox(selectedBox);
		selectedBox = null;
		Env.play.Save();
		Debug.Log("[SCREEN] PVP consumables: the box gave " + item.id);
		if (item is VehicleSocketItemRef)
		{
			foreach (var handler in Env.play.GetExclusions<UI_HandleBikeBoostPurchase>())
			{
				handler.onPurchase(item);
			}
		}
	}

	/// <summary>
	/// Equips a bike boost from the inventory on the selected bike, unless the slots are off.
	/// </summary>
	public void EquipBikeBoost(VehicleSocketItemRef boost)
	{
		if (Env.play.GetExclusions<UI_DeactivateBikeBoostSlots>().Any() || !Env.play.info.GetInventory().Contains(boost))
		{
			Debug.Log("[SCREEN] PVP consumables: the boost can't be equipped now");
			return;
		}
		Env.play.info.EquipBikeBoost(boost);
		Env.play.Save();
		Debug.Log("[SCREEN] PVP consumables: equipped " + boost.id);
		foreach (var handler in Env.play.GetExclusions<UI_HandleBoostEquip>())
		{
			handler.onEquip();
		}
	}
}

/// <summary>
/// The race's moments, as the engine reports them, handed to the race handlers in force.
/// </summary>
public static class RaceEvents
{
	public static void RaceStarted()
	{
		Debug.Log("[RACE] started");
		foreach (var handler in Env.play.GetExclusions<Race_HandleStart>())
		{
			handler.onRaceStarted();
		}
	}

	public static void CrossedFinishLine()
	{
		Debug.Log("[RACE] crossed the finish line");
		foreach (var handler in Env.play.GetExclusions<Race_HandleCrossFinishLine>())
		{
			handler.onCrossFinishLine();
		}
	}

	public static void RaceFinished(EventProfile.Type type, GameplayResultData data)
	{
		Debug.Log("[RACE] finished, " + type);
		foreach (var handler in Env.play.GetExclusions<UI_HandleRaceFinishWithResult>())
		{
			handler.onRaceFinishedWithResult(type, data);
		}
	}
}
