/*
 * Applies the game's rules for vehicles, vehicle parts and single-player events to the shared
 * playState. It covers choosing the active vehicle, buying and delivering parts, and installing
 * and equipping them. It derives physics parameters and displayed stats from the equipped parts,
 * and it reports event progress, locks and rewards. Most actions that change state have a matching
 * ...Validation method that runs its checks in a short-circuit && chain and returns the filled
 * result. Part values flow from equipped parts through ongoing buffs and a per-tier cap into stats
 * and race comparisons. Daily chains are tracked only by playState.dailyRacesCompleted, never by a
 * StaticEventChainState.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace Game
{
    public partial class PlayRules : IPlayInfo
    {
        public void SelectVehicle(VehicleState vehicle)
        {
            // The previous vehicle is read before vehicleSelected is overwritten, because the kit
            // check below needs to know whether the vehicle being left had a kit equipped.
            var prevVehicle = playState.vehicleSelected != null 
                ? GetSelectedVehicle() : null;

            playState.vehicleSelected = vehicle.vehicle;

            // The tier is cached on playState so other code can read it without resolving the
            // selected vehicle again; it must be set before UpdatePVPRaitings runs.
            playState.cached_selectedVehicleTier  = vehicle.vehicle.tier;

            this.UpdatePVPRaitings();


            // A kit on the new vehicle is re-applied. Otherwise, whether the new vehicle has a
            // decal or nothing, gear left over from a kitted previous vehicle is cleared. Both of
            // those branches do the same thing.
            if (IsKitEqipped(vehicle)) {
                EquipGearKit(vehicle, vehicle.gearEquipped as CustomizationKitRef);
            }  else if (IsDecalEqipped(vehicle)) {
                if (prevVehicle != null && IsKitEqipped(prevVehicle) ) {
                    playState.gearEquipped.Clear();
                            
                }
            } else {
                if (prevVehicle != null && IsKitEqipped(prevVehicle) ) {
                    playState.gearEquipped.Clear();
                }
            }    
        }

        /// <summary>
        /// The empty if body is intentional in this pattern: each Validate call records its outcome
        /// in result, and &amp;&amp; stops at the first failure, so later checks never see a null
        /// vehicle.
        /// </summary>
        public PlayRulesValidationResult SelectVehicleValidation(VehicleState vehicle)
        {
            var result = new PlayRulesValidationResult();
            if (
                ValidateParam(vehicle, "vehicle", result).result
                && ValidateVehicle(vehicle.vehicle, ValidationCase.Own, result).result
            ){
            }
            return result;
        }

        public bool IsVehiclePartEquipped(VehicleState vehicle, VehiclePartRef vehiclePart)
        {
            return vehicle.partsEquipped.Contains(vehiclePart);
        }

        /// <summary>
        /// HC purchases install at once. SC purchases install at once only when deliveryTime_Mins
        /// is 0; otherwise they queue a timed delivery. In both paths currency is sunk before the
        /// part is added, and the part is not equipped here.
        /// </summary>
        public void PurchaseVehiclePart(VehicleState vehicle, VehiclePartRef vehiclePart, Purchase purchase)
        {
            switch (purchase) {
                case Purchase.InstantByHC:
                    SinkCurrency(vehiclePart, ItemCategory.upgrade, CurrencyType.HC, vehiclePart.price_HC);
                    InstallVehiclePart(vehicle, vehiclePart);
                    break;
                case Purchase.DurableBySC:
                    SinkCurrency(vehiclePart, ItemCategory.upgrade, CurrencyType.SC, vehiclePart.price_SC);
                    if (vehiclePart.deliveryTime_Mins != 0) {
                        StartVehiclePartDelivering(vehicle.vehicle, vehiclePart);
                    } else {
                        InstallVehiclePart(vehicle, vehiclePart);
                    }
                    break;
                default:
                    // Any Purchase value other than the two handled ones throws, after no currency
                    // has been taken.
                    throw new Exception("unhandled enum state");
            }
        }

        public PlayRulesValidationResult PurchaseVehiclePartValidation(
            VehicleState vehicle
            , VehiclePartRef vehiclePart
            , Purchase purchase
        )
        {
            var result = new PlayRulesValidationResult();
            // The order matters: vehicle and part are null-checked before ValidatePurchase and
            // ValidateVehiclePart dereference them, and ownership of the vehicle is confirmed
            // before its parts are checked.
            if (
                ValidateParam(vehicle, "vehicle", result).result
                && ValidateParam(vehiclePart, "vehiclePart", result).result
                && ValidatePurchase(purchase, vehiclePart, result).result
                && ValidateVehicle(vehicle.vehicle, ValidationCase.Own, result).result
                && ValidateVehiclePart(vehicle, vehiclePart, ValidationCase.Purchase, result).result
            ){
            }
            return result;
        }

        public void StartVehiclePartDelivering(VehicleRef vehicle, VehiclePartRef vehiclePart)
        {
            // The delivery stores ids rather than references; HandleVehiclePartDelivering and
            // ForceVehiclePartDelivering resolve them back through reference. With
            // deliveryTime_Mins = 90, TimeSpan(0, 90, 0) gives a finish time 1h30m after the
            // start. The two DateTimeUtcNow calls are separate reads.
            playState.durables.Add(new VehiclePartDelivery
            {
                durableStarted = DateTimeUtcNow(),
                durableToBeFinished = DateTimeUtcNow() + new TimeSpan(0, vehiclePart.deliveryTime_Mins, 0),
                vehicle = vehicle.id,
                vehiclePart = vehiclePart.id
            });
        }

        /// <summary>
        /// Resolves the stored ids, then installs the part (adding it to partsOwned and granting
        /// XP), equips it in its category slot, and queues a notification that carries the same
        /// ids.
        /// </summary>
        public void HandleVehiclePartDelivering(VehiclePartDelivery vehiclePartDelivery)
        {
            var vehicleState = GetOwnedVehicleState(vehiclePartDelivery.Vehicle(reference));
            var vehiclePart = vehiclePartDelivery.VehiclePart(reference);
            InstallVehiclePart(vehicleState, vehiclePart);
            EquipVehiclePart(vehicleState, vehiclePart);
            playState.pendingNotifications.Add(new VehiclePartDeliveryNotification
            {
                vehicle = vehiclePartDelivery.vehicle,
                deliveredVehiclePart = vehiclePartDelivery.vehiclePart
            });
        }

        /// <summary>
        /// Charges deliveryPrice_HC to skip the wait, removes the pending durable, then installs
        /// the part. Unlike HandleVehiclePartDelivering, it does not equip the part and queues no
        /// notification.
        /// </summary>
        public void ForceVehiclePartDelivering(VehiclePartDelivery vehiclePartDelivery)
        {
            var vehiclePart = vehiclePartDelivery.VehiclePart(reference);
            SinkCurrency(vehiclePart, ItemCategory.speedup, CurrencyType.HC, vehiclePart.deliveryPrice_HC);
            playState.durables.Remove(vehiclePartDelivery);
            var vehicleState = GetOwnedVehicleState(vehiclePartDelivery.Vehicle(reference));
            InstallVehiclePart(vehicleState, vehiclePartDelivery.VehiclePart(reference));
        }

        public PlayRulesValidationResult ForceVehiclePartDeliveringValidation(VehiclePartDelivery vehiclePartDelivery)
        {
            var result = new PlayRulesValidationResult();
            // Checks are nested rather than chained because each stage needs an id resolved
            // through reference.Find first. ValidateRef reports an id that did not resolve, and
            // the vehicle must be owned before GetOwnedVehicleState is used for the part checks.
            if (
                ValidateParam(vehiclePartDelivery, "vehiclePartDelivery", result).result
            ) {
                var vehicle = reference.Find<VehicleRef>(vehiclePartDelivery.vehicle);
                if (
                    ValidateRef(vehicle, "VehicleRef", vehiclePartDelivery.vehicle, result).result
                    && ValidateVehicle(vehicle, ValidationCase.Own, result).result
                ) {
                    var vehiclePart = reference.Find<VehiclePartRef>(vehiclePartDelivery.vehiclePart);
                    var vehicleState = GetOwnedVehicleState(vehicle);
                    if (
                        ValidateRef(vehiclePart, "VehiclePartRef", vehiclePartDelivery.vehiclePart, result).result
                        && ValidateVehiclePart(vehicleState, vehiclePart, ValidationCase.Delivery, result).result
                        && ValidateForce(vehiclePart, result).result
                    ) {
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Ownership and XP only; the part joins partsOwned but the equipped set is unchanged until
        /// EquipVehiclePart is called.
        /// </summary>
        public void InstallVehiclePart(VehicleState vehicle, VehiclePartRef vehiclePart)
        {
            vehicle.partsOwned.Add(vehiclePart);
            GrantXP(vehiclePart.grantXp);
        }

        public void EquipVehiclePart(VehicleState vehicle, VehiclePartRef vehiclePart)
        {
            // Each category holds one equipped part: any part of the same category is removed
            // before the new one is added.
            vehicle.partsEquipped.RemoveAll((v) => v.category == vehiclePart.category);
            vehicle.partsEquipped.Add(vehiclePart);

            var upgrades_counter=0;
            // Counts the categories whose equipped part is the last entry of that vehicle's
            // upgrade chain. For example, if only engine and wheels are at their chain ends, 2 is
            // reported. GetEquippedPartByCategory throws when a category has no equipped part, and
            // Last throws on an empty chain.
            foreach (VehiclePart category in System.Enum.GetValues(typeof(VehiclePart))) {
                var upgradeChain = this.GetVehicleUpgradeChain(vehicle.vehicle, category);
                var equipped = GetEquippedPartByCategory(vehicle, category);

                if (upgradeChain.Last() == equipped) {
                    upgrades_counter++;
                }
            }

            ReportAchievement(AchievementType.UpgradeBikeFull, upgrades_counter);
            // Ratings are refreshed after every equip because GetVehicleParams depends on the
            // equipped parts.
            this.UpdatePVPRaitings();
        }

        public PlayRulesValidationResult EquipVehiclePartValidation(VehicleState vehicle, VehiclePartRef vehiclePart)
        {
            var result = new PlayRulesValidationResult();
            if (
                ValidateParam(vehicle, "vehicle", result).result
                && ValidateParam(vehiclePart, "vehiclePart", result).result
                && ValidateVehicle(vehicle.vehicle, ValidationCase.Own, result).result
                && ValidateVehiclePart(vehicle, vehiclePart, ValidationCase.Own, result).result // you can't equip what you don't own
            ){
            }
            return result;
        }

        /// <summary>
        /// The checks run in priority order and the first match wins: starter vehicle, owned, being
        /// delivered, ongoing season prize (only after the tutorial), not in store, then tier or
        /// price. For example, an unowned store vehicle of tier 3 while the current tier is 2, with
        /// price_HC 50 and price_SC 0, is Available because HC-only vehicles skip the tier lock.
        /// </summary>
        public PurchaseState GetVehiclePurchaseState(VehicleRef vehicle)
        {
            if (vehicle.id == gameCfg.newGame_VehicleId) {
                return PurchaseState.Invisible;
            }

            var vehicleState = this.GetOwnedVehicleState(vehicle);
            if (vehicleState != null) {
                return PurchaseState.Purchased;
            } 

            if (playState.durables.Exists(delegate(Durable d) {  return d is VehicleDelivery && (d as VehicleDelivery).vehicle == vehicle.id; }
            )) {
                return PurchaseState.Delivering;
            }
            // A season prize that is not the ongoing season's prize, or one seen before the
            // tutorial is complete, falls through to the store checks below.
            if (ItemIsMainPrizeOfAnySeason(vehicle))
            {
                var prize = GetOngoingSeasonMainPrize();
                if (prize != null && prize.item == vehicle)
                {
                    // only if tutorial is complete display as ongoingSeason prize
                    if (IsTutorialComplete())
                    {
                        return PurchaseState.OngoingSeasonPrize;
                    }
                }
            }
            if (!vehicle.inStore) {
                // direct unlock inventory
                return PurchaseState.Invisible;
            } else {
                if (vehicle.tier <= this.GetCurrentTier() || (vehicle.price_HC > 0 && vehicle.price_SC == 0)) {
                    return PurchaseState.Available;
                } else {
                    return PurchaseState.Locked;
                }
            }
        }

        /// <summary>
        /// Owned beats delivering, which beats store visibility. An in-store part is Available only
        /// when the part before it in its upgrade chain is owned.
        /// </summary>
        public PurchaseState GetVehiclePartPurchaseState(VehicleState vehicle, VehiclePartRef vehiclePart)
        {
            bool isOwned = vehicle.partsOwned.Contains(vehiclePart);
            if (isOwned) {
                return PurchaseState.Purchased;
            }
            if (GetOngoingDurables<VehiclePartDelivery>().Exists(delegate (VehiclePartDelivery vehiclePartDelivery) {
                return vehiclePartDelivery != null && vehiclePartDelivery.vehicle == vehicle.vehicle.id && vehiclePartDelivery.vehiclePart == vehiclePart.id;
            }
            )) {
                return PurchaseState.Delivering;
            }
            if (!vehiclePart.inStore) {
                // direct unlock inventory
                return PurchaseState.Invisible;
            } else {
                // For the first part of a chain the predecessor is null, so the Contains check is
                // made with null.
                var predecessor = GetVehiclePartPredcessor(vehicle.vehicle, vehiclePart);

                if (vehicle.partsOwned.Contains(predecessor)) {
                    return PurchaseState.Available;
                } else {
                    return PurchaseState.Locked;
                }
            }
        }

        public VehiclePartRef GetEquippedPartByCategory(VehicleState vehicle, VehiclePart category)
        {
            // First throws if nothing in the category is equipped. Callers rely on every category
            // always holding one part, as GetDefaultVehicleState and GetRandomVehicleState set up.
            return vehicle.partsEquipped.First(p => p.category == category);
        }

        /// <summary>
        /// IndexOf gives -1 for a part not in the chain, so both the first entry and an unknown
        /// part return null.
        /// </summary>
        public VehiclePartRef GetVehiclePartPredcessor(VehicleRef vehicle, VehiclePartRef vehiclePart)
        {
            var upgradeChain = vehicle.upgradeChainsByCategory[vehiclePart.category];
            int currentIndex = upgradeChain.IndexOf(vehiclePart);
            if (currentIndex > 0) {
                return upgradeChain[currentIndex - 1];
            } else {
                return null;
            }
        }

        /// <summary>
        /// A part not found gives index -1; when the chain is non-empty, -1 &lt; Count - 1 holds,
        /// so the first chain entry is returned. The last entry and an empty chain return null.
        /// </summary>
        public VehiclePartRef GetVehiclePartSuccessor(VehicleRef vehicle, VehiclePartRef vehiclePart)
        {
            var upgradeChain = vehicle.upgradeChainsByCategory[vehiclePart.category];
            int currentIndex = upgradeChain.IndexOf(vehiclePart);
            if (currentIndex < upgradeChain.Count - 1) {
                return upgradeChain[currentIndex + 1];
            } else {
                return null;
            }
        }

        /// <summary>
        /// Equips the first listed part of each of the six categories; every category list must
        /// have at least one entry or the indexer throws. No parts are added to partsOwned here.
        /// </summary>
        public VehicleState GetDefaultVehicleState(VehicleRef vehicle)
        {
            var vehicleState = new VehicleState
            {
                vehicle = vehicle
            };
            vehicleState.partsEquipped.Add(vehicle.engines[0]);
            vehicleState.partsEquipped.Add(vehicle.bodies[0]);
            vehicleState.partsEquipped.Add(vehicle.brakes[0]);
            vehicleState.partsEquipped.Add(vehicle.intakes[0]);
            vehicleState.partsEquipped.Add(vehicle.suspensions[0]);
            vehicleState.partsEquipped.Add(vehicle.wheels[0]);
            return vehicleState;
        }

        /// <summary>
        /// UnityEngine.Random.Range with int arguments excludes the upper bound, so each index
        /// falls within its list. A tier with no vehicles, or an empty part list, gives Range(0, 0)
        /// = 0 and the indexer throws.
        /// </summary>
        public VehicleState GetRandomVehicleState (int tier)
        {
            var vehicles = GetAllVehiclesForTier ( tier );
            VehicleRef rndVehicle = vehicles[UnityEngine.Random.Range(0, vehicles.Count)];
            var vehicleState = new VehicleState
            {
                vehicle = rndVehicle
            };
            vehicleState.partsEquipped.Add(rndVehicle.engines[UnityEngine.Random.Range(0, rndVehicle.engines.Count)]);
            vehicleState.partsEquipped.Add(rndVehicle.bodies[UnityEngine.Random.Range(0, rndVehicle.bodies.Count)]);
            vehicleState.partsEquipped.Add(rndVehicle.brakes[UnityEngine.Random.Range(0, rndVehicle.brakes.Count)]);
            vehicleState.partsEquipped.Add(rndVehicle.intakes[UnityEngine.Random.Range(0, rndVehicle.intakes.Count)]);
            vehicleState.partsEquipped.Add(rndVehicle.suspensions[UnityEngine.Random.Range(0, rndVehicle.suspensions.Count)]);
            vehicleState.partsEquipped.Add(rndVehicle.wheels[UnityEngine.Random.Range(0, rndVehicle.wheels.Count)]);

            return vehicleState;

        }

        /// <summary>
        /// Base values come from the equipped parts; then every ongoing buff for the context is
        /// added on top; then the tier cap is applied last. perfectZoneBoost, tapPenalty and
        /// tapBoost receive no part value, so only buffs change them.
        /// </summary>
        public VehicleParams GetVehicleParams(VehicleState vehicle, StatsContext context)
        {
            var result = new VehicleParams();
            // These getters use as casts, so a part equipped under a category but of another type
            // yields null and the field reads below throw.
            VehicleEngineRef engine = GetVehicleEngine(vehicle);
            VehicleBodyRef body = GetVehicleBody(vehicle);
            VehicleIntakeRef intake = GetVehicleIntake(vehicle);
            VehicleWheelsRef wheels = GetVehicleWheels(vehicle);
            VehicleSuspensionRef suspension = GetVehicleSuspension(vehicle);
            VehicleBrakesRef brakes = GetVehicleBrakes(vehicle);

            result.maxRpm = engine.maxRpm;
            result.minRpm = engine.minRpm;
            result.torqueCurve = engine.torqueCurve;
            result.critRpmZoneLength = engine.critRpmZoneLength;
            result.revUpRpmDelta = engine.revUpRpmDelta;
            result.revDownRpmDelta = engine.revDownRpmDelta;

            result.maxTorque = engine.maxTorque;
            result.wheelRadius = wheels.radius;
            result.mass = body.mass;
            result.cx = body.cx;
            result.friction = wheels.friction;

            result.breakForce = brakes.breakForce;

            result.engPerfectBlinkZoneLength = engine.perfectBlinkZoneLength;
            result.engPerfectZoneLength = engine.perfectZoneLength;
            result.engTimeInPerfectZone = engine.timeInPerfectZone;
            result.engReady1ZoneLength = engine.ready1ZoneLength;
            result.engReady2ZoneLength = engine.ready2ZoneLength;
            result.engReady3ZoneLength = engine.ready3ZoneLength;
            result.mg = engine.transmission_coef;

            result.accelerationBoost = suspension.accelerationBoost;
            result.decelerationBoost = suspension.decelerationBoost;

            foreach (var buff in GetOngoingVehicleBuffs(vehicle, context)) {
                result.breakForce += buff.modBreakForce;
                result.cx += buff.modCx;
                result.friction += buff.modFriction;
                result.mass += buff.modMass;
                result.maxRpm += buff.modMaxRpm;
                result.maxTorque += buff.modMaxTorque;
                result.revDownRpmDelta += buff.modRevDownRpmDelta;
                result.revUpRpmDelta += buff.modRevUpRpmDelta;
                result.perfectZoneBoost += buff.modPerfectZone;
                result.tapPenalty += buff.modTapPenalty;
                result.tapBoost += buff.modTapBoost;

            }
           
            return CapVehicleParams(vehicle.vehicle.tier, result);

        }


        /// <summary>
        /// When several StatCapRef entries share the tier, the loop keeps the last one found. No
        /// matching entry means the parameters are returned unchanged.
        /// </summary>
        private VehicleParams CapVehicleParams (int tier, VehicleParams p)
        {
            StatCapRef cap = null;

            foreach(var i in reference.GetAll<StatCapRef>()) {
                if (i.tier == tier) {
                    cap = i;
                }
            }

            if (cap == null) {
                // no cap 
                return p;
            }


            // A cap maxTorque of 0 or less means no torque cap.
            if (p.maxTorque > cap.maxTorque && cap.maxTorque > 0) {
                p.maxTorque = cap.maxTorque;
            }

            var meters_per_sec = 0f;
            // The speed uses the same expression as GetTopSpeed (2π·0.06 equals 0.12π). When it
            // exceeds the cap, the formula is solved for maxRpm so that the resulting speed equals
            // cap.maxSpeed exactly; wheelRadius and mg are left as they are.
            meters_per_sec = p.maxRpm * ( 2f * Mathf.PI * 0.06f * p.wheelRadius) / p.mg ;

            if (meters_per_sec > cap.maxSpeed) {
                p.maxRpm = (cap.maxSpeed * p.mg) / ( 2f * Mathf.PI * 0.06f * p.wheelRadius);
            }

          


            return p;
        }

        public VehicleEngineRef GetVehicleEngine(VehicleState vehicle)
        {
            return GetEquippedPartByCategory(vehicle, VehiclePart.Engine) as VehicleEngineRef;
        }

        public VehicleBodyRef GetVehicleBody(VehicleState vehicle)
        {
            return GetEquippedPartByCategory(vehicle, VehiclePart.Body) as VehicleBodyRef;
        }

        public VehicleSuspensionRef GetVehicleSuspension(VehicleState vehicle)
        {
            return GetEquippedPartByCategory(vehicle, VehiclePart.Suspension) as VehicleSuspensionRef;
        }

        public VehicleWheelsRef GetVehicleWheels(VehicleState vehicle)
        {
            return GetEquippedPartByCategory(vehicle, VehiclePart.Wheels) as VehicleWheelsRef;
        }

        public VehicleBrakesRef GetVehicleBrakes(VehicleState vehicle)
        {
            return GetEquippedPartByCategory(vehicle, VehiclePart.Brakes) as VehicleBrakesRef;
        }

        public VehicleIntakeRef GetVehicleIntake(VehicleState vehicle)
        {
            return GetEquippedPartByCategory(vehicle, VehiclePart.Intake) as VehicleIntakeRef;
        }

        // constants came from GameRef which are used for this original calc
        public VehicleStats GetVehicleStats(VehicleState vehicle, StatsContext context)
        {
            // Each raw figure is clamped to its configured range before being combined, so the
            // rating is built from the clamped values.
            var p = GetVehicleParams(vehicle, context);
            var gcfg = this.gameCfg;
            var e = vehicle.vehicle.engines[0];


            var power = 1.046f * p.maxRpm * p.maxTorque / 7460f;
            power = Mathf.Clamp(power, gcfg.power_min, gcfg.power_max);
            var weight = p.mass / 0.45459238f;
            weight = Mathf.Clamp(weight, gcfg.weight_min, gcfg.weight_max);
            var grip = gcfg.grip_k * p.friction * weight;
            grip = Mathf.Clamp(grip, gcfg.grip_min, gcfg.grip_max);
            // The torque term here reads the first listed engine of the vehicle (e) directly
            // rather than p.maxTorque, so buffs and caps on torque do not enter it.
            var control = gcfg.control_k * (p.breakForce * (1 + p.decelerationBoost) + gcfg.control_b * e.maxTorque * p.accelerationBoost);
            control = Mathf.Clamp(control, gcfg.control_min, gcfg.control_max);
            // The rating averages four terms and scales by rating_max: power over power_max, the
            // weight term (weight_max − weight) divided by weight_min, grip over grip_max, and
            // control over control_max. The int casts below truncate toward zero.
            var ratingValue = gcfg.rating_max * (power / gcfg.power_max + (gcfg.weight_max - weight) / gcfg.weight_min + grip / gcfg.grip_max + control / gcfg.control_max) / 4f;
            return new VehicleStats
            {
                Grip = (int)grip,
                GripMin = (int)gcfg.grip_min,
                GripMax = (int)gcfg.grip_max,
                Power = (int)power,
                PowerMin = (int)gcfg.power_min,
                PowerMax = (int)gcfg.power_max,
                Rating = (int)ratingValue,
                RatingMax = (int)gcfg.rating_max,
                Suspension = (int)control,
                SuspensionMin = (int)gcfg.control_min,
                SuspensionMax = (int)gcfg.control_max,
                Weight = (int)weight,
                WeightMin = (int)gcfg.weight_min,
                WeightMax = (int)gcfg.weight_max
            };
            
        }

        public VehicleDelivery GetVehicleDeliveryState(VehicleRef vehicle)
        {
            // First throws when no ongoing delivery matches, so callers should check
            // GetVehiclePurchaseState for Delivering first.
            return GetOngoingDurables<VehicleDelivery>().First(d => d.vehicle == vehicle.id);
        }

        public VehiclePartDelivery GetVehiclePartDeliveryState(VehicleRef vehicle, VehiclePartRef vehiclePart)
        {
            return GetOngoingDurables<VehiclePartDelivery>().First(d => d.vehicle == vehicle.id && d.vehiclePart == vehiclePart.id);
        }

        public StaticEventGroupRef GetEventGroupForTier(int tier)
        {
            // Returns null when no group has the tier.
            return reference.GetAll<StaticEventGroupRef>().FirstOrDefault(i => i.tier == tier);
        }

        public StaticEventGroupRef GetPVPGauntletGroup()
        {
            return reference.Get<StaticEventGroupRef>("pvp_duels");
        }

        /// <summary>
        /// The group is compared by reference with the fixed pvp_duels group. That group stays
        /// locked while the tutorial is incomplete, even if it appears in
        /// staticEventGroupsUnLocked.
        /// </summary>
        public bool IsEventGroupLocked(StaticEventGroupRef evtGroup)
        {
            if (evtGroup == this.GetPVPGauntletGroup() && this.IsPVPLockedByRules()) {
                return true;
            }
            return !playState.staticEventGroupsUnLocked.Contains(evtGroup);
        }

        public bool IsEventGroupVisible(StaticEventGroupRef evtGroup)
        {
            return true;
        }


        public bool IsEventChainLocked(StaticEventChainRef evtChain)
        {
            // A daily chain is locked once exactly three daily races are completed; a non-daily
            // chain is never locked here.
            if ( evtChain.isDaily )
            {
                return this.playState.dailyRacesCompleted == 3;
            }
            return false;
        }

        public System.TimeSpan GetDailyCooldownEstimated()
        {
           // TimeSpan.MinValue signals that no cooldown is running. A cooldown past its finish
           // time gives a negative span, not MinValue.
           DailyEventCooldown m = GetOngoingDurables<DailyEventCooldown>().FirstOrDefault();
           if (m == null) {
                return TimeSpan.MinValue;
           } 
           return m.durableToBeFinished.Subtract(DateTimeUtcNow());
        }


        public bool IsEventChainComplete(StaticEventChainRef evtChain)
        {
            if (evtChain.isDaily)
            {
                // Dailies have no chain state, so completion compares the daily counter with the
                // chain length.
                return playState.dailyRacesCompleted == evtChain.events.Count;
            }
            StaticEventChainState evtChainState = GetEventChainRun(evtChain);
            if (evtChainState == null) {
                return false;
            }

            return evtChainState.eventsCompleted.Count == evtChainState.eventChain.events.Count;
        }

        public bool IsEventComplete(StaticEventRef evt)
        {
            StaticEventChainRef evtChain = evt.parentEvtChain;
            if (evtChain.isDaily)
            {
                int index = GetDailyEventIndex(evt);
                // Dailies are completed in list order, so an event counts as done when its index
                // is below the counter. With dailyRacesCompleted = 2, indices 0 and 1 are complete
                // and index 2 is not.
                return  index >= 0 && index < playState.dailyRacesCompleted; 
            }
            StaticEventChainState evtChainState = GetEventChainRun(evtChain);
            if (evtChainState == null) {
                return false;
            }
            return evtChainState.eventsCompleted.Contains(evt);
        }

        public bool IsEventChainRunned (StaticEventChainRef evtChain)
        {
            if (evtChain.isDaily) {
                return true; // A daily will always be Runned
            }
            return (GetEventChainRun(evtChain) != null);
        }

        public bool IsEventChainHasStory(StaticEventChainRef evtChain)
        {
            return evtChain.events.Exists(e => (e.storyIntro!=null && e.storyIntro.Count!=0)
                                            || (e.storyWin!=null && e.storyWin.Count!=0)
                                            || (e.storyLose!=null && e.storyLose.Count!=0));
        }

        public int GetDailyEventIndex(StaticEventRef evt)
        {
            if (!evt.parentEvtChain.isDaily)
            {
                return -1;
            }
            return evt.parentEvtChain.events.IndexOf(evt);
        }

        /// <summary>
        /// Dailies always yield null here, so callers branch on isDaily before using the result.
        /// </summary>
        public StaticEventChainState GetEventChainRun (StaticEventChainRef evtChain)
        {
            return evtChain.isDaily
                ? null 
                : playState
                .staticEventChainsRunned
                .FirstOrDefault(e => e.eventChain == evtChain);
        }

        public bool IsEventChainVisible(StaticEventChainRef evtChain)
        {
            // Tutorial chains are hidden only while tutorialState equals SHOP_COMPLETE, and daily
            // chains are shown only for the player's current tier.
            if (evtChain.id.Contains("_tutorial") && playState.tutorialState == TutorialState.SHOP_COMPLETE) {
                return false;
            }
            if (evtChain.isDaily && evtChain.tier  != this.GetCurrentTier() ) {
                return false;
            }
            return true;
        }

        public bool IsPVPLockedByRules ()
        {
            if (!IsTutorialComplete()) {
                return true;
            }
            return false;
        }

        public bool IsPVPLockedByThrottle ()
        {
            return Env.pvpLockedByThrottle;
        }



        /// <summary>
        /// Shared by the progress methods: dailies use the counter, and an unstarted chain counts
        /// 0.
        /// </summary>
        private int GetCompletedEventsCountInChain(StaticEventChainRef evtChain)
        {
            if (evtChain.isDaily)
            {
                return playState.dailyRacesCompleted;
            }
            StaticEventChainState evtChainState = GetEventChainRun(evtChain);
            if (evtChainState == null)
            {
                return 0;
            }
            return evtChainState.eventsCompleted.Count;
        }

        public float GetEventGroupProgress(StaticEventGroupRef evtGroup)
        {
            int completed = 0;
            int total = 0;
            // Daily and tutorial chains are skipped, so they add neither completed events nor
            // totals.
            foreach (var evtChain in evtGroup.chains)
            {
                if (evtChain.isDaily)
                {
                } 
                else if (evtChain.id.Contains("_tutorial"))
                {
                } 
                else {
                    completed += GetCompletedEventsCountInChain(evtChain);
                    total += evtChain.events.Count;
                }
            }
            // This also covers a group with no counted chains: 0 == 0 returns 1 and avoids
            // dividing by zero. Otherwise the ratio is floored to two decimals, for example 7 of
            // 12 gives 58.33 → 58 → 0.58.
            if (completed == total ) {
                return 1f;
            } 
            return Mathf.Floor( 100f * (float)completed / total) / 100f;

        }

        public float GetEventChainProgress(StaticEventChainRef evtChain)
        {
            // A chain with no events gives 0/0, which is NaN in float arithmetic.
            return (float)GetCompletedEventsCountInChain(evtChain) / (float)evtChain.events.Count;
        }

        private float GetTopSpeed(VehicleState vehicle)
        {
            var vehicleParams = GetVehicleParams (vehicle, StatsContext.PvE);
            // Same speed formula as in CapVehicleParams, applied to the already capped PvE
            // parameters.
            return vehicleParams.maxRpm * 0.12f * Mathf.PI * vehicleParams.wheelRadius / vehicleParams.mg;
        }

        private float GetAcceleration(VehicleState vehicle)
        {
            return GetAcceleration(vehicle, true);
        }

        private float GetAcceleration(VehicleState vehicle, bool maxRpm)
        {
            var vehicleParams = GetVehicleParams(vehicle, StatsContext.PvE);
            // The torque curve is sampled at minRpm/maxRpm, so this force is the launch torque at
            // the lowest rev ratio.
            var wheelTorque = vehicleParams.maxTorque * Env.play.reference.Get<CurveRef>(vehicleParams.torqueCurve).curve.Evaluate(vehicleParams.minRpm / vehicleParams.maxRpm);
            var wheelForce = wheelTorque * vehicleParams.mg / vehicleParams.wheelRadius;
            var contactForce = 9.8f * vehicleParams.mass * vehicleParams.friction;
            var wheelForceCorr = 1f;
            var airResistanceForceCorr = 1f;

            var speed = GetTopSpeed(vehicle) / 3.6f;
            float airResistance = vehicleParams.cx * 0.25f * speed * speed * 1.29f * 0.8f;
            // This force uses full maxTorque without the curve, minus drag computed at top speed.
            var airResistanceForce = vehicleParams.maxTorque * vehicleParams.mg / vehicleParams.wheelRadius - airResistance;
            // Each force is limited to the grip force, and its correction factor is then applied
            // again in the acceleration below. For example, wheelForce 5000 and contactForce 4000
            // give a factor of 0.8 and a force of 4000, so their product is 3200.
            if (wheelForce > contactForce)
            {
                wheelForceCorr = contactForce / wheelForce;
                wheelForce = contactForce;
            }
            if (airResistanceForce > contactForce)
            {
                airResistanceForceCorr = contactForce / airResistanceForce;
                airResistanceForce = contactForce;
            }

            var airAcceleration = (1f + vehicleParams.accelerationBoost) * airResistanceForceCorr * airResistanceForce / vehicleParams.mass;
            var acceleration = (1f + vehicleParams.accelerationBoost) * wheelForceCorr * wheelForce / vehicleParams.mass;
            // maxRpm true selects the top-speed figure, and false selects the launch figure used
            // by GetStartAdvantage.
            return maxRpm ? airAcceleration : acceleration;
        }

        private float GetDeceleration(VehicleState vehicle)
        {
            var vehicleParams = GetVehicleParams(vehicle, StatsContext.PvE);
            return (1f + vehicleParams.decelerationBoost) * vehicleParams.breakForce / vehicleParams.mass;
        }


        private int GetSpeedAdvantage(VehicleState plVState, VehicleState oppVState)
        {
            // Each top speed is rounded first, so the result is an integer difference, positive
            // when the player is faster.
            var plTopSpeed = Mathf.RoundToInt(GetTopSpeed(plVState));
            var oppTopSpeed = Mathf.RoundToInt(GetTopSpeed(oppVState));
            return plTopSpeed - oppTopSpeed;
        }

        /// <summary>
        /// Compares the times each vehicle needs to reach half of the slower top speed using launch
        /// acceleration. The ratio is above 1 when the player is quicker: for example, refSpeed 10
        /// with accelerations 4 and 2 gives times 2.5 and 5, so 2.0.
        /// </summary>
        private float GetStartAdvantage(VehicleState plVState, VehicleState oppVState)
        {
            var refSpeed = 0.5f * Mathf.Min(GetTopSpeed(plVState), GetTopSpeed(oppVState)) / 3.6f;
            var plAcceleration = GetAcceleration(plVState, false);
            var oppAcceleration = GetAcceleration(oppVState, false);
            var plEventTime = refSpeed / plAcceleration;
            var oppEventTime = refSpeed / oppAcceleration;
            return oppEventTime / plEventTime;
        }



        /// <summary>
        /// Like GetStartAdvantage but uses the top-speed acceleration and adds the braking time
        /// from refSpeed, so stronger brakes also raise the ratio.
        /// </summary>
        private float GetTimeAdvantage(VehicleState plVState, VehicleState oppVState)
        {
            var refSpeed = 0.5f * Mathf.Min(GetTopSpeed(plVState), GetTopSpeed(oppVState)) / 3.6f;
            var plAcceleration = GetAcceleration(plVState);
            var oppAcceleration = GetAcceleration(oppVState);
            var plEventTime = refSpeed / plAcceleration;
            var oppEventTime = refSpeed / oppAcceleration;
            var plBrakeTime = refSpeed / GetDeceleration(plVState);
            var oppBrakeTime = refSpeed / GetDeceleration(oppVState);
            return (oppEventTime + oppBrakeTime) / (plEventTime + plBrakeTime);
        }


        private float GetHeight(StaticEventRef evt, VehicleState vState, TapZone startTap, TapZone jumpTap)
        {
            var stats = GetVehicleStats(vState, StatsContext.PvE);
            var startBoost = evt.penalties.stepup_StartBoost_NORMAL; // miss assumed
            var jumpBoost = evt.penalties.stepup_Boost_NORMAL; // miss assumed
            // A tap zone not matched by any case keeps the NORMAL boost set above.
            switch (startTap)
            {
            case TapZone.PERFECT:
                startBoost = evt.penalties.stepup_StartBoost_PERFECT;
                break;
            case TapZone.EARLY:
                startBoost = evt.penalties.stepup_StartBoost_EARLY;
                break;
            case TapZone.LATE:
                startBoost = evt.penalties.stepup_StartBoost_LATE;
                break;
            }
            switch (jumpTap)
            {
            case TapZone.PERFECT:
                jumpBoost = evt.penalties.stepup_Boost_PERFECT;
                break;
            case TapZone.EARLY:
                jumpBoost = evt.penalties.stepup_Boost_EARLY;
                break;
            case TapZone.LATE:
                jumpBoost = evt.penalties.stepup_Boost_LATE;
                break;
            }

            // The height grows linearly with rating above baseBikeRating, scaled by both tap
            // boosts, plus a minimum height. Stats.Rating is already an int, so FloorToInt leaves
            // it unchanged.
            return ((Mathf.FloorToInt(stats.Rating) - gameCfg.baseBikeRating) * startBoost * jumpBoost *
                gameCfg.stepupHeightPerRating + gameCfg.stepupMinHeight) / 0.3048f;
        }

        public StaticEventRef GetCurrentEventInChain(StaticEventChainRef evtChain)
        {
            // Dailies index the events list by the counter, so once every daily is done the index
            // equals Count and the indexer throws.
            if (evtChain.isDaily)
            {
                return evtChain.events[playState.dailyRacesCompleted];
            }
            StaticEventChainState evtChainState = GetEventChainRun(evtChain);
            if (evtChainState == null)
            {
                return evtChain.events[0];
            }
            // Returns the first event not yet completed, in chain order, even if later events are
            // already completed.
            foreach (var evt in evtChainState.eventChain.events)
            {
                if (!evtChainState.eventsCompleted.Contains(evt))
                {
                    return evt;
                }
            }

            // For a fully completed chain, replayable chains offer their last event again; other
            // chains throw.
            if (evtChain.isReplayable) {
                return evtChain.events[evtChain.events.Count - 1];
            }
            throw new Exception("Trying to interpret unrepeatable completed event chain as an event: chain="+evtChain.id);

        }

        public bool IsVehicleEligeableForEventChain(VehicleState vehicle, StaticEventChainRef evtChain)
        {
            if (evtChain.isDaily)
            {
                return true;
            }
            // Non-daily chains require the vehicle's tier to match the chain tier.
            // Dailies accept any tier.
            return (vehicle.vehicle.tier == evtChain.tier);
        }

        public EventReward GetEventReward(StaticEventRef evt, WinLose result)
        {
            // HC is granted only on a win, while SC and XP have separate win and lose amounts.
            var sc = result == WinLose.Win ? evt.reward_winSC : evt.reward_loseSC;
            var hc = result == WinLose.Win ? evt.reward_winHC : 0;
            var xp = result == WinLose.Win ? evt.reward_winXP : evt.reward_loseXP;
            var evtChain = evt.parentEvtChain;
            var evtChainState = GetEventChainRun(evtChain);
            if (evtChain.isDaily && result == WinLose.Win)
            {
                // The daily bonus scales SC by a fraction, rounded: SC 100 with a bonus of 0.25
                // gives 125.
                sc += Mathf.RoundToInt(GetDailyGaunletBonus() * sc);
            }

            // On a replayable chain, an event already completed replaces SC with the replay
            // amounts; XP and HC are unchanged. GetEventChainRun returns null for dailies, so this
            // never applies to a daily.
            if ( evtChain.isReplayable && evtChainState!=null && evtChainState.eventsCompleted.Contains(evt))
            {
                sc = result == WinLose.Win ? evt.reward_winAgainSC : evt.reward_loseAgainSC;
            }

            return new EventReward
            {
                SC = sc,
                HC = hc,
                XP = xp
            };
        }

        public void StartEvent(StaticEventRef evt)
        {
            // Resources are consumed before the event is recorded. An existing lastEventState is
            // reused, so only eventRef is replaced and its other fields carry over from the
            // previous event.
            ConsumeResources(GetResourcesRequiredToStartEvent(evt));
            if (playState.lastEventState == null)
            {
                playState.lastEventState = new PVEEventState();
            }
            playState.lastEventState.eventRef = evt;
        }

        public PlayRulesValidationResult StartEventValidation(StaticEventRef evt)
        {
            var result = new PlayRulesValidationResult();
            // The parameter is checked before its resources, so ValidateResourcesForEvent never
            // receives a null event.
            if (
                ValidateParam(evt, "evt", result).result
                && ValidateResourcesForEvent(evt, ValidationCase.StartPVE, false, result).result
            ) {
            }
            return result;
        }

    }
}
