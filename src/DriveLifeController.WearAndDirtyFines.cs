/*
 * Tracks per-car fuel, condition and cleanliness and charges dirty-car fines to the active
 * household. Weather is read by reflection, and rain or snow raises how fast cars get dirty. A
 * repeating alarm samples each driven car of the active household every quarter Sim minute, turns
 * the distance it moved into wear, and fines the car when it is dirty and away from the home lot.
 * Each household's unpaid fines are kept in persisted data and collected at once or when its funds
 * rise, and fine notices are batched into one dialog. RegisterDirtyCarFineRuntime and
 * StopDirtyCarFineRuntime set up and tear down this shared static state, and an epoch counter
 * voids alarms queued before a reset.
 */
using System;
using System.Collections.Generic;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.UI;

namespace VelvaLia.DriveLife
{
    public partial class DriveLifeController
    {
        /// <summary>
        /// Tries the member as a static first (null target), then on the resolved weather manager
        /// instance. Returns null when the weather type was not found or neither lookup gives a
        /// value.
        /// </summary>
        private static object ReadWeatherValue(string name)
        {
            EnsureWeatherReflection();
            if (sWeatherManagerType == null) return null;
            object value = GetReflectionMemberValue(sWeatherManagerType, null, name);
            if (value != null) return value;
            object target = ResolveWeatherManagerTarget();
            if (target != null) value = GetReflectionMemberValue(sWeatherManagerType, target, name);
            return value;
        }

        /// <summary>
        /// Returns false when the member is missing or null, or when its value cannot be converted
        /// to bool.
        /// </summary>
        private static bool ReadWeatherBool(string name)
        {
            try
            {
                object value = ReadWeatherValue(name);
                if (value is bool) return (bool)value;
                if (value != null) return Convert.ToBoolean(value);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Tries the three member names in order and returns the first non-empty text, lowercased
        /// so callers can match substrings. Returns an empty string when none gives text, and
        /// callers treat that as no descriptor.
        /// </summary>
        private static string GetWeatherDescriptor()
        {
            string[] names = new string[] { "CurrentWeather", "Weather", "PrecipitationType" };
            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    object value = ReadWeatherValue(names[i]);
                    if (value == null) continue;
                    string text = value.ToString();
                    if (!string.IsNullOrEmpty(text)) return text.ToLowerInvariant();
                }
                catch { }
            }
            return string.Empty;
        }

        /// <summary>
        /// Maps the snow level to a rank from 0 to 3, trying three member names in turn. Text is
        /// matched first, strongest words first, so "HeavySnow" gives 3 and "Moderate" gives 2.
        /// Text that matches no word falls through to a numeric conversion, where an enum or "2"
        /// gives 2, any value of 3 or more gives 3, and zero or less gives 0.
        /// </summary>
        private static int GetSnowLevelRank()
        {
            object value = ReadWeatherValue("CurrentSnowLevel");
            if (value == null) value = ReadWeatherValue("SnowLevel");
            if (value == null) value = ReadWeatherValue("SnowLevelValue");
            if (value == null) return 0;
            try
            {
                string text = value.ToString();
                if (!string.IsNullOrEmpty(text))
                {
                    string lower = text.ToLowerInvariant();
                    // The high, heavy and deep words are checked before the low words, so a name
                    // containing both kinds ranks as the stronger one.
                    if (lower.IndexOf("high") >= 0 ||
                        lower.IndexOf("heavy") >= 0 ||
                        lower.IndexOf("deep") >= 0) return 3;
                    if (lower.IndexOf("medium") >= 0 ||
                        lower.IndexOf("moderate") >= 0) return 2;
                    if (lower.IndexOf("low") >= 0 ||
                        lower.IndexOf("light") >= 0) return 1;
                    if (lower.IndexOf("none") >= 0 ||
                        lower.IndexOf("no snow") >= 0) return 0;
                }
            }
            catch { }
            try
            {
                // Reached only when the text matched no keyword, or when reading it threw.
                int rank = Convert.ToInt32(value);
                if (rank <= 0) return 0;
                if (rank == 1) return 1;
                if (rank == 2) return 2;
                return 3;
            }
            catch { }
            return 0;
        }
        /// <summary>
        /// Returns the dirt multiplier for the current weather and names the case chosen for
        /// telemetry. It starts at the dry value, and each weather case can only raise it, never
        /// lower it. With rain and medium snow, the result is whichever of the rain and medium-snow
        /// constants is larger, and weatherName follows the winner. Any exception gives the dry
        /// value with the name "dry-fallback".
        /// </summary>
        public static float GetCleanlinessWeatherMultiplier(out string weatherName)
        {
            weatherName = "dry";
            try
            {
                bool raining = ReadWeatherBool("IsRaining");
                bool snowing = ReadWeatherBool("IsSnowing");
                string descriptor = GetWeatherDescriptor();
                // The descriptor can only turn on a flag that the direct boolean read left false.
                // It never clears one.
                if (!raining && !string.IsNullOrEmpty(descriptor)) raining = descriptor.IndexOf("rain") >= 0 || descriptor.IndexOf("storm") >= 0 || descriptor.IndexOf("hail") >= 0;
                if (!snowing && !string.IsNullOrEmpty(descriptor)) snowing = descriptor.IndexOf("snow") >= 0;
                int snowRank = GetSnowLevelRank();

                float multiplier = kCleanlinessWeatherDry;
                if (raining && kCleanlinessWeatherRain > multiplier)
                {
                    multiplier = kCleanlinessWeatherRain;
                    weatherName = "rain";
                }
                if (snowRank >= 3 && kCleanlinessWeatherSnowHeavy > multiplier)
                {
                    multiplier = kCleanlinessWeatherSnowHeavy;
                    weatherName = "snow-heavy";
                }
                else if (snowRank == 2 && kCleanlinessWeatherSnowMedium > multiplier)
                {
                    multiplier = kCleanlinessWeatherSnowMedium;
                    weatherName = "snow-medium";
                }
                else if (snowRank == 1 || snowing)
                {
                    if (kCleanlinessWeatherSnowLight > multiplier)
                    {
                        multiplier = kCleanlinessWeatherSnowLight;
                        weatherName = "snow-light";
                    }
                }
                return multiplier;
            }
            catch
            {
                weatherName = "dry-fallback";
                return kCleanlinessWeatherDry;
            }
        }

