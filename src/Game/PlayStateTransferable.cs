/*
 * Converts a PlayState into a form whose record references are plain id strings, and back again.
 * The constructor walks the state and turns each record reference into its id (a null reference
 * becomes a null id), and each nested holder into a Vehicle or a ChainRun. Deploy rebuilds a
 * PlayState by looking each id up in an IReference. Numbers, strings, enum keys and value-only
 * objects cross over unchanged. The constructor gives some dictionaries fresh copies, while Deploy
 * hands this object's own collections and objects to the new state.
 */
using System.Collections.Generic;
using System.Linq;

namespace Game
{
	/// <summary>
	/// A JSON-friendly copy of a PlayState: records are kept by id, and Deploy links them again to
	/// the reference data.
	/// </summary>
	public class PlayStateTransferable
	{
		/// <summary>
		/// Mirrors VehicleState with ids in place of records; an empty gear or boost slot is kept
		/// as a null string.
		/// </summary>
		public class Vehicle
		{
			public string vehicle;
			public List<string> partsOwned;
			public List<string> partsEquipped;
			public string gearEquipped;
			public List<string> customizationsOwned;
			public string boostEquipped;
		}

		/// <summary>
		/// Mirrors StaticEventChainState: the chain's id and the ids of its completed events, in
		/// their original order.
		/// </summary>
		public class ChainRun
		{
			public string eventChain;
			public List<string> eventsCompleted;
		}

		public int hardCurrencyOwned;
		public int softCurrencyOwned;
		/// <summary>
		/// Keyed by token id rather than by the TokenRef record.
		/// </summary>
		public Dictionary<string, int> tokensOwned;
		public int level;
		public int xp;
		public EventResources resources;
		public List<Vehicle> vehiclesOwned;
		public string vehicleSelected;
		public int cached_selectedVehicleTier;
		public List<string> gearEquipped;
		public List<string> staticEventGroupsUnLocked;
		public List<ChainRun> staticEventChainsRunned;
		public string lastEvent;
		/// <summary>
		/// Separates "no last event state" from "a state whose eventRef is null". A PVEEventState
		/// with a null eventRef gives true here with a null lastEvent. Deploy then builds a
		/// PVEEventState with a null eventRef instead of leaving lastEventState null.
		/// </summary>
		public bool hasLastEventState;
		public int dailyRacesCompleted;
		public Dictionary<WinLose, int> placementCounters;
		public List<string> tricksOwned;
		public Dictionary<TrickSlot, string> tricksEquipped;
		public int pvpRaiting_FreeStyle;
		public int pvpRaiting_SpeedAndStyle;
		public int pvpRaiting_Motocross;
		public int pvpRaiting_StepUp;
		public int pvpRaiting;
		public string rankedPVPEvent;
		public int rankedPVPWinStreaks;
		public TutorialState tutorialState;
		public PvpTutorialState pvpTutorialState;
		public List<Durable> durables;
		public List<Notification> pendingNotifications;
		public string nickname;
		public int nicknameChanges;
		public float realMoneySpent;
		public int iapsPurchased;
		public int totalHCPurchased;
		public int totalSCPurchased;
		public List<string> inventory;
		public List<string> offersClosed;
		public Dictionary<string, float> achievements;

		/// <summary>
		/// Leaves every field at its default, for a serializer to fill before Deploy is called.
		/// </summary>
		public PlayStateTransferable()
		{
		}

		/// <summary>
		/// The state's lists and dictionaries must all be non-null, because Select and ToDictionary
		/// throw on null. Single record fields go through Id, so those may be null.
		/// </summary>
		public PlayStateTransferable(PlayState state)
		{
			hardCurrencyOwned = state.hardCurrencyOwned;
			softCurrencyOwned = state.softCurrencyOwned;
			// Reads Key.id directly, so every key must be a non-null TokenRef; duplicate ids would
			// make ToDictionary throw.
			tokensOwned = state.tokensOwned.ToDictionary(t => t.Key.id, t => t.Value);
			level = state.level;
			xp = state.xp;
			// A new EventResources, so later fuel or energy changes on the live state do not reach
			// this copy.
			resources = new EventResources { fuel = state.resources.fuel, energy = state.resources.energy };
			vehiclesOwned = state.vehiclesOwned.Select(v => new Vehicle
			{
				vehicle = Id(v.vehicle),
				partsOwned = Ids(v.partsOwned),
				partsEquipped = Ids(v.partsEquipped),
				gearEquipped = Id(v.gearEquipped),
				customizationsOwned = Ids(v.customizationsOwned),
				boostEquipped = Id(v.boostEquipped)
			}).ToList();
			vehicleSelected = Id(state.vehicleSelected);
			cached_selectedVehicleTier = state.cached_selectedVehicleTier;
			gearEquipped = Ids(state.gearEquipped);
			staticEventGroupsUnLocked = Ids(state.staticEventGroupsUnLocked);
			staticEventChainsRunned = state.staticEventChainsRunned.Select(c => new ChainRun { eventChain = Id(c.eventChain), eventsCompleted = Ids(c.eventsCompleted) }).ToList();
			hasLastEventState = state.lastEventState != null;
			lastEvent = hasLastEventState ? Id(state.lastEventState.eventRef) : null;
			dailyRacesCompleted = state.dailyRacesCompleted;
			// Copies the counters into a new dictionary, so this object and the state no longer
			// share one.
			placementCounters = new Dictionary<WinLose, int>(state.placementCounters);
			tricksOwned = Ids(state.tricksOwned);
			// Slot keys stay as enums; a slot mapped to a null TrickRef becomes a null id.
			tricksEquipped = state.tricksEquipped.ToDictionary(t => t.Key, t => Id(t.Value));
			pvpRaiting_FreeStyle = state.pvpRaiting_FreeStyle;
			pvpRaiting_SpeedAndStyle = state.pvpRaiting_SpeedAndStyle;
			pvpRaiting_Motocross = state.pvpRaiting_Motocross;
			pvpRaiting_StepUp = state.pvpRaiting_StepUp;
			pvpRaiting = state.pvpRaiting;
			rankedPVPEvent = Id(state.rankedPVPEvent);
			rankedPVPWinStreaks = state.rankedPVPWinStreaks;
			tutorialState = state.tutorialState;
			pvpTutorialState = state.pvpTutorialState;
			// Durables and notifications hold ids and values only; the JSON round trip copies them.
			durables = state.durables;
			pendingNotifications = state.pendingNotifications;
			nickname = state.nickname;
			nicknameChanges = state.nicknameChanges;
			realMoneySpent = state.realMoneySpent;
			iapsPurchased = state.iapsPurchased;
			totalHCPurchased = state.totalHCPurchased;
			totalSCPurchased = state.totalSCPurchased;
			inventory = Ids(state.inventory);
			offersClosed = Ids(state.offersClosed);
			achievements = new Dictionary<string, float>(state.achievements);
		}

