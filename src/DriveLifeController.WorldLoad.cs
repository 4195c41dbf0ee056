/*
 * Matches saved vehicle state to the cars that exist after a world loads, and refreshes that
 * state's identity data before a save. It also removes world cars from household inventories that
 * still list them, rebuilds per-world runtime on load, and reacts to purchases, inventory
 * additions, placements and taxi rides. RebindPersistedStatesToActiveCars binds states in three
 * passes: exact object id, then a scored identity match in FindBestRebindState, then a last
 * fallback for a lone car. OnWorldLoadFinished clears the static runtime collections and timers,
 * rebinds states, and then installs interactions and registers listeners. OnNewCarEvent and
 * OnObjectPlacedInLot both filter through PrepareObjectChange before they install anything or
 * start tracking a car.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects.Electronics;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.UI;

namespace VelvaLia.DriveLife
{
    public partial class DriveLifeController
    {
        /// <summary>
        /// Scores each stored state against this car and returns the best one, or null if no state
        /// scores at least 5. States in used, and states whose id still resolves to a different
        /// live car, are never picked. A stored type or catalog identity that differs rules the
        /// state out, and a match adds 2. A stored owner that differs from a known owner rules it
        /// out, and a match adds 8. A matching last lot adds 2.
        /// </summary>
        private static VehicleState FindBestRebindState(CarOwnable car, List<VehicleState> used)
        {
            if (car == null)
            {
                return null;
            }

            EnsureStateStore();
            string catalog = SafeCarName(car);
            string typeName = "";
            try { typeName = car.GetType().FullName; } catch { }
            ulong preferredOwner = GetPreferredOwnerSimDescriptionId(car);
            ulong currentLotId = GetVehicleIdentityLotId(car);
            VehicleState best = null;
            int bestScore = -1;
            // Ties in score go to the most recently touched state, so the serial starts below any
            // real value.
            long bestSerial = long.MinValue;

            for (int i = 0; i < sVehicleStates.Count; i++)
            {
                VehicleState candidate = sVehicleStates[i];
                // The used list holds states already bound earlier in the same rebind run, so one
                // state can't be given to two cars.
                if (candidate == null || (used != null && used.Contains(candidate)))
                {
                    continue;
                }

                try
                {
                    // If the lookup throws, the state is still scored as if no live car held its
                    // id.
                    CarOwnable liveCandidate = GameObject.GetObject<CarOwnable>(candidate.VehicleId);
                    if (liveCandidate != null && !object.ReferenceEquals(liveCandidate, car))
                    {
                        continue;
                    }
                }
                catch { }

                int score = 0;
                if (!string.IsNullOrEmpty(candidate.TypeIdentity))
                {
                    if (candidate.TypeIdentity != typeName)
                    {
                        continue;
                    }
                    score += 2;
                }
                if (!string.IsNullOrEmpty(candidate.CatalogIdentity))
                {
                    if (candidate.CatalogIdentity != catalog)
                    {
                        continue;
                    }
                    score += 2;
                }
                // If the car's own owner can't be found (preferredOwner is 0), a state with an
                // owner is neither rejected nor scored for it.
                if (candidate.PreferredOwnerSimDescriptionId != 0)
                {
                    if (preferredOwner != 0 && candidate.PreferredOwnerSimDescriptionId != preferredOwner)
                    {
                        continue;
                    }
                    if (preferredOwner != 0)
                    {
                        score += 8;
                    }
                }
                if (candidate.LastLotId != 0 && currentLotId != 0 && candidate.LastLotId == currentLotId)
                {
                    score += 2;
                }
                // A stored position of all zeros within 0.001 is read as "never recorded", so
                // distance is neither used as a filter nor as a bonus.
                bool hasSpatialStateEvidence = Math.Abs(candidate.LastPositionX) > 0.001f ||
                    Math.Abs(candidate.LastPositionY) > 0.001f ||
                    Math.Abs(candidate.LastPositionZ) > 0.001f;
                if (hasSpatialStateEvidence)
                {
                    float distanceSquared = IdentityDistanceSquared(car, candidate);
                    // The distance is squared, so 10000 means more than 100 units away, which
                    // rejects the state. Within 20 units (400) it adds 5, otherwise 3. For
                    // example, a state with only matching type and catalog scores 4 and is
                    // rejected, but the same state parked 15 units away scores 9.
                    if (distanceSquared > 10000f)
                    {
                        continue;
                    }
                    score += distanceSquared <= 400f ? 5 : 3;
                }
                if (score > bestScore || (score == bestScore && candidate.LastTouchSerial > bestSerial))
                {
                    best = candidate;
                    bestScore = score;
                    bestSerial = candidate.LastTouchSerial;
                }
            }

            // A score of 5 can come from the owner match alone (8), from spatial evidence alone
            // (5), or from type, catalog and lot together (6).
            return bestScore >= 5 ? best : null;
        }

        /// <summary>
        /// Binds persisted states to active-household cars in a fixed order. All exact id matches
        /// are claimed first, so the scored pass in the second loop can't take a state that belongs
        /// to a car still holding its old id. Every bound state goes into consumed, which keeps
        /// later passes from binding it again.
        /// </summary>
        private static void RebindPersistedStatesToActiveCars()
        {
            EnsureStateStore();
            CarOwnable[] world = PerformanceWorldObjects<CarOwnable>();
            if (world == null)
            {
                return;
            }

            List<CarOwnable> candidates = new List<CarOwnable>();
            for (int i = 0; i < world.Length; i++)
            {
                CarOwnable car = world[i];
                // Only cars chosen by IsActiveHouseholdCarWithoutStoredState take part. Other
                // world cars are neither rebound nor counted in activeCars.
                if (car != null && IsActiveHouseholdCarWithoutStoredState(car))
                {
                    candidates.Add(car);
                }
            }

            List<VehicleState> consumed = new List<VehicleState>();
            for (int i = 0; i < candidates.Count; i++)
            {
                CarOwnable car = candidates[i];
                VehicleState exact = FindState(car.ObjectId);
                if (exact == null)
                {
                    continue;
                }

                // Refreshes the stored identity fields from the car, so the next load can match on
                // type, catalog, owner, lot and position.
                UpdateStateIdentity(car, exact, false);
                consumed.Add(exact);
                StateLog("REBIND exact car=" + SafeCarName(car) + " id=" + car.ObjectId.ToString() + " fuel=" + exact.Fuel.ToString("0.00") + " condition=" + exact.Condition.ToString("0.00") + " cleanliness=" + exact.Cleanliness.ToString("0.00"));
            }

            for (int i = 0; i < candidates.Count; i++)
            {
                CarOwnable car = candidates[i];
                // Skips cars bound in the exact pass.
                if (FindState(car.ObjectId) != null)
                {
                    continue;
                }

                VehicleState rebound = FindBestRebindState(car, consumed);
                if (rebound == null)
                {
                    continue;
                }

                // The old id is captured before UpdateStateIdentity changes the state, for the log
                // line.
                ObjectGuid oldId = rebound.VehicleId;
                UpdateStateIdentity(car, rebound, false);
                consumed.Add(rebound);
                StateLog("REBIND stable car=" + SafeCarName(car) + " oldId=" + oldId.ToString() + " newId=" + car.ObjectId.ToString() + " fuel=" + rebound.Fuel.ToString("0.00") + " condition=" + rebound.Condition.ToString("0.00") + " cleanliness=" + rebound.Cleanliness.ToString("0.00"));
            }

            // Fallback for a household with exactly one candidate car that is still unbound. It
            // takes the most recently touched unconsumed state that has no catalog, type or owner
            // identity at all, so FindBestRebindState could not score it. With two or more
            // candidates this step never runs, because such a state could not be tied to one car.
            if (candidates.Count == 1 && FindState(candidates[0].ObjectId) == null)
            {
                VehicleState legacy = null;
                long bestSerial = long.MinValue;
                for (int i = 0; i < sVehicleStates.Count; i++)
                {
                    VehicleState candidate = sVehicleStates[i];
                    if (candidate == null || consumed.Contains(candidate))
                    {
                        continue;
                    }

                    // As in the identity pass, a state whose id still resolves to another live car
                    // belongs to that car.
                    CarOwnable liveOwner = null;
                    try { liveOwner = GameObject.GetObject<CarOwnable>(candidate.VehicleId); }
                    catch { }
                    if (liveOwner != null && !object.ReferenceEquals(liveOwner, candidates[0]))
                    {
                        continue;
                    }

                    bool hasModernIdentity = !string.IsNullOrEmpty(candidate.CatalogIdentity) ||
                        !string.IsNullOrEmpty(candidate.TypeIdentity) ||
                        candidate.PreferredOwnerSimDescriptionId != 0;
                    // The >= lets a later state in the list with an equal serial replace the
                    // earlier choice.
                    if (!hasModernIdentity && (legacy == null || candidate.LastTouchSerial >= bestSerial))
                    {
                        legacy = candidate;
                        bestSerial = candidate.LastTouchSerial;
                    }
                }

                if (legacy != null)
                {
                    ObjectGuid oldId = legacy.VehicleId;
                    UpdateStateIdentity(candidates[0], legacy, false);
                    consumed.Add(legacy);
                    StateLog("REBIND legacy-single car=" + SafeCarName(candidates[0]) + " oldId=" + oldId.ToString() + " newId=" + candidates[0].ObjectId.ToString() + " fuel=" + legacy.Fuel.ToString("0.00") + " condition=" + legacy.Condition.ToString("0.00") + " cleanliness=" + legacy.Cleanliness.ToString("0.00"));
                }
            }

            StateLog("LOAD STORE states=" + sVehicleStates.Count.ToString() + " activeCars=" + candidates.Count.ToString());
        }

        /// <summary>
        /// Refreshes identity data on every world car that already has a state found by its current
        /// object id. This keeps type, catalog, owner, lot and position current in the saved data
        /// that FindBestRebindState scores on the next load. Cars without a state are left alone.
        /// </summary>
        private static void RefreshStateIdentitiesForSave()
        {
            EnsureStateStore();
            CarOwnable[] world = PerformanceWorldObjects<CarOwnable>();
            if (world == null)
            {
                return;
            }

            for (int i = 0; i < world.Length; i++)
            {
                CarOwnable car = world[i];
                if (car == null)
                {
                    continue;
                }

                VehicleState state = FindState(car.ObjectId);
                if (state != null)
                {
                    UpdateStateIdentity(car, state, false);
                    StateLog("SAVE state car=" + SafeCarName(car) + " id=" + car.ObjectId.ToString() + " fuel=" + state.Fuel.ToString("0.00") + " condition=" + state.Condition.ToString("0.00") + " cleanliness=" + state.Cleanliness.ToString("0.00"));
                }
            }
        }

        /// <summary>
        /// Reads a bool property named InInventory, or else IsInInventory, by reflection on the
        /// object's runtime type. The method returns true only when one of them exists, is typed
        /// bool and can be read, and it puts that value in inInventory. Missing properties,
        /// properties of another type and thrown exceptions all fall through to false, and
        /// inInventory stays false.
        /// </summary>
        internal static bool TryGetInventoryFlag(GameObject obj, out bool inInventory)
        {
            inInventory = false;
            if (obj == null)
            {
                return false;
            }

            string[] names = new string[] { "InInventory", "IsInInventory" };
            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    PropertyInfo prop = CachedProperty(obj.GetType(), names[i], BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    if (prop == null || prop.PropertyType != typeof(bool))
                    {
                        continue;
                    }

                    object value = prop.GetValue(obj, null);
                    if (value is bool)
                    {
                        inInventory = (bool)value;
                        return true;
                    }
                }
                catch { }
            }

            return false;
        }

        /// <summary>
        /// Looks for a TryToRemove overload on the inventory object that it can call by reflection
        /// and has 1 to 3 parameters. The first parameter that the object's type can be assigned to
        /// receives the object. Other bool parameters get true, and int or uint parameters get 1.
        /// Any other parameter type rules the overload out. For example, TryToRemove(GameObject,
        /// bool) is called with (car, true).
        /// </summary>
        private static bool TrySafeInventoryRemoveStatic(object inventory, GameObject obj)
        {
            if (inventory == null || obj == null)
            {
                return false;
            }

            MethodInfo[] methods = CachedMethods(inventory.GetType(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            for (int m = 0; m < methods.Length; m++)
            {
                MethodInfo method = methods[m];
                if (method == null || method.Name != "TryToRemove")
                {
                    continue;
                }
                ParameterInfo[] parameters = CachedParameters(method);
                if (parameters.Length < 1 || parameters.Length > 3)
                {
                    continue;
                }

                object[] args = new object[parameters.Length];
                bool ok = true;
                bool bound = false;
                for (int p = 0; p < parameters.Length; p++)
                {
                    Type pt = parameters[p].ParameterType;
                    // By-ref parameters are matched on their element type, and the value in args
                    // is passed in that slot.
                    if (pt.IsByRef)
                    {
                        pt = pt.GetElementType();
                    }

                    if (!bound && pt != null && pt.IsAssignableFrom(obj.GetType()))
                    {
                        args[p] = obj;
                        bound = true;
                    }
                    else if (pt == typeof(bool))
                    {
                        args[p] = true;
                    }
                    else if (pt == typeof(int))
                    {
                        args[p] = 1;
                    }
                    else if (pt == typeof(uint))
                    {
                        args[p] = (uint)1;
                    }
                    else
                    {
                        ok = false;
                        break;
                    }
                }
                // An overload with no parameter that can take the object is skipped, even if all
                // its other parameters could be filled.
                if (!ok || !bound)
                {
                    continue;
                }

                try
                {
                    object result = method.Invoke(inventory, args);
                    // A non-bool return type, such as void, counts as success. A bool return
                    // counts only if it is true. If the call throws, the next overload is tried.
                    return method.ReturnType != typeof(bool) || (result is bool && (bool)result);
                }
                catch { }
            }

            return false;
        }

        /// <summary>
        /// Returns how many inventories reported a successful removal of this car: the shared
        /// family inventory plus each household sim's Inventory property. It acts only when the
        /// car's inventory flag can be read and says the car is not in an inventory, so a car that
        /// really is stored is never pulled out. An unreadable flag or no active household gives 0.
        /// </summary>
        private static int RepairWorldCarInventoryLinks(CarOwnable car)
        {
            if (car == null)
            {
                return 0;
            }

            bool inInventory;
            if (!TryGetInventoryFlag(car, out inInventory) || inInventory)
            {
                return 0;
            }

            int removed = 0;
            Household active = Household.ActiveHousehold;
            if (active == null)
            {
                return 0;
            }

            try
            {
                // Each inventory source has its own try block, so a failure in the shared
                // inventory doesn't stop the per-sim removals.
                if (active.SharedFamilyInventory != null && active.SharedFamilyInventory.Inventory != null && TrySafeInventoryRemoveStatic(active.SharedFamilyInventory.Inventory, car))
                {
                    removed++;
                }
            }
            catch { }

            try
            {
                List<Sim> sims = active.Sims;
                if (sims != null)
                {
                    for (int i = 0; i < sims.Count; i++)
                    {
                        Sim sim = sims[i];
                        if (sim == null)
                        {
                            continue;
                        }
                        // A sim's inventory is read by reflection on the sim's runtime type. Sims
                        // without the property are skipped.
                        PropertyInfo prop = CachedProperty(sim.GetType(), "Inventory", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                        if (prop == null)
                        {
                            continue;
                        }
                        object inventory = prop.GetValue(sim, null);
                        if (inventory != null && TrySafeInventoryRemoveStatic(inventory, car))
                        {
                            removed++;
                        }
                    }
                }
            }
            catch { }

            return removed;
        }

        /// <summary>
        /// Runs the inventory-link repair over every active-household car in the world, and logs
        /// only cars where something was removed. A ResetException is rethrown so that a script
        /// reset still works. Any other failure is reported once under its own key and ends the
        /// loop.
        /// </summary>
        private static void RepairActiveWorldCarInventoryLinksOnLoad()
        {
            try
            {
                CarOwnable[] cars = PerformanceWorldObjects<CarOwnable>();
                if (cars == null)
                {
                    return;
                }
                for (int i = 0; i < cars.Length; i++)
                {
                    CarOwnable car = cars[i];
                    if (car != null && IsActiveHouseholdCar(car))
                    {
                        int removed = RepairWorldCarInventoryLinks(car);
                        if (removed > 0)
                        {
                            StateLog("LOAD inventory-link repair car=" + SafeCarName(car) + " removed=" + removed.ToString());
                        }
                    }
                }
            }
            catch (Sims3.SimIFace.ResetException) { throw; }
            catch (Exception e) { ReportErrorOnce("LOAD_INVENTORY_LINK_REPAIR", e); }
        }

        /// <summary>
        /// Runs once per world load and rebuilds all static runtime for the new world. Performance
        /// caches, the error flag, auto-center timers and the per-object dictionaries are reset
        /// before any work starts, so that nothing from a previously loaded world carries over. A
        /// failure anywhere in the sequence stops the remaining steps and is reported under
        /// WORLD_LOAD, but a ResetException is passed on.
        /// </summary>
        private static void OnWorldLoadFinished(object sender, EventArgs e)
        {
            ResetPerformanceRuntime(false);
            sErrorLogged = false;
            try
            {
                Log("BOOT world load begin version=0.1.4ay");
                // A timer set to 0 is treated here as "not yet scheduled", so each periodic
                // auto-center job starts fresh in the new world.
                sAutoCenterFounderDeskPushAt = 0;
                sAutoCenterMasterFixerCarPushAt = 0;
                sAutoCenterMasterFixerCarNextJob = 0;
                sAutoCenterMasterDutyNextLogAt = 0;
                sAutoCenterPayrollMasterLastTick = 0;
                sAutoCenterPayrollPlayerLastTick = 0;
                sAutoCenterRepairBaysNextCheckAt = 0;
                sAutoCenterRepairBayEmptySince.Clear();
                sAutoCenterRepairBayRetryAt.Clear();
                sAutoCenterMissingFixerJobs.Clear();
                sAutoCenterStoreDefinitions.Clear();
                sAutoCenterStoreRuntimeReported.Clear();
                sAutoCenterWaxDefinitions.Clear();
                sAutoCenterWaxMissingTypes.Clear();
                sAutoCenterRevDefinitions.Clear();
                sAutoCenterRevMissingTypes.Clear();
                ResetAutoCenterUniformRuntime();
                DriveLifeAutoCenterBase.ResetServiceParkingReservations();
                // Raises the flag that asks the auto-center sale logic to rebind on this load. The
                // flag is read elsewhere.
                sAutoCenterSaleRebindOnWorldLoad = true;
                sPortableAutoCenterRestoreNextAt = 0;
                sAutoCenterPaintPushAt = 0;
                sAutoCenterInboundAccessNextCheckAt = 0;
                sAutoCenterParkingSweepNextAt = 0;
                sAutoCenterForeignCarRetryAt.Clear();
                sAutoCenterAccessEjectUntil.Clear();
                sAutoCenterCustomerArrivalUntil.Clear();
                sAutoCenterGhostPresenceLogUntil.Clear();
                sAutoCenterBuyerLeavingUntil.Clear();
                sAutoCenterBuyerDepartureAt.Clear();
                sAutoCenterBuyerRetryAfter.Clear();
                sAutoCenterSaleDiagnosticAfter.Clear();
                sAutoCenterPersistenceHydrated = false;
                // The state store must exist before the rebind below and the persisted-id log
                // line, which both read sVehicleStates.
                EnsureStateStore();
                RestoreHoveredCarName();
                sOriginalCarNames.Clear();
                sCleanlinessMaterialStates.Clear();
                sCleanlinessMaterialUnsupported.Clear();
                sBlockedStockTravel.Clear();
                sPendingAutoCenterPayments.Clear();
                sAutoCenterCustomerTravelHidden.Clear();
                sAutoCenterWashJetRunning.Clear();
                sAutoCenterWashParkingWarningAt = 0;
                sTooltipReapplyScheduled = false;
                ClearTooltipCleanupState();

                // Any earlier hook is released before the current scene window is fetched and
                // OnGameMouseMove is attached. If there is no scene window, hover handling is
                // simply left unhooked.
                UnhookSceneWindow();
                sSceneWindow = UIManager.GetSceneWindow();
                if (sSceneWindow != null)
                {
                    sSceneWindow.GameMouseMove += new ScenePickHandler(OnGameMouseMove);
                }

                // Match active world cars by durable identity and bind each state to the exact vehicle found.
                RebindPersistedStatesToActiveCars();

                // These calls come after the rebind, so they run against states that are already
                // matched to the current cars.
                PrimeActiveHouseholdCars();
                RepairActiveWorldCarInventoryLinksOnLoad();
                ApplyNativeTooltipNamesToActiveCars();
                InstallInteractionsOnCars();
                InstallAutoCenterInteractionsOnComputers();
                InstallAutoCenterInteractionsOnSims();
                RefreshActiveFuelCanisterInventories();
                InstallAutoCenterParkingInteractions();
                InstallAutoCenterServiceEquipmentInteractions();
                RefreshCriticalTravelRestrictionsOnActiveCars();
                RegisterNewCarListeners();
                RegisterTaxiFareListener();
                RegisterAutoCenterMasterRuntime();
                RegisterDirtyCarFineRuntime();
                MaintainAutoCenterStaff();
                AutoCenterWorkUpdate();
                Log("BOOT world load ready version=0.1.4ay");

                // Logs both the auto-center ids held in sPersistedData and the separately saved
                // direct ids, so that the two can be compared in the log.
                Log("LOAD PASS version=0.1.4ay states=" + sVehicleStates.Count.ToString() + " autoCenterLot=" + sPersistedData.AutoCenterLotId.ToString() + " autoCenterFounder=" + sPersistedData.AutoCenterFounderId.ToString() + " autoCenterMaster=" + sPersistedData.AutoCenterMasterId.ToString() + " playerMechanic=" + sPersistedData.AutoCenterPlayerMechanicId.ToString() + " directLot=" + sSavedAutoCenterLotId.ToString() + " directFounder=" + sSavedAutoCenterFounderId.ToString() + " directMaster=" + sSavedAutoCenterMasterId.ToString());
                Notify(DriveText.L("DriveLife: данные автомобилей загружены.", "DriveLife: vehicle data loaded."), false);
            }
            catch (Sims3.SimIFace.ResetException) { throw; }
            catch (Exception ex)
            {
                ReportError("WORLD_LOAD", ex);
            }
        }

        /// <summary>
        /// Replaces any existing taxi listener and clears the per-taxi timestamps, so that a second
        /// world load neither charges twice per ride nor inherits old duplicate-suppression times.
        /// </summary>
        private static void RegisterTaxiFareListener()
        {
            try
            {
                if (sTaxiUsedVehicleListener != null)
                {
                    EventTracker.RemoveListener(sTaxiUsedVehicleListener);
                    sTaxiUsedVehicleListener = null;
                }
                sTaxiFareRecentByVehicle.Clear();
                sTaxiUsedVehicleListener = EventTracker.AddListener((EventTypeId)629, OnUsedTaxiVehicle);
                Log("TAXI listener_registered fare=" + kTaxiFareFlat.ToString(CultureInfo.InvariantCulture));
            }
            catch (Sims3.SimIFace.ResetException) { throw; }
            catch (Exception e) { ReportErrorOnce("TAXI_LISTENER", e); }
        }

        /// <summary>
        /// Charges the active household a flat fare when one of its sims uses a taxi. The listener
        /// always returns Keep, so it stays registered whatever the outcome. Events from other
        /// households' sims, from destroyed objects, or with a target that is not a Taxi are
        /// ignored. A fare of 0 or less disables charging.
        /// </summary>
        private static ListenerAction OnUsedTaxiVehicle(Event e)
        {
            try
            {
                if (e == null)
                {
                    return ListenerAction.Keep;
                }
                Sim sim = e.Actor as Sim;
                if (sim == null || sim.HasBeenDestroyed || !sim.IsInActiveHousehold ||
                    sim.Household == null || !object.ReferenceEquals(sim.Household, Household.ActiveHousehold))
                {
                    return ListenerAction.Keep;
                }
                Taxi taxi = e.TargetObject as Taxi;
                if (taxi == null || taxi.HasBeenDestroyed)
                {
                    return ListenerAction.Keep;
                }
                int fare = kTaxiFareFlat;
                if (fare <= 0)
                {
                    return ListenerAction.Keep;
                }
                ulong taxiId = taxi.ObjectId.Value;
                long now = SimClock.CurrentTicks;
                long previous;
                long duplicateWindow = SimClock.ConvertToTicks(3f, TimeUnit.Seconds);
                // Repeat events for the same taxi within 3 game seconds are dropped. For example,
                // an event at tick T+1s after one at T is ignored, while one at T+3s or later is
                // charged again. The now >= previous check keeps an older clock reading from
                // suppressing charges.
                if (sTaxiFareRecentByVehicle.TryGetValue(taxiId, out previous) &&
                    now >= previous && (now - previous) < duplicateWindow)
                {
                    Log("TAXI repeat_event_ignored taxi=" + taxiId.ToString());
                    return ListenerAction.Keep;
                }
                Household household = sim.Household;
                int fundsBefore = household.FamilyFunds;
                // With enough funds the fare is deducted. Otherwise it is added to UnpaidBills in
                // full, so funds are never driven below zero by this charge.
                if (fundsBefore >= fare)
                {
                    household.ModifyFamilyFunds(-fare);
                    Log("TAXI fare_paid taxi=" + taxiId.ToString() + " passenger=" + sim.SimDescription.SimDescriptionId.ToString() + " fare=" + fare.ToString() + " fundsBefore=" + fundsBefore.ToString() + " fundsAfter=" + household.FamilyFunds.ToString());
                    sim.ShowTNSIfSelectable(DriveText.L("Drive Life: поездка на такси — §", "Drive Life: taxi fare — §") + fare.ToString(CultureInfo.InvariantCulture) + ".", StyledNotification.NotificationStyle.kSystemMessage);
                }
                else
                {
                    household.UnpaidBills += fare;
                    Log("TAXI fare_billed taxi=" + taxiId.ToString() + " passenger=" + sim.SimDescription.SimDescriptionId.ToString() + " fare=" + fare.ToString() + " fundsBefore=" + fundsBefore.ToString() + " unpaidBills=" + household.UnpaidBills.ToString());
                    sim.ShowTNSIfSelectable("Drive Life: §" + fare.ToString(CultureInfo.InvariantCulture) + DriveText.L(" за такси добавлено в неоплаченные счета (недостаточно средств).", " for the taxi has been added to unpaid bills (insufficient funds)."), StyledNotification.NotificationStyle.kDebugAlert);
                }
                // The timestamp is recorded only after a charge or bill, so an ignored event
                // doesn't extend the duplicate window.
                sTaxiFareRecentByVehicle[taxiId] = now;
            }
            catch (Sims3.SimIFace.ResetException) { throw; }
            catch (Exception ex) { ReportErrorOnce("TAXI_CHARGE", ex); }
            return ListenerAction.Keep;
        }

        // Register to listen for new cars.
        private static void RegisterNewCarListeners()
        {
            try
            {
                // The old listeners are removed, each in its own try, before new ones are added,
                // so that a failed removal still lets re-registration go ahead. Both purchase and
                // inventory-add events go to OnNewCarEvent.
                if (sBoughtObjectListener != null)
                {
                    try { EventTracker.RemoveListener(sBoughtObjectListener); } catch { }
                    sBoughtObjectListener = null;
                }
                if (sInventoryObjectAddedListener != null)
                {
                    try { EventTracker.RemoveListener(sInventoryObjectAddedListener); } catch { }
                    sInventoryObjectAddedListener = null;
                }

                sBoughtObjectListener = EventTracker.AddListener(EventTypeId.kBoughtObject, new ProcessEventDelegate(OnNewCarEvent));
                sInventoryObjectAddedListener = EventTracker.AddListener(EventTypeId.kInventoryObjectAdded, new ProcessEventDelegate(OnNewCarEvent));
            }
            catch (Sims3.SimIFace.ResetException) { throw; }
            catch (Exception e) { ReportErrorOnce("REGISTER_NEW_CAR_LISTENERS", e); }
        }

        /// <summary>
        /// Decides whether a car belongs to the active household's scope. The car qualifies if the
        /// event actor is an active-household sim, if it already has a state or counts as an
        /// active-household car without one, or if it is on the active household's lot. A destroyed
        /// car, or no active household, always gives false.
        /// </summary>
        private static bool ShouldManageNewVehicle(CarOwnable car, Sim eventActor)
        {
            if (car == null || car.HasBeenDestroyed || Household.ActiveHousehold == null)
            {
                return false;
            }
            if (eventActor != null && eventActor.IsInActiveHousehold)
            {
                return true;
            }
            if (FindState(car.ObjectId) != null || IsActiveHouseholdCarWithoutStoredState(car))
            {
                return true;
            }
            Lot active = Household.ActiveHouseholdLot;
            return active != null && object.ReferenceEquals(car.LotCurrent, active);
        }

        /// <summary>
        /// Shared filter for object events that also keeps the counters and caches up to date. A
        /// relevant car invalidates the object caches and returns true. Objects on the auto-center
        /// lot only clear the performance snapshot. Computers and parking spaces pass anywhere so
        /// that interactions can be installed on them. A foreign car on the auto-center lot adds to
        /// both the ignored-vehicle and the scoped-object counters.
        /// </summary>
        private static bool PrepareObjectChange(GameObject obj, Sim eventActor)
        {
            if (obj == null || obj.HasBeenDestroyed)
            {
                return false;
            }

            CarOwnable car = obj as CarOwnable;
            bool relevant = car != null && ShouldManageNewVehicle(car, eventActor);
            Lot autoCenterLot = AutoCenterLot();
            bool managedProperty = autoCenterLot != null && object.ReferenceEquals(obj.LotCurrent, autoCenterLot);
            if (relevant)
            {
                sRelevantVehicleEvents++;
                InvalidatePerformanceObjectCaches(true);
                return true;
            }
            if (car != null)
            {
                sIgnoredForeignVehicleEvents++;
            }
            if (managedProperty)
            {
                sScopedObjectEvents++;
                ClearPerformanceSnapshot();
            }
            return managedProperty || obj is Computer || obj is ParkingSpace;
        }

        /// <summary>
        /// Handles purchase and inventory-add events for any object type that passes
        /// PrepareObjectChange, not only cars, and always keeps the listener registered. The
        /// profiler token is closed in finally, including on early returns.
        /// </summary>
        private static ListenerAction OnNewCarEvent(Event e)
        {
            long profileToken = Talsavel.Performance.ProfileClient.Begin("DriveLife", "OnNewCarEvent");
            try
            {
                if (e == null)
                {
                    return ListenerAction.Keep;
                }

                GameObject target = e.TargetObject as GameObject;
                Sim eventActor = e.Actor as Sim;
                if (!PrepareObjectChange(target, eventActor))
                {
                    return ListenerAction.Keep;
                }

                Computer computer = e.TargetObject as Computer;
                if (computer != null)
                {
                    InstallAutoCenterInteractionsOnComputer(computer);
                }
                ParkingSpace parking = e.TargetObject as ParkingSpace;
                if (parking != null)
                {
                    InstallAutoCenterParkingInteractionsOnParking(parking);
                }
                InstallAutoCenterServiceEquipmentOnObject(e.TargetObject as GameObject);

                CarOwnable car = e.TargetObject as CarOwnable;
                if (car != null && ShouldManageNewVehicle(car, eventActor))
                {
                    // The state is created here while the actor is still known. InitializeNewCar
                    // checks ShouldManageNewVehicle again with a null actor, and a car bought by
                    // an active sim but parked elsewhere would fail that check unless FindState
                    // already returns a state for it.
                    if (eventActor != null && eventActor.IsInActiveHousehold &&
                        FindState(car.ObjectId) == null)
                    {
                        GetOrCreateState(car);
                    }
                    InitializeNewCar(car, "event=" + e.Id.ToString());
                }
            }
            catch (Sims3.SimIFace.ResetException) { throw; }
            catch (Exception ex) { ReportErrorOnce("NEW_CAR_EVENT", ex); }
            finally
            {
                Talsavel.Performance.ProfileClient.End(profileToken);
            }
            return ListenerAction.Keep;
        }

        /// <summary>
        /// Handles objects placed on a lot. No actor is available here, so a car qualifies only
        /// through an existing state, an active-household link or its position on the active lot.
        /// Objects on the auto-center lot also get the employee-only store work menu.
        /// </summary>
        private static void OnObjectPlacedInLot(object sender, EventArgs e)
        {
            long profileToken = Talsavel.Performance.ProfileClient.Begin("DriveLife", "OnObjectPlacedInLot");
            try
            {
                World.OnObjectPlacedInLotEventArgs args = e as World.OnObjectPlacedInLotEventArgs;
                if (args == null)
                {
                    return;
                }
                GameObject obj = GameObject.GetObject(args.ObjectId);
                if (!PrepareObjectChange(obj, null))
                {
                    return;
                }

                Computer computer = obj as Computer;
                if (computer != null)
                {
                    InstallAutoCenterInteractionsOnComputer(computer);
                }
                ParkingSpace parking = obj as ParkingSpace;
                if (parking != null)
                {
                    InstallAutoCenterParkingInteractionsOnParking(parking);
                }
                InstallAutoCenterServiceEquipmentOnObject(obj);
                Lot autoCenterLot = AutoCenterLot();
                if (autoCenterLot != null && object.ReferenceEquals(obj.LotCurrent, autoCenterLot))
                {
                    InstallAutoCenterEmployeeOnlyStoreWorkMenu(obj, autoCenterLot);
                }

                CarOwnable car = obj as CarOwnable;
                if (car != null && ShouldManageNewVehicle(car, null))
                {
                    InitializeNewCar(car, "placed");
                }
            }
            catch (Sims3.SimIFace.ResetException) { throw; }
            catch (Exception ex) { ReportErrorOnce("NEW_CAR_PLACED", ex); }
            finally
            {
                Talsavel.Performance.ProfileClient.End(profileToken);
            }
        }

        /// <summary>
        /// Installs interactions on a qualifying car and creates its state when needed. A state is
        /// created only if the car counts as an active-household car without stored state or sits
        /// on the active household's lot. The tooltip name and travel restriction are applied only
        /// to active-household cars. The profiler token is closed in finally.
        /// </summary>
        private static void InitializeNewCar(CarOwnable car, string source)
        {
            long profileToken = Talsavel.Performance.ProfileClient.Begin("DriveLife", "InitializeNewCar");
            try
            {
            // The scope is checked again with no actor, because this method is also reached from
            // sources without an event actor.
            if (!ShouldManageNewVehicle(car, null))
            {
                return;
            }

            InstallInteractionsOnCar(car);

            if (FindState(car.ObjectId) == null)
            {
                bool relevant = IsActiveHouseholdCarWithoutStoredState(car);
                if (!relevant)
                {
                    try
                    {
                        Lot activeLot = Household.ActiveHouseholdLot;
                        relevant = activeLot != null && object.ReferenceEquals(car.LotCurrent, activeLot);
                    }
                    catch { }
                }
                if (relevant)
                {
                    GetOrCreateState(car);
                }
            }
            if (IsActiveHouseholdCar(car))
            {
                ApplyNativeTooltipName(car);
                RefreshCriticalTravelRestriction(car);
            }

            // Cars initialized from the hover source are logged only when verbose travel telemetry
            // is on, which keeps frequent hover calls out of the log.
            if (source != "hover" || kVerboseTravelTelemetry)
            {
                Log("NEW CAR INIT source=" + source + " id=" + car.ObjectId.ToString() + " car=" + SafeCarName(car) + " state=" + (FindState(car.ObjectId) != null).ToString() + " tooltip=" + IsActiveHouseholdCar(car).ToString());
            }
            }
            finally
            {
                Talsavel.Performance.ProfileClient.End(profileToken);
            }
        }
    }
}
