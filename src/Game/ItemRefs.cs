using System;
using System.Collections.Generic;

namespace Game
{
	/// <summary>
	/// Base of every reference record: the id it is looked up by.
	/// </summary>
	public class Ref
	{
		public string id;
	}

	public class PricedRef : Ref
	{
		public int price_HC;
		public int price_SC;
		public int offerprice_HC;
		public int offerprice_SC;
		public int deliveryPrice_HC;
		/// <summary>
		/// Delivery time after an SC purchase; 0 installs at once.
		/// </summary>
		public int deliveryTime_Mins;
		/// <summary>
		/// Set by a sale patch in reference_override.xml.
		/// </summary>
		public bool isOnSale;
	}

	public class ItemRef : PricedRef
	{
	}

	public class CurrencyItemRef : ItemRef
	{
		public CurrencyType currencyType;
		public int amount;
	}

	/// <summary>
	/// Opening the box puts one of its items into the inventory.
	/// </summary>
	public class MysteryBoxRef : ItemRef
	{
		public List<ItemRef> items;
	}

	/// <summary>
	/// A bike boost.
	/// </summary>
	public class VehicleSocketItemRef : ItemRef
	{
	}

	/// <summary>
	/// A trick boost.
	/// </summary>
	public class TrickSocketItemRef : ItemRef
	{
	}

	/// <summary>
	/// Rider gear or a vehicle decal; kits bundle gear.
	/// </summary>
	public class CustomizationRef : ItemRef
	{
	}

	public class CustomizationKitRef : CustomizationRef
	{
		public List<CustomizationRef> gear;
	}

	public class CustomizationDecalRef : CustomizationRef
	{
	}

	public class IAPRef : Ref
	{
		public float defaultPrice;
		public int gain_HC;
		public int gain_SC;
		public VGPItemType gain_itemType;
		public string gain_itemId;
		public bool validated;
		public bool isVisible;
		public bool isVisibleForPayers;
		public bool isVisibleForWhales;
		public int order;
		public int orderForPayers;
		public int orderForWhales;
	}

	public class TokenRef : Ref
	{
	}

	/// <summary>
	/// A season runs from start (inclusive) to end (exclusive) and pays in its own token.
	/// </summary>
	public class SeasonRef : Ref
	{
		public TokenRef token;
		public DateTime start;
		public DateTime end;
		public SeasonPrizeRef mainPrize;
	}

	public class SeasonPrizeRef : Ref
	{
		public ItemRef item;
	}

	/// <summary>
	/// An item sold at its offer price from start to end, until the player buys it once.
	/// </summary>
	public class OneTimeOfferRef : Ref
	{
		public ItemRef item;
		public DateTime start;
		public DateTime end;
	}
}
