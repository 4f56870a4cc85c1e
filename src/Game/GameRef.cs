using System.Collections.Generic;

namespace Game
{
	/// <summary>
	/// The game config record.
	/// </summary>
	public class GameRef : Ref
	{
		public int newGame_HC;
		public int newGame_SC;
		public VehicleRef newGame_Vehicle;
		public string newGame_VehicleId;
		public List<TrickRef> newGame_Tricks;

		public VehicleRef ftboVehicle;
		public string ftboVehicleId;
		public CustomizationRef ftboCustomization;
		public string ftboCustomizationId;
		public int ftboDurationHours;

		public int freeNickChanges;
		public int changePlayerNickNamePrice;

		public float iapWhaleFactor;
		public int pvpIAPBuffRacesCount;

		public int fuelCap;
		public int energyCap;
		/// <summary>
		/// XP needed for each level after the first, in order.
		/// </summary>
		public List<int> levelXp;
		public int dailyCooldownHours;
		/// <summary>
		/// SC bonus fraction of a daily win, by the number of dailies already completed.
		/// </summary>
		public List<float> dailyGauntletBonuses;

		public int baseBikeRating;
		public float stepupHeightPerRating;
		public float stepupMinHeight;

		public float power_min;
		public float power_max;
		public float weight_min;
		public float weight_max;
		public float grip_k;
		public float grip_min;
		public float grip_max;
		public float control_k;
		public float control_b;
		public float control_min;
		public float control_max;
		public float rating_max;
	}
}
