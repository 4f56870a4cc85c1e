/*
 * Checks the play rules of a new game: currency, mystery boxes, nicknames, in-app purchases,
 * prices and sales, vehicle delivery and selection, part upgrades, vehicle params, cloning and
 * resuming a save. Tests read the game through the inherited rules, state, play and R members,
 * starting from 20 HC and 500 SC. Timed deliveries and offers are finished by moving their end
 * time one second into the past and calling play.Update.
 */
using System;
using System.Linq;
using Game;
using Services;
using Xunit;

public class ShopRulesTests : PlayTests
{

	[Fact]
	public void NewGameStartsWithTheStarterBikeAndTheDefaults()
	{
		Assert.Equal("bike_starter", rules.GetSelectedVehicle().vehicle.id);
		Assert.Equal(6, rules.GetSelectedVehicle().partsOwned.Count);
		Assert.Equal(new[] { "t1", "pvp_duels" }, state.staticEventGroupsUnLocked.Select(g => g.id));
		Assert.Equal("t1t1_g1", state.tricksOwned.Single().id);
		Assert.Equal(R<TrickRef>("t1t1"), rules.GetEquippedTricks().Single());
		Assert.Equal(1200, state.pvpRaiting);
		Assert.Equal(TutorialState.RACING_RACE_1_EXPLAINING_BASICS, rules.GetTutorialState());
		// The first-time-buyer offer lasts 48 hours, measured from its start and end times and
		// rounded to whole hours.
		Assert.Equal(48, (int)Math.Round((rules.GetFTBOffer().durableToBeFinished - rules.GetFTBOffer().durableStarted).TotalHours));
		Assert.Equal(10, state.resources.fuel);
		Assert.Equal(0, state.xp);
		Assert.Equal(1, state.level);
		Assert.Equal(20, rules.GetHardCurrencyOwned());
	}

	[Fact]
	public void CurrencyIsClampedAndTokensNeedASeason()
	{
		// Taking 10000 SC from 500 leaves 0, not a negative amount, and paying 15 HC from 20
		// leaves 5.
		rules.AcquireCurrency(CurrencyType.SC, -10000, CurrencySource.GAME);
		Assert.Equal(0, rules.GetSoftCurrencyOwned());
		rules.HandlePurchase(CurrencyType.HC, 15);
		Assert.Equal(5, rules.GetHardCurrencyOwned());

		// A token is filed under the season token for the given time: the first time credits 7 to
		// token_s1, and the second adds no entry and nothing to it.
		rules.AcquireCurrency(CurrencyType.Token, 7, CurrencySource.GAME, new DateTime(2027, 6, 1, 0, 0, 0, DateTimeKind.Utc));
		rules.AcquireCurrency(CurrencyType.Token, 3, CurrencySource.GAME, new DateTime(2022, 1, 1, 0, 0, 0, DateTimeKind.Utc));
		Assert.Equal(7, state.tokensOwned[R<TokenRef>("token_s1")]);
		Assert.Single(state.tokensOwned);
		Assert.True(TestHost.Logged("ANALYTICS ECO__TOKEN_ACQUIRED currencyType=Token currencyAmount=7"));
	}

	[Fact]
	public void OpenedBoxesGrantTheirRewards()
	{
		// mb_coins adds 50 SC (500 to 550) and mb_bike grants bike_t1b. Opening mb_pvp_tut from
		// the inventory replaces it with boost_nitro.
		rules.OpenMysteryBox(R<MysteryBoxRef>("mb_coins"));
		Assert.Equal(550, rules.GetSoftCurrencyOwned());
		rules.OpenMysteryBox(R<MysteryBoxRef>("mb_bike"));
		Assert.NotNull(rules.GetOwnedVehicleState(R<VehicleRef>("bike_t1b")));
		rules.PutItemToInventory(R<MysteryBoxRef>("mb_pvp_tut"));
		rules.OpenMysteryBox(R<MysteryBoxRef>("mb_pvp_tut"));
		Assert.Equal("boost_nitro", rules.GetInventory().Single().id);
	}