		/// <summary>
		/// Every id is resolved through reference.Get. With Reference, a null or unknown id, or a
		/// record of another type, comes back as null rather than an error. resources,
		/// placementCounters, durables, pendingNotifications, achievements and both tutorial states
		/// are handed over as this object's own instances. Two Deploy calls on one transferable
		/// therefore give states that share them.
		/// </summary>
		public PlayState Deploy(IReference reference)
		{
			var state = new PlayState
			{
				hardCurrencyOwned = hardCurrencyOwned,
				softCurrencyOwned = softCurrencyOwned,
				tokensOwned = tokensOwned.ToDictionary(t => reference.Get<TokenRef>(t.Key), t => t.Value),
				level = level,
				xp = xp,
				resources = resources,
				vehiclesOwned = vehiclesOwned.Select(v => new VehicleState
				{
					vehicle = reference.Get<VehicleRef>(v.vehicle),
					partsOwned = Refs<VehiclePartRef>(reference, v.partsOwned),
					partsEquipped = Refs<VehiclePartRef>(reference, v.partsEquipped),
					gearEquipped = reference.Get<CustomizationRef>(v.gearEquipped),
					customizationsOwned = Refs<CustomizationRef>(reference, v.customizationsOwned),
					boostEquipped = reference.Get<VehicleSocketItemRef>(v.boostEquipped)
				}).ToList(),
				vehicleSelected = reference.Get<VehicleRef>(vehicleSelected),
				cached_selectedVehicleTier = cached_selectedVehicleTier,
				gearEquipped = Refs<CustomizationRef>(reference, gearEquipped),
				staticEventGroupsUnLocked = Refs<StaticEventGroupRef>(reference, staticEventGroupsUnLocked),
				staticEventChainsRunned = staticEventChainsRunned.Select(c => new StaticEventChainState
				{
					eventChain = reference.Get<StaticEventChainRef>(c.eventChain),
					eventsCompleted = Refs<StaticEventRef>(reference, c.eventsCompleted)
				}).ToList(),
				lastEventState = hasLastEventState ? new PVEEventState { eventRef = reference.Get<StaticEventRef>(lastEvent) } : null,
				dailyRacesCompleted = dailyRacesCompleted,
				placementCounters = placementCounters,
				tricksOwned = Refs<TrickGradeRef>(reference, tricksOwned),
				tricksEquipped = tricksEquipped.ToDictionary(t => t.Key, t => reference.Get<TrickRef>(t.Value)),
				pvpRaiting_FreeStyle = pvpRaiting_FreeStyle,
				pvpRaiting_SpeedAndStyle = pvpRaiting_SpeedAndStyle,
				pvpRaiting_Motocross = pvpRaiting_Motocross,
				pvpRaiting_StepUp = pvpRaiting_StepUp,
				pvpRaiting = pvpRaiting,
				rankedPVPEvent = reference.Get<StaticEventRef>(rankedPVPEvent),
				rankedPVPWinStreaks = rankedPVPWinStreaks,
				tutorialState = tutorialState,
				pvpTutorialState = pvpTutorialState,
				durables = durables,
				pendingNotifications = pendingNotifications,
				nickname = nickname,
				nicknameChanges = nicknameChanges,
				realMoneySpent = realMoneySpent,
				iapsPurchased = iapsPurchased,
				totalHCPurchased = totalHCPurchased,
				totalSCPurchased = totalSCPurchased,
				inventory = Refs<ItemRef>(reference, inventory),
				offersClosed = Refs<OneTimeOfferRef>(reference, offersClosed),
				achievements = achievements
			};
			// Nothing is validated here; entries that did not resolve remain as nulls in the
			// returned state.
			return state;
		}

		/// <summary>
		/// Turns a null record into a null id, which Get turns back into null on Deploy.
		/// </summary>
		private static string Id(Ref record)
		{
			return record != null ? record.id : null;
		}

		/// <summary>
		/// Keeps order and duplicates: two copies of one part give its id twice.
		/// </summary>
		private static List<string> Ids<T>(List<T> records) where T : Ref
		{
			return records.Select(r => r.id).ToList();
		}

		/// <summary>
		/// One element per id, in order; an id that does not resolve to T becomes a null element,
		/// so counts are kept.
		/// </summary>
		private static List<T> Refs<T>(IReference reference, List<string> ids) where T : class
		{
			return ids.Select(id => reference.Get<T>(id)).ToList();
		}
	}
}
