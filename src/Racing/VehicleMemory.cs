/*
 * Holds one vehicle's race state as public fields on a Unity component: queued tricks and grades,
 * performed tricks, score rewards, tap counters and jump attempt values. The constructor creates
 * every collection, so other code can add to them without null checks.
 */
using System.Collections.Generic;

using UnityEngine;

using Controllers;
using Debug = UnityEngine.Debug;


namespace Racing
{
	public class VehicleMemory : MonoBehaviour
	{
		public VehicleMemory()
		{
			tricksToBePerformed = new List<Game.TrickRef>();
			tricksGrades = new List<Game.TrickGradeRef>();
			tricksPerformed = new List<TrickPerformInfo>();

			jumpAttempts = new List<float>();

			// Seeds a zero for each of the five tap zones, so an increment such as
			// tapsCount[zone]++ finds the key instead of throwing.
			tapsCount = new Dictionary<Game.TapZone, int>()
			{
				{ Game.TapZone.EARLY, 0 },
				{ Game.TapZone.NORMAL1, 0 },
				{ Game.TapZone.PERFECT, 0 },
				{ Game.TapZone.LATE, 0 },
				{ Game.TapZone.UNDEFINED, 0},
			};
		}

		public Game.IPlayInfo pilotRules;

		public List<Game.TrickRef> tricksToBePerformed;
		public List<Game.TrickGradeRef> tricksGrades;
		public int nextTrickToPerform;

		/// <summary>
		/// Pairs a performed trick with a free-form string value.
		/// </summary>
		public struct TrickPerformInfo
		{
			public Game.TrickRef trick;
			public string value;
		}
		public List<TrickPerformInfo> tricksPerformed;
		

		public int skillScReward;
		public int stuntScReward;

		public int tapsPerformed;
		public int perfectTaps;
		public int normalTaps;
		public int totalTaps;
		public Game.TapZone startTapZone;
		
		public List<float> jumpAttempts;

		public Dictionary<Game.TapZone, int> tapsCount;
	}
}