        /// <summary>
        /// Raises fuel below the reserve up to the reserve and refreshes the tooltip, so the check
        /// that follows passes for any ordinary fuel value. It returns false only without state, or
        /// when Fuel does not compare as a number.
        /// </summary>
        public static bool HasFuel(CarOwnable car)
        {
            VehicleState state = GetOrCreateState(car);
            if (state == null) return false;
            if (state.Fuel < kEmergencyFuelReserve) { state.Fuel = kEmergencyFuelReserve; ApplyNativeTooltipName(car); }
            return state.Fuel >= kEmergencyFuelReserve;
        }


        /// <summary>
        /// A normal trip is refused while the car has a paid service role or an auto-center payment
        /// is pending. Fuel and condition are first raised to their reserves. Each must then be
        /// more than 0.001 above its reserve, so a car sitting exactly at either reserve cannot
        /// start.
        /// </summary>
        public static bool CanStartNormalTrip(CarOwnable car)
        {
            VehicleState state = GetOrCreateState(car);
            if (state == null || state.PaidServiceRole != 0 || IsAutoCenterServicePaymentPending(car)) return false;
            bool repairStateChanged = false;
            if (state.Fuel < kEmergencyFuelReserve) { state.Fuel = kEmergencyFuelReserve; repairStateChanged = true; }
            if (state.Condition < kEmergencyConditionReserve) { state.Condition = kEmergencyConditionReserve; repairStateChanged = true; }
            if (repairStateChanged) ApplyNativeTooltipName(car);
            return state.Fuel > kEmergencyFuelReserve + 0.001f && state.Condition > kEmergencyConditionReserve + 0.001f;
        }

        /// <summary>
        /// With no state the car counts as already at reserve. The small epsilon treats values
        /// within 0.001 of the reserve as empty.
        /// </summary>
        public static bool IsFuelAtEmergencyReserve(CarOwnable car)
        {
            VehicleState state = GetOrCreateState(car);
            if (state == null) return true;
            if (state.Fuel < kEmergencyFuelReserve) { state.Fuel = kEmergencyFuelReserve; ApplyNativeTooltipName(car); }
            return state.Fuel <= kEmergencyFuelReserve + 0.001f;
        }

        /// <summary>
        /// Returns 0 without state. Otherwise it clamps the stored fuel, and a value below the
        /// reserve is lifted to it and written back, so readers never see less than the reserve.
        /// </summary>
        public static float GetFuel(CarOwnable car)
        {
            VehicleState state = GetOrCreateState(car);
            if (state == null) return 0;
            float fuelValue = Clamp(state.Fuel);
            if (fuelValue < kEmergencyFuelReserve) { fuelValue = kEmergencyFuelReserve; state.Fuel = fuelValue; ApplyNativeTooltipName(car); }
            return fuelValue;
        }