	[Fact]
	public void NicknameIsFreeOnceThenCostsHC()
	{
		// The first rename is free (HC stays 20), and the second costs all 20 HC. Validation
		// rejects 2 characters, 18 characters and a hyphen, and accepts three letters.
		rules.ChangeNickname("Rider_1");
		Assert.Equal(20, rules.GetHardCurrencyOwned());
		rules.ChangeNickname("Rider 2");
		Assert.Equal(0, rules.GetHardCurrencyOwned());
		Assert.Equal("Rider 2", rules.GetNickname());
		Assert.True(rules.ChangeNicknameValidation("Abc").result);
		Assert.False(rules.ChangeNicknameValidation("ab").result);
		Assert.False(rules.ChangeNicknameValidation("a234567890abcdefgh").result);
		Assert.False(rules.ChangeNicknameValidation("bad-name").result);
	}

	[Fact]
	public void IAPsGrantTheirGainsTheFirstTimeBuyerOfferAndTheBuff()
	{
		// Before any purchase only the small HC pack is listed. After it is bought the big pack
		// appears, and after the big pack is bought the small one drops off.
		Assert.Equal(new[] { "iap_hc_small" }, rules.GetHardIAPs().Select(i => i.id));
		// Buying the small pack while the first-time-buyer offer is open adds 100 HC (20 to 120).
		// It also grants bike_t1b with decal_ftbo equipped in place of bike_starter, ends the
		// offer with a notification, and starts a buff with a count of 5.
		rules.PurchaseIAP(R<IAPRef>("iap_hc_small"));
		Assert.Equal(120, rules.GetHardCurrencyOwned());
		var ftbo = rules.GetOwnedVehicleState(R<VehicleRef>("bike_t1b"));
		Assert.Equal("decal_ftbo", ftbo.gearEquipped.id);
		Assert.Null(rules.GetFTBOffer());
		Assert.Null(rules.GetOwnedVehicleState(R<VehicleRef>("bike_starter")));
		Assert.IsType<FTBOfferNotification>(state.pendingNotifications.Single());
		Assert.Equal(5, state.durables.OfType<IAPPurchaseBuff>().Single().countToBeFinished);

		Assert.Equal(new[] { "iap_hc_big", "iap_hc_small" }, rules.GetHardIAPs().Select(i => i.id));
		rules.PurchaseIAP(R<IAPRef>("iap_hc_big"));
		Assert.Equal(new[] { "iap_hc_big" }, rules.GetHardIAPs().Select(i => i.id));
		Assert.Equal(new[] { "iap_sc_small" }, rules.GetSoftIAPs().Select(i => i.id));

		// The bike pack can be bought only once. The box IAP then puts mb_pvp_tut in the
		// inventory, and the buff remains a single durable.
		Assert.True(rules.CanPurchaseVGP(R<IAPRef>("iap_bike")));
		rules.PurchaseIAP(R<IAPRef>("iap_bike"));
		Assert.False(rules.CanPurchaseVGP(R<IAPRef>("iap_bike")));
		rules.PurchaseIAP(R<IAPRef>("iap_box"));
		Assert.Contains(R<MysteryBoxRef>("mb_pvp_tut"), rules.GetInventory());
		Assert.Single(state.durables.OfType<IAPPurchaseBuff>());
	}

	[Fact]
	public void PricesUseOffersSolvencyAndSalePatches()
	{
		var offered = R<VehicleRef>("bike_t1a");
		// bike_t1a is offered at 300 SC. With 500 SC, bike_t1b's durable SC price is out of reach,
		// and its instant price of 80 HC exceeds the 20 owned.
		Assert.Equal(300, rules.GetPurchaseItemCost(offered, Purchase.DurableBySC).SC);
		Assert.Equal(80, rules.GetPurchaseItemCost(R<VehicleRef>("bike_t1b"), Purchase.InstantByHC).HC);
		Assert.Equal(Solvency.NotEnoughSC, rules.CanPurchaseItem(R<VehicleRef>("bike_t1b"), Purchase.DurableBySC));
		Assert.Equal(Solvency.NotEnoughHC, rules.CanPurchaseItem(offered, Purchase.InstantByHC));
		Assert.Equal(Solvency.Solvent, rules.CanPurchaseItem(offered, Purchase.FreeByRPLimit));
		Assert.Equal(Solvency.Solvent, rules.CanPurchaseItemForcedDelivery(R<VehicleRef>("bike_t2a")));

		// Buying the offer costs 300 (500 to 200) and ends it. The sale state then reports
		// VehicleRef and bike_t1b as Patched, but not bike_t1a.
		rules.PurchaseVehicle(offered, Purchase.DurableBySC);
		Assert.Equal(200, rules.GetSoftCurrencyOwned());
		Assert.False(rules.IsItemSoldAsOffer(offered));
		Assert.Equal(PatchState.Patched, rules.GetSaleStateForGroup(PatchGroup.VehicleRef));
		Assert.Equal(PatchState.Patched, rules.GetSaleStateForItem(R<VehicleRef>("bike_t1b")));
		Assert.Equal(PatchState.Unpatched, rules.GetSaleStateForItem(offered));

		Assert.Equal(PatchState.Unpatched, rules.GetSaleStateForGroup(PatchGroup.VehiclePartRef));
		// Assigning an override that marks eng_2 on sale turns the VehiclePartRef group Patched on
		// the live play.
		play.AssignReferenceOverride(System.Text.Encoding.UTF8.GetBytes("<reference><VehicleEngineRef id=\"eng_2\" isOnSale=\"true\"/></reference>"));
		Assert.Equal(PatchState.Patched, rules.GetSaleStateForGroup(PatchGroup.VehiclePartRef));
	}

