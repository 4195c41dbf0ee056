/*
 * Installs the mod's interactions on computers and owned cars, and hides stock travel interactions
 * on a car while it is at its emergency reserve or in paid service. Interactions are added by
 * definition type, so a type already on an object is skipped. Blocked stock pairs are saved per
 * car in sBlockedStockTravel and replaced with DriveLifeBlockedStockTravel placeholders; the next
 * refresh that finds the car unblocked restores the saved pairs. The rest of the file maps the
 * ride speed level (1–3) to speed, acceleration and wear factors, offers test setters, and finds
 * the weather manager through reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects.Electronics;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.Gameplay.Services;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.UI;

namespace VelvaLia.DriveLife
{
    public partial class DriveLifeController
    {
        /// <summary>
        /// Adds the three auto-center definitions through the batch path, so calling this again on
        /// the same computer adds nothing new.
        /// </summary>
        private static void InstallAutoCenterInteractionsOnComputer(Computer computer)
        {
            if (computer == null) return;

            AddInteractionsBatch(computer, new InteractionDefinition[]
            {
                EstablishDriveLifeAutoCenter.Singleton,
                DriveLifeAutoCenterStatus.Singleton,
                DriveLifeSavePortableLot.Singleton
            });
        }

        /// <summary>
        /// Covers cars placed in the world first, then cars held in the active inventory. A
        /// ResetException is rethrown so the game's script reset still propagates. Any other
        /// failure goes to ReportErrorOnce under its own key and is not rethrown.
        /// </summary>
        private static void InstallInteractionsOnCars()
        {
            try
            {
                CarOwnable[] cars = PerformanceWorldObjects<CarOwnable>();
                if (cars != null)
                {
                    for (int i = 0; i < cars.Length; i++)
                    {
                        CarOwnable car = cars[i];
                        if (car != null) InstallInteractionsOnCar(car);
                    }
                }

                InstallActiveInventoryCarInteractions();
            }
            catch (ResetException) { throw; }
            catch (Exception ex) { ReportErrorOnce("INSTALL_INTERACTIONS", ex); }
        }

        /// <summary>
        /// Finds pairs whose definition type is exactly one of the five diagnostic or test
        /// definitions and removes them. Matches are collected first and removed after the loop,
        /// because removing inside the foreach would change the collection being enumerated.
        /// </summary>
        private static void RemoveRetiredCarDeveloperMenus(CarOwnable car)
        {
            if (car == null || car.HasBeenDestroyed) return;

            try
            {
                List<InteractionObjectPair> retired = null;
                foreach (InteractionObjectPair pair in car.Interactions)
                {
                    if (pair == null || pair.InteractionDefinition == null) continue;
                    Type type = pair.InteractionDefinition.GetType();
                    if (type == DriveLifeDiagnostics.Singleton.GetType() ||
                        type == DriveLifeTestValues.Singleton.GetType() ||
                        type == DriveLifeTestFuelReserve.Singleton.GetType() ||
                        type == DriveLifeTestConditionReserve.Singleton.GetType() ||
                        type == DriveLifeResetValues.Singleton.GetType())
                    {
                        // The list is created only on the first match, so a car with none of these
                        // entries allocates nothing.
                        if (retired == null) retired = new List<InteractionObjectPair>();
                        retired.Add(pair);
                    }
                }

                if (retired != null)
                {
                    for (int i = 0; i < retired.Count; i++)
                        RemovePairFromCar(car, retired[i]);
                }
            }
            catch (ResetException) { throw; }
            catch (Exception ex) { ReportErrorOnce("REMOVE_RETIRED_CAR_MENU", ex); }
        }

        /// <summary>
        /// The retired menus are stripped before the ShouldManageNewVehicle check, so they are
        /// removed even from cars the mod does not manage. The same definition array then goes to
        /// both the normal interaction list and the inventory interaction list.
        /// </summary>
        private static void InstallInteractionsOnCar(CarOwnable car)
        {
            RemoveRetiredCarDeveloperMenus(car);

            if (!ShouldManageNewVehicle(car, null)) return;

            InteractionDefinition[] definitions = new InteractionDefinition[]
            {
                DriveLifeRideAround.Singleton,
                DriveLifeRideSpeed1.Singleton,
                DriveLifeRideSpeed2.Singleton,
                DriveLifeRideSpeed3.Singleton,
                DriveLifeAutoCenterFuel.Singleton,
                DriveLifeAutoCenterWash.Singleton,
                DriveLifeAutoCenterRepair.Singleton,
                DriveLifeAutoCenterPaint.Singleton,
                DriveLifeAutoCenterVisit.Singleton,
                DriveLifeTopUpFuelFromCanister.Singleton,
                DriveLifeTransferParkingWash.Singleton,
                DriveLifeTransferParkingRepair.Singleton,
                DriveLifeTransferParkingFuel.Singleton
            };

            AddInteractionsBatch(car, definitions);
            AddInventoryInteractionsBatch(car, definitions);
        }

        /// <summary>
        /// Builds a set of the definition types already on the car's inventory interaction list.
        /// Each type added here is recorded at once, so a type listed twice in the definitions
        /// array is added only once.
        /// </summary>
        private static void AddInventoryInteractionsBatch(CarOwnable car, InteractionDefinition[] definitions)
        {
            if (car == null || car.HasBeenDestroyed || car.ItemComp == null ||
                car.ItemComp.InteractionsInventory == null || definitions == null) return;

            Dictionary<Type, bool> existing = new Dictionary<Type, bool>();
            foreach (InteractionObjectPair pair in car.ItemComp.InteractionsInventory)
            {
                if (pair != null && pair.InteractionDefinition != null)
                    existing[pair.InteractionDefinition.GetType()] = true;
            }

            for (int i = 0; i < definitions.Length; i++)
            {
                InteractionDefinition definition = definitions[i];
                if (definition == null || existing.ContainsKey(definition.GetType())) continue;
                car.AddInventoryInteraction(definition);
                existing[definition.GetType()] = true;
            }
        }

        /// <summary>
        /// Scans the object's interactions once and keeps three things: the set of types, the pair
        /// count and the list reference. After each add it checks that the same list grew by
        /// exactly one. If so, it only records the new type. Otherwise it rebuilds the set. For
        /// example, with a count of 5 and a count of 6 after the add, it records the type; with 7,
        /// or with a new list object, it rescans.
        /// </summary>
        private static void AddInteractionsBatch(GameObject obj, InteractionDefinition[] definitions)
        {
            if (obj == null || definitions == null) return;

            Dictionary<Type, bool> existing = new Dictionary<Type, bool>();
            int knownCount = 0;
            object known = null;

            try
            {
                known = obj.Interactions;
                foreach (InteractionObjectPair pair in obj.Interactions)
                {
                    knownCount++;
                    if (pair != null && pair.InteractionDefinition != null)
                        existing[pair.InteractionDefinition.GetType()] = true;
                }
            }
            catch (ResetException) { throw; }
            catch (Exception)
            {
                for (int fallback = 0; fallback < definitions.Length; fallback++)
                    AddInteraction(obj, definitions[fallback]);
                return;
            }

            for (int i = 0; i < definitions.Length; i++)
            {
                InteractionDefinition definition = definitions[i];
                // Null entries in the definitions array are skipped.
                if (definition == null) continue;

                Type definitionType = definition.GetType();
                if (existing.ContainsKey(definitionType)) continue;

                try
                {
                    obj.AddInteraction(new InteractionObjectPair(definition, obj));
                    int afterCount = obj.Interactions.Count;
                    // The rescan covers an AddInteraction that added or removed other pairs, or
                    // that replaced the list, so the duplicate check stays correct for the
                    // remaining definitions.
                    if (!object.ReferenceEquals(known, obj.Interactions) || afterCount != knownCount + 1)
                    {
                        existing.Clear();
                        foreach (InteractionObjectPair pair in obj.Interactions)
                        {
                            if (pair != null && pair.InteractionDefinition != null)
                                existing[pair.InteractionDefinition.GetType()] = true;
                        }
                    }
                    else
                    {
                        existing[definitionType] = true;
                    }

                    // The baseline moves only after a successful add. After a failed add the next
                    // comparison uses the old count, so any partial change shows up as a mismatch
                    // and forces a rescan.
                    knownCount = afterCount;
                    known = obj.Interactions;
                }
                catch (ResetException) { throw; }
                catch (Exception ex) { ReportErrorOnce("ADD_INTERACTION", ex); }
            }
        }

        /// <summary>
        /// Checks a single definition by a linear scan for its exact type and returns without
        /// adding if that type is present. It is the fallback used by the batch path.
        /// </summary>
        private static void AddInteraction(GameObject obj, InteractionDefinition definition)
        {
            if (obj == null || definition == null) return;

            try
            {
                foreach (InteractionObjectPair existing in obj.Interactions)
                {
                    if (existing == null || existing.InteractionDefinition == null)
                        continue;

                    if (existing.InteractionDefinition.GetType() == definition.GetType())
                        return;
                }

                obj.AddInteraction(new InteractionObjectPair(definition, obj));
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception ex)
            {
                ReportErrorOnce("ADD_INTERACTION", ex);
            }
        }

        /// <summary>
        /// The dictionary key is the car's object id as a string. A null car gives "", which the
        /// restore path treats as having no entry.
        /// </summary>
        private static string CriticalTravelKey(CarOwnable car)
        {
            return car == null ? "" : car.ObjectId.ToString();
        }

        /// <summary>
        /// Returns the localized reason that travel is blocked, or "" when nothing blocks it. Paid
        /// service is checked first, then both reserves together, then fuel alone, then condition
        /// alone. The 0.001 tolerance counts a value a hair above the reserve as at the reserve.
        /// For example, fuel of reserve + 0.0005 counts as at the reserve.
        /// </summary>
        public static string GetCriticalTravelBlockReason(CarOwnable car)
        {
            VehicleState state = GetOrCreateState(car);
            if (state == null)
                return DriveText.L("Drive Life: данные машины недоступны.", "Drive Life: car data is unavailable.");

            if (state.PaidServiceRole == 1)
                return DriveText.L("Машина заправляется. Дождитесь окончания обслуживания.", "The car is being refueled. Wait until the service is complete.");
            if (state.PaidServiceRole == 2)
                return DriveText.L("Машина моется. Дождитесь окончания автомойки.", "The car is being washed. Wait until the car wash is complete.");
            if (state.PaidServiceRole == 3)
                return DriveText.L("Машина ремонтируется. Дождитесь окончания ремонта.", "The car is being repaired. Wait until repairs are complete.");

            bool fuelReserve = state.Fuel <= kEmergencyFuelReserve + 0.001f;
            bool conditionReserve = state.Condition <= kEmergencyConditionReserve + 0.001f;

            if (fuelReserve && conditionReserve)
                return DriveText.L("Топливо и состояние машины на критических 2%. Доступен только автоцентр.", "Fuel and condition are critically low at 2%. Only the auto center is available.");

            if (fuelReserve)
                return DriveText.L("Осталось 2% аварийного топлива. Сначала заправьте машину в автоцентре.", "Only 2% emergency fuel remains. Refuel at the auto center first.");

            if (conditionReserve)
                return DriveText.L("Состояние машины 2%. Сначала отремонтируйте машину в автоцентре.", "The car's condition is 2%. Have it repaired at the auto center first.");

            return "";
        }

        /// <summary>
        /// Uses the same tests as the reason text, but any nonzero PaidServiceRole blocks. A car
        /// with no state is treated as unblocked, while the reason method reports the data as
        /// unavailable.
        /// </summary>
        private static bool IsCriticalTravelBlocked(CarOwnable car)
        {
            VehicleState state = GetOrCreateState(car);
            if (state == null) return false;

            return state.PaidServiceRole != 0 ||
                   state.Fuel <= kEmergencyFuelReserve + 0.001f ||
                   state.Condition <= kEmergencyConditionReserve + 0.001f;
        }

        /// <summary>
        /// Looks through all instance methods for one named GetInteractionName with three
        /// parameters and calls it with the selected Sim, the car and the pair. If an overload's
        /// parameter types don't fit, the call throws and is swallowed, and the next candidate is
        /// tried. The first non-empty string wins. The result is "" when no Sim is selected or
        /// nothing matches.
        /// </summary>
        private static string TryGetInteractionDisplayName(InteractionObjectPair pair, CarOwnable car)
        {
            if (pair == null || pair.InteractionDefinition == null || car == null) return "";

            try
            {
                Sim actor = PlumbBob.SelectedActor;
                if (actor == null) return "";

                MethodInfo[] methodsRaw = CachedMethods(pair.InteractionDefinition.GetType(), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (MethodInfo method in methodsRaw)
                {
                    if (method == null || method.Name != "GetInteractionName")
                        continue;

                    ParameterInfo[] parameters = CachedParameters(method);
                    if (parameters == null || parameters.Length != 3)
                        continue;

                    try
                    {
                        object value = method.Invoke(pair.InteractionDefinition, new object[] { actor, car, pair });
                        string name = value as string;
                        if (!String.IsNullOrEmpty(name))
                            return name;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Treats the mod's own types as never stock, using an ordinal namespace match. Other pairs
        /// match on type-name fragments, compared without regard to case, or on a display name that
        /// starts with the same Russian word as the fallback labels below. The display name is
        /// resolved before these tests, so the caller gets it whether or not the type name already
        /// matched.
        /// </summary>
        private static bool IsStockCarTravelInteraction(InteractionObjectPair pair, CarOwnable car, out string displayName)
        {
            displayName = "";
            if (pair == null || pair.InteractionDefinition == null) return false;

            Type type = pair.InteractionDefinition.GetType();
            string typeName = type == null ? "" : (type.FullName ?? type.Name ?? "");
            if (typeName.IndexOf("VelvaLia.DriveLife", StringComparison.Ordinal) >= 0) return false;

            displayName = TryGetInteractionDisplayName(pair, car);

            if (typeName.IndexOf("VisitCommunityLot", StringComparison.OrdinalIgnoreCase) >= 0 ||
                typeName.IndexOf("GoToCommunityLot", StringComparison.OrdinalIgnoreCase) >= 0 ||
                typeName.IndexOf("VisitLot", StringComparison.OrdinalIgnoreCase) >= 0 ||
                typeName.IndexOf("GoShopping", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            if (!String.IsNullOrEmpty(displayName) && displayName.StartsWith("Отправиться", StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        /// <summary>
        /// First removes the pair through the IList view of the car's interactions. That path
        /// returns even if Remove found nothing. Only a null list or an exception falls through to
        /// reflection, which looks for a one-parameter RemoveInteractionByRef. It then passes the
        /// pair or its definition, whichever the parameter type accepts.
        /// </summary>
        private static void RemovePairFromCar(CarOwnable car, InteractionObjectPair pair)
        {
            if (car == null || pair == null) return;

            try
            {
                IList interactions = car.Interactions;
                if (interactions != null)
                {
                    interactions.Remove(pair);
                    return;
                }
            }
            catch
            {
            }

            try
            {
                MethodInfo[] methods = CachedMethods(car.GetType(), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (MethodInfo method in methods)
                {
                    if (method == null || method.Name != "RemoveInteractionByRef")
                        continue;

                    ParameterInfo[] parameters = CachedParameters(method);
                    if (parameters == null || parameters.Length != 1)
                        continue;

                    Type parameterType = parameters[0].ParameterType;
                    if (parameterType != null && parameterType.IsInstanceOfType(pair))
                    {
                        method.Invoke(car, new object[] { pair });
                        return;
                    }

                    if (parameterType != null && pair.InteractionDefinition != null && parameterType.IsInstanceOfType(pair.InteractionDefinition))
                    {
                        method.Invoke(car, new object[] { pair.InteractionDefinition });
                        return;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Compares exact runtime types, so a subclass of the given type does not count.
        /// Enumeration errors are swallowed and give false.
        /// </summary>
        private static bool HasDefinitionType(CarOwnable car, Type type)
        {
            if (car == null || type == null) return false;

            try
            {
                foreach (InteractionObjectPair pair in car.Interactions)
                {
                    if (pair != null && pair.InteractionDefinition != null && pair.InteractionDefinition.GetType() == type)
                        return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Removes every placeholder pair, using an is test, which also matches subclasses of the
        /// placeholder definition. Pairs are gathered first and removed after the loop.
        /// </summary>
        private static void RemoveCriticalTravelShadows(CarOwnable car)
        {
            if (car == null) return;

            try
            {
                List<InteractionObjectPair> toRemove = new List<InteractionObjectPair>();
                foreach (InteractionObjectPair pair in car.Interactions)
                {
                    if (pair != null && pair.InteractionDefinition is DriveLifeBlockedStockTravel.Definition)
                        toRemove.Add(pair);
                }

                for (int i = 0; i < toRemove.Count; i++)
                    RemovePairFromCar(car, toRemove[i]);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs only for active household cars. When the car is unblocked, it removes the
        /// placeholders and re-adds each saved stock definition as a new pair bound to this car. It
        /// skips types already present, then drops the saved entry. When the car is blocked, it
        /// saves the stock pairs, removes them and adds one placeholder per distinct label.
        /// </summary>
        public static void RefreshCriticalTravelRestriction(CarOwnable car)
        {
            if (car == null || !IsActiveHouseholdCar(car)) return;

            string key = CriticalTravelKey(car);
            bool shouldBlock = IsCriticalTravelBlocked(car);
            bool serviceInProgress = IsAutoCenterServiceInProgress(car);

            if (!shouldBlock)
            {
                RemoveCriticalTravelShadows(car);

                List<InteractionObjectPair> saved;
                // Without a saved entry there is nothing to restore. The placeholders are still
                // cleared above.
                if (!String.IsNullOrEmpty(key) && sBlockedStockTravel.TryGetValue(key, out saved))
                {
                    for (int i = 0; saved != null && i < saved.Count; i++)
                    {
                        InteractionObjectPair pair = saved[i];
                        if (pair == null || pair.InteractionDefinition == null) continue;

                        Type type = pair.InteractionDefinition.GetType();
                        if (HasDefinitionType(car, type)) continue;

                        try
                        {
                            car.AddInteraction(new InteractionObjectPair(pair.InteractionDefinition, car));
                        }
                        catch
                        {
                        }
                    }

                    sBlockedStockTravel.Remove(key);
                    // The logged count is the number of saved pairs, including any skipped because
                    // their type was already on the car.
                    Log("CRITICAL TRAVEL restore car=" + SafeCarName(car) + " count=" + saved.Count.ToString());
                }

                return;
            }

            List<InteractionObjectPair> store;
            // The saved list outlives a single refresh. A later refresh, when the stock pairs are
            // already gone, still finds them here and rebuilds the same placeholders.
            if (!sBlockedStockTravel.TryGetValue(key, out store))
            {
                store = new List<InteractionObjectPair>();
                sBlockedStockTravel[key] = store;
            }

            List<InteractionObjectPair> removed = new List<InteractionObjectPair>();
            List<string> labels = new List<string>();

            try
            {
                foreach (InteractionObjectPair pair in car.Interactions)
                {
                    string displayName;
                    if (!IsStockCarTravelInteraction(pair, car, out displayName))
                        continue;

                    bool already = false;
                    // A pair whose definition type is already saved is not stored again, so
                    // repeated refreshes do not grow the saved list. It is still queued for
                    // removal from the car.
                    foreach (InteractionObjectPair saved in store)
                    {
                        if (saved != null && saved.InteractionDefinition != null && pair != null && pair.InteractionDefinition != null &&
                            saved.InteractionDefinition.GetType() == pair.InteractionDefinition.GetType())
                        {
                            already = true;
                            break;
                        }
                    }

                    if (!already)
                        store.Add(pair);

                    removed.Add(pair);
                }

                // Labels come from every saved pair, so a refresh after the stock items are gone
                // puts the same placeholders back.
                foreach (InteractionObjectPair pair in store)
                {
                    string displayName = TryGetInteractionDisplayName(pair, car);

                    // A name returned by GetInteractionName is kept only in Russian mode.
                    // Otherwise the label comes from the type name. "Shopping" is tested before
                    // "With", so a type name containing both gets the shopping label.
                    if (!DriveText.IsRussian || String.IsNullOrEmpty(displayName))
                    {
                        string typeName = pair.InteractionDefinition.GetType().FullName ?? "";
                        if (typeName.IndexOf("Shopping", StringComparison.OrdinalIgnoreCase) >= 0)
                            displayName = DriveText.L("Отправиться за покупками", "Go Shopping");
                        else if (typeName.IndexOf("With", StringComparison.OrdinalIgnoreCase) >= 0)
                            displayName = DriveText.L("Отправиться на общественный участок вместе...", "Visit Community Lot With...");
                        else
                            displayName = DriveText.L("Отправиться на общественный участок", "Visit Community Lot");
                    }

                    // Labels are deduplicated, so two stock pairs that share a display name
                    // produce one placeholder.
                    if (!labels.Contains(displayName))
                        labels.Add(displayName);
                }
            }
            catch
            {
            }

            // Removal happens after the enumeration of car.Interactions has finished, so the list
            // is not changed while it is being walked.
            for (int i = 0; i < removed.Count; i++)
                RemovePairFromCar(car, removed[i]);

            // Old placeholders are cleared before new ones are added, so each refresh replaces
            // them instead of stacking duplicates.
            RemoveCriticalTravelShadows(car);

            // While an auto-center service is in progress, no placeholders are added. The stock
            // entries stay removed with nothing in their place until a later refresh.
            if (!serviceInProgress)
            {
                for (int i = 0; i < labels.Count; i++)
                {
                    try
                    {
                        car.AddInteraction(new InteractionObjectPair(new DriveLifeBlockedStockTravel.Definition(labels[i]), car));
                    }
                    catch
                    {
                    }
                }
            }

            // Logs only when this refresh removed stock pairs. A refresh that merely rebuilds the
            // placeholders logs nothing.
            if (removed.Count > 0)
                Log("CRITICAL TRAVEL block car=" + SafeCarName(car) + " count=" + removed.Count.ToString() + " reason=" + GetCriticalTravelBlockReason(car));
        }

        /// <summary>
        /// Walks every world car and refreshes those in the active household. The same household
        /// check is repeated inside the refresh.
        /// </summary>
        private static void RefreshCriticalTravelRestrictionsOnActiveCars()
        {
            try
            {
                CarOwnable[] cars = PerformanceWorldObjects<CarOwnable>();
                for (int i = 0; i < cars.Length; i++)
                {
                    CarOwnable car = cars[i];
                    if (car != null && IsActiveHouseholdCar(car)) RefreshCriticalTravelRestriction(car);
                }
            }
            catch (ResetException) { throw; }
            catch (Exception ex) { ReportErrorOnce("CRITICAL_TRAVEL_REFRESH_ALL", ex); }
        }

        /// <summary>
        /// Builds a multi-line summary of name, owner, fuel, condition and cleanliness. The newline
        /// before each field and the "%" after the previous value both sit inside the localized
        /// fragments, so each line ends with its own percent sign.
        /// </summary>
        public static string DiagnosticText(CarOwnable car)
        {
            VehicleState state = GetOrCreateState(car);
            if (state == null)
                return DriveText.L("Данные машины недоступны.", "Car data is unavailable.");

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(DriveText.L("Машина: ", "Car: "));
            sb.Append(SafeCarName(car));
            sb.Append(DriveText.L("\nХозяин: ", "\nOwner: "));
            sb.Append(GetOwnerName(car));
            sb.Append(DriveText.L("\nТопливо: ", "\nFuel: "));
            sb.Append(Percent(state.Fuel));
            sb.Append(DriveText.L("%\nСостояние: ", "%\nCondition: "));
            sb.Append(Percent(state.Condition));
            sb.Append(DriveText.L("%\nЧистота: ", "%\nCleanliness: "));
            sb.Append(Percent(state.Cleanliness));
            sb.Append("%");
            return sb.ToString();
        }

        /// <summary>
        /// Clamps all three values, then raises fuel and condition to their emergency reserves.
        /// Cleanliness has no floor. So a test value of 0 for fuel becomes the reserve, which the
        /// 0.001 tolerance treats as blocked. The state is updated and the tooltip refreshed before
        /// the travel restriction, so the block check sees the new values.
        /// </summary>
        public static void SetTestValues(CarOwnable car, float fuel, float condition, float cleanliness)
        {
            VehicleState state = GetOrCreateState(car);
            if (state == null) return;

            state.Fuel = Clamp(fuel);
            if (state.Fuel < kEmergencyFuelReserve) state.Fuel = kEmergencyFuelReserve;
            state.Condition = Clamp(condition);
            if (state.Condition < kEmergencyConditionReserve) state.Condition = kEmergencyConditionReserve;
            state.Cleanliness = Clamp(cleanliness);
            UpdateStateIdentity(car, state, true);
            ApplyNativeTooltipName(car);
            RefreshCriticalTravelRestriction(car);

            Log("STATE TEST car=" + SafeCarName(car) + " fuel=" + state.Fuel.ToString() + " condition=" + state.Condition.ToString() + " cleanliness=" + state.Cleanliness.ToString());
        }

        /// <summary>
        /// Same floor and refresh order as the combined setter, for fuel only.
        /// </summary>
        public static void SetFuelTestValue(CarOwnable car, float fuel)
        {
            VehicleState state = GetOrCreateState(car);
            if (state == null) return;

            state.Fuel = Clamp(fuel);
            if (state.Fuel < kEmergencyFuelReserve) state.Fuel = kEmergencyFuelReserve;
            UpdateStateIdentity(car, state, true);
            ApplyNativeTooltipName(car);
            RefreshCriticalTravelRestriction(car);
            Log("STATE TEST FUEL car=" + SafeCarName(car) + " fuel=" + state.Fuel.ToString("0.00"));
        }

        /// <summary>
        /// Same floor and refresh order as the combined setter, for condition only.
        /// </summary>
        public static void SetConditionTestValue(CarOwnable car, float condition)
        {
            VehicleState state = GetOrCreateState(car);
            if (state == null) return;

            state.Condition = Clamp(condition);
            if (state.Condition < kEmergencyConditionReserve) state.Condition = kEmergencyConditionReserve;
            UpdateStateIdentity(car, state, true);
            ApplyNativeTooltipName(car);
            RefreshCriticalTravelRestriction(car);
            Log("STATE TEST CONDITION car=" + SafeCarName(car) + " condition=" + state.Condition.ToString("0.00"));
        }

        /// <summary>
        /// A stored level outside 1–3 is written back as 2, so reading the level can change the
        /// state. For example, a stored 0 becomes 2. A car with no state gets 2 without anything
        /// being stored.
        /// </summary>
        public static int GetRideSpeedLevel(CarOwnable car)
        {
            VehicleState state = GetOrCreateState(car);
            if (state == null) return 2;
            if (state.RideSpeedLevel < 1 || state.RideSpeedLevel > 3) state.RideSpeedLevel = 2;
            return state.RideSpeedLevel;
        }

        /// <summary>
        /// Level 1 gives 0.10, level 3 gives 0.50, and level 2 gives 0.25. These match the
        /// percentages in GetRideSpeedLabel.
        /// </summary>
        public static float GetRideSpeedFactor(CarOwnable car)
        {
            switch (GetRideSpeedLevel(car))
            {
                case 1: return 0.10f;
                case 3: return 0.50f;
                default: return 0.25f;
            }
        }

        /// <summary>
        /// Level 1 gives 20 and the other levels give 10.
        /// </summary>
        public static float GetRideAccelerationValue(CarOwnable car)
        {
            switch (GetRideSpeedLevel(car))
            {
                case 1: return 20f;
                case 3: return 10f;
                default: return 10f;
            }
        }

        public static string GetRideSpeedLabel(CarOwnable car)
        {
            switch (GetRideSpeedLevel(car))
            {
                case 1: return "1 — 10%";
                case 3: return "3 — 50%";
                default: return "2 — 25%";
            }
        }

        /// <summary>
        /// Out-of-range input is clamped rather than rejected: 5 becomes 3 and 0 becomes 1. The
        /// logged factor is read back through the getter, so it reflects the stored level.
        /// </summary>
        public static void SetRideSpeedLevel(CarOwnable car, int level)
        {
            VehicleState state = GetOrCreateState(car);
            if (state == null) return;
            if (level < 1) level = 1;
            if (level > 3) level = 3;
            state.RideSpeedLevel = level;
            UpdateStateIdentity(car, state, true);
            Log("RIDE SPEED SELECT car=" + SafeCarName(car) + " level=" + level.ToString() + " factor=" + GetRideSpeedFactor(car).ToString("0.00"));
        }

        /// <summary>
        /// Only records nothing; the speed is applied by DriveLifeRideAround for the given car.
        /// </summary>
        public static void ApplySelectedRideSpeedNow(CarOwnable target)
        {
            DriveLifeRideAround.ApplySelectedSpeed(target);
        }

        /// <summary>
        /// Picks the fuel wear multiplier for the current level. Level 2 is also the fallback.
        /// </summary>
        public static float GetFuelSpeedMultiplier(CarOwnable car)
        {
            switch (GetRideSpeedLevel(car))
            {
                case 1: return kFuelMultiplierSpeed1;
                case 3: return kFuelMultiplierSpeed3;
                default: return kFuelMultiplierSpeed2;
            }
        }

        /// <summary>
        /// Picks the condition wear multiplier for the current level, with the same level-2
        /// fallback.
        /// </summary>
        public static float GetConditionSpeedMultiplier(CarOwnable car)
        {
            switch (GetRideSpeedLevel(car))
            {
                case 1: return kConditionMultiplierSpeed1;
                case 3: return kConditionMultiplierSpeed3;
                default: return kConditionMultiplierSpeed2;
            }
        }

        /// <summary>
        /// Picks the cleanliness wear multiplier for the current level, with the same level-2
        /// fallback.
        /// </summary>
        public static float GetCleanlinessSpeedMultiplier(CarOwnable car)
        {
            switch (GetRideSpeedLevel(car))
            {
                case 1: return kCleanlinessMultiplierSpeed1;
                case 3: return kCleanlinessMultiplierSpeed3;
                default: return kCleanlinessMultiplierSpeed2;
            }
        }

        /// <summary>
        /// Runs once. The flag is set before the lookup, so a failed lookup is not retried and
        /// leaves the types null. It first searches the assembly that holds GameUtils. Then, for
        /// whichever type is still missing, it scans all loaded assemblies and stops as soon as
        /// both are found. Any exception clears both types.
        /// </summary>
        private static void EnsureWeatherReflection()
        {
            if (sWeatherReflectionInitialized) return;
            sWeatherReflectionInitialized = true;

            try
            {
                Assembly gameAssembly = typeof(GameUtils).Assembly;
                if (gameAssembly != null)
                {
                    sWeatherManagerType = gameAssembly.GetType("Sims3.Gameplay.Seasons.WeatherManager", false);
                    sSeasonsManagerType = gameAssembly.GetType("Sims3.Gameplay.Seasons.SeasonsManager", false);
                }

                if (sWeatherManagerType == null || sSeasonsManagerType == null)
                {
                    Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                    foreach (Assembly assembly in assemblies)
                    {
                        if (assembly == null) continue;
                        if (sWeatherManagerType == null)
                            sWeatherManagerType = assembly.GetType("Sims3.Gameplay.Seasons.WeatherManager", false);
                        if (sSeasonsManagerType == null)
                            sSeasonsManagerType = assembly.GetType("Sims3.Gameplay.Seasons.SeasonsManager", false);
                        if (sWeatherManagerType != null && sSeasonsManagerType != null) break;
                    }
                }
            }
            catch
            {
                sWeatherManagerType = null;
                sSeasonsManagerType = null;
            }
        }

        /// <summary>
        /// Reads a static member when target is null and an instance member otherwise. It tries a
        /// non-indexed property, then a field, then a zero-argument method. A property that exists
        /// returns its value even when that value is null, and the field and method are not tried.
        /// Failures at each step are swallowed, and the result is null.
        /// </summary>
        private static object GetReflectionMemberValue(Type type, object target, string name)
        {
            if (type == null || String.IsNullOrEmpty(name)) return null;
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | (target == null ? BindingFlags.Static : BindingFlags.Instance);

            try
            {
                PropertyInfo property = CachedProperty(type, name, flags);
                if (property != null && property.GetIndexParameters().Length == 0)
                    return property.GetValue(target, null);
            }
            catch
            {
            }

            try
            {
                FieldInfo field = CachedField(type, name, flags);
                if (field != null) return field.GetValue(target);
            }
            catch
            {
            }

            try
            {
                MethodInfo method = CachedZeroArgumentMethod(type, name, flags);
                if (method != null) return method.Invoke(target, null);
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Tries static singleton-style members on the weather manager type first. Next it tries
        /// static members on the seasons manager that hold a weather manager. Last it takes the
        /// first non-null singleton-style value of the seasons manager, whose type is not checked,
        /// and reads its instance members. Every candidate must pass IsInstanceOfType; otherwise
        /// the result is null.
        /// </summary>
        private static object ResolveWeatherManagerTarget()
        {
            EnsureWeatherReflection();
            if (sWeatherManagerType == null) return null;

            string[] targetMembers = new string[] { "Instance", "Singleton", "sInstance", "mInstance" };
            for (int i = 0; i < targetMembers.Length; i++)
            {
                object value = GetReflectionMemberValue(sWeatherManagerType, null, targetMembers[i]);
                if (value != null && sWeatherManagerType.IsInstanceOfType(value))
                    return value;
            }

            if (sSeasonsManagerType != null)
            {
                string[] managerMembers = new string[]
                {
                    "mWeatherManager",
                    "sWeatherManager",
                    "WeatherManager",
                    "Weather"
                };

                for (int i = 0; i < managerMembers.Length; i++)
                {
                    object staticValue = GetReflectionMemberValue(sSeasonsManagerType, null, managerMembers[i]);
                    if (staticValue != null && sWeatherManagerType.IsInstanceOfType(staticValue))
                        return staticValue;
                }

                // The first non-null value is used as the instance. Its type is not checked,
                // because the member reads below simply fail on an object that lacks them.
                object seasonsTarget = null;
                for (int i = 0; i < targetMembers.Length; i++)
                {
                    seasonsTarget = GetReflectionMemberValue(sSeasonsManagerType, null, targetMembers[i]);
                    if (seasonsTarget != null) break;
                }

                if (seasonsTarget != null)
                {
                    for (int i = 0; i < managerMembers.Length; i++)
                    {
                        object value = GetReflectionMemberValue(sSeasonsManagerType, seasonsTarget, managerMembers[i]);
                        if (value != null && sWeatherManagerType.IsInstanceOfType(value))
                            return value;
                    }
                }
            }

            return null;
        }
    }
}