        /// <summary>
        /// Same as the fuel check, but for condition: missing state counts as at reserve.
        /// </summary>
        public static bool IsConditionAtEmergencyReserve(CarOwnable car)
        {
            VehicleState state = GetOrCreateState(car);
            if (state == null) return true;
            if (state.Condition < kEmergencyConditionReserve) { state.Condition = kEmergencyConditionReserve; ApplyNativeTooltipName(car); }
            return state.Condition <= kEmergencyConditionReserve + 0.001f;
        }

        /// <summary>
        /// Like GetFuel. A clamped condition below the reserve is raised, stored and shown in the
        /// tooltip.
        /// </summary>
        public static float GetCondition(CarOwnable car)
        {
            VehicleState state = GetOrCreateState(car);
            if (state == null) return 0;
            float conditionValue = Clamp(state.Condition);
            if (conditionValue < kEmergencyConditionReserve) { conditionValue = kEmergencyConditionReserve; state.Condition = conditionValue; ApplyNativeTooltipName(car); }
            return conditionValue;
        }

        /// <summary>
        /// Fuel used is distance times the per-unit rate times the speed multiplier, but fuel never
        /// drops under the emergency reserve. Example: with 20 fuel, a reserve of 5 and a request
        /// of 18, fuel ends at 5 and actualUsed is 15. Negative distance counts as zero, and the
        /// method returns the new fuel level.
        /// </summary>
        public static float ConsumeFuelByDistance(CarOwnable car, float distance)
        {
            VehicleState state = GetOrCreateState(car);
            if (state == null) return 0;
            if (distance < 0) distance = 0;
            float oldFuel = Clamp(state.Fuel);
            if (oldFuel < kEmergencyFuelReserve) oldFuel = kEmergencyFuelReserve;
            float speedMultiplier = GetFuelSpeedMultiplier(car);
            float requestedUsed = distance * kFuelPercentPerWorldUnit * speedMultiplier;
            float newFuel = oldFuel - requestedUsed;
            if (newFuel < kEmergencyFuelReserve) newFuel = kEmergencyFuelReserve;
            float actualUsed = oldFuel - newFuel;
            state.Fuel = newFuel;
            FinishDistanceStateChange(car, state, true);
            if (kVerboseTravelTelemetry) Log("FUEL distance=" + distance.ToString("0.0") + " speedLevel=" + GetRideSpeedLevel(car).ToString() + " multiplier=" + speedMultiplier.ToString("0.00") + " requestedUsed=" + requestedUsed.ToString("0.000") + " actualUsed=" + actualUsed.ToString("0.000") + " reserve=" + kEmergencyFuelReserve.ToString("0.00") + " before=" + oldFuel.ToString("0.00") + " after=" + state.Fuel.ToString("0.00"));
            return state.Fuel;
        }

        /// <summary>
        /// Mirrors the fuel method for condition, using its own rate, speed multiplier and reserve.
        /// Condition ends no lower than the reserve.
        /// </summary>
        public static float ConsumeConditionByDistance(CarOwnable car, float distance)
        {
            VehicleState state = GetOrCreateState(car);
            if (state == null) return 0;
            if (distance < 0) distance = 0;
            float oldCondition = Clamp(state.Condition);
            if (oldCondition < kEmergencyConditionReserve) oldCondition = kEmergencyConditionReserve;
            float speedMultiplier = GetConditionSpeedMultiplier(car);
            float requestedUsed = distance * kConditionPercentPerWorldUnit * speedMultiplier;
            float newCondition = oldCondition - requestedUsed;
            if (newCondition < kEmergencyConditionReserve) newCondition = kEmergencyConditionReserve;
            float actualUsed = oldCondition - newCondition;
            state.Condition = newCondition;
            FinishDistanceStateChange(car, state, true);
            if (kVerboseTravelTelemetry) Log("CONDITION distance=" + distance.ToString("0.0") + " speedLevel=" + GetRideSpeedLevel(car).ToString() + " multiplier=" + speedMultiplier.ToString("0.00") + " requestedUsed=" + requestedUsed.ToString("0.000") + " actualUsed=" + actualUsed.ToString("0.000") + " reserve=" + kEmergencyConditionReserve.ToString("0.00") + " before=" + oldCondition.ToString("0.00") + " after=" + state.Condition.ToString("0.00"));
            return state.Condition;
        }