	[Fact]
	public void TheFirstTimeBuyerOfferEndsWhenItsTimeComes()
	{
		// Once the offer's end time is in the past, Update and StartPlay close it, and a later
		// small-pack purchase no longer grants bike_t1b.
		rules.GetFTBOffer().durableToBeFinished = DateTime.UtcNow.AddSeconds(-1);
		play.Update();
		play.StartPlay();
		Assert.Null(rules.GetFTBOffer());
		rules.PurchaseIAP(R<IAPRef>("iap_hc_small"));
		Assert.Null(rules.GetOwnedVehicleState(R<VehicleRef>("bike_t1b")));
	}

	[Fact]
	public void StoreListsBikesByStateAndPurchasesDeliverOrInstall()
	{
		// Tier 1 lists bike_t1a and bike_t1b; the other bikes report Locked, Available or
		// Invisible, and the locked bike fails purchase validation.
		Assert.Equal(new[] { "bike_t1a", "bike_t1b" }, rules.GetAllVehiclesForTier(1).Select(v => v.id));
		Assert.Equal(PurchaseState.Locked, rules.GetVehiclePurchaseState(R<VehicleRef>("bike_t2a")));
		Assert.Equal(PurchaseState.Available, rules.GetVehiclePurchaseState(R<VehicleRef>("bike_t3hc")));
		Assert.Equal(PurchaseState.Invisible, rules.GetVehiclePurchaseState(R<VehicleRef>("bike_prize")));
		Assert.False(rules.PurchaseVehicleValidation(R<VehicleRef>("bike_t2a"), Purchase.DurableBySC).result);

		rules.AcquireCurrency(CurrencyType.SC, 1000, CurrencySource.GAME);
		var bike = R<VehicleRef>("bike_t1b");
		Assert.True(rules.PurchaseVehicleValidation(bike, Purchase.DurableBySC).result);
		// A durable SC purchase starts a delivery, and forcing the delivery of a bike that is not
		// being delivered fails validation. When the delivery ends, Update installs and selects
		// the bike in place of the starter, sets PurchaseBike and queues a notification.
		rules.PurchaseVehicle(bike, Purchase.DurableBySC);
		Assert.Equal(PurchaseState.Delivering, rules.GetVehiclePurchaseState(bike));
		Assert.False(rules.ForceVehicleDeliveringValidation(new VehicleDelivery { vehicle = "bike_t2a" }).result);

		rules.GetVehicleDeliveryState(bike).durableToBeFinished = DateTime.UtcNow.AddSeconds(-1);
		play.Update();
		Assert.Equal(PurchaseState.Purchased, rules.GetVehiclePurchaseState(bike));
		Assert.Equal(bike, rules.GetSelectedVehicle().vehicle);
		Assert.Single(rules.GetVehiclesOwned());
		Assert.Equal(1f, state.achievements["PurchaseBike"]);
		Assert.IsType<VehicleDeliveryNotification>(state.pendingNotifications.Single());

		rules.AcquireCurrency(CurrencyType.HC, 100, CurrencySource.GAME);
		rules.PurchaseVehicle(R<VehicleRef>("bike_t1a"), Purchase.DurableBySC);
		// Buying the second tier-1 bike raises PurchaseAllBikesInTier:1 to 2.
		Assert.Equal(2f, state.achievements["PurchaseAllBikesInTier:1"]);
	}

