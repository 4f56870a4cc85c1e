using System.Collections.Generic;

namespace Game
{
	public class StaticEventRef : Ref
	{
		/// <summary>
		/// Linked after loading from the chain that lists this event.
		/// </summary>
		public StaticEventChainRef parentEvtChain;
		public StaticEventPenaltiesRef penalties;

		public int reward_winSC;
		public int reward_winHC;
		public int reward_winXP;
		public int reward_loseSC;
		public int reward_loseXP;
		public int reward_winAgainSC;
		public int reward_loseAgainSC;

		/// <summary>
		/// Resources taken when the event starts.
		/// </summary>
		public int cost_fuel;
		public int cost_energy;

		public List<string> storyIntro;
		public List<string> storyWin;
		public List<string> storyLose;
	}

	public class StaticEventPenaltiesRef : Ref
	{
		public float stepup_StartBoost_EARLY;
		public float stepup_StartBoost_NORMAL;
		public float stepup_StartBoost_PERFECT;
		public float stepup_StartBoost_LATE;
		public float stepup_Boost_EARLY;
		public float stepup_Boost_NORMAL;
		public float stepup_Boost_PERFECT;
		public float stepup_Boost_LATE;
	}

	public class StaticEventChainRef : Ref
	{
		public int tier;
		public bool isDaily;
		public bool isReplayable;
		public List<StaticEventRef> events;
	}

	public class StaticEventGroupRef : Ref
	{
		public int tier;
		public List<StaticEventChainRef> chains;
	}

	public class TrickRef : Ref
	{
		public List<TrickGradeRef> grades;
	}

	public class TrickGradeRef : Ref
	{
		/// <summary>
		/// Linked after loading from the trick that lists this grade.
		/// </summary>
		public TrickRef parentTrick;
	}
}
