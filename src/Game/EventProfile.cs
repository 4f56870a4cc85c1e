using System.Collections.Generic;

namespace Game
{
/**
Contains event-related data, indicates restrictions
**/
	public class EventProfile
	{
		/// <summary>
		/// Race kind; the tutorial reacts to race finishes only when this is PVP.
		/// </summary>
		public enum Type
		{
			PVE,
			PVP,
		};

		public StaticEventRef evt;
		public EventProfile.Type evtType = EventProfile.Type.PVE;
		/// <summary>
		/// Dev builds only; allows free restarts for speed testing.
		/// </summary>
		public bool debug = false; // debugging is used for dev builds speed testing and allows free restart
		
		public string pvp_opponentName;
		public PlayRules pvp_opponentState;
		public PlayRules pve_opponentState;

		public VehicleState usedPlayerVehicle;
		public VehicleState usedOpponentVehicle;
		public VehicleBuildProfile playerVBP;
		public VehicleBuildProfile opponentVBP;

		public List<TrickGradeRef> usedPlayerTricks;
		public List<TrickGradeRef> usedOpponentTricks;

		/// <summary>
		/// Set when re-running a race the player lost before.
		/// </summary>
		public bool replaying = false; // Flag to indicate whether this is a replay of a race that the player previously lost.
	}
}
