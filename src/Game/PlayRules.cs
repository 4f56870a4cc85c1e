/*
 * Applies the game's rules to one player's saved state: currency gains and spends, rewards, the
 * new-game setup, session start, nickname changes, tutorial steps, real-money purchases, shop
 * prices and vehicle purchase and delivery. Every action reads or changes the shared PlayState and
 * reads prices, starting values and item refs from the GameRef loaded from the reference store.
 * Most actions have a matching ...Validation method that only checks inputs and changes nothing,
 * so callers run the check first and then the action. When the profile tracks analytics, currency
 * and reward changes are also reported through the ECO__ calls on Env after the state is updated.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Zenmetor.Localization;

namespace Game
{
    public partial class PlayRules : IPlayInfo
    {
        /// <summary>
        /// The single mutable player state that every action here reads and writes; it stays null
        /// until it is passed in or AssignDefaultPlayState builds it.
        /// </summary>
        PlayState playState;
        IReference reference;
        /// <summary>
        /// Game-wide settings read from the reference by code; it is reloaded whenever the
        /// reference is reassigned.
        /// </summary>
        GameRef gameCfg;
        Profile profile;
        /// <summary>
        /// Per-instance switches that the new-game setup and the tutorial turn on around groups of
        /// calls; Clone does not copy them.
        /// </summary>
        Flags flags;

        /// <summary>
        /// Chains to the full constructor with a null state first, so reference and gameCfg are
        /// already set when AssignDefaultPlayState reads starting values from gameCfg.
        /// </summary>
        public PlayRules(IReference reference, string gameRefCode, Profile profile) : this(reference, null, gameRefCode, profile)
        {
            AssignDefaultPlayState();
        }

        /// <summary>
        /// Stores the given state as is; with a null state, nothing works until AssignPlayState or
        /// AssignDefaultPlayState runs.
        /// </summary>
        public PlayRules(IReference reference, PlayState play, string gameRefCode, Profile profile)
        {
            this.reference = reference;
            this.gameCfg = reference.Get<GameRef>(gameRefCode);
            playState = play;
            this.profile = profile;
        }

        /// <summary>
        /// Only swaps the reference and gameCfg; the current playState is kept unchanged.
        /// </summary>
        public void AssignReference(IReference reference, string gameRefCode)
        {
            this.reference = reference;
            this.gameCfg = reference.Get<GameRef>(gameRefCode);
        }

        public void AssignPlayState(PlayState playState)
        {
            this.playState = playState;
        }

        public PlayState GetPlayState()
        {
            return playState;
        }

        public IReference GetReference()
        {
            return reference;
        }

        public PlayRules Clone()
        {
            // Deep-copies the state by encoding it to JSON in its transferable form and decoding
            // it back, then Deploy links it to the current reference. The clone shares reference
            // and profile with this instance but gets its own PlayState.
            PlayState clonedState = Zenmetor.JSON.JSONCodec.Decode<PlayStateTransferable>(Zenmetor.JSON.JSONCodec.Encode(new PlayStateTransferable(playState))).Deploy(reference);
            return new PlayRules(reference, clonedState, gameCfg.id, profile);
        }

        #region Economy Actions

        public void AcquireCurrency(CurrencyType currency, int ammount, CurrencySource source)
        {
            Debug.LogError("AcquireCurrency");
            // Uses the current UTC time, which decides the season for token grants.
            AcquireCurrency(currency, ammount, source, DateTimeUtcNow());
        }

        /// <summary>
        /// Adds a signed amount to one balance. HC and SC are clamped at zero, so 100 HC plus -150
        /// gives 0, not -50. Tokens go to the token of the season that contains dateAcquired,
        /// starting a new entry if that token has none yet.
        /// </summary>
        public void AcquireCurrency(CurrencyType currency, int ammount, CurrencySource source, DateTime dateAcquired)
        {
            switch (currency)
            {
                case CurrencyType.HC:
                    playState.hardCurrencyOwned = Mathf.Clamp(playState.hardCurrencyOwned + ammount, 0, int.MaxValue);
                    break;
                case CurrencyType.SC:
                    playState.softCurrencyOwned = Mathf.Clamp(playState.softCurrencyOwned + ammount, 0, int.MaxValue);
                    break;
                case CurrencyType.Token:
                    SeasonRef season = GetSeasonByDate(dateAcquired);
                    // With no season on that date nothing is granted and the method returns before
                    // the analytics block, so no event is sent either.
                    if (season == null)
                        return;
                    var token = season.token;
                    if (!playState.tokensOwned.ContainsKey(token))
                    {
                        playState.tokensOwned.Add(token, ammount);
                    }
                    else
                    {
                        playState.tokensOwned[token] += ammount;
                    }

                    break;
            }

            if (profile.trackAnalytics)
            {
                var info = new Analytics.EconomyContext
                {
                    currencyAmount = ammount,
                    currencySource = source,
                    currencyType = currency
                };
                switch (currency)
                {
                    case CurrencyType.HC:
                        Env.kontagent.ECO__HC_ACQUIRED(info);
                        break;
                    case CurrencyType.SC:
                        Env.kontagent.ECO__SC_ACQUIRED(info);
                        break;
                    case CurrencyType.Token:
                        Env.kontagent.ECO__TOKEN_ACQUIRED(info);
                        break;
                    // A currency other than these three changes no balance in the switch above,
                    // but throws here when tracking is on.
                    default:
                        throw new Exception("Unhandled state");
                }
            }
        }

        public void HandlePurchase(CurrencyType currency, int currencyAmmount)
        {
            Debug.LogError("SinkCurrency by mySelf");
            SinkCurrency(currency, currencyAmmount);
        }
        
        void SinkCurrency(CurrencyType currency, int currencyAmmount)
        {
            switch (currency)
            {
                case CurrencyType.HC:
                    // This overload's one shown caller is HandlePurchase, and it sends no
                    // analytics.
                    playState.hardCurrencyOwned = Mathf.Clamp(playState.hardCurrencyOwned - currencyAmmount, 0, int.MaxValue);
                    break;
                case CurrencyType.SC:
                    playState.softCurrencyOwned = Mathf.Clamp(playState.softCurrencyOwned - currencyAmmount, 0, int.MaxValue);
                    break;
            }
        }

        void SinkCurrency(ItemRef item, ItemCategory itemCatgeory, CurrencyType currency, int currencyAmmount)
        {
            Debug.LogError("SinkCurrency");
            SeasonRef currentSeason = GetOngoingSeason();
            // Charges for a single item and pays tokens with the ongoing season's token, or null
            // when no season is running.
            SinkCurrency(item, 1, itemCatgeory, currency, currencyAmmount, currentSeason != null ? currentSeason.token : null);
        }

        /// <summary>
        /// Spends a currency for a purchase and logs the item, count and category. HC and SC are
        /// clamped at zero, so spending 500 SC with 300 owned leaves 0. A token spend only applies
        /// when that token is already in tokensOwned; a null or unknown token leaves balances
        /// unchanged but still reaches analytics.
        /// </summary>
        void SinkCurrency(ItemRef item,int itemAmount, ItemCategory itemCatgeory, CurrencyType currency, int currencyAmmount, TokenRef tokenCurrency)
        {
            switch (currency)
            {
                case CurrencyType.HC:
                    playState.hardCurrencyOwned = Mathf.Clamp(playState.hardCurrencyOwned - currencyAmmount, 0, int.MaxValue);
                    break;
                case CurrencyType.SC:
                    playState.softCurrencyOwned = Mathf.Clamp(playState.softCurrencyOwned - currencyAmmount, 0, int.MaxValue);
                    break;
                case CurrencyType.Token:
                    if(playState.tokensOwned.ContainsKey(tokenCurrency))
                        playState.tokensOwned[tokenCurrency] = Mathf.Clamp(playState.tokensOwned[tokenCurrency] - currencyAmmount, 0, int.MaxValue);
                    break;
            }

            if (profile.trackAnalytics)
            {
                var info = new Analytics.EconomyContext
                {
                    currencyAmount = currencyAmmount,
                    currencyType = currency,
                    item = item,
                    itemCategory = itemCatgeory,
                    itemAmount = itemAmount,
                };
                switch (currency)
                {
                    case CurrencyType.HC:
                        Env.kontagent.ECO__HC_SINK(info);
                        break;
                    case CurrencyType.SC:
                        Env.kontagent.ECO__SC_SINK(info);
                        break;
                    case CurrencyType.Token:
                        Env.kontagent.ECO__TOKEN_SINK(info);
                        break;
                    default:
                        throw new Exception("Unhandled state");
                }
            }
        }

        /// <summary>
        /// Routes one reward by item kind. A currency item grants its own amount times the reward
        /// count, so 3 of a 50-SC item grants 150 SC. A vehicle is installed only if no owned state
        /// already holds that same ref. Anything else goes to the inventory.
        /// </summary>
        void AcquireReward(ItemRef item, ItemCategory itemCategory, int amount, DateTime dateGranted)
        {
            if (item != null)
            {
                if (item is CurrencyItemRef)
                {
                    var currencyItem = item as CurrencyItemRef;
                    AcquireCurrency(currencyItem.currencyType, currencyItem.amount * amount, CurrencySource.GAME, dateGranted);
                }
                else if (item is VehicleRef)
                {
                    // Compares refs by object identity, not by id as GetOwnedVehicleState does.
                    if (!playState.vehiclesOwned.Exists(v => v.vehicle == item))
                    {
                        InstallVehicle(item as VehicleRef);
                    }
                }
                else
                    PutItemsToInventory(item, amount);
            }

            // Runs even when item is null, so a reward with no item is still reported.
            if (profile.trackAnalytics)
            {
                Env.kontagent.ECO__REWARD_RECEIVED(new Analytics.EconomyContext
                {
                    item = item,
                    itemCategory = itemCategory,
                    itemAmount = amount,
                });
            }
        }

        #endregion Economy Actions

        /// <summary>
        /// Builds a fresh new-game state from gameCfg; the steps run in order because later ones
        /// read what earlier ones wrote.
        /// </summary>
        PlayState AssignDefaultPlayState()
        {
            // Set before the vehicle, trick and rating steps below and cleared only after
            // UpdatePVPRaitings, so those steps run with this flag on.
            flags.ignoreXpGrant = true;

            playState = new PlayState();

            playState.hardCurrencyOwned = gameCfg.newGame_HC;
            playState.softCurrencyOwned = gameCfg.newGame_SC;
            playState.level = 1;
            playState.resources = GetResourcesCaps();

            InstallVehicle(gameCfg.newGame_Vehicle);
            // Index 0 is the vehicle InstallVehicle just added, so the install must come first.
            SelectVehicle(playState.vehiclesOwned[0]);

            playState.staticEventGroupsUnLocked.Add(GetEventGroupForTier(1));
            playState.staticEventGroupsUnLocked.Add(GetPVPGauntletGroup());

            // Each starting trick is owned at its first grade only.
            playState.tricksOwned = gameCfg.newGame_Tricks.Select(t => t.grades[0]).ToList();

            // The first starting trick is equipped in slot 1; with no starting tricks nothing is
            // equipped.
            if (playState.tricksOwned.Count > 0)
                EquipTrick(playState.tricksOwned[0].parentTrick, TrickSlot.Slot1);

            // Initial PVP raitings
            playState.pvpRaiting_FreeStyle = 1200;
            playState.pvpRaiting_SpeedAndStyle = 1200;
            playState.pvpRaiting_Motocross = 1200;
            playState.pvpRaiting_StepUp = 1200;

            playState.tutorialState = TutorialState.RACING_RACE_1_EXPLAINING_BASICS;

            UpdatePVPRaitings();

            flags.ignoreXpGrant = false;

            // The first-time offer starts now and ends ftboDurationHours later, so a 48-hour
            // setting ends it two days after the game is created.
            playState.durables.Add(new FTBOffer()
                {
                    durableStarted = DateTimeUtcNow(),
                    durableToBeFinished = DateTimeUtcNow() + new TimeSpan(gameCfg.ftboDurationHours, 0,0),
                    vehicleId = gameCfg.ftboVehicleId,
                    customizationId = gameCfg.ftboCustomizationId
                });

            RenewDailyGaunlet();

            return playState;
        }

        /// <summary>
        /// Resets state that must not survive between sessions: a ranked PVP run ends, with its win
        /// streak set to zero and its rank-point buffs removed.
        /// </summary>
        public void StartSession()
        {
            if (playState.rankedPVPEvent != null)
            {
                playState.rankedPVPWinStreaks = 0;
                playState.durables.RemoveAll(d => d is RankPointsBuff);
                playState.rankedPVPEvent = null;
            }
            
            if (playState.lastEventState != null)
            {
                // A daily-chain event still open from the last session is closed as a loss, with
                // placement counters skipped so the forced loss does not count as a placement.
                if (playState.lastEventState.eventRef != null
                    && playState.lastEventState.eventRef.parentEvtChain.isDaily)
                {
                    FinishEvent(playState.lastEventState.eventRef, new EventSummary()
                    {
                        winLose = WinLose.Lose,
                        skipPlacementCounters = true
                    });
                }
            }
        }

        #region Profile & Nickname Actions

        /// <summary>
        /// Does not check the name; callers run ChangeNicknameValidation first. The free-change
        /// test uses the count before the increment below, so with freeNickChanges at 1 the first
        /// change is free and the second costs changePlayerNickNamePrice HC.
        /// </summary>
        public void ChangeNickname(string nickname)
        {
            playState.nickname = nickname;

            if (!FreeNickChangeIsAvailable())
            {
                // The spend is clamped at zero, so the change still happens when the player has
                // less HC than the price.
                SinkCurrency(null, ItemCategory.nickname, CurrencyType.HC, gameCfg.changePlayerNickNamePrice);
            }
            playState.nicknameChanges++;
        }

        public bool FreeNickChangeIsAvailable()
        {
            return playState.nicknameChanges < gameCfg.freeNickChanges;
        }

        /// <summary>
        /// Wraps ValidateNickname in a result object, putting the rejected name into the error
        /// text.
        /// </summary>
        public PlayRulesValidationResult ChangeNicknameValidation(string nickname)
        {
            var result = new PlayRulesValidationResult();
            if (!ValidateNickname(nickname))
            {
                result.SetError("Nickname is not valid: " + nickname);
            }
            return result;
        }

        public string GetNickname()
        {
            return playState.nickname;
       }


        /// <summary>
        /// Checks length on the raw string, 3 to 17 characters, then treats spaces as underscores,
        /// so only ASCII letters, digits, underscores and spaces pass. For example, "Ace Rider"
        /// becomes "Ace_Rider" and passes; "ab" fails on length.
        /// </summary>
        public bool ValidateNickname(string nickname)
        {
            if (string.IsNullOrEmpty(nickname))
                return false;
            if (nickname.Length < GetMinNicknameLength() || nickname.Length > GetMaxNicknameLength())
                return false;
            nickname = nickname.Replace(' ', '_');

            var regex = new Regex("[^a-zA-Z0-9_]");
            return !regex.IsMatch(nickname);
        }

        public int GetMaxNicknameLength()
        {
            return 17;
        }

        public int GetMinNicknameLength()
        {
            return 3;
        }

        #endregion Profile & Nickname Actions

        #region Tutorial

        /// <summary>
        /// Stores the new step first, then applies its side effects. A resource refill to the caps
        /// and the currency floors from EnsureToturialState run on every call, whatever the step.
        /// </summary>
        public void SaveTutorialState(TutorialState newState)
        {
            playState.tutorialState = newState;

            // auto-complete story & ladder events
            if (newState == TutorialState.SHOP_COMPLETE)
            {
                ReportAchievement(AchievementType.CompleteTutorial, 1f);

                // The previous value is saved and restored so these forced event completions grant
                // no achievements and the caller's setting survives.
                var oldIgnore = flags.ignoreAchievementsGrant;
                flags.ignoreAchievementsGrant = true;
                {
                    StartEvent(reference.Get<StaticEventRef>("t1_story_m1"));
                    // Each event is started before it is finished so FinishEvent has a running
                    // event to close; skipping placement counters keeps these automatic runs out
                    // of placement results.
                    FinishEvent(reference.Get<StaticEventRef>("t1_story_m1"), new EventSummary() {skipPlacementCounters = true});

                    // The first ladder event is only auto-completed for players who already
                    // finished tutorial event m6.
                    if (IsEventComplete(reference.Get<StaticEventRef>("t1_tutorial_m6")))
                    {
                        StartEvent(reference.Get<StaticEventRef>("t1_ladder_m1"));
                        FinishEvent(reference.Get<StaticEventRef>("t1_ladder_m1"), new EventSummary() {skipPlacementCounters = true});
                    }
                }
                flags.ignoreAchievementsGrant = oldIgnore;
            }

            if (newState == TutorialState.RACING_RACE_8_EXPLAINING_STUNTS)
            {
                StartTimedBonus("day1_tb");
            }

            GrantResources(GetResourcesCaps());

            EnsureToturialState(newState);
        }

        public PlayRulesValidationResult SaveTutorialStateValidation(TutorialState newState)
        {
            var result = new PlayRulesValidationResult();
            result.SetNoError();
            return result;
        }

        /// <summary>
        /// Raises soft currency to a minimum for some tutorial steps so the guided purchase can be
        /// afforded; it never lowers it. At SHOP_PURCHASING_BIKE, 400 SC becomes 650 while 800
        /// stays 800.
        /// </summary>
        public void EnsureToturialState(TutorialState state)
        {
            if (state == TutorialState.SHOP_PURCHASING_BIKE && playState.softCurrencyOwned < 650)
            {
                playState.softCurrencyOwned = 650;
            }

            if (state == TutorialState.SHOP_EXPLAINING_UPGRADE_1 && playState.softCurrencyOwned < 550)
            {
                playState.softCurrencyOwned = 550;
            }

            // The trick step only tops up when trick t1t2 is not equipped; that trick is looked up
            // through Env.play's reference, not this instance's.
            if (state == TutorialState.SHOP_EXPLAIN_TRICKS && playState.softCurrencyOwned < 550 && !GetEquippedTricks().Contains(Env.play.reference.Get<TrickRef>("t1t2")))
            {
                playState.softCurrencyOwned = 550;
            }
        }

        public TutorialState GetTutorialState()
        {
            return playState.tutorialState;
        }

        public bool IsTutorialComplete()
        {
            return playState.tutorialState == TutorialState.SHOP_COMPLETE;
        }
        #endregion

        #region PVP Tutorial

        /// <summary>
        /// GRANT_SPECIAL_BOOST always adds the special mystery box when it exists, while
        /// BOOST_MESSAGE adds it only if none is in the inventory, so a player who reaches the
        /// message step without a box still gets one. The new step is stored after these grants.
        /// </summary>
        public void SavePvpTutorialState(PvpTutorialState newState)
        {
            const string specialMBoxCode = "mb_pvp_tut";

            if (newState == PvpTutorialState.GRANT_SPECIAL_BOOST)
            {
                var mboxRef = reference.Get<MysteryBoxRef>(specialMBoxCode);
                if (mboxRef != null)
                {
                    PutItemToInventory(mboxRef);
                }
                else
                {
                    Debug.LogError("Can't find special mistery box");
                }
            }
            else if (newState == PvpTutorialState.BOOST_MESSAGE)
            {
                var mboxRef = reference.Get<MysteryBoxRef>(specialMBoxCode);
                if (!IsItemInInventory(mboxRef))
                {
                    PutItemToInventory(mboxRef);
                }
            }

            playState.pvpTutorialState = newState;
        }

        public bool IsPvpTutorialComplete()
        {
            return playState.pvpTutorialState == PvpTutorialState.COMPLETE;
        }

        public PlayRulesValidationResult SavePvpTutorialStateValidation(PvpTutorialState newState)
        {
            var result = new PlayRulesValidationResult();
            result.SetNoError();
            return result;
        }
        #endregion

        #region VGP

        /// <summary>
        /// Records the real-money spend, delivers what the IAP grants, then replaces any IAP buff
        /// with a new one, so its race count starts again at pvpIAPBuffRacesCount.
        /// </summary>
        public void PurchaseIAP(IAPRef iap)
        {
            playState.iapsPurchased++;
            playState.realMoneySpent += iap.defaultPrice;

            switch(iap.gain_itemType)
            {
                case VGPItemType.None:
                    // Only one currency is granted: HC when gain_HC is positive, otherwise SC. An
                    // IAP with gain_HC 0 and gain_SC 5000 grants 5000 SC, but both purchase totals
                    // below are still increased by their full gains.
                    CurrencyType currencyType = iap.gain_HC > 0 ? CurrencyType.HC : CurrencyType.SC;
                    AcquireCurrency(currencyType, (currencyType == CurrencyType.HC) ? iap.gain_HC : iap.gain_SC, CurrencySource.IAP);

                    playState.totalHCPurchased += iap.gain_HC;
                    playState.totalSCPurchased += iap.gain_SC;
                    // Only an HC purchase can trigger the first-time offer.
                    if (currencyType == CurrencyType.HC)
                    {
                        CheckAndGrantFTBOffer();
                    }
                    break;
                case VGPItemType.Bike:
                    VehicleRef bikeRef = reference.Get<VehicleRef>(iap.gain_itemId);
                    InstallVehicle(bikeRef);
                    HandleBikePurchased(bikeRef);
                    break;
                case VGPItemType.MBox:
                    MysteryBoxRef mboxRef = reference.Get<MysteryBoxRef>(iap.gain_itemId);
                    PutItemToInventory(mboxRef);
                    break;
            }

            playState.durables.RemoveAll(i => i is IAPPurchaseBuff);
            playState.durables.Add(new IAPPurchaseBuff()
                {
                    countToBeFinished = gameCfg.pvpIAPBuffRacesCount
                });
        }

        public PlayRulesValidationResult PurchaseIAPValidation(IAPRef iap)
        {
            var result = new PlayRulesValidationResult();
            if (ValidateParam(iap, "iap", result).result)
            {
            }
            return result;
        }

        /// <summary>
        /// Grants the first-time offer once, when one is active. It installs the offer vehicle if
        /// missing, then installs and equips the offer customization, queues a notification and
        /// removes the offer so a later HC purchase does not grant it again.
        /// </summary>
        void CheckAndGrantFTBOffer()
        {
            FTBOffer ftbOffer = GetFTBOffer();
            if (ftbOffer == null)
                return;

            VehicleState ftboVehicleState = GetOwnedVehicleState(gameCfg.ftboVehicle);

            if (ftboVehicleState == null)
            {
                InstallVehicle(gameCfg.ftboVehicle);
                // Looked up again because the state used below must be the one InstallVehicle just
                // added.
                ftboVehicleState = GetOwnedVehicleState(gameCfg.ftboVehicle);

                HandleBikePurchased(gameCfg.ftboVehicle);
            }

            if (!IsCustomizationOwnedByPlayer(ftboVehicleState, gameCfg.ftboCustomization))
            {
                InstallCustomization(ftboVehicleState, gameCfg.ftboCustomization);
                
                ftboVehicleState.gearEquipped = gameCfg.ftboCustomization;
            }

            playState.pendingNotifications.Add(new FTBOfferNotification()
                {
                    vehicleId = gameCfg.ftboVehicleId,
                    customizationId = gameCfg.ftboCustomizationId
                });

            playState.durables.Remove(ftbOffer);
        }

        #endregion VGP

        #region Shop : currency / prices

        /// <summary>
        /// Speed-up cost is HC only, so in practice only NotEnoughHC or Solvent comes back.
        /// </summary>
        public Solvency CanPurchaseItemForcedDelivery(PricedRef item)
        {
            //check if enough HC
            var price = GetPurchaseItemForcedDevlieryCost(item);
            var balance = GetCurrencyOwned() - price;
            if (balance.SC < 0)
                return Solvency.NotEnoughSC;
            if (balance.HC < 0)
                return Solvency.NotEnoughHC;

            return Solvency.Solvent;
        }

        /// <summary>
        /// Subtracts the price from the current balances; SC is tested first, so when both fall
        /// short the result is NotEnoughSC. Owning 300 SC against a 500 SC price gives -200 and
        /// NotEnoughSC.
        /// </summary>
        public Solvency CanPurchaseItem(PricedRef item, Purchase purchase)
        {
            //check if enough HC|SC
            var price = GetPurchaseItemCost(item, purchase);
            var balance = GetCurrencyOwned() - price;
            if (balance.SC < 0)
                return Solvency.NotEnoughSC;
            if (balance.HC < 0)
                return Solvency.NotEnoughHC;

            return Solvency.Solvent;
        }

        /// <summary>
        /// Offer prices apply only to ItemRef items currently sold as an offer; other priced refs
        /// always use list prices. FreeByRPLimit costs nothing, and any other purchase kind throws.
        /// </summary>
        public Paycount GetPurchaseItemCost(PricedRef item, Purchase purchase)
        {
            bool isSale = false;
            if (item is ItemRef)
                isSale = IsItemSoldAsOffer(item as ItemRef);

            switch (purchase)
            {
                case Purchase.InstantByHC:
                    return new Paycount { HC = isSale ? item.offerprice_HC:  item.price_HC };
                case Purchase.DurableBySC:
                    return new Paycount { SC = isSale ? item.offerprice_SC : item.price_SC };
                case Purchase.FreeByRPLimit:
                    return default(Paycount);
                default:
                    throw new Exception("unhandled enum state");
            }
        }

        public Paycount GetPurchaseItemForcedDevlieryCost(PricedRef item)
        {
            return new Paycount { HC = item.deliveryPrice_HC };
        }

        public Paycount GetCurrencyOwned()
        {
            return new Paycount { SC = GetSoftCurrencyOwned(), HC = GetHardCurrencyOwned () };
        }

        public int GetHardCurrencyOwned()
        {
            return playState.hardCurrencyOwned;
        }

        public int GetSoftCurrencyOwned()
        {
            return playState.softCurrencyOwned;
        }

        /// <summary>
        /// No spend means NonPayer and a spend strictly above iapWhaleFactor means Whale; with a
        /// factor of 100, a spend of exactly 100 is still Payer.
        /// </summary>
        private PayerType GetPayerType()
        {
            if (playState.realMoneySpent == 0)
                return PayerType.NonPayer;
            if (playState.realMoneySpent > gameCfg.iapWhaleFactor)
                return PayerType.Whale;
            return PayerType.Payer;
        }

        /// <summary>
        /// Keeps validated IAPs that grant any SC and are visible for the player's payer type, then
        /// sorts them by that type's order field. An IAP that grants both currencies also appears
        /// in GetHardIAPs.
        /// </summary>
        public List<IAPRef> GetSoftIAPs()
        {
            PayerType payerType = GetPayerType();

            List<IAPRef> iaps = reference.GetAll<IAPRef>().Where(i => 
            {
                if (i.gain_SC != 0 && i.validated)
                {
                    switch (payerType)
                    {
                        case PayerType.NonPayer: 
                        default:
                            return i.isVisible;
                        case PayerType.Payer: 
                            return i.isVisibleForPayers;
                        case PayerType.Whale: 
                            return i.isVisibleForWhales;
                    }
                }
                return false;
            }).ToList();

            // List.Sort is not stable, so IAPs with equal order values can come back in any order.
            iaps.Sort((IAPRef a, IAPRef b) => 
            {
                switch (payerType)
                {
                    case PayerType.NonPayer:
                    default:
                        return a.order.CompareTo(b.order);
                    case PayerType.Payer: 
                        return a.orderForPayers.CompareTo(b.orderForPayers);
                    case PayerType.Whale: 
                        return a.orderForWhales.CompareTo(b.orderForWhales);
                }
            });
            
            return iaps;
        }

        /// <summary>
        /// Same as GetSoftIAPs, filtered on gain_HC.
        /// </summary>
        public List<IAPRef> GetHardIAPs()
        {
            PayerType payerType = GetPayerType();

            List<IAPRef> iaps = reference.GetAll<IAPRef>().Where(i => 
            {
                if (i.gain_HC != 0 && i.validated)
                {
                    switch (payerType)
                    {
                        case PayerType.NonPayer: 
                        default:
                            return i.isVisible;
                        case PayerType.Payer: 
                            return i.isVisibleForPayers;
                        case PayerType.Whale: 
                            return i.isVisibleForWhales;
                    }
                }
                return false;
            }).ToList();

            iaps.Sort((IAPRef a, IAPRef b) => 
            {
                switch (payerType)
                {
                    case PayerType.NonPayer:
                    default:
                        return a.order.CompareTo(b.order);
                    case PayerType.Payer: 
                        return a.orderForPayers.CompareTo(b.orderForPayers);
                    case PayerType.Whale: 
                        return a.orderForWhales.CompareTo(b.orderForWhales);
                }
            });
            
            return iaps;
        }

        public FTBOffer GetFTBOffer()
        {
            // The first ongoing first-time offer, or null when none is running.
            return GetOngoingDurables<FTBOffer>().FirstOrDefault();
        }

        public PatchState GetSaleStateForGroup(PatchGroup group)
        {
            return reference.GetPatchStateForGroup(group.ToString());
        }

        public PatchState GetSaleStateForItem(PricedRef item)
        {
            return reference.GetPatchStateForEntity(item, "isOnSale");
        }

        /// <summary>
        /// A bike IAP is only purchasable while the player does not own that bike; unknown item
        /// types are refused.
        /// </summary>
        public bool CanPurchaseVGP(IAPRef iap)
        {
            switch(iap.gain_itemType)
            {
                case VGPItemType.None:
                    {
                        return true;
                    }
                case VGPItemType.Bike:
                    {
                        return GetOwnedVehicleState(reference.Get<VehicleRef>(iap.gain_itemId)) == null;
                    }
                case VGPItemType.MBox:
                    {
                        return true;
                    }
            }
            return false;
        }

        #endregion Shop : currency / prices

        #region Shop : Vehicles

        public VehicleState GetSelectedVehicle()
        {
            return GetOwnedVehicleState(playState.vehicleSelected);
        }

        public List<VehicleState> GetVehiclesOwned()
        {
            return playState.vehiclesOwned;
        }

        public List<VehicleRef> GetAllVehiclesInStore()
        {
            // Every vehicle ref except those whose purchase state is Invisible.
            return reference.GetAll<VehicleRef>().FindAll(i => GetVehiclePurchaseState(i) != PurchaseState.Invisible);
        }

        public List<VehicleRef> GetAllVehiclesForTier(int tier)
        {
            return GetAllVehiclesInStore().Where(i => i.tier == tier).ToList();
        }

        public List<VehiclePartRef> GetVehicleUpgradeChain(VehicleRef vehicle, VehiclePart category)
        {
            // The dictionary indexer throws KeyNotFoundException for a category the vehicle has no
            // chain for.
            return vehicle.upgradeChainsByCategory[category];
        }

        /// <summary>
        /// Matches by vehicle id and returns the first match, or null when the vehicle is not
        /// owned.
        /// </summary>
        public VehicleState GetOwnedVehicleState(VehicleRef vehicle)
        {
            return playState.vehiclesOwned.Find(i => i.vehicle.id == vehicle.id);
        }

        /// <summary>
        /// Charges first, then delivers. HC purchases install at once; SC purchases start a timed
        /// delivery unless the vehicle's delivery time is zero. A purchase made at the offer price
        /// closes the related one-time offer afterwards.
        /// </summary>
        public void PurchaseVehicle(VehicleRef vehicle, Purchase purchase)
        {
            bool isSale = IsItemSoldAsOffer(vehicle);
            switch(purchase)
            {
                case Purchase.InstantByHC:
                    SinkCurrency(vehicle, ItemCategory.vehicle, CurrencyType.HC, isSale ? vehicle.offerprice_HC : vehicle.price_HC);
                    InstallVehicle(vehicle);
                    HandleBikePurchased(vehicle);
                    break;
                case Purchase.DurableBySC:
                    SinkCurrency(vehicle, ItemCategory.vehicle, CurrencyType.SC, isSale ? vehicle.offerprice_SC : vehicle.price_SC);
                    if(vehicle.deliveryTime_Mins != 0)
                    {
                        StartVehicleDelivering(vehicle);
                    }
                    else
                    {
                        InstallVehicle(vehicle);
                        HandleBikePurchased(vehicle);
                    }
                    break;
                case Purchase.FreeByRPLimit:
                default:
                    throw new Exception("unhandled enum state");
            }
            if(isSale)
            {
                CloseOneTimeOffer(GetRelatedActiveOffer(vehicle));
            }
        }

        public PlayRulesValidationResult PurchaseVehicleValidation(VehicleRef vehicle, Purchase purchase)
        {
            var result = new PlayRulesValidationResult();
            if (ValidateParam(vehicle, "vehicle", result).result) 
                if(ValidatePurchase(purchase, vehicle, result).result)
                    if (ValidateVehicle(vehicle, ValidationCase.Purchase, result).result)
                    {
                    }
            return result;
        }

        /// <summary>
        /// Stores the vehicle id with a finish time deliveryTime_Mins from now; 90 minutes gives a
        /// 1 h 30 min delivery.
        /// </summary>
        public void StartVehicleDelivering(VehicleRef vehicle)
        {
            playState.durables.Add(new VehicleDelivery()
            {
                durableStarted = DateTimeUtcNow(),
                durableToBeFinished = DateTimeUtcNow() + new TimeSpan(0, vehicle.deliveryTime_Mins, 0),
                vehicle = vehicle.id
            });
        }

        /// <summary>
        /// Completes a delivery that ran its course: installs the vehicle, runs the purchase
        /// bookkeeping and queues a delivery notification. It does not remove the delivery durable
        /// itself.
        /// </summary>
        public void HandleVehicleDelivering(VehicleDelivery vehicleDelivery)
        {
            VehicleRef vehicle = vehicleDelivery.Vehicle(reference);
            InstallVehicle(vehicle);
            HandleBikePurchased(vehicle);
            playState.pendingNotifications.Add(new VehicleDeliveryNotification { deliveredVehicle = vehicleDelivery.vehicle });
        }

        /// <summary>
        /// Ends a delivery early for the vehicle's HC delivery price, logged as a speed-up. It
        /// removes the durable before installing so the same delivery cannot also complete later,
        /// and it queues no notification.
        /// </summary>
        public void ForceVehicleDelivering(VehicleDelivery vehicleDelivery)
        {
            VehicleRef vehicle = vehicleDelivery.Vehicle(reference);
            SinkCurrency(vehicle, ItemCategory.speedup, CurrencyType.HC, vehicle.deliveryPrice_HC);

            playState.durables.Remove(vehicleDelivery);
            InstallVehicle(vehicle);
            HandleBikePurchased(vehicle);
        }

        public PlayRulesValidationResult ForceVehicleDeliveringValidation(VehicleDelivery vehicleDelivery)
        {
            var result = new PlayRulesValidationResult();
            if (ValidateParam(vehicleDelivery, "vehicleDelivery", result).result)
            {
                VehicleRef vehicle = reference.Find<VehicleRef>(vehicleDelivery.vehicle);
                if (ValidateRef(vehicle, "VehicleRef", vehicleDelivery.vehicle, result).result)
                    if (ValidateVehicle(vehicle, ValidationCase.Delivery, result).result)
                        if (ValidateForce(vehicle, result).result)
                        {
                        }
            }
            return result;
        }

        /// <summary>
        /// Drops the starting bike once another is bought. If it was selected, the replacement is
        /// selected before removal so the selection never points at a removed bike. It matches by
        /// ref identity.
        /// </summary>
        void RemoveDefaultBikeIfPresent(VehicleState selectionReplacement)
        {
            VehicleState defaultBike = playState.vehiclesOwned.Find(v => v.vehicle == gameCfg.newGame_Vehicle);
            if (defaultBike != null)
            {
                if (GetSelectedVehicle() == defaultBike)
                {
                    SelectVehicle(selectionReplacement);
                }

                playState.vehiclesOwned.Remove(defaultBike);
            }
        }

        /// <summary>
        /// Must run after InstallVehicle, because the new vehicle's state becomes the replacement
        /// selection. Achievements get the count of owned bikes in the vehicle's tier and the
        /// number of tiers 1 to 5 with at least one bike, so owning bikes in tiers 1 and 3 reports
        /// 2.
        /// </summary>
        void HandleBikePurchased(VehicleRef vehicle)
        {
            ReportAchievement(AchievementType.PurchaseBike, 1f);

            RemoveDefaultBikeIfPresent(GetOwnedVehicleState(vehicle));

            int numBikesBoughtInTier = playState.vehiclesOwned.Count(v => v.vehicle.tier == vehicle.tier);
            ReportAchievementWithParam(AchievementType.PurchaseAllBikesInTier, vehicle.tier.ToString(), numBikesBoughtInTier);

            int tiersWithBikeOwned = 0;
            for (int tier = 1; tier <= 5; tier++)
            {
                VehicleState v = playState.vehiclesOwned.Find(v1 => v1.vehicle.tier == tier);
                if (v != null)
                    ++tiersWithBikeOwned;
            }
            ReportAchievement(AchievementType.PurchaseEachTierBike, tiersWithBikeOwned);
        }

        /// <summary>
        /// Adds a new default state without checking for an existing one, so callers that must
        /// avoid duplicates check ownership first. Equipped parts are also marked owned, a kit is
        /// installed if needed and equipped, and the vehicle's grantXp is awarded.
        /// </summary>
        public void InstallVehicle(VehicleRef vehicle)
        {
            VehicleState vehicleState = GetDefaultVehicleState(vehicle);
            LangUtils.AddCollection(vehicleState.partsOwned, vehicleState.partsEquipped);
            playState.vehiclesOwned.Add(vehicleState);

            //Deliver vehicle with kit as default
            if (vehicle.kit != null)
            {
                if (!IsCustomizationOwnedByPlayer(vehicleState, vehicle.kit))
                {
                    InstallCustomization(vehicleState, vehicle.kit);
                }
                vehicleState.gearEquipped = vehicle.kit;
            }

            GrantXP(vehicle.grantXp);
        }


        #endregion
    }
}
