namespace Game
{
	public enum CurrencyType { HC, SC, Token }

	public enum CurrencySource { GAME, IAP }

	public enum ItemCategory { nickname, vehicle, upgrade, speedup }

	public enum Purchase { InstantByHC, DurableBySC, FreeByRPLimit }

	public enum Solvency { Solvent, NotEnoughSC, NotEnoughHC }

	public enum PayerType { NonPayer, Payer, Whale }

	public enum VGPItemType { None, Bike, MBox }

	public enum PurchaseState { Invisible, Purchased, Delivering, OngoingSeasonPrize, Available, Locked }

	public enum AchievementType { PurchaseBike, PurchaseAllBikesInTier, PurchaseEachTierBike, UpgradeBikeFull, CompleteTutorial, WinEvents }

	public enum ValidationCase { Purchase, Delivery, Own, StartPVE }

	/// <summary>
	/// The six part categories every vehicle has; nothing else may be added (EquipVehiclePart
	/// iterates every value).
	/// </summary>
	public enum VehiclePart { Engine, Body, Brakes, Intake, Suspension, Wheels }

	public enum StatsContext { PvE, PvP }

	public enum TapZone { EARLY, NORMAL1, PERFECT, LATE, UNDEFINED }

	public enum TrickSlot { Slot1, Slot2, Slot3 }

	public enum WinLose { Win, Lose }

	public enum TutorialState
	{
		RACING_RACE_1_EXPLAINING_BASICS,
		RACING_RACE_8_EXPLAINING_STUNTS,
		SHOP_PURCHASING_BIKE,
		SHOP_EXPLAINING_UPGRADE_1,
		SHOP_EXPLAIN_TRICKS,
		SHOP_COMPLETE
	}

	/// <summary>
	/// The order matters: PvpTutorial advances with state + 1.
	/// </summary>
	public enum PvpTutorialState
	{
		WELCOME_MESSAGE,
		PVP_EXPLAIN_MESSAGE,
		GRANT_SPECIAL_BOOST,
		BOOST_MESSAGE,
		EQUIP_BOOST,
		EQUIP_BOOST_COMPLETE,
		WIN_STREAK_EXPLAIN,
		COMPLETE
	}

	public enum PvpTutorialStep
	{
		_01_PVP_TUTORIAL_STARTED,
		_02_RACE_NOW_CLICKED,
		_03_RACE_BUTTON_CLICKED,
		_04_PVP_RACE_STARTED,
		_05_PVP_RACE_FINISHED,
		_06_POSTRACE_NEXT,
		_07_BOOSTS_CLICKED,
		_08_INVENTORY_CLICKED,
		_09_MBOX_CLICKED,
		_10_MBOX_OPENED,
		_11_MBOX_REWARD_CLAIMED,
		_12_BOOST_EQUIPPED,
		_13_POPUP_SHOWN,
		_14_WINSTREAK_POPUP_SHOWN,
		_15_PVP_TUTORIAL_COMPLETED
	}

	public enum UIElement
	{
		PVP_CONSUMABLESSCR_BACK_BTN,
		PVP_Consumables_SelectedMysteryBox,
		PVP_Consumables_ButtonInventory,
		PVP_ButtonMysteryboxOpen,
		PVP_ButtonMysteryboxClaim,
		PVP_ButtonGo_NormalRace,
		PVP_ButtonGoRandomRace,
		PVP_ButtonMechanic,
		POST_RACE_NEXT,
		TOPPLATE_IAPS
	}

	/// <summary>
	/// Whether reference_override.xml patches a group of records or a field of one record.
	/// </summary>
	public enum PatchState { Unpatched, Patched }

	/// <summary>
	/// Groups of priced records that a sale patch can cover, named after their record types.
	/// </summary>
	public enum PatchGroup { VehicleRef, VehiclePartRef, IAPRef }
}
