using System;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
	/// <summary>
	/// A handler or a limit kept in an exclusion collection while a tutorial step runs.
	/// </summary>
	public class Exclusion
	{
	}

	public class UI_EmphasizePvpConsumable : Exclusion
	{
		public string consumableId;
	}

	public class UI_ExtendUIElementHandler : Exclusion
	{
		public UIElement element;
		public Action onPressed;
	}

	/// <summary>
	/// Every UI element but the allowed ones is unusable while this is in force.
	/// </summary>
	public class UI_DeactivateAllItems : Exclusion
	{
		public UIElement[] allowed;

		public UI_DeactivateAllItems(UIElement[] allowed)
		{
			this.allowed = allowed;
		}
	}

	public class UI_HandleBikeBoostPurchase : Exclusion
	{
		public Action<ItemRef> onPurchase;
	}

	public class UI_PvpPreraceScreenHandler : Exclusion
	{
		public Action onShow;
	}

	public class UI_PvpMainScreenHandler : Exclusion
	{
		public Action onShow;
	}

	public class UI_PvpConsumablesScreenHandler : Exclusion
	{
		public Action onShow;
	}

	public class UI_OverrideSelectedBikeBoost : Exclusion
	{
	}

	public class UI_HandleRaceFinishWithResult : Exclusion
	{
		public Action<EventProfile.Type, GameplayResultData> onRaceFinishedWithResult;
	}

	public class Race_HandleStart : Exclusion
	{
		public Action onRaceStarted;
	}

	public class Race_HandleCrossFinishLine : Exclusion
	{
		public Action onCrossFinishLine;
	}

	/// <summary>
	/// The exclusions in force, and which UI elements are inactivated or emphasized.
	/// </summary>
	public class Exclusions
	{
		private List<Exclusion> exclusions = new List<Exclusion>();
		private HashSet<UIElement> inactive = new HashSet<UIElement>();
		private HashSet<UIElement> emphasized = new HashSet<UIElement>();

		public void AddExclusion(Exclusion exclusion)
		{
			exclusions.Add(exclusion);
		}

		/// <summary>
		/// Removes every exclusion of type T; T = Exclusion removes them all, and the inactivated and
		/// emphasized elements with them.
		/// </summary>
		public void RemoveExclusions<T>() where T : Exclusion
		{
			exclusions.RemoveAll(e => e is T);
			if (typeof(T) == typeof(Exclusion))
			{
				inactive.Clear();
				emphasized.Clear();
			}
		}

		/// <summary>
		/// A copy, so a handler may add or remove exclusions while the caller loops over it.
		/// </summary>
		public List<T> GetExclusions<T>() where T : Exclusion
		{
			return exclusions.OfType<T>().ToList();
		}

		public void ActivateUIElement(UIElement element)
		{
			inactive.Remove(element);
		}

		public void InactivateUIElement(UIElement element)
		{
			inactive.Add(element);
		}

		public void InactivateUIElements(UIElement[] elements)
		{
			inactive.UnionWith(elements);
		}

		public void EmphasizeUIElement(UIElement element)
		{
			emphasized.Add(element);
		}

		public void UnEmphasizeUIElement(UIElement element)
		{
			emphasized.Remove(element);
		}

		public bool IsUIElementUsable(UIElement element)
		{
			return !inactive.Contains(element) && exclusions.OfType<UI_DeactivateAllItems>().All(d => d.allowed.Contains(element));
		}

		public bool IsUIElementEmphasized(UIElement element)
		{
			return emphasized.Contains(element);
		}
	}
}