        /// <summary>
        /// Cleanliness has no reserve, only Clamp. The speed and weather multipliers stack, so
        /// twice the speed factor in rain that doubles dirt uses four times the base amount. It
        /// passes false to FinishDistanceStateChange where fuel and condition pass true.
        /// </summary>
        public static float ConsumeCleanlinessByDistance(CarOwnable car, float distance)
        {
            VehicleState state = GetOrCreateState(car);
            if (state == null) return 0;
            if (distance < 0) distance = 0;
            float oldCleanliness = Clamp(state.Cleanliness);
            float speedMultiplier = GetCleanlinessSpeedMultiplier(car);
            string weatherName;
            float weatherMultiplier = GetCleanlinessWeatherMultiplier(out weatherName);
            float used = distance * kCleanlinessPercentPerWorldUnit * speedMultiplier * weatherMultiplier;
            state.Cleanliness = Clamp(oldCleanliness - used);
            FinishDistanceStateChange(car, state, false);
            // Movements of 0.05 units or less are too small to trigger a fine check.
            if (distance > 0.05f) TryIssueDirtyCarFine(car, state);
            if (kVerboseTravelTelemetry) Log("CLEANLINESS distance=" + distance.ToString("0.0") + " speedLevel=" + GetRideSpeedLevel(car).ToString() + " speedMultiplier=" + speedMultiplier.ToString("0.00") + " weather=" + weatherName + " weatherMultiplier=" + weatherMultiplier.ToString("0.00") + " used=" + used.ToString("0.000") + " before=" + oldCleanliness.ToString("0.00") + " after=" + state.Cleanliness.ToString("0.00"));
            return state.Cleanliness;
        }


        /// <summary>
        /// A car whose cleanliness is NaN, infinite or above the threshold is never due. The first
        /// fine is due at once. Later fines need a full dayTicks since the last one. Example: last
        /// at 1000 with dayTicks 500 gives false at 1499 and true at 1500. A clock earlier than the
        /// last fine, or a dayTicks of zero or less, gives false.
        /// </summary>
        public static bool DirtyCarFineIsDue(VehicleState state, long now, long dayTicks)
        {
            if (state == null || float.IsNaN(state.Cleanliness) || float.IsInfinity(state.Cleanliness) ||
                state.Cleanliness > DirtyCarFineThreshold) return false;
            if (!state.DirtyFineIssued) return true;
            return dayTicks > 0 && now >= state.LastDirtyFineTick && now - state.LastDirtyFineTick >= dayTicks;
        }

        /// <summary>
        /// Pays as much of the debt as funds allow. A debt of 600 with funds of 250 pays 250. The
        /// cast fits in an int because the result never exceeds funds.
        /// </summary>
        public static int DirtyFineDebtPayment(long debt, int funds)
        {
            if (debt <= 0 || funds <= 0) return 0;
            return (int)Math.Min(debt, funds);
        }

        /// <summary>
        /// Searches the persisted account list for the household's id, and the first match wins.
        /// Households that are null or have id 0 never get an account. With create set, a missing
        /// account is added to the persisted list.
        /// </summary>
        private static DirtyFineHouseholdAccount FindDirtyFineAccount(Household household, bool create)
        {
            if (household == null || household.HouseholdId == 0) return null;
            EnsureStateStore();
            for (int i = 0; i < sPersistedData.DirtyFineAccounts.Count; i++)
            {
                DirtyFineHouseholdAccount item = sPersistedData.DirtyFineAccounts[i];
                if (item != null && item.HouseholdId == household.HouseholdId) return item;
            }
            if (!create) return null;
            DirtyFineHouseholdAccount created = new DirtyFineHouseholdAccount();
            created.HouseholdId = household.HouseholdId;
            sPersistedData.DirtyFineAccounts.Add(created);
            return created;
        }

        public static long GetDirtyCarFineDebt(Household household)
        {
            DirtyFineHouseholdAccount account = FindDirtyFineAccount(household, false);
            // A negative stored balance is reported as no debt.
            return account == null ? 0 : Math.Max(0L, account.UnpaidDirtyCarFines);
        }

        /// <summary>
        /// A car counts as the active family's only if neither its owner lot nor its home lot
        /// belongs to another household. Then either lot must be the active home, a preferred owner
        /// must be found, or the car's state must name a preferred owner who is a Sim of the active
        /// household.
        /// </summary>
        private static bool IsActiveFamilyVehicleForDirtyFine(CarOwnable car)
        {
            Household active = Household.ActiveHousehold;
            if (car == null || car.HasBeenDestroyed || active == null) return false;
            Lot activeLot = active.LotHome;
            Lot ownerLot = car.GetOwnerLot();
            Lot carHome = car.LotHome;
            if (ownerLot != null && ownerLot.Household != null && !object.ReferenceEquals(ownerLot.Household, active)) return false;
            if (carHome != null && carHome.Household != null && !object.ReferenceEquals(carHome.Household, active)) return false;
            if (activeLot != null && (object.ReferenceEquals(ownerLot, activeLot) || object.ReferenceEquals(carHome, activeLot))) return true;
            if (FindPreferredOwner(car) != null) return true;
            VehicleState state = FindState(car.ObjectId);
            if (state != null && state.PreferredOwnerSimDescriptionId != 0 && active.Sims != null)
            {
                foreach (Sim sim in active.Sims)
                {
                    if (sim != null && sim.SimDescription != null && sim.SimDescription.SimDescriptionId == state.PreferredOwnerSimDescriptionId) return true;
                }
            }
            return false;
        }

