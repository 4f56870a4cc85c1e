/*
 * Game rules over the player's saved state: finding seasons and one-time offers by time, moving
 * items through the inventory and onto the bike, granting XP, resources and achievements, settling
 * finished events, and checking purchases and event starts. Most methods read or change the shared
 * playState, look records up in reference and take tuning numbers from gameCfg. Every time-bound
 * check here goes through DateTimeUtcNow, so it follows Env.playTime whenever that is set. Each
 * validation helper takes a PlayRulesValidationResult, calls SetError on it when its check fails,
 * and returns that same object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Game
{
    public partial class PlayRules : IPlayInfo
    {
        #region Clock, seasons and offers

        /// <summary>
        /// The play-time clock (the server's time once it is known).
        /// </summary>
        public DateTime DateTimeUtcNow()
        {
            // Falls back to the machine's UTC clock while Env.playTime is not set.
            return Env.playTime != null ? Env.playTime.UtcNow : DateTime.UtcNow;
        }

        public List<T> GetOngoingDurables<T>() where T : Durable
        {
            // Filters by type only, with no end-time check, so expired durables come back too;
            // callers such as GetOngoingVehicleBuffs compare durableToBeFinished with the clock
            // themselves.
            return playState.durables.OfType<T>().ToList();
        }

        public SeasonRef GetSeasonByDate(DateTime date)
        {
            // Start is inclusive and end exclusive, so at the exact end instant the season no
            // longer matches; if seasons overlap, the first one in reference order wins, and null
            // comes back when none covers the date.
            return reference.GetAll<SeasonRef>().FirstOrDefault(s => s.start <= date && date < s.end);
        }

        public SeasonRef GetOngoingSeason()
        {
            return GetSeasonByDate(DateTimeUtcNow());
        }

        public SeasonPrizeRef GetOngoingSeasonMainPrize()
        {
            SeasonRef season = GetOngoingSeason();
            // Null when no season is running now.
            return season != null ? season.mainPrize : null;
        }

        public bool ItemIsMainPrizeOfAnySeason(ItemRef item)
        {
            // Checks every season in the reference, past and future, not only the ongoing one.
            return reference.GetAll<SeasonRef>().Exists(s => s.mainPrize != null && s.mainPrize.item == item);
        }

        public OneTimeOfferRef GetRelatedActiveOffer(ItemRef item)
        {
            var now = DateTimeUtcNow();
            // An offer counts only inside its [start, end) window and only until CloseOneTimeOffer
            // has put it in offersClosed; the first such offer for the item is returned.
            return reference.GetAll<OneTimeOfferRef>().FirstOrDefault(o => o.item == item && o.start <= now && now < o.end && !playState.offersClosed.Contains(o));
        }

        public bool IsItemSoldAsOffer(ItemRef item)
        {
            return GetRelatedActiveOffer(item) != null;
        }

        public void CloseOneTimeOffer(OneTimeOfferRef offer)
        {
            // A null offer is ignored, and an offer already closed is not added twice.
            if (offer != null && !playState.offersClosed.Contains(offer))
            {
                playState.offersClosed.Add(offer);
            }
        }

        #endregion

        #region Inventory, customization, tricks, progress

        public List<ItemRef> GetInventory()
        {
            // Hands out the live list itself, so a caller that adds or removes entries changes the
            // play state.
            return playState.inventory;
        }

        public void PutItemsToInventory(ItemRef item, int amount)
        {
            // Each unit is a separate entry, so an amount of 3 adds the same item three times;
            // zero or a negative amount adds nothing.
            for (int i = 0; i < amount; i++)
            {
                playState.inventory.Add(item);
            }
        }

        public void PutItemToInventory(ItemRef item)
        {
            playState.inventory.Add(item);
        }

        public bool IsItemInInventory(ItemRef item)
        {
            return playState.inventory.Contains(item);
        }

        /// <summary>
        /// Takes the box out of the inventory and grants one of its items as a reward; gives that
        /// item.
        /// </summary>
        public ItemRef OpenMysteryBox(MysteryBoxRef box)
        {
            // Remove drops only the first matching entry, so of two identical boxes one stays in
            // the inventory.
            playState.inventory.Remove(box);
            // Unity's integer Range excludes its upper bound, giving an index from 0 to Count - 1;
            // an item listed twice in the box has twice the chance.
            ItemRef item = box.items[UnityEngine.Random.Range(0, box.items.Count)];
            // A VehicleRef is granted as a vehicle and anything else as an upgrade, one unit,
            // stamped with the play-time clock.
            AcquireReward(item, item is VehicleRef ? ItemCategory.vehicle : ItemCategory.upgrade, 1, DateTimeUtcNow());
            return item;
        }

        /// <summary>
        /// Moves a bike boost from the inventory onto the selected bike.
        /// </summary>
        public void EquipBikeBoost(VehicleSocketItemRef boost)
        {
            // Only one copy leaves the inventory; a boost already on the selected bike is
            // overwritten rather than put back.
            playState.inventory.Remove(boost);
            GetSelectedVehicle().boostEquipped = boost;
        }

        public bool IsCustomizationOwnedByPlayer(VehicleState vehicle, CustomizationRef customization)
        {
            return vehicle.customizationsOwned.Contains(customization);
        }

        public void InstallCustomization(VehicleState vehicle, CustomizationRef customization)
        {
            vehicle.customizationsOwned.Add(customization);
        }

        public bool IsKitEqipped(VehicleState vehicle)
        {
            // Kits and decals are separate subclasses of CustomizationRef, so at most one of these
            // two checks is true for the same gear.
            return vehicle.gearEquipped is CustomizationKitRef;
        }

        public bool IsDecalEqipped(VehicleState vehicle)
        {
            return vehicle.gearEquipped is CustomizationDecalRef;
        }

        /// <summary>
        /// The rider wears the kit's gear.
        /// </summary>
        public void EquipGearKit(VehicleState vehicle, CustomizationKitRef kit)
        {
            // Clearing first makes the kit replace what the rider wore instead of adding to it; a
            // kit whose gear list is null leaves the rider with no gear.
            playState.gearEquipped.Clear();
            if (kit.gear != null)
            {
                playState.gearEquipped.AddRange(kit.gear);
            }
        }

        public void EquipTrick(TrickRef trick, TrickSlot slot)
        {
            // A slot holds one trick, so equipping into an occupied slot replaces the trick there.
            playState.tricksEquipped[slot] = trick;
        }

        public List<TrickRef> GetEquippedTricks()
        {
            return playState.tricksEquipped.Values.ToList();
        }

        /// <summary>
        /// The highest tier among the unlocked event groups.
        /// </summary>
        public int GetCurrentTier()
        {
            // DefaultIfEmpty makes the answer tier 1 when no group is unlocked; with tiers 1 and 3
            // unlocked it is 3.
            return playState.staticEventGroupsUnLocked.Select(g => g.tier).DefaultIfEmpty(1).Max();
        }

        /// <summary>
        /// Keeps the mean of the four PVP ratings.
        /// </summary>
        public void UpdatePVPRaitings()
        {
            // Call this after changing any of the four per-mode ratings, or pvpRaiting keeps the
            // old mean.
            playState.pvpRaiting = (playState.pvpRaiting_FreeStyle + playState.pvpRaiting_SpeedAndStyle
                + playState.pvpRaiting_Motocross + playState.pvpRaiting_StepUp) / 4;
        }

        /// <summary>
        /// XP adds up into levels: each entry of levelXp is the total needed for the next level.
        /// </summary>
        public void GrantXP(int xp)
        {
            // While XP grants are suppressed, neither xp nor level changes.
            if (flags.ignoreXpGrant)
                return;
            playState.xp += xp;
            // levelXp[level - 1] is the total XP that leaves the current level, and the loop may
            // climb several levels at once. Example: levelXp {100, 250}, level 1 with 90 XP, grant
            // 200: xp 290 passes 100 (level 2) and 250 (level 3), then level - 1 equals the list's
            // count and the loop stops at the top level. A negative grant lowers xp but never the
            // level.
            while (playState.level - 1 < gameCfg.levelXp.Count && playState.xp >= gameCfg.levelXp[playState.level - 1])
            {
                playState.level++;
            }
        }

        /// <summary>
        /// Progress only rises; nothing is recorded while achievements are suppressed.
        /// </summary>
        public void ReportAchievement(AchievementType type, float value)
        {
            RecordAchievement(type.ToString(), value);
        }

        public void ReportAchievementWithParam(AchievementType type, string param, int value)
        {
            // The key joins the type name, a colon and param, so each param keeps its own progress
            // under the same type.
            RecordAchievement(type + ":" + param, value);
        }

        private void RecordAchievement(string key, float value)
        {
            if (flags.ignoreAchievementsGrant)
                return;
            float progress;
            // A missing key leaves progress at 0, so a first report of a negative value stores 0.
            playState.achievements.TryGetValue(key, out progress);
            playState.achievements[key] = Math.Max(progress, value);
        }

        #endregion

        #region Resources, bonuses and events

        public EventResources GetResourcesCaps()
        {
            // Built fresh from gameCfg on each call.
            return new EventResources { fuel = gameCfg.fuelCap, energy = gameCfg.energyCap };
        }

        public EventResources GetResourcesRequiredToStartEvent(StaticEventRef evt)
        {
            return new EventResources { fuel = evt.cost_fuel, energy = evt.cost_energy };
        }

        /// <summary>
        /// Adds resources, up to the caps.
        /// </summary>
        public void GrantResources(EventResources resources)
        {
            var caps = GetResourcesCaps();
            // Both grows and shrinks are clamped to [0, cap]. Example: fuel 8, cap 10, grant 5
            // gives 10; a stock already above the cap is pulled down to it even by a zero grant.
            playState.resources.fuel = Mathf.Clamp(playState.resources.fuel + resources.fuel, 0, caps.fuel);
            playState.resources.energy = Mathf.Clamp(playState.resources.energy + resources.energy, 0, caps.energy);
        }

        public void ConsumeResources(EventResources resources)
        {
            // Only a floor of 0 applies here: fuel 3 with a cost of 5 leaves 0 and reports
            // nothing, so any check for enough resources has to happen before this call.
            playState.resources.fuel = Mathf.Clamp(playState.resources.fuel - resources.fuel, 0, int.MaxValue);
            playState.resources.energy = Mathf.Clamp(playState.resources.energy - resources.energy, 0, int.MaxValue);
        }

        /// <summary>
        /// Starts the timed bonus: a vehicle buff for the time its record gives.
        /// </summary>
        public void StartTimedBonus(string timedBonusId)
        {
            // An unknown id logs an error and starts nothing.
            TimedBonusRef bonus = reference.Get<TimedBonusRef>(timedBonusId);
            if (bonus == null)
            {
                Debug.LogError("Can't find timed bonus " + timedBonusId);
                return;
            }
            var now = DateTimeUtcNow();
            // Each call adds its own durable, so starting the same bonus twice gives two
            // overlapping entries.
            playState.durables.Add(new TimedBonus
            {
                durableStarted = now,
                durableToBeFinished = now + new TimeSpan(0, bonus.durationMins, 0),
                bonus = timedBonusId
            });
        }

        public IEnumerable<TimedBonusRef> GetOngoingVehicleBuffs(VehicleState vehicle, StatsContext context)
        {
            var now = DateTimeUtcNow();
            // Expired bonuses and bonuses whose record is not found are dropped; ToList evaluates
            // the query now, so the result does not change as the clock moves on.
            return GetOngoingDurables<TimedBonus>()
                .Where(d => d.durableToBeFinished > now)
                .Select(d => reference.Get<TimedBonusRef>(d.bonus))
                .Where(b => b != null && b.context == context)
                .ToList();
        }

        /// <summary>
        /// A new gauntlet: no daily completed and no cooldown.
        /// </summary>
        public void RenewDailyGaunlet()
        {
            playState.dailyRacesCompleted = 0;
            // Removes every cooldown entry, not only the newest.
            playState.durables.RemoveAll(d => d is DailyEventCooldown);
        }

        /// <summary>
        /// The SC bonus fraction of the next daily win.
        /// </summary>
        public float GetDailyGaunletBonus()
        {
            var bonuses = gameCfg.dailyGauntletBonuses;
            int index = playState.dailyRacesCompleted;
            // A null list or a count past its end gives 0. Example: bonuses {0.1, 0.2} with 2
            // dailies completed gives 0.
            return bonuses != null && index < bonuses.Count ? bonuses[index] : 0f;
        }

        /// <summary>
        /// Settles an event: pays its reward, records a win in the chain run (made on the chain's
        /// first finish) or the daily count, unlocks the next tier once a tier's chains are done,
        /// and counts the placement unless the summary skips it.
        /// </summary>
        public void FinishEvent(StaticEventRef evt, EventSummary summary)
        {
            // The chain link must be in place, since the code below reads isDaily from it.
            StaticEventChainRef evtChain = evt.parentEvtChain;
            bool win = summary.winLose == WinLose.Win;

            // The reward is worked out before the win is recorded, so a first win is not paid as a replay.
            EventReward reward = GetEventReward(evt, summary.winLose);
            // SC is credited even when the reward is 0, while HC is only credited when positive.
            AcquireCurrency(CurrencyType.SC, reward.SC, CurrencySource.GAME);
            if (reward.HC > 0)
            {
                AcquireCurrency(CurrencyType.HC, reward.HC, CurrencySource.GAME);
            }
            // XP follows GrantXP's rules, including its suppression flag.
            GrantXP(reward.XP);

            if (evtChain.isDaily)
            {
                // Dailies count in order: only a win of the next daily moves the count on.
                if (win && GetDailyEventIndex(evt) == playState.dailyRacesCompleted)
                {
                    // Example: with 2 dailies completed, a win of the daily at index 2 raises the
                    // count to 3, while winning the one at index 1 again pays the reward but
                    // leaves the count at 2.
                    playState.dailyRacesCompleted++;
                    if (IsEventChainComplete(evtChain))
                    {
                        var now = DateTimeUtcNow();
                        // RenewDailyGaunlet removes this cooldown again.
                        playState.durables.Add(new DailyEventCooldown { durableStarted = now, durableToBeFinished = now + new TimeSpan(gameCfg.dailyCooldownHours, 0, 0) });
                    }
                }
            }
            else
            {
                // The run record is made on the first finish even if it is a loss.
                StaticEventChainState evtChainState = GetEventChainRun(evtChain);
                if (evtChainState == null)
                {
                    evtChainState = new StaticEventChainState { eventChain = evtChain };
                    playState.staticEventChainsRunned.Add(evtChainState);
                }
                // Winning an event already in eventsCompleted adds nothing, and the tier check
                // only runs after a new win.
                if (win && !evtChainState.eventsCompleted.Contains(evt))
                {
                    evtChainState.eventsCompleted.Add(evt);
                    UnlockNextTierIfDone(evtChain);
                }
            }

            if (!summary.skipPlacementCounters)
            {
                int count;
                // A missing counter reads as 0, so the first win stores 1.
                playState.placementCounters.TryGetValue(summary.winLose, out count);
                playState.placementCounters[summary.winLose] = count + 1;
            }
            if (win)
            {
                int wins;
                // Read after the counter update, so with skipPlacementCounters set the reported
                // count leaves this win out; ReportAchievement keeps the highest value anyway.
                playState.placementCounters.TryGetValue(WinLose.Win, out wins);
                ReportAchievement(AchievementType.WinEvents, wins);
            }

            // The last-event pointer is cleared only when it points at this event.
            if (playState.lastEventState != null && playState.lastEventState.eventRef == evt)
            {
                playState.lastEventState.eventRef = null;
            }
        }

        private void UnlockNextTierIfDone(StaticEventChainRef evtChain)
        {
            // The first group whose chain list contains this chain decides the tier.
            StaticEventGroupRef group = reference.GetAll<StaticEventGroupRef>().FirstOrDefault(g => g.chains.Contains(evtChain));
            if (group == null || GetEventGroupProgress(group) < 1f)
                return;
            // Nothing happens when no group exists for the next tier, and an already unlocked
            // group is not added twice.
            StaticEventGroupRef next = GetEventGroupForTier(group.tier + 1);
            if (next != null && !playState.staticEventGroupsUnLocked.Contains(next))
            {
                playState.staticEventGroupsUnLocked.Add(next);
            }
        }

        #endregion

        #region Validation

        PlayRulesValidationResult ValidateParam(object param, string paramName, PlayRulesValidationResult result)
        {
            // Sets an error only for null; the result is returned either way.
            if (param == null)
                result.SetError(paramName + " is null");
            return result;
        }

        PlayRulesValidationResult ValidateRef(object refObject, string refTypeName, string refId, PlayRulesValidationResult result)
        {
            if (refObject == null)
                result.SetError(refTypeName + " not found: " + refId);
            return result;
        }

        PlayRulesValidationResult ValidatePurchase(Purchase purchase, PricedRef item, PlayRulesValidationResult result)
        {
            // The error text carries the solvency value, such as NotEnoughHC.
            Solvency solvency = CanPurchaseItem(item, purchase);
            if (solvency != Solvency.Solvent)
                result.SetError("Can't buy " + item.id + ": " + solvency);
            return result;
        }

        PlayRulesValidationResult ValidateForce(PricedRef item, PlayRulesValidationResult result)
        {
            Solvency solvency = CanPurchaseItemForcedDelivery(item);
            if (solvency != Solvency.Solvent)
                result.SetError("Can't speed up the delivery of " + item.id + ": " + solvency);
            return result;
        }

        /// <summary>
        /// Purchase needs a bike available in the store, Delivery one being delivered, Own one owned.
        /// </summary>
        PlayRulesValidationResult ValidateVehicle(VehicleRef vehicle, ValidationCase validationCase, PlayRulesValidationResult result)
        {
            // Own asks for an owned state, Purchase for Available, and every other case, StartPVE
            // included, for Delivering.
            bool valid = validationCase == ValidationCase.Own
                ? GetOwnedVehicleState(vehicle) != null
                : GetVehiclePurchaseState(vehicle) == (validationCase == ValidationCase.Purchase ? PurchaseState.Available : PurchaseState.Delivering);
            if (!valid)
                result.SetError("Vehicle " + vehicle.id + " is not valid for " + validationCase + ": " + GetVehiclePurchaseState(vehicle));
            return result;
        }

        PlayRulesValidationResult ValidateVehiclePart(VehicleState vehicle, VehiclePartRef vehiclePart, ValidationCase validationCase, PlayRulesValidationResult result)
        {
            bool valid = validationCase == ValidationCase.Own
                ? vehicle.partsOwned.Contains(vehiclePart)
                : GetVehiclePartPurchaseState(vehicle, vehiclePart) == (validationCase == ValidationCase.Purchase ? PurchaseState.Available : PurchaseState.Delivering);
            if (!valid)
                result.SetError("Part " + vehiclePart.id + " is not valid for " + validationCase + ": " + GetVehiclePartPurchaseState(vehicle, vehiclePart));
            return result;
        }

        PlayRulesValidationResult ValidateResourcesForEvent(StaticEventRef evt, ValidationCase validationCase, bool ignoreCost, PlayRulesValidationResult result)
        {
            var required = GetResourcesRequiredToStartEvent(evt);
            // ignoreCost skips the check; otherwise both fuel and energy must cover the cost, so
            // fuel 5 and energy 0 against a cost of 3 and 1 fails. validationCase appears only in
            // the message.
            if (!ignoreCost && (playState.resources.fuel < required.fuel || playState.resources.energy < required.energy))
                result.SetError("Not enough resources for " + validationCase + " of " + evt.id);
            return result;
        }

        #endregion
    }
}
