/*
 * Small data types the rules pass around: option flags, a two-currency amount, a validation
 * outcome, an event summary and reward, and vehicle parameter and stat sets.
 */
namespace Game
{
	public struct Flags
	{
		public bool ignoreXpGrant;
		public bool ignoreAchievementsGrant;
	}

	public class Profile
	{
		public bool trackAnalytics;
	}

	/// <summary>
	/// A price or a balance in both currencies; the default is zero.
	/// </summary>
	public struct Paycount
	{
		public int HC;
		public int SC;

		/// <summary>
		/// Subtracts each currency on its own with no floor: {HC 5, SC 100} minus {HC 10, SC 40}
		/// gives {HC -5, SC 60}.
		/// </summary>
		public static Paycount operator -(Paycount a, Paycount b)
		{
			return new Paycount { HC = a.HC - b.HC, SC = a.SC - b.SC };
		}
	}

	/// <summary>
	/// Starts as a success with no message. SetError and SetNoError each overwrite both fields, so
	/// only the latest call counts.
	/// </summary>
	public class PlayRulesValidationResult
	{
		public bool result = true;
		public string message;

		public void SetError(string message)
		{
			this.result = false;
			this.message = message;
		}

		public void SetNoError()
		{
			this.result = true;
			this.message = null;
		}
	}

	public class EventSummary
	{
		public WinLose winLose;
		public bool skipPlacementCounters;
	}

	public class EventReward
	{
		public int SC;
		public int HC;
		public int XP;
	}

	public class VehicleParams
	{
		public float maxRpm;
		public float minRpm;
		public string torqueCurve;
		public float critRpmZoneLength;
		public float revUpRpmDelta;
		public float revDownRpmDelta;
		public float maxTorque;
		public float wheelRadius;
		public float mass;
		public float cx;
		public float friction;
		public float breakForce;
		public float engPerfectBlinkZoneLength;
		public float engPerfectZoneLength;
		public float engTimeInPerfectZone;
		public float engReady1ZoneLength;
		public float engReady2ZoneLength;
		public float engReady3ZoneLength;
		public float mg;
		public float accelerationBoost;
		public float decelerationBoost;
		public float perfectZoneBoost;
		public float tapPenalty;
		public float tapBoost;
	}

	public class VehicleStats
	{
		public int Power;
		public int PowerMin;
		public int PowerMax;
		public int Weight;
		public int WeightMin;
		public int WeightMax;
		public int Grip;
		public int GripMin;
		public int GripMax;
		public int Suspension;
		public int SuspensionMin;
		public int SuspensionMax;
		public int Rating;
		public int RatingMax;
	}
}