	[Fact]
	public void ForcedDeliveryChargesHCAndInstalls()
	{
		rules.AcquireCurrency(CurrencyType.SC, 1000, CurrencySource.GAME);
		var bike = R<VehicleRef>("bike_t1b");
		rules.PurchaseVehicle(bike, Purchase.DurableBySC);
		// Forcing the delivery charges HC (20 drops to 10), installs the bike and removes its
		// delivery durable.
		Assert.True(rules.ForceVehicleDeliveringValidation(rules.GetVehicleDeliveryState(bike)).result);
		rules.ForceVehicleDelivering(rules.GetVehicleDeliveryState(bike));
		Assert.Equal(10, rules.GetHardCurrencyOwned());
		Assert.Equal(PurchaseState.Purchased, rules.GetVehiclePurchaseState(bike));
		Assert.Empty(state.durables.OfType<VehicleDelivery>());
	}

	[Fact]
	public void SelectingAKitBikeEquipsItsGearAndLeavingItClearsIt()
	{
		// Selecting bike_t1a equips its two kit gear items, and reselecting the starter clears
		// them. A bike that is not owned, and null, both fail select validation.
		rules.InstallVehicle(R<VehicleRef>("bike_t1a"));
		var kitBike = rules.GetOwnedVehicleState(R<VehicleRef>("bike_t1a"));
		Assert.True(rules.SelectVehicleValidation(kitBike).result);
		rules.SelectVehicle(kitBike);
		Assert.Equal(new[] { "gear_helmet_t1a", "gear_suit_t1a" }, state.gearEquipped.Select(g => g.id));
		rules.SelectVehicle(rules.GetOwnedVehicleState(R<VehicleRef>("bike_starter")));
		Assert.Empty(state.gearEquipped);
		Assert.False(rules.SelectVehicleValidation(rules.GetDefaultVehicleState(R<VehicleRef>("bike_t1b"))).result);
		Assert.False(rules.SelectVehicleValidation(null).result);
	}

	[Fact]
	public void PartsFollowTheirUpgradeChain()
	{
		var bike = rules.GetSelectedVehicle();
		VehiclePartRef eng1 = R<VehiclePartRef>("eng_1"), eng2 = R<VehiclePartRef>("eng_2"), intake2 = R<VehiclePartRef>("intake_2");
		// eng_1 heads the engine chain, with eng_2 after it and nothing after eng_2. wheels_2 is
		// Invisible, and eng_2 cannot be equipped before it is bought.
		Assert.Null(rules.GetVehiclePartPredcessor(bike.vehicle, eng1));
		Assert.Equal(eng2, rules.GetVehiclePartSuccessor(bike.vehicle, eng1));
		Assert.Null(rules.GetVehiclePartSuccessor(bike.vehicle, eng2));
		Assert.Equal(PurchaseState.Available, rules.GetVehiclePartPurchaseState(bike, eng2));
		Assert.Equal(PurchaseState.Invisible, rules.GetVehiclePartPurchaseState(bike, R<VehiclePartRef>("wheels_2")));
		Assert.False(rules.EquipVehiclePartValidation(bike, eng2).result);

		Assert.True(rules.PurchaseVehiclePartValidation(bike, eng2, Purchase.DurableBySC).result);
		rules.PurchaseVehiclePart(bike, eng2, Purchase.DurableBySC);
		Assert.Equal(PurchaseState.Delivering, rules.GetVehiclePartPurchaseState(bike, eng2));
		var delivery = rules.GetVehiclePartDeliveryState(bike.vehicle, eng2);
		Assert.True(rules.ForceVehiclePartDeliveringValidation(delivery).result);
		// When the part delivery ends, Update equips eng_2 and grants 5 XP.
		delivery.durableToBeFinished = DateTime.UtcNow.AddSeconds(-1);
		play.Update();
		Assert.True(rules.IsVehiclePartEquipped(bike, eng2));
		Assert.Equal(5, state.xp);

		// intake_2 reaches Purchased straight after buying, then is equipped, moving
		// UpgradeBikeFull to 2.
		rules.PurchaseVehiclePart(bike, intake2, Purchase.DurableBySC);
		Assert.Equal(PurchaseState.Purchased, rules.GetVehiclePartPurchaseState(bike, intake2));
		Assert.True(rules.EquipVehiclePartValidation(bike, intake2).result);
		rules.EquipVehiclePart(bike, intake2);
		Assert.Equal(2f, state.achievements["UpgradeBikeFull"]);
		Assert.False(rules.PurchaseVehiclePartValidation(bike, R<VehiclePartRef>("wheels_2"), Purchase.InstantByHC).result);
	}