        private static bool DirtyCarIsDrivenOutsideHome(CarOwnable car)
        {
            // Fines apply only while a member of the active household drives the car and it is not
            // in an inventory.
            if (!IsActiveFamilyVehicleForDirtyFine(car) || car.InInventory || car.Driver == null || !car.Driver.IsInActiveHousehold) return false;
            Household active = Household.ActiveHousehold;
            Lot home = active.LotHome;
            if (home == null) return false;
            Lot lot = LotManager.GetLotAtPoint(car.Position);
            // An active household without a home lot never gets fines here. A position on no lot
            // counts as away from home.
            return lot == null || lot.LotId != home.LotId;
        }

        /// <summary>
        /// Notices are kept only for the active household, and switching households drops notices
        /// left from the previous one. Only one display task is queued per batch, and later texts
        /// join the pending list. If queuing fails, the flag is reset so the next notice tries
        /// again.
        /// </summary>
        private static void QueueDirtyFineNotice(Household household, string text)
        {
            if (household == null || !object.ReferenceEquals(household, Household.ActiveHousehold)) return;
            if (sDirtyFineNoticeHouseholdId != household.HouseholdId)
            {
                sDirtyFineNotices.Clear();
                sDirtyFineNoticeHouseholdId = household.HouseholdId;
            }
            sDirtyFineNotices.Add(text);
            if (sDirtyFineNoticeQueued) return;
            sDirtyFineNoticeQueued = true;
            try { Simulator.AddObject(new Sims3.UI.OneShotFunctionTask(new Sims3.UI.Function(ShowDirtyFineNotices))); }
            catch (Exception ex) { sDirtyFineNoticeQueued = false; Log("DIRTY_FINE NOTICE_QUEUE_ERROR " + ex.ToString()); }
        }

        /// <summary>
        /// Runs later as a one-shot task. The flag is cleared first so notices added after this
        /// point queue a new task. Pending notices are dropped if the active household changed in
        /// the meantime, and the rest are joined with blank lines into one pausing dialog.
        /// </summary>
        private static void ShowDirtyFineNotices()
        {
            sDirtyFineNoticeQueued = false;
            Household active = Household.ActiveHousehold;
            if (active == null || active.HouseholdId != sDirtyFineNoticeHouseholdId) { sDirtyFineNotices.Clear(); return; }
            if (sDirtyFineNotices.Count == 0) return;
            string body = string.Join("\n\n", sDirtyFineNotices.ToArray());
            sDirtyFineNotices.Clear();
            try { SimpleMessageDialog.Show(DriveText.L("Drive Life — Штрафы за грязную машину", "Drive Life — Dirty Car Fines"), body, ModalDialog.PauseMode.PauseTask); }
            catch (Exception ex) { Log("DIRTY_FINE NOTICE_ERROR " + ex.ToString()); }
        }

        /// <summary>
        /// Pays as much debt as current funds allow, and only for the active household. The
        /// collecting flag blocks a nested collection while funds are being changed. Example: a
        /// debt of 600 with 400 in funds pays 400 and leaves 200.
        /// </summary>
        private static int CollectDirtyFineDebt(Household household, bool notify)
        {
            if (sDirtyFineCollecting || household == null || !object.ReferenceEquals(household, Household.ActiveHousehold)) return 0;
            DirtyFineHouseholdAccount account = FindDirtyFineAccount(household, false);
            if (account == null) return 0;
            int funds = household.FamilyFunds;
            int payment = DirtyFineDebtPayment(account.UnpaidDirtyCarFines, funds);
            if (payment <= 0) return 0;
            int actual = 0;
            sDirtyFineCollecting = true;
            try
            {
                // If changing funds throws, the amount paid is estimated from how far funds
                // actually fell, kept between 0 and the payment. The finally block lowers the debt
                // by that amount whether or not an error occurred.
                try { household.ModifyFamilyFunds(-payment); actual = payment; }
                catch (Exception ex) { actual = (int)Math.Max(0L, Math.Min(payment, (long)funds - household.FamilyFunds)); Log("DIRTY_FINE COLLECTION_ERROR " + ex.ToString()); }
            }
            finally { account.UnpaidDirtyCarFines = Math.Max(0L, account.UnpaidDirtyCarFines - actual); sDirtyFineCollecting = false; }
            if (actual > 0)
            {
                Log("DIRTY_FINE DEBT_COLLECTED household=" + household.HouseholdId.ToString() + " paid=" + actual.ToString() + " debt=" + account.UnpaidDirtyCarFines.ToString());
                if (notify) QueueDirtyFineNotice(household, DriveText.L("Погашение задолженности за грязные автомобили.\n", "Paying outstanding dirty car fines.\n") + DriveText.L("Списано: §", "Paid: §") + actual.ToString() + DriveText.L(".\nОсталось долга: §", ".\nRemaining debt: §") + account.UnpaidDirtyCarFines.ToString() + ".");
            }
            return actual;
        }

