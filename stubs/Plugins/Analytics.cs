// Stand-in for the analytics client (Kontagent): writes each event's name and fields to the log.
using System.Linq;
using UnityEngine;

namespace Analytics
{
	public class EconomyContext
	{
		public int currencyAmount;
		public Game.CurrencySource currencySource;
		public Game.CurrencyType currencyType;
		public Game.ItemRef item;
		public int itemAmount;
		public Game.ItemCategory itemCategory;
	}

	public class Kontagent
	{
		public void APP__NETWORK_OPP_COMPLETE(Services.Operation opp)
		{
			Send("APP__NETWORK_OPP_COMPLETE", "opp", opp.GetPrintout());
		}

		public void APP__NETWORK_OPP_FAILED(Services.OperationError error)
		{
			Send("APP__NETWORK_OPP_FAILED", "oppCode", error.oppCode, "failCode", error.failCode, "code", error.GetErrorPath());
		}

		public void ECO__HC_ACQUIRED(EconomyContext context) { Send("ECO__HC_ACQUIRED", context); }
		public void ECO__SC_ACQUIRED(EconomyContext context) { Send("ECO__SC_ACQUIRED", context); }
		public void ECO__TOKEN_ACQUIRED(EconomyContext context) { Send("ECO__TOKEN_ACQUIRED", context); }
		public void ECO__HC_SINK(EconomyContext context) { Send("ECO__HC_SINK", context); }
		public void ECO__SC_SINK(EconomyContext context) { Send("ECO__SC_SINK", context); }
		public void ECO__TOKEN_SINK(EconomyContext context) { Send("ECO__TOKEN_SINK", context); }
		public void ECO__REWARD_RECEIVED(EconomyContext context) { Send("ECO__REWARD_RECEIVED", context); }

		public void PROG__PVP_TUTORIAL_STEP_COMPLETED(Game.PvpTutorialStep step)
		{
			Send("PROG__PVP_TUTORIAL_STEP_COMPLETED", "step", step);
		}

		private void Send(string name, EconomyContext c)
		{
			Send(name, "currencyType", c.currencyType, "currencyAmount", c.currencyAmount, "currencySource", c.currencySource,
				"item", c.item != null ? c.item.id : null, "itemCategory", c.itemCategory, "itemAmount", c.itemAmount);
		}

		private void Send(string name, params object[] fields)
		{
			string text = string.Join(" ", Enumerable.Range(0, fields.Length / 2).Select(i => fields[2 * i] + "=" + fields[2 * i + 1]));
			Debug.Log("ANALYTICS " + name + " " + text);
		}
	}
}
