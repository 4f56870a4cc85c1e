using System.Collections.Generic;
using System.Linq;
using Game;
using UnityEngine;

namespace Services
{
	/// <summary>
	/// The play service: the reference data, the player's rules and the exclusion collections.
	/// The player's state is saved to PlayerPrefs after each command that goes through here.
	/// </summary>
	public class Play : Service
	{
		public const string GAME_REF_ID = "game";
		private const string PLAY_STATE_KEY = "playState";

		public IReference reference;
		public PlayRules info;
		public Exclusions exclusions = new Exclusions();
		public Exclusions pvpExclusions = new Exclusions();

		public void AssignReference(byte[] reference)
		{
			this.reference = Reference.Load(reference);
		}

		public void AssignReferenceOverride(byte[] referenceOverride)
		{
			((Reference)this.reference).ApplyOverride(referenceOverride);
		}

		/// <summary>
		/// The player's rules: the saved state when there is one, else a new game; then the session
		/// starts.
		/// </summary>
		public void StartPlay()
		{
			var profile = new Profile { trackAnalytics = Env.kontagent != null };
			if (PlayerPrefs.HasKey(PLAY_STATE_KEY))
			{
				PlayState state = Zenmetor.JSON.JSONCodec.Decode<PlayStateTransferable>(PlayerPrefs.GetString(PLAY_STATE_KEY)).Deploy(reference);
				info = new PlayRules(reference, state, GAME_REF_ID, profile);
			}
			else
			{
				info = new PlayRules(reference, GAME_REF_ID, profile);
			}
			info.StartSession();
			Save();
		}

		/// <summary>
		/// The exclusions of type T in force in both collections. Each is checked again as a loop
		/// reaches it, so a handler that an earlier one removed does not run.
		/// </summary>
		public IEnumerable<T> GetExclusions<T>() where T : Exclusion
		{
			return pvpExclusions.GetExclusions<T>().Concat(exclusions.GetExclusions<T>())
				.Where(e => pvpExclusions.GetExclusions<T>().Contains(e) || exclusions.GetExclusions<T>().Contains(e));
		}

		public bool IsUIElementUsable(UIElement element)
		{
			return pvpExclusions.IsUIElementUsable(element) && exclusions.IsUIElementUsable(element);
		}

		public void SavePvpTutorialState(PvpTutorialState newState)
		{
			info.SavePvpTutorialState(newState);
			Save();
		}

		public void Save()
		{
			PlayerPrefs.SetString(PLAY_STATE_KEY, Zenmetor.JSON.JSONCodec.Encode(new PlayStateTransferable(info.GetPlayState())));
			PlayerPrefs.Save();
		}

		/// <summary>
		/// Removes each delivery, first-time-buyer offer and daily cooldown whose time has come: a
		/// delivery is handed to the rules (a part only while its bike is owned), a cooldown renews
		/// the daily gauntlet.
		/// </summary>
		public override void Update()
		{
			base.Update();
			if (info == null)
			{
				return;
			}
			var now = info.DateTimeUtcNow();
			var durables = info.GetPlayState().durables;
			var due = durables.Where(d => (d is VehicleDelivery || d is VehiclePartDelivery || d is FTBOffer || d is DailyEventCooldown) && d.durableToBeFinished <= now).ToList();
			foreach (Durable durable in due)
			{
				durables.Remove(durable);
				var partDelivery = durable as VehiclePartDelivery;
				if (durable is VehicleDelivery)
				{
					info.HandleVehicleDelivering((VehicleDelivery)durable);
				}
				else if (partDelivery != null && info.GetOwnedVehicleState(partDelivery.Vehicle(reference)) != null)
				{
					info.HandleVehiclePartDelivering(partDelivery);
				}
				else if (durable is DailyEventCooldown)
				{
					info.RenewDailyGaunlet();
				}
			}
			if (due.Count > 0)
			{
				Save();
			}
		}
	}
}