        /// <summary>
        /// Issues at most one fine per car per Sim day. Example: a dirty car driven off the home
        /// lot is fined once, and the fine is paid from funds right away where possible. All errors
        /// are logged and swallowed, so a failure never breaks the travel update that called it.
        /// </summary>
        private static void TryIssueDirtyCarFine(CarOwnable car, VehicleState state)
        {
            try
            {
                if (state == null || float.IsNaN(state.Cleanliness) || float.IsInfinity(state.Cleanliness) ||
                    state.Cleanliness > DirtyCarFineThreshold || !DirtyCarIsDrivenOutsideHome(car)) return;
                long now = SimClock.CurrentTicks;
                // If the clock reads earlier than the last fine, the stamp is reset to now and no
                // fine is given, so the 24-hour wait restarts from the current time.
                if (state.DirtyFineIssued && now < state.LastDirtyFineTick) { state.LastDirtyFineTick = now; return; }
                // 1440 minutes is one Sim day, the wait between fines for the same car.
                if (!DirtyCarFineIsDue(state, now, SimClock.ConvertToTicks(1440f, TimeUnit.Minutes))) return;
                Household household = Household.ActiveHousehold;
                DirtyFineHouseholdAccount account = FindDirtyFineAccount(household, true);
                if (account == null) return;
                // The old debt is floored at zero and capped just under long.MaxValue before the
                // fine is added.
                account.UnpaidDirtyCarFines = Math.Min(9223372036854775557L, Math.Max(0L, account.UnpaidDirtyCarFines)) + DirtyCarFineAmount;
                state.DirtyFineIssued = true;
                state.LastDirtyFineTick = now;
                // Collection here sends no notice of its own, because the amount paid is reported
                // in the fine notice below.
                int paid = CollectDirtyFineDebt(household, false);
                QueueDirtyFineNotice(household, DriveText.L("Штраф за грязный автомобиль: §250.\n", "Dirty car fine: §250.\n") + DriveText.L("Автомобиль: ", "Car: ") + SafeCarName(car) + DriveText.L(".\nЧистота: ", ".\nCleanliness: ") + Clamp(state.Cleanliness).ToString("0.##") + DriveText.L("%.\nСписано сейчас по штрафам: §", "%.\nFines paid now: §") + paid.ToString() + DriveText.L(".\nЗадолженность семьи: §", ".\nHousehold debt: §") + account.UnpaidDirtyCarFines.ToString() + ".\n\n" + DriveText.L("Для этой машины следующий штраф возможен не раньше чем через 24 игровых часа.", "This car cannot receive another fine for at least 24 Sim hours."));
                Log("DIRTY_FINE ISSUED car=" + car.ObjectId.ToString() + " household=" + household.HouseholdId.ToString() + " tick=" + now.ToString() + " paid=" + paid.ToString() + " debt=" + account.UnpaidDirtyCarFines.ToString());
            }
            catch (Exception ex) { Log("DIRTY_FINE ISSUE_ERROR " + ex.ToString()); }
        }

        /// <summary>
        /// Schedules one delayed debt collection, and only when there are both funds and debt. The
        /// epoch captured here makes the alarm do nothing if the runtime was reset or the household
        /// changed before it fired. Those paths clear the queued flag themselves.
        /// </summary>
        private static void QueueDirtyFineDebtCollection()
        {
            if (sDirtyFineCollecting || sDirtyFineCollectionQueued) return;
            Household household = Household.ActiveHousehold;
            if (household == null || household.FamilyFunds <= 0 || GetDirtyCarFineDebt(household) <= 0) return;
            sDirtyFineCollectionQueued = true;
            long epoch = sDirtyFineRuntimeEpoch;
            try
            {
                AlarmManager.Global.AddAlarm(0.1f, TimeUnit.Minutes, new AlarmTimerCallback(delegate
                {
                    if (epoch != sDirtyFineRuntimeEpoch) return;
                    sDirtyFineCollectionQueued = false;
                    // Collection runs only if the same household is still active when the alarm
                    // fires.
                    if (object.ReferenceEquals(household, Household.ActiveHousehold)) CollectDirtyFineDebt(household, true);
                }), "DriveLife dirty fine debt collection", AlarmType.DeleteOnReset, null);
            }
            catch (Exception ex) { sDirtyFineCollectionQueued = false; Log("DIRTY_FINE COLLECTION_QUEUE_ERROR " + ex.ToString()); }
        }

