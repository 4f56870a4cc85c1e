using System.Collections.Generic;

namespace Game
{
	public class VehicleRef : ItemRef
	{
		public int tier;
		public CustomizationKitRef kit;
		public int grantXp;
		public bool inStore;

		// Each list's first entry is the stock part; the lists in order form the upgrade chains.
		public List<VehicleEngineRef> engines;
		public List<VehicleBodyRef> bodies;
		public List<VehicleBrakesRef> brakes;
		public List<VehicleIntakeRef> intakes;
		public List<VehicleSuspensionRef> suspensions;
		public List<VehicleWheelsRef> wheels;

		/// <summary>
		/// Built from the part lists after loading.
		/// </summary>
		public Dictionary<VehiclePart, List<VehiclePartRef>> upgradeChainsByCategory;
	}

	public class VehiclePartRef : ItemRef
	{
		public VehiclePart category;
		public int grantXp;
		public bool inStore;
	}

	public class VehicleEngineRef : VehiclePartRef
	{
		public VehicleEngineRef() { category = VehiclePart.Engine; }

		public float maxRpm;
		public float minRpm;
		public float maxTorque;
		public string torqueCurve;
		public float critRpmZoneLength;
		public float revUpRpmDelta;
		public float revDownRpmDelta;
		public float perfectBlinkZoneLength;
		public float perfectZoneLength;
		public float timeInPerfectZone;
		public float ready1ZoneLength;
		public float ready2ZoneLength;
		public float ready3ZoneLength;
		public float transmission_coef;
	}

	public class VehicleBodyRef : VehiclePartRef
	{
		public VehicleBodyRef() { category = VehiclePart.Body; }

		public float cx;
		public float mass;
	}

	public class VehicleWheelsRef : VehiclePartRef
	{
		public VehicleWheelsRef() { category = VehiclePart.Wheels; }

		public float friction;
		public float radius;
	}

	public class VehicleSuspensionRef : VehiclePartRef
	{
		public VehicleSuspensionRef() { category = VehiclePart.Suspension; }

		public float accelerationBoost;
		public float decelerationBoost;
	}

	public class VehicleBrakesRef : VehiclePartRef
	{
		public VehicleBrakesRef() { category = VehiclePart.Brakes; }

		public float breakForce;
	}

	public class VehicleIntakeRef : VehiclePartRef
	{
		public VehicleIntakeRef() { category = VehiclePart.Intake; }
	}

	public class VehicleBuildProfile
	{
	}

	public class StatCapRef : Ref
	{
		public int tier;
		public float maxTorque;
		public float maxSpeed;
	}

	public class CurveRef : Ref
	{
		/// <summary>
		/// Time and value pairs, one after the other.
		/// </summary>
		public List<float> keys;
		/// <summary>
		/// Built from keys after loading.
		/// </summary>
		public UnityEngine.AnimationCurve curve;
	}

	/// <summary>
	/// A timed bonus: while it runs, its offsets are added to the vehicle's params in its context.
	/// </summary>
	public class TimedBonusRef : Ref
	{
		public int durationMins;
		public StatsContext context;

		public float modBreakForce;
		public float modCx;
		public float modFriction;
		public float modMass;
		public float modMaxRpm;
		public float modMaxTorque;
		public float modPerfectZone;
		public float modRevDownRpmDelta;
		public float modRevUpRpmDelta;
		public float modTapBoost;
		public float modTapPenalty;
	}
}
