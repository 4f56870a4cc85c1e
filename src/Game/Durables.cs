/*
 * Records of timed effects kept in the play state, and notifications queued for the UI. The
 * delivery records hold only ids and look the matching records up in an IReference each time they
 * are asked. Timed bonuses are started and later found through their stored bonus id.
 */
using System;

namespace Game
{
	/// <summary>
	/// A timed or counted effect kept in PlayState.durables.
	/// </summary>
	public class Durable
	{
		public DateTime durableStarted;
		/// <summary>
		/// GetOngoingVehicleBuffs counts a TimedBonus as running only while this lies after the
		/// play-time clock.
		/// </summary>
		public DateTime durableToBeFinished;
	}

	public class FTBOffer : Durable
	{
		public string vehicleId;
		public string customizationId;
	}

	public class RankPointsBuff : Durable
	{
	}

	public class DailyEventCooldown : Durable
	{
	}

	public class IAPPurchaseBuff : Durable
	{
		public int countToBeFinished;
	}

	public class TimedBonus : Durable
	{
		/// <summary>
		/// The TimedBonusRef id that StartTimedBonus stores and GetOngoingVehicleBuffs looks up
		/// again.
		/// </summary>
		public string bonus;
	}

	public class VehicleDelivery : Durable
	{
		public string vehicle;

		/// <summary>
		/// Resolves the stored id on every call instead of keeping the record.
		/// </summary>
		public VehicleRef Vehicle(IReference reference)
		{
			return reference.Get<VehicleRef>(vehicle);
		}
	}

	public class VehiclePartDelivery : Durable
	{
		public string vehicle;
		public string vehiclePart;

		public VehicleRef Vehicle(IReference reference)
		{
			return reference.Get<VehicleRef>(vehicle);
		}

		public VehiclePartRef VehiclePart(IReference reference)
		{
			return reference.Get<VehiclePartRef>(vehiclePart);
		}
	}

	/// <summary>
	/// A message queued for the UI.
	/// </summary>
	public class Notification
	{
	}

	public class VehicleDeliveryNotification : Notification
	{
		public string deliveredVehicle;
	}

	public class VehiclePartDeliveryNotification : Notification
	{
		public string vehicle;
		public string deliveredVehiclePart;
	}

	public class FTBOfferNotification : Notification
	{
		public string vehicleId;
		public string customizationId;
	}
}