        /// <summary>
        /// Only rises in funds start collection, so the drop caused by paying a fine does not queue
        /// another one.
        /// </summary>
        private static void OnDirtyFineFamilyFundsChanged(int oldFunds, int newFunds)
        {
            if (newFunds <= oldFunds) return;
            QueueDirtyFineDebtCollection();
        }

        /// <summary>
        /// Keeps the funds listener on whichever household is active now. On a change it detaches
        /// from the old household, bumps the epoch to void pending alarms, and clears the travel
        /// samples and car candidates. Those belong to the previous household.
        /// </summary>
        private static void EnsureDirtyFineFundsListener()
        {
            Household active = Household.ActiveHousehold;
            if (object.ReferenceEquals(active, sDirtyFineFundsHousehold)) return;
            if (sDirtyFineFundsHousehold != null) sDirtyFineFundsHousehold.FamilyFundsChanged -= OnDirtyFineFamilyFundsChanged;
            sDirtyFineFundsHousehold = active;
            InstallActiveInventoryCarInteractions();
            sDirtyFineRuntimeEpoch++;
            sDirtyFineCollectionQueued = false;
            sDirtyCarTravelSamples.Clear();
            sDirtyCarTravelSpare.Clear();
            sDirtyFineCarCandidates = null;
            if (active != null) active.FamilyFundsChanged += OnDirtyFineFamilyFundsChanged;
        }

        /// <summary>
        /// Runs on every alarm tick. It compares each eligible car's position with its last sample
        /// and turns the movement into wear and fine checks. Cars not seen this tick drop out
        /// because only present cars are written into the new map. The two dictionaries are swapped
        /// at the end, so each tick reuses the other map.
        /// </summary>
        private static void DirtyCarFineUpdate()
        {
            long profileSample = Talsavel.Performance.ProfileClient.Begin("DriveLife", "DirtyCarFineUpdate");
            try
            {
                EnsureDirtyFineFundsListener();
                QueueDirtyFineDebtCollection();
                Household household = Household.ActiveHousehold;
                if (household == null) { sDirtyCarTravelSamples.Clear(); sDirtyCarTravelSpare.Clear(); return; }
                CarOwnable[] cars = DirtyFineCarCandidates();
                if (cars == null) return;
                long now = SimClock.CurrentTicks;
                Dictionary<ObjectGuid, DirtyCarTravelSample> next = sDirtyCarTravelSpare;
                next.Clear();
                for (int i = 0; i < cars.Length; i++)
                {
                    CarOwnable car = cars[i];
                    // Only cars driven by a member of the active household, outside an inventory
                    // and belonging to that family, are sampled.
                    if (car == null || car.HasBeenDestroyed || car.Driver == null || !car.Driver.IsInActiveHousehold || car.InInventory || !IsActiveFamilyVehicleForDirtyFine(car)) continue;
                    Vector3 position = car.Position;
                    Sim driver = car.Driver;
                    DirtyCarTravelSample previous;
                    bool hadPrevious = sDirtyCarTravelSamples.TryGetValue(car.ObjectId, out previous);
                    // A movement counts only when the same driver held the car at the previous
                    // sample, the car was not in an inventory, and the sample is strictly older
                    // than now but no more than one Sim minute old. Example: a sample at (0,0,0)
                    // followed by a position at (3,0,4) gives a distance of 5.
                    if (hadPrevious && previous.Driver != null && previous.Driver.IsInActiveHousehold && object.ReferenceEquals(previous.Driver, driver) && !previous.InInventory && now > previous.Tick && now - previous.Tick <= SimClock.ConvertToTicks(1f, TimeUnit.Minutes))
                    {
                        float distance = (position - previous.Position).Length();
                        // Jumps over 500 units are ignored, and so is jitter of 0.05 units or
                        // less.
                        if (distance > 0.05f && distance <= 500f)
                        {
                            // Active ride-around trips, and their drive home, are skipped here, so fuel,
                            // condition and cleanliness are not charged twice for the same movement.
                            if (!DriveLifeRideAround.IsActiveRide(driver, car) && !(driver.CurrentInteraction is DriveLifeRideAround))
                                ConsumeVehicleByDistance(car, distance);
                            // The fine check still runs during ride-around trips, even though wear
                            // is skipped for them.
                            TryIssueDirtyCarFine(car, GetOrCreateState(car));
                        }
                    }
                    // The sample is refreshed after the distance check, so the next tick measures
                    // from the current position.
                    if (!hadPrevious) previous = new DirtyCarTravelSample();
                    previous.Position = position; previous.Tick = now; previous.Driver = driver; previous.InInventory = false;
                    next[car.ObjectId] = previous;
                }
                sDirtyCarTravelSpare = sDirtyCarTravelSamples;
                sDirtyCarTravelSamples = next;
            }
            catch (Exception ex) { ReportErrorOnce("DIRTY_FINE_UPDATE", ex); }
            finally { Talsavel.Performance.ProfileClient.End(profileSample); }
        }