	[Fact]
	public void APartDueForABikeNoLongerOwnedIsDropped()
	{
		var starter = rules.GetSelectedVehicle();
		// Buying bike_t1a replaces the starter, so the pending eng_2 delivery has no owned bike.
		// When it ends, Update drops it without a notification.
		rules.PurchaseVehiclePart(starter, R<VehiclePartRef>("eng_2"), Purchase.DurableBySC);
		rules.PurchaseVehicle(R<VehicleRef>("bike_t1a"), Purchase.DurableBySC);
		Assert.Null(rules.GetOwnedVehicleState(starter.vehicle));
		state.durables.OfType<VehiclePartDelivery>().Single().durableToBeFinished = DateTime.UtcNow.AddSeconds(-1);
		play.Update();
		Assert.Empty(state.durables.OfType<VehiclePartDelivery>());
		Assert.Empty(state.pendingNotifications);
	}

	[Fact]
	public void ParamsAddBuffsThenTheTierCap()
	{
		var bike = rules.GetSelectedVehicle();
		// PvE torque 100 rises to 110 with the day1_tb timed bonus, which does not apply in PvP.
		// With eng_2 equipped, PvP torque is 120, and the figure worked out from maxRpm, wheel
		// radius and mg comes to 140.
		Assert.Equal(100f, rules.GetVehicleParams(bike, StatsContext.PvE).maxTorque);
		rules.StartTimedBonus("day1_tb");
		Assert.Equal(110f, rules.GetVehicleParams(bike, StatsContext.PvE).maxTorque);
		Assert.Equal(100f, rules.GetVehicleParams(bike, StatsContext.PvP).maxTorque);

		rules.EquipVehiclePart(bike, R<VehiclePartRef>("eng_2"));
		var capped = rules.GetVehicleParams(bike, StatsContext.PvP);
		Assert.Equal(120f, capped.maxTorque);
		Assert.Equal(140f, capped.maxRpm * 2f * UnityEngine.Mathf.PI * 0.06f * capped.wheelRadius / capped.mg, 2);

		var stats = rules.GetVehicleStats(bike, StatsContext.PvP);
		Assert.Equal(104, stats.Power);
		Assert.Equal(395, stats.Weight);
		Assert.InRange(stats.Rating, 1, stats.RatingMax);
		Assert.Equal(1, rules.GetRandomVehicleState(1).vehicle.tier);
	}

	[Fact]
	public void CloneSharesNoStateWithTheOriginal()
	{
		rules.InstallVehicle(R<VehicleRef>("bike_t1a"));
		// The clone copies owned vehicles, which point at the same record objects, and the offer
		// times. Clearing its parts and durables or adding SC leaves the original with 6 parts,
		// its offer and 500 SC.
		PlayRules clone = rules.Clone();
		var copy = clone.GetPlayState();
		Assert.Equal(2, copy.vehiclesOwned.Count);
		Assert.Same(R<VehicleRef>("bike_t1a"), copy.vehiclesOwned[1].vehicle);
		Assert.Equal(rules.GetFTBOffer().durableToBeFinished, clone.GetFTBOffer().durableToBeFinished);

		copy.vehiclesOwned[0].partsOwned.Clear();
		copy.durables.Clear();
		clone.AcquireCurrency(CurrencyType.SC, 5, CurrencySource.GAME);
		Assert.Equal(6, rules.GetSelectedVehicle().partsOwned.Count);
		Assert.NotNull(rules.GetFTBOffer());
		Assert.Equal(500, rules.GetSoftCurrencyOwned());
	}

	[Fact]
	public void PlayResumesTheSavedState()
	{
		// Saving, then starting a new Play loaded with only the base reference, brings back the
		// saved nickname and selected bike.
		rules.ChangeNickname("Saved");
		play.Save();
		var again = new Play();
		again.AssignReference(TestHost.Resource("reference.xml"));
		again.StartPlay();
		Assert.Equal("Saved", again.info.GetNickname());
		Assert.Equal("bike_starter", again.info.GetSelectedVehicle().vehicle.id);
	}
}
