using System.Collections.Generic;

namespace Game
{
	/// <summary>
	/// Everything the player owns and has done. A new state holds empty collections.
	/// </summary>
	public class PlayState
	{
		public int hardCurrencyOwned;
		public int softCurrencyOwned;
		public Dictionary<TokenRef, int> tokensOwned = new Dictionary<TokenRef, int>();

		public int level;
		public int xp;
		public EventResources resources = new EventResources();

		public List<VehicleState> vehiclesOwned = new List<VehicleState>();
		public VehicleRef vehicleSelected;
		public int cached_selectedVehicleTier;
		/// <summary>
		/// Rider gear from the equipped kit.
		/// </summary>
		public List<CustomizationRef> gearEquipped = new List<CustomizationRef>();

		public List<StaticEventGroupRef> staticEventGroupsUnLocked = new List<StaticEventGroupRef>();
		public List<StaticEventChainState> staticEventChainsRunned = new List<StaticEventChainState>();
		public PVEEventState lastEventState;
		public int dailyRacesCompleted;
		public Dictionary<WinLose, int> placementCounters = new Dictionary<WinLose, int>();

		public List<TrickGradeRef> tricksOwned = new List<TrickGradeRef>();
		public Dictionary<TrickSlot, TrickRef> tricksEquipped = new Dictionary<TrickSlot, TrickRef>();

		public int pvpRaiting_FreeStyle;
		public int pvpRaiting_SpeedAndStyle;
		public int pvpRaiting_Motocross;
		public int pvpRaiting_StepUp;
		/// <summary>
		/// The mean of the four ratings, kept by UpdatePVPRaitings.
		/// </summary>
		public int pvpRaiting;
		public StaticEventRef rankedPVPEvent;
		public int rankedPVPWinStreaks;

		public TutorialState tutorialState;
		public PvpTutorialState pvpTutorialState;

		public List<Durable> durables = new List<Durable>();
		public List<Notification> pendingNotifications = new List<Notification>();

		public string nickname;
		public int nicknameChanges;

		public float realMoneySpent;
		public int iapsPurchased;
		public int totalHCPurchased;
		public int totalSCPurchased;

		public List<ItemRef> inventory = new List<ItemRef>();
		public List<OneTimeOfferRef> offersClosed = new List<OneTimeOfferRef>();
		/// <summary>
		/// Progress per achievement, keyed by type (and parameter, after a colon).
		/// </summary>
		public Dictionary<string, float> achievements = new Dictionary<string, float>();
	}

	public class VehicleState
	{
		public VehicleRef vehicle;
		public List<VehiclePartRef> partsOwned = new List<VehiclePartRef>();
		public List<VehiclePartRef> partsEquipped = new List<VehiclePartRef>();
		/// <summary>
		/// The equipped customization: a kit or a decal.
		/// </summary>
		public CustomizationRef gearEquipped;
		public List<CustomizationRef> customizationsOwned = new List<CustomizationRef>();
		public VehicleSocketItemRef boostEquipped;
	}

	public class StaticEventChainState
	{
		public StaticEventChainRef eventChain;
		public List<StaticEventRef> eventsCompleted = new List<StaticEventRef>();
	}

	public class PVEEventState
	{
		public StaticEventRef eventRef;
	}

	/// <summary>
	/// What events cost: fuel for PvE, energy for PvP.
	/// </summary>
	public class EventResources
	{
		public int fuel;
		public int energy;
	}
}