        /// <summary>
        /// Stops any earlier runtime first so the repeating alarm is never added twice. It then
        /// runs one update at once and repeats every quarter Sim minute.
        /// </summary>
        private static void RegisterDirtyCarFineRuntime()
        {
            StopDirtyCarFineRuntime();
            try
            {
                DirtyCarFineUpdate();
                sDirtyCarFineAlarm = AlarmManager.Global.AddAlarmRepeating(
                    0.25f, TimeUnit.Minutes, new AlarmTimerCallback(DirtyCarFineUpdate),
                    0.25f, TimeUnit.Minutes, "DriveLife dirty car fines", AlarmType.DeleteOnReset, null);
            }
            catch (Exception ex) { Log("DIRTY_FINE REGISTER_ERROR " + ex.ToString()); }
        }

        /// <summary>
        /// Resets all dirty-fine runtime state: the alarm, the funds listener, samples, cached
        /// candidates and pending notices. Bumping the epoch voids a collection alarm that is
        /// already queued.
        /// </summary>
        private static void StopDirtyCarFineRuntime()
        {
            if (sDirtyCarFineAlarm != AlarmHandle.kInvalidHandle)
            {
                try { AlarmManager.Global.RemoveAlarm(sDirtyCarFineAlarm); } catch { }
            }
            sDirtyCarFineAlarm = AlarmHandle.kInvalidHandle;
            if (sDirtyFineFundsHousehold != null)
            {
                try { sDirtyFineFundsHousehold.FamilyFundsChanged -= OnDirtyFineFamilyFundsChanged; } catch { }
            }
            sDirtyFineFundsHousehold = null;
            sDirtyFineRuntimeEpoch++;
            sDirtyFineCollectionQueued = false; sDirtyFineCollecting = false;
            sDirtyCarTravelSamples.Clear(); sDirtyCarTravelSpare.Clear(); sDirtyFineCarCandidates = null;
            sDirtyFineNotices.Clear(); sDirtyFineNoticeQueued = false;
        }
        /// <summary>
        /// Adds a timestamped line to the wheel diagnostics export.
        /// </summary>
        public static void WheelLog(string text)
        {
            WriteDiagnosticExport("DriveLife_WHEELS__", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + "\r\n");
        }

        /// <summary>
        /// Sends ride messages by prefix. Diagnostic prefixes go to the diag export and home or
        /// service-trip prefixes to the home export, and the rest go to the main log, all tagged
        /// "RIDE ".
        /// </summary>
        public static void RideLog(string text)
        {
            if (!string.IsNullOrEmpty(text) && (text.StartsWith("EA DIAG") || text.StartsWith("EA STEERING") || text.StartsWith("EA SPEED") || text.StartsWith("EA TUNING"))) { DiagLog("RIDE " + text); return; }
            if (!string.IsNullOrEmpty(text) && (text.StartsWith("HOME PLACE") || text.StartsWith("EA HOME") || text.StartsWith("SERVICE TRIP") || text.StartsWith("SERVICE PARK"))) { HomeLog("RIDE " + text); return; }
            Log("RIDE " + text);
        }

        /// <summary>
        /// Opens a fresh export per call, choosing the stack or probe file by the exception flag.
        /// The finally block closes it whenever it was opened, and write errors are swallowed.
        /// </summary>
        public static void ServiceResetLog(string text, bool exception)
        {
            uint export = 0;
            try
            {
                Simulator.CreateExportFile(ref export, exception ? "DriveLife_RESET_STACK__" : "DriveLife_RESET_PROBE__");
                if (export != 0)
                {
                    string msg = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + "\r\n";
                    AppendNativeDiagnostic(export, msg);
                }
            }
            catch { }
            finally
            {
                if (export != 0) { try { Simulator.CloseScriptErrorFile(export); } catch { } }
            }
        }

        /// <summary>
        /// Diagnostic and home lines are buffered and written to their own export files rather than
        /// the main log.
        /// </summary>
        private static void DiagLog(string text) { QueueBufferedDiagnostic("DriveLife_DIAG__", text); }
            private static void HomeLog(string text) { QueueBufferedDiagnostic("DriveLife_HOME__", text); }

    }
}
