/*
 * Manages the auto center's saved identity, its payments and the behaviour of its staff, buyers
 * and customers. The lot, founder, master and player mechanic ids live in sPersistedData, and an
 * id of 0 means that role is unset. Service fees move from the payer's household funds to the
 * founder's household. A set of reflection helpers reads and writes members, and calls
 * zero-argument methods, by trying a list of candidate names. Staff autonomy locking records which
 * mechanism worked, so unlocking reverses that same one. Buyer departures and customer arrival
 * guards are tick deadlines kept in static dictionaries and advanced by per-lot update calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.UI;

namespace VelvaLia.DriveLife {
    public partial class DriveLifeController {
        /// <summary>
        /// Collects cars from the shared family inventory, then from each instantiated household
        /// sim's own inventory, into one list. Each collected car is initialized only after all
        /// collecting is done.
        /// </summary>
        private static void InstallActiveInventoryCarInteractions() {
            Household household = Household.ActiveHousehold;
            if (household == null) return;

            List<CarOwnable> cars = new List<CarOwnable>();
            if (household.SharedFamilyInventory != null) {
                AddCarsFromInventory(household.SharedFamilyInventory.Inventory, cars);
            }

            // Iterates a copy of AllSimDescriptions rather than the household's own collection.
            List<SimDescription> descriptions = new List<SimDescription>(household.AllSimDescriptions);
            foreach (SimDescription description in descriptions) {
                // Null descriptions, sims that are not instantiated and destroyed sims are
                // skipped, so their personal inventories add no cars.
                Sim sim = description != null ? description.CreatedSim : null;
                if (sim != null && !sim.HasBeenDestroyed) {
                    AddCarsFromInventory(sim.Inventory, cars);
                }
            }

            foreach (CarOwnable car in cars) {
                InitializeNewCar(car, "active-family-inventory");
            }
        }

        /// <summary>
        /// Returns true at the first of four tests that passes: the car is in an active-household
        /// inventory, its driver belongs to the active household, a preferred owner is found, or
        /// its home lot or owner lot is the active household's lot. Each of the last three tests is
        /// wrapped so that an exception counts as a failed test and the next test still runs.
        /// </summary>
        private static bool IsActiveHouseholdCarWithoutStoredState(CarOwnable car) {
            if (car == null) return false;
            Household activeHousehold = Household.ActiveHousehold;
            if (activeHousehold == null) return false;

            if (IsInActiveHouseholdInventory(car)) return true;

            try {
                if (car.Driver != null && car.Driver.IsInActiveHousehold) return true;
            } catch { }

            try {
                // Any non-null result counts here, whichever household that owner belongs to.
                if (FindPreferredOwner(car) != null) return true;
            } catch { }

            try {
                Lot activeLot = Household.ActiveHouseholdLot;
                if (activeLot != null && (car.LotHome == activeLot || car.GetOwnerLot() == activeLot)) return true;
            } catch { }

            return false;
        }

        /// <summary>
        /// An id of 0 means no lot is registered. A lookup that throws is also reported as null.
        /// </summary>
        public static Lot AutoCenterLot() {
            EnsureStateStore();
            if (sPersistedData.AutoCenterLotId == 0UL) return null;
            try { return LotManager.GetLot(sPersistedData.AutoCenterLotId); } catch { return null; }
        }

        /// <summary>
        /// Both ids must be set, and both must still resolve: the lot through LotManager, and the
        /// founder among the living sim descriptions.
        /// </summary>
        public static bool HasRegisteredAutoCenter() {
            EnsureStateStore();
            if (sPersistedData.AutoCenterLotId == 0UL || sPersistedData.AutoCenterFounderId == 0UL) return false;
            return AutoCenterLot() != null && FindAutoCenterFounderDescription() != null;
        }

        /// <summary>
        /// This check and the two after it share one rule: an unset role id of 0 never matches.
        /// Each compares the sim's description id with a single stored role id.
        /// </summary>
        public static bool IsAutoCenterFounder(Sim sim) {
            EnsureStateStore();
            return sim != null && sim.SimDescription != null && sPersistedData.AutoCenterFounderId != 0UL && sim.SimDescription.SimDescriptionId == sPersistedData.AutoCenterFounderId;
        }

        public static bool IsAutoCenterMaster(Sim sim) {
            EnsureStateStore();
            return sim != null && sim.SimDescription != null && sPersistedData.AutoCenterMasterId != 0UL && sim.SimDescription.SimDescriptionId == sPersistedData.AutoCenterMasterId;
        }

        public static bool IsAutoCenterPlayerMechanic(Sim sim) {
            EnsureStateStore();
            return sim != null && sim.SimDescription != null && sPersistedData.AutoCenterPlayerMechanicId != 0UL && sim.SimDescription.SimDescriptionId == sPersistedData.AutoCenterPlayerMechanicId;
        }

        /// <summary>
        /// Only the founder and the master count as permanent staff here; the player mechanic does
        /// not.
        /// </summary>
        private static bool IsAutoCenterPermanentStaff(SimDescription description) {
            if (description == null) return false;
            EnsureStateStore();
            ulong id = description.SimDescriptionId;
            return id != 0UL && (id == sPersistedData.AutoCenterFounderId || id == sPersistedData.AutoCenterMasterId);
        }

        /// <summary>
        /// When the performance snapshot is current, its answer is returned as is, even if it is
        /// null, and the living repository is not scanned. Otherwise the method does a linear scan
        /// of the living sims, and an exception during enumeration yields null.
        /// </summary>
        private static SimDescription FindAutoCenterDescription(ulong id) {
            if (id == 0UL) return null;
            if (PerformanceSnapshotIsCurrent()) return PerformanceDescription(id);

            try {
                foreach (SimDescription description in SimDescription.GetAll(SimDescription.Repository.Living)) {
                    if (description != null && description.SimDescriptionId == id) {
                        return description;
                    }
                }
            } catch { }
            return null;
        }

        private static SimDescription FindAutoCenterFounderDescription() {
            EnsureStateStore();
            return FindAutoCenterDescription(sPersistedData.AutoCenterFounderId);
        }

        /// <summary>
        /// A negative amount is treated as 0. A zero cost succeeds at once, without checking either
        /// household. Otherwise the payer's funds are checked first, then the founder's household,
        /// and only then is money moved. For example, with cost 150, payer funds 1000 and founder
        /// funds 200, the result is 850 and 350. If payer and founder share one household, the two
        /// changes cancel out.
        /// </summary>
        public static bool TryChargeAutoCenterService(Sim payer, int amount, string reason, bool notifyPayer) {
            EnsureStateStore();
            if (payer == null || payer.SimDescription == null) return false;
            int cost = amount < 0 ? 0 : amount;
            Household payerHousehold = payer.Household;
            SimDescription founder = FindAutoCenterFounderDescription();
            Household founderHousehold = founder != null ? founder.Household : null;
            // These funds values are used only for the log line, and they read 0 when a household
            // is missing.
            int payerFunds = payerHousehold != null ? payerHousehold.FamilyFunds : 0;
            int founderFunds = founderHousehold != null ? founderHousehold.FamilyFunds : 0;
            string why = string.IsNullOrEmpty(reason) ? "service" : reason;

            Log("AUTOCENTER PAYMENT begin reason=" + why + " payer=" + payer.SimDescription.SimDescriptionId + " cost=" + cost + " payerFundsBefore=" + payerFunds + " founder=" + sPersistedData.AutoCenterFounderId + " founderFundsBefore=" + founderFunds);

            // This early return succeeds even when the founder or the founder's household cannot
            // be found.
            if (cost <= 0) {
                Log("AUTOCENTER PAYMENT free reason=" + why);
                return true;
            }
            if (payerHousehold == null || payerHousehold.FamilyFunds < cost) {
                if (notifyPayer) payer.ShowTNSIfSelectable(DriveText.L("Drive Life: недостаточно средств. Стоимость услуги: §", "Drive Life: insufficient funds. Service cost: §") + cost.ToString(CultureInfo.InvariantCulture) + ".", StyledNotification.NotificationStyle.kDebugAlert);
                Log("AUTOCENTER PAYMENT rejected_funds reason=" + why + " cost=" + cost + " funds=" + payerFunds);
                return false;
            }
            if (founderHousehold == null) {
                if (notifyPayer) payer.ShowTNSIfSelectable(DriveText.L("Drive Life: не удалось определить хозяйство учредителя автоцентра. Оплата отменена.", "Drive Life: the auto center founder's household could not be found. Payment cancelled."), StyledNotification.NotificationStyle.kDebugAlert);
                Log("AUTOCENTER PAYMENT rejected_founder_household reason=" + why + " founder=" + sPersistedData.AutoCenterFounderId);
                return false;
            }

            // The debit is applied before the credit, and nothing undoes the debit if the credit
            // throws.
            payerHousehold.ModifyFamilyFunds(-cost);
            founderHousehold.ModifyFamilyFunds(cost);
            int payerAfter = payerHousehold.FamilyFunds;
            int founderAfter = founderHousehold.FamilyFunds;
            Log("AUTOCENTER PAYMENT success reason=" + why + " cost=" + cost + " payerFundsAfter=" + payerAfter + " founderFundsAfter=" + founderAfter + " transferred=1");
            if (notifyPayer) payer.ShowTNSIfSelectable(DriveText.L("Drive Life: оплачено §", "Drive Life: paid §") + cost.ToString(CultureInfo.InvariantCulture) + DriveText.L(". Сумма зачислена учредителю автоцентра.", ". The amount has been credited to the auto center founder."), StyledNotification.NotificationStyle.kSystemMessage);
            return true;
        }

        /// <summary>
        /// Picks the saved repair bay with the largest positive LastSaleTick; on a tie, the bay
        /// with the lower index is kept. A null list and a list with no positive ticks give
        /// different messages. The price shown is the constant kAutoCenterFinishedCarSalePrice, not
        /// an amount stored on the bay.
        /// </summary>
        private static string AutoCenterLastSaleReceiptText() {
            List<AutoCenterRepairBay> bays = sSavedAutoCenterRepairBays;
            if (bays == null) return DriveText.L("нет зарегистрированных продаж", "no sales recorded");
            AutoCenterRepairBay newest = null;
            for (int i = 0; i < bays.Count; i++) {
                AutoCenterRepairBay candidate = bays[i];
                if (candidate != null && candidate.LastSaleTick > 0L) {
                    if (newest == null || candidate.LastSaleTick > newest.LastSaleTick) newest = candidate;
                }
            }
            if (newest == null) return DriveText.L("нет подтверждённых продаж", "no confirmed sales");
            return DriveText.L("последняя продажа: §", "last sale: §") + kAutoCenterFinishedCarSalePrice.ToString() + DriveText.L(" учредителю ", " to founder ") + newest.LastSaleFounderId.ToString() + DriveText.L("; бюджет §", "; funds §") + newest.LastSaleFundsBefore.ToString() + " → §" + newest.LastSaleFundsAfter.ToString();
        }

        /// <summary>
        /// Shows the founder's name and household funds. A reference comparison against the active
        /// household decides which note is appended, telling the player whether these funds appear
        /// in their own budget.
        /// </summary>
        public static string AutoCenterFounderMoneyText() {
            EnsureStateStore();
            SimDescription founder = FindAutoCenterFounderDescription();
            Household household = founder != null ? founder.Household : null;
            if (household == null) return DriveText.L("хозяйство учредителя не найдено", "the founder's household was not found");
            bool active = object.ReferenceEquals(household, Household.ActiveHousehold);
            return DriveText.L("получатель: ", "recipient: ") + founder.FullName + DriveText.L("; бюджет семьи §", "; household funds §") + household.FamilyFunds.ToString(CultureInfo.InvariantCulture) + (active ? DriveText.L(" (активная семья)", " (active household)") : DriveText.L(" (другая семья: её деньги не видны в бюджете активной семьи)", " (another household: its funds are separate from the active household)"));
        }

        private static SimDescription FindAutoCenterMasterDescription() {
            EnsureStateStore();
            return FindAutoCenterDescription(sPersistedData.AutoCenterMasterId);
        }

        private static SimDescription FindAutoCenterPlayerMechanicDescription() {
            EnsureStateStore();
            return FindAutoCenterDescription(sPersistedData.AutoCenterPlayerMechanicId);
        }

        /// <summary>
        /// Returns the value unchanged when there is no destination type or the value already fits
        /// it. Enums are built through their underlying type, so the int 3 becomes the enum member
        /// with value 3. Other types go through Convert.ChangeType with the invariant culture, so
        /// the string "12" becomes the int 12. If a conversion fails, the original value is
        /// returned, and the caller's SetValue then decides what happens.
        /// </summary>
        private static object ConvertAutoCenterMemberValue(object value, Type destinationType) {
            if (destinationType == null) return value;
            if (value == null) return null;
            if (destinationType.IsInstanceOfType(value)) return value;
            try {
                if (destinationType.IsEnum) {
                    Type underlying = Enum.GetUnderlyingType(destinationType);
                    object numeric = Convert.ChangeType(value, underlying, CultureInfo.InvariantCulture);
                    return Enum.ToObject(destinationType, numeric);
                }
                return Convert.ChangeType(value, destinationType, CultureInfo.InvariantCulture);
            } catch {
                return value;
            }
        }

        /// <summary>
        /// Walks from the runtime type up through each BaseType. At each level it tries the names
        /// in order, checking a property before a field for each name. The first writable match
        /// receives the converted value and the method returns true. Read-only properties and
        /// readonly fields are passed over, exceptions are swallowed so the search goes on, and
        /// false means nothing was written.
        /// </summary>
        private static bool WriteAutoCenterMember(object target, object value, params string[] names) {
            if (target == null || names == null) return false;
            Type type = target.GetType();
            // DeclaredOnly, combined with querying each base type separately, lets private members
            // declared on base classes be found; a lookup on the derived type alone would not
            // return them.
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            while (type != null) {
                for (int i = 0; i < names.Length; i++) {
                    string name = names[i];
                    if (string.IsNullOrEmpty(name)) continue;
                    try {
                        PropertyInfo property = CachedProperty(type, name, flags);
                        if (property != null && property.CanWrite) {
                            property.SetValue(target, ConvertAutoCenterMemberValue(value, property.PropertyType), null);
                            return true;
                        }
                    } catch { }
                    try {
                        FieldInfo field = CachedField(type, name, flags);
                        if (field != null && !field.IsInitOnly) {
                            field.SetValue(target, ConvertAutoCenterMemberValue(value, field.FieldType));
                            return true;
                        }
                    } catch { }
                }
                // The walk ends after System.Object, whose BaseType is null.
                try { type = type.BaseType; } catch { type = null; }
            }
            return false;
        }

        /// <summary>
        /// Uses the same level-by-level search as WriteAutoCenterMember, but returns the first
        /// property or field found, even if its value is null. A null result therefore means either
        /// that no member was found or that the member held null. If a property getter throws, the
        /// field with the same name is tried next.
        /// </summary>
        private static object ReadAutoCenterMember(object target, params string[] names) {
            if (target == null || names == null) return null;
            Type type = target.GetType();
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            while (type != null) {
                for (int i = 0; i < names.Length; i++) {
                    string name = names[i];
                    if (string.IsNullOrEmpty(name)) continue;
                    try {
                        PropertyInfo property = CachedProperty(type, name, flags);
                        if (property != null) return property.GetValue(target, null);
                    } catch { }
                    try {
                        FieldInfo field = CachedField(type, name, flags);
                        if (field != null) return field.GetValue(target);
                    } catch { }
                }
                try { type = type.BaseType; } catch { type = null; }
            }
            return null;
        }

        /// <summary>
        /// Calls the first zero-argument method it finds by name, searching inherited members as
        /// well. If that call throws, the exception is caught inside the loop and the next name is
        /// tried.
        /// </summary>
        private static void InvokeAutoCenterNoArg(object target, params string[] methodNames) {
            if (target == null || methodNames == null) return;
            Type type = target.GetType();
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (int i = 0; i < methodNames.Length; i++) {
                string name = methodNames[i];
                if (string.IsNullOrEmpty(name)) continue;
                try {
                    MethodInfo method = CachedZeroArgumentMethod(type, name, flags);
                    if (method != null) {
                        method.Invoke(target, null);
                        break;
                    }
                } catch { }
            }
        }

        /// <summary>
        /// Returns true only when a matching method was found and its call returned without
        /// throwing. A method that throws falls through to the next candidate name.
        /// </summary>
        private static bool TryInvokeAutoCenterNoArg(object target, params string[] methodNames) {
            if (target == null || methodNames == null) return false;
            Type type = target.GetType();
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (int i = 0; i < methodNames.Length; i++) {
                string name = methodNames[i];
                if (string.IsNullOrEmpty(name)) continue;
                try {
                    MethodInfo method = CachedZeroArgumentMethod(type, name, flags);
                    if (method != null) {
                        method.Invoke(target, null);
                        return true;
                    }
                } catch { }
            }
            return false;
        }

        /// <summary>
        /// Does nothing if this sim already has a lock entry, so a disable count is never raised
        /// twice. The four disable mechanisms are tried in order. The mode number (1 to 4) records
        /// which one succeeded, so UnlockAutoCenterStaffAutonomy can call the matching inverse. If
        /// none succeeded, no entry is stored and a later call tries again.
        /// </summary>
        private static void LockAutoCenterStaffAutonomy(Sim sim) {
            if (sim == null || sim.SimDescription == null || sim.HasBeenDestroyed) return;
            ulong id = sim.SimDescription.SimDescriptionId;
            if (sAutoCenterStaffAutonomyLock.ContainsKey(id)) return;

            int mode = 0;
            // The autonomy object may be null; TryInvokeAutoCenterNoArg returns false for a null
            // target, so modes 2 and 3 are then skipped.
            object autonomy = ReadAutoCenterMember(sim, "Autonomy", "mAutonomy");
            if (TryInvokeAutoCenterNoArg(sim, "DisableAutonomousInteractions")) mode = 1;
            else if (TryInvokeAutoCenterNoArg(autonomy, "DisableAutonomousInteractions")) mode = 2;
            else if (TryInvokeAutoCenterNoArg(autonomy, "IncreaseAutonomousDisableCount")) mode = 3;
            else if (TryInvokeAutoCenterNoArg(sim, "IncreaseAutonomousDisableCount")) mode = 4;

            if (mode != 0) {
                sAutoCenterStaffAutonomyLock[id] = mode;
                Log("AUTOCENTER STAFF AUTONOMY LOCK sim=" + id + " mode=" + mode);
            }

            // Queued autonomous interactions are cancelled even when no disable mechanism worked.
            try { InvokeAutoCenterNoArg(sim.InteractionQueue, "CancelAutonomousInteractions"); } catch { }
        }

        private static void UnlockAutoCenterStaffAutonomy(SimDescription description) {
            if (description == null) return;
            ulong id = description.SimDescriptionId;
            int mode;
            // The entry is removed before the sim is checked. For a sim that is not instantiated
            // or is destroyed, the record is therefore dropped without the inverse call.
            if (!sAutoCenterStaffAutonomyLock.TryGetValue(id, out mode)) return;
            sAutoCenterStaffAutonomyLock.Remove(id);
            Sim sim = description.CreatedSim;
            if (sim == null || sim.HasBeenDestroyed) return;
            object autonomy = ReadAutoCenterMember(sim, "Autonomy", "mAutonomy");
            if (mode == 1) TryInvokeAutoCenterNoArg(sim, "EnableAutonomousInteractions");
            else if (mode == 2) TryInvokeAutoCenterNoArg(autonomy, "EnableAutonomousInteractions");
            else if (mode == 3) TryInvokeAutoCenterNoArg(autonomy, "DecreaseAutonomousDisableCount");
            else if (mode == 4) TryInvokeAutoCenterNoArg(sim, "DecreaseAutonomousDisableCount");
            Log("AUTOCENTER STAFF AUTONOMY UNLOCK sim=" + id + " mode=" + mode);
        }

        /// <summary>
        /// Converts the first member found among the age names to an int; an enum age becomes its
        /// numeric value. A missing member or a failed conversion gives 0.
        /// </summary>
        private static int ReadAutoCenterAge(SimDescription description) {
            object value = ReadAutoCenterMember(description, "Age", "mAge", "SimAge", "mSimAge");
            if (value == null) return 0;
            try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); } catch { return 0; }
        }

        /// <summary>
        /// The founder is checked first, so an id held by both the founder and the master returns
        /// the founder's age. Any other id returns 0.
        /// </summary>
        private static int GetAutoCenterLockedAge(ulong id) {
            EnsureStateStore();
            if (id == sPersistedData.AutoCenterFounderId) return sPersistedData.AutoCenterFounderAge;
            if (id == sPersistedData.AutoCenterMasterId) return sPersistedData.AutoCenterMasterAge;
            return 0;
        }

        /// <summary>
        /// An id held by both roles updates both ages. The mirror call runs after every call, even
        /// when the id matched neither role.
        /// </summary>
        private static void SetAutoCenterLockedAge(ulong id, int age) {
            EnsureStateStore();
            if (id == sPersistedData.AutoCenterFounderId) sPersistedData.AutoCenterFounderAge = age;
            if (id == sPersistedData.AutoCenterMasterId) sPersistedData.AutoCenterMasterAge = age;
            MirrorAutoCenterDataToDirectStore();
        }

        /// <summary>
        /// Sets each of these six motives to 100 where the sim has it. Missing motives are skipped,
        /// and a failure on one motive does not stop the rest.
        /// </summary>
        private static void FillAutoCenterStaffMotives(Sim sim) {
            if (sim == null || sim.Motives == null) return;
            CommodityKind[] kinds = new CommodityKind[] {
                CommodityKind.Hunger,
                CommodityKind.Fun,
                CommodityKind.Energy,
                CommodityKind.Hygiene,
                CommodityKind.Social,
                CommodityKind.Bladder
            };
            for (int i = 0; i < kinds.Length; i++) {
                try {
                    if (sim.Motives.HasMotive(kinds[i])) sim.Motives.SetValue(kinds[i], 100f);
                } catch { }
            }
        }

        /// <summary>
        /// Removes queued go-home interactions and also deletes the GoHome motive itself, so the
        /// sim has no go-home motive to act on.
        /// </summary>
        private static void BlockAutoCenterStaffGoingHome(Sim sim) {
            if (sim == null || sim.HasBeenDestroyed) return;
            try { Sim.RemoveGoHomeInteractions(sim, true); } catch { }
            try {
                if (sim.Motives != null && sim.Motives.HasMotive(CommodityKind.GoHome))
                    sim.Motives.RemoveMotive(CommodityKind.GoHome);
            } catch { }
        }

        /// <summary>
        /// Only recreates the GoHome motive; the go-home interactions removed by
        /// BlockAutoCenterStaffGoingHome are not restored.
        /// </summary>
        private static void ReleaseAutoCenterStaffGoingHome(Sim sim) {
            if (sim == null || sim.HasBeenDestroyed) return;
            try {
                if (sim.Motives != null && !sim.Motives.HasMotive(CommodityKind.GoHome))
                    sim.Motives.CreateMotive(CommodityKind.GoHome);
            } catch { }
        }

        /// <summary>
        /// A sim counts as selectable if any one test passes: it is in the active household,
        /// IsSelectable is true, or a reflected IsSelectable or IsInActiveHousehold member holds
        /// true. A missing or non-bool member counts as false.
        /// </summary>
        private static bool IsAutoCenterSelectableSim(Sim sim) {
            if (sim == null || sim.HasBeenDestroyed || sim.SimDescription == null) return false;
            try {
                Household active = Household.ActiveHousehold;
                if (active != null && sim.Household == active) return true;
            } catch { }
            try { if (sim.IsSelectable) return true; } catch { }
            object value = ReadAutoCenterMember(sim, "IsSelectable", "IsInActiveHousehold");
            return value is bool && (bool)value;
        }

        private static void ScheduleAutoCenterBuyerDeparture(Sim buyer) {
            if (buyer == null || buyer.SimDescription == null || buyer.HasBeenDestroyed || AutoCenterBuyerIsGhost(buyer)) return;
            ulong id = buyer.SimDescription.SimDescriptionId;
            long now = SimClock.CurrentTicks;
            // Marks the buyer as leaving for the next 20 game minutes.
            sAutoCenterBuyerLeavingUntil[id] = now + SimClock.ConvertToTicks(20f, TimeUnit.Minutes);
            // Leave a short visible pause immediately after the purchase.  The
            // exit route is requested later through the next several lot updates.
            sAutoCenterBuyerDepartureAt[id] = now + SimClock.ConvertToTicks(0.75f, TimeUnit.Minutes);
            // Clears any pending access-eject entry so it does not act on a buyer who is already
            // being sent away.
            sAutoCenterAccessEjectUntil.Remove(id);
            Log("AUTOCENTER SALE BUYER EXIT SCHEDULED sim=" + id);
        }

        /// <summary>
        /// Works on a copy of the keys, because the loop removes and rewrites dictionary entries
        /// while it runs. A buyer who is gone or off the lot has both entries removed. Otherwise,
        /// once the deadline passes, the method postpones by 1 minute while the purchase is in
        /// progress, rechecks in 2 minutes if the visitor already has a departure, and otherwise
        /// requests a walk home and rechecks in 3 minutes.
        /// </summary>
        private static void UpdateAutoCenterBuyerDepartures(Lot lot) {
            if (lot == null || sAutoCenterBuyerDepartureAt.Count == 0) return;
            long now = SimClock.CurrentTicks;
            List<ulong> ids = new List<ulong>(sAutoCenterBuyerDepartureAt.Keys);
            for (int i = 0; i < ids.Count; i++) {
                ulong id = ids[i];
                long due;
                if (!sAutoCenterBuyerDepartureAt.TryGetValue(id, out due)) continue;
                Sim buyer = FindAutoCenterBuyerById(id);
                // This is the only path that clears a buyer's entries, so the walk home is
                // requested again every 3 minutes until the buyer leaves the lot.
                if (buyer == null || buyer.HasBeenDestroyed || buyer.LotCurrent != lot) {
                    sAutoCenterBuyerDepartureAt.Remove(id);
                    sAutoCenterBuyerLeavingUntil.Remove(id);
                    Log("AUTOCENTER SALE BUYER LEFT sim=" + id);
                    continue;
                }
                if (now < due) continue;
                InteractionInstance current = buyer.CurrentInteraction;
                if (current is DriveLifeAutoCenterBuyerPurchase ||
                    (current != null && current.Target is GameObject &&
                     IsAutoCenterStoreFixerCar(current.Target as GameObject))) {
                    // Give the brief purchase pause to finish.
                    sAutoCenterBuyerDepartureAt[id] = now + SimClock.ConvertToTicks(1f, TimeUnit.Minutes);
                    continue;
                }

                if (AutoCenterVisitorHasDeparture(buyer)) {
                    sAutoCenterBuyerDepartureAt[id] = now + SimClock.ConvertToTicks(2f, TimeUnit.Minutes);
                    continue;
                }

                try {
                    // ResetException is rethrown rather than logged; other errors are reported
                    // once under one key.
                    Sim.MakeSimGoHome(buyer, false);
                    Log("AUTOCENTER SALE BUYER WALK HOME REQUESTED sim=" + id);
                } catch (ResetException) { throw; }
                catch (Exception ex) { ReportErrorOnce("AUTOCENTER_SALE_BUYER_EXIT", ex); }
                sAutoCenterBuyerDepartureAt[id] = now + SimClock.ConvertToTicks(3f, TimeUnit.Minutes);
            }
        }

        /// <summary>
        /// Only selectable sims standing on the registered auto center lot are tracked. Registering
        /// again replaces the sim's 45-minute window. The role value is only written to the log.
        /// </summary>
        public static void RegisterAutoCenterCustomerArrival(Sim sim, int role) {
            if (sim == null || sim.HasBeenDestroyed || !IsAutoCenterSelectableSim(sim) ||
                sim.LotCurrent != AutoCenterLot()) return;
            long until = SimClock.CurrentTicks + SimClock.ConvertToTicks(45f, TimeUnit.Minutes);
            sAutoCenterCustomerArrivalUntil[sim] = until;
            RideLog("SERVICE CUSTOMER ARRIVED role=" + role + " actor=" + sim.ObjectId + " home_guard_until=" + until);
        }

        /// <summary>
        /// Iterates a copy of the keys because entries are removed inside the loop. A guard ends
        /// when the sim is gone, has timed out, has left the lot or is no longer selectable.
        /// Otherwise the queue and the current interaction are scanned for type names containing
        /// GoHome or ReturnHome, compared case-insensitively. For example, an autonomous action
        /// whose type name contains GoHome is cancelled.
        /// </summary>
        private static void MaintainAutoCenterCustomerArrival(Lot lot) {
            if (lot == null || sAutoCenterCustomerArrivalUntil.Count == 0) return;
            long now = SimClock.CurrentTicks;
            List<Sim> sims = new List<Sim>(sAutoCenterCustomerArrivalUntil.Keys);
            for (int i = 0; i < sims.Count; i++) {
                Sim sim = sims[i];
                long until;
                if (!sAutoCenterCustomerArrivalUntil.TryGetValue(sim, out until)) continue;
                if (sim == null || sim.HasBeenDestroyed || now >= until ||
                    sim.LotCurrent != lot || !IsAutoCenterSelectableSim(sim)) {
                    RideLog("SERVICE CUSTOMER GUARD END actor=" +
                            (sim == null ? "none" : sim.ObjectId.ToString()) +
                            " timedOut=" + (now >= until) +
                            " onServiceLot=" + (sim != null && sim.LotCurrent == lot));
                    sAutoCenterCustomerArrivalUntil.Remove(sim);
                    continue;
                }
                if (sim.InteractionQueue == null) continue;
                List<InteractionInstance> queue = AutoCenterQueueSnapshot(sim);
                InteractionInstance current = sim.CurrentInteraction;
                // The current interaction is added only if the queue snapshot lacks it, so no item
                // is examined twice.
                if (current != null && !queue.Contains(current)) queue.Add(current);
                for (int j = 0; j < queue.Count; j++) {
                    InteractionInstance item = queue[j];
                    if (item == null) continue;
                    // FullName can be null for some types, so the short name is used as a
                    // fallback.
                    string actionName = item.GetType().FullName ?? item.GetType().Name;
                    if (actionName.IndexOf("GoHome", StringComparison.OrdinalIgnoreCase) < 0 &&
                        actionName.IndexOf("ReturnHome", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    object autonomousValue = ReadAutoCenterMember(item, "Autonomous", "mAutonomous", "IsAutonomous");
                    // A missing or non-bool flag is treated as not autonomous, so that action is
                    // left alone and only logged.
                    bool autonomous = autonomousValue is bool && (bool)autonomousValue;
                    if (!autonomous) {
                        RideLog("SERVICE CUSTOMER DEPARTURE OBSERVED actor=" + sim.ObjectId +
                                " action=" + actionName + " autonomy=" +
                                (autonomousValue == null ? "unknown" : autonomousValue.ToString()) +
                                " cancelled=False");
                        continue;
                    }
                    bool cancelled = false;
                    try { sim.InteractionQueue.CancelInteraction(item, false); cancelled = true; }
                    catch (ResetException) { throw; }
                    catch (Exception ex) { RideLog("SERVICE CUSTOMER HOME CANCEL ERROR " + ex.GetType().Name); }
                    RideLog("SERVICE CUSTOMER AUTONOMOUS HOME actor=" + sim.ObjectId +
                            " action=" + actionName + " cancelled=" + cancelled);
                }
            }
        }
    }
}
