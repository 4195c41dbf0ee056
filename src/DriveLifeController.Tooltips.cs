/*
 * Turns the status of active-household cars (owner, fuel, condition, cleanliness) into the text
 * the game's native tooltip shows. It does this by writing a payload into each car's NameComponent
 * and remembering the real name in sOriginalCarNames, keyed by the object id string. Mouse-move
 * events pick the hovered car, throttle repeat hovers and create its VehicleState on demand. A
 * reflective window search can replace a matching tooltip caption with sCleanTooltipText. Save and
 * world quit must first restore every real name. After a save, an alarm reapplies the payloads,
 * guarded by an epoch check. Cleanliness also drives a reflective SetMaterial call that picks
 * Default, Dirty or VeryDirty.
 */
using Talsavel.Performance;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Sims3.Gameplay;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.ObjectComponents;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.UI;
namespace VelvaLia.DriveLife
{
    public partial class DriveLifeController
    {
        /// <summary>
        /// Tears down all static runtime for the world. Each step that touches game objects or UI
        /// is wrapped in its own try, so one failing step cannot stop the rest of the cleanup. The
        /// performance report is exported only after the caches are cleared, and the performance
        /// runtime is reset last.
        /// </summary>
        private static void OnWorldQuit(object sender, EventArgs e)
        {
            StopDirtyCarFineRuntime();
            sFuelCanisterInventoryBusy.Clear();
            sFuelCanisterInventoryQueued.Clear();
            // Names are restored before anything else is released, because the payload text was
            // written into the real NameComponent and would otherwise remain as the car's name.
            try { RestoreAllNativeTooltipNames(); } catch { }
            try { RestoreHoveredCarName(); } catch { }
            try { UnhookSceneWindow(); } catch { }
            try { if (sBoughtObjectListener != null) EventTracker.RemoveListener(sBoughtObjectListener); } catch { }
            try { if (sInventoryObjectAddedListener != null) EventTracker.RemoveListener(sInventoryObjectAddedListener); } catch { }
            // The listener fields are nulled whether or not removal succeeded, so no stale
            // listener reference outlives the quit.
            sBoughtObjectListener = null;
            sInventoryObjectAddedListener = null;
            try { if (sTaxiUsedVehicleListener != null) EventTracker.RemoveListener(sTaxiUsedVehicleListener); } catch { }
            sTaxiUsedVehicleListener = null;
            sTaxiFareRecentByVehicle.Clear();
            StopAutoCenterMasterRuntime();
            DriveLifeAutoCenterBase.ResetServiceParkingReservations();
            sCleanlinessMaterialStates.Clear();
            sCleanlinessMaterialUnsupported.Clear();
            sBlockedStockTravel.Clear();
            sPendingAutoCenterPayments.Clear();
            sAutoCenterCustomerTravelHidden.Clear();
            sAutoCenterWashJetRunning.Clear();
            ClearTooltipCleanupState();
            // Cleared only after UnhookSceneWindow, which needs this reference to detach the mouse
            // handler.
            sSceneWindow = null;
            ExportPerformanceReport();
            Log(PerformanceSummary());
            ResetPerformanceRuntime(true);
        }

        /// <summary>
        /// Detaches OnGameMouseMove from the scene window; this does nothing when no window was
        /// hooked.
        /// </summary>
        private static void UnhookSceneWindow()
        {
            if (sSceneWindow == null) return;
            try { sSceneWindow.GameMouseMove -= OnGameMouseMove; } catch { }
        }

        /// <summary>
        /// Tracks which active-household car is under the mouse. Every path clears the tooltip
        /// cleanup state, and the handler returns false on every path, including errors.
        /// </summary>
        private static bool OnGameMouseMove(WindowBase sender, ref ScenePickArgs pickArgs)
        {
            try
            {
                // An id of 0 means the pick hit no game object, so the hover throttle is
                // invalidated and the next car hover is processed at once.
                ulong id = pickArgs.AsGameObjectHit().mId;
                if (id == 0)
                {
                    sHoverRefreshValid = false;
                    ClearTooltipCleanupState();
                    return false;
                }

                CarOwnable car = GameObject.GetObject<CarOwnable>(new ObjectGuid(id));
                if (car == null)
                {
                    sHoverRefreshValid = false;
                    ClearTooltipCleanupState();
                    return false;
                }

                // Repeat hovers are throttled. With the same car, the same active household and
                // less than 0.25 sim seconds since the last stamp, the event is only counted as a
                // skip. The now >= stamp test makes a clock that moved backwards count as a fresh
                // hover rather than a skip.
                long now = SimClock.CurrentTicks;
                if (sHoverRefreshValid &&
                    object.ReferenceEquals(sHoverRefreshCar, car) &&
                    object.ReferenceEquals(sHoverRefreshHousehold, Household.ActiveHousehold) &&
                    now >= sHoverRefreshTick &&
                    now - sHoverRefreshTick < SimClock.ConvertToTicks(0.25f, TimeUnit.Seconds))
                {
                    sPerformanceHoverSkips++;
                    return false;
                }
                // The stamp is taken before InitializeNewCar runs, so a hover that throws later is
                // still throttled for the next 0.25 seconds.
                sHoverRefreshTick = now;
                sHoverRefreshHousehold = Household.ActiveHousehold;
                sHoverRefreshValid = true;

                sHoverRefreshCar = car;
                InitializeNewCar(car, "hover");

                // For a car outside the active household, sHoveredCar keeps whatever it held
                // before; only household cars replace it.
                if (!IsActiveHouseholdCar(car))
                {
                    ClearTooltipCleanupState();
                    return false;
                }

                sHoveredCar = car;
                ClearTooltipCleanupState();
            }
            catch (ResetException)
            {
                // ResetException is rethrown so a script reset still unwinds. Any other error is
                // reported once under its key and swallowed.
                throw;
            }
            catch (Exception e)
            {
                ReportErrorOnce("MOUSE_MOVE", e);
            }
            return false;
        }

        /// <summary>
        /// An empty sCleanTooltipText makes FixVisibleDriveLifeTooltip return at once. Nulling the
        /// car lets QueueTooltipCleanup queue the same car again.
        /// </summary>
        private static void ClearTooltipCleanupState()
        {
            sCleanTooltipText = "";
            sTooltipCleanupCar = null;
        }

        /// <summary>
        /// Ignores repeat requests for the car already queued. It then schedules one immediate task
        /// and three non-persisted alarms at 0.15, 0.45 and 0.90 seconds, so a tooltip that appears
        /// late is still caught. Every scheduling failure is swallowed.
        /// </summary>
        private static void QueueTooltipCleanup(CarOwnable car)
        {
            if (car == null) return;
            if (object.ReferenceEquals(sTooltipCleanupCar, car)) return;
            sTooltipCleanupCar = car;

            try { Simulator.AddObject(new OneShotFunctionTask(FixVisibleDriveLifeTooltip)); } catch { }
            try
            {
                AlarmManager.Global.AddAlarm(0.15f, TimeUnit.Seconds, new AlarmTimerCallback(FixVisibleDriveLifeTooltip), "DriveLife tooltip cleanup 1", AlarmType.NeverPersisted, null);
                AlarmManager.Global.AddAlarm(0.45f, TimeUnit.Seconds, new AlarmTimerCallback(FixVisibleDriveLifeTooltip), "DriveLife tooltip cleanup 2", AlarmType.NeverPersisted, null);
                AlarmManager.Global.AddAlarm(0.90f, TimeUnit.Seconds, new AlarmTimerCallback(FixVisibleDriveLifeTooltip), "DriveLife tooltip cleanup 3", AlarmType.NeverPersisted, null);
            }
            catch { }
        }

        /// <summary>
        /// Tries three places in order and stops at the first that finds a matching caption: the
        /// tooltip manager's own window, then the UI top window tree, then the main window tree.
        /// The profile token is ended in finally, even on the early empty-text return.
        /// </summary>
        private static void FixVisibleDriveLifeTooltip()
        {
            long perfToken = ProfileClient.Begin("DriveLife", "FixVisibleDriveLifeTooltip");
            try
            {
                if (string.IsNullOrEmpty(sCleanTooltipText)) return;

            try
            {
                if (FixCurrentTooltipWindow()) return;

                WindowBase top = UIManager.GetUITopWindow();
                if (FixTooltipWindowRecursive(top, 0)) return;

                WindowBase main = UIManager.GetMainWindow();
                FixTooltipWindowRecursive(main, 0);
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception e)
            {
                ReportErrorOnce("TOOLTIP_CLEANUP", e);
            }
            }
            finally
            {
                ProfileClient.End(perfToken);
            }
        }

        /// <summary>
        /// Reaches the UI tooltip manager by reflection. It looks for the manager through the
        /// Singleton or Instance property, then through the sInstance or mInstance field. It then
        /// reads the window from the TooltipWindow property or the mTooltipWindow field. Static
        /// members are read with a null target. An instance member with no manager found throws,
        /// which the catch turns into false, so the caller falls back to the window-tree scans.
        /// </summary>
        private static bool FixCurrentTooltipWindow()
        {
            try
            {
                Assembly uiAssembly = typeof(UIManager).Assembly;
                Type tooltipManager = uiAssembly.GetType("Sims3.UI.TooltipManager");
                if (tooltipManager == null) return false;

                object manager = null;
                BindingFlags staticFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                BindingFlags instanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

                PropertyInfo singleton = CachedProperty(tooltipManager, "Singleton", staticFlags);
                if (singleton == null) singleton = CachedProperty(tooltipManager, "Instance", staticFlags);
                if (singleton != null) manager = singleton.GetValue(null, null);

                if (manager == null)
                {
                    FieldInfo sField = CachedField(tooltipManager, "sInstance", staticFlags);
                    if (sField == null) sField = CachedField(tooltipManager, "mInstance", staticFlags);
                    if (sField != null) manager = sField.GetValue(null);
                }

                PropertyInfo windowProp = CachedProperty(tooltipManager, "TooltipWindow", instanceFlags | staticFlags);
                if (windowProp != null)
                {
                    MethodInfo getter = windowProp.GetGetMethod(true);
                    // The getter is fetched even when it is non-public, because the flags allow
                    // non-public properties and the target choice depends on whether that getter
                    // is static.
                    object target = getter != null && getter.IsStatic ? null : manager;
                    WindowBase w = windowProp.GetValue(target, null) as WindowBase;
                    if (w != null && FixTooltipWindowRecursive(w, 0)) return true;
                }

                FieldInfo fieldWindow = CachedField(tooltipManager, "mTooltipWindow", instanceFlags | staticFlags);
                if (fieldWindow != null)
                {
                    object target = fieldWindow.IsStatic ? null : manager;
                    WindowBase w = fieldWindow.GetValue(target) as WindowBase;
                    if (w != null && FixTooltipWindowRecursive(w, 0)) return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Depth-first search for a caption holding all four payload labels, each in either the
        /// Russian or the English form, so a mixed caption also matches. The depth is capped at 16
        /// and each window visits at most 256 children.
        /// </summary>
        private static bool FixTooltipWindowRecursive(WindowBase window, int depth)
        {
            if (window == null || depth > 16) return false;

            try
            {
                string caption = window.Caption;
                if (!string.IsNullOrEmpty(caption) &&
                    (caption.IndexOf("Хозяин:", StringComparison.Ordinal) >= 0 ||
                     caption.IndexOf("Owner:", StringComparison.Ordinal) >= 0) &&
                    (caption.IndexOf("Топливо:", StringComparison.Ordinal) >= 0 ||
                     caption.IndexOf("Fuel:", StringComparison.Ordinal) >= 0) &&
                    (caption.IndexOf("Состояние:", StringComparison.Ordinal) >= 0 ||
                     caption.IndexOf("Condition:", StringComparison.Ordinal) >= 0) &&
                    (caption.IndexOf("Чистота:", StringComparison.Ordinal) >= 0 ||
                     caption.IndexOf("Cleanliness:", StringComparison.Ordinal) >= 0))
                {
                    // The caption is written only when it differs. A match returns true even when
                    // nothing changed, which stops the search.
                    if (caption != sCleanTooltipText) window.Caption = sCleanTooltipText;
                    return true;
                }
            }
            catch
            {
            }

            for (uint i = 0; i < 256; i++)
            {
                WindowBase child = null;
                // Child enumeration ends at the first null child or the first exception, so any
                // children after a gap are not visited.
                try { child = window.GetChildByIndex(i); }
                catch { break; }
                if (child == null) break;
                if (FixTooltipWindowRecursive(child, depth + 1)) return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the car's NameComponent and adds one if it is missing. The result can still be
        /// null when the add fails or leaves no component; the failure is reported once.
        /// </summary>
        private static NameComponent EnsureNameComponent(CarOwnable car)
        {
            if (car == null) return null;

            NameComponent component = car.NameComponent;
            if (component != null) return component;

            try
            {
                car.AddComponentInternal(typeof(NameComponent), true, new object[] { });
                component = car.NameComponent;
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception e)
            {
                ReportErrorOnce("NAME_COMPONENT", e);
            }

            return component;
        }

        /// <summary>
        /// Thin entry point that currently does exactly the native tooltip write.
        /// </summary>
        private static void ApplyHoverName(CarOwnable car)
        {
            ApplyNativeTooltipName(car);
        }

        /// <summary>
        /// Replaces the car's whole name with the status payload, leaving the real name cached in
        /// sOriginalCarNames for later restores. The hovered car's original name is captured only
        /// once per hover. SetName is skipped when the text is already equal, but sHoverNameApplied
        /// is set either way.
        /// </summary>
        private static void ApplyNativeTooltipName(CarOwnable car)
        {
            long perfToken = ProfileClient.Begin("DriveLife", "ApplyNativeTooltipName");
            try
            {
                if (car == null) return;

                NameComponent component = EnsureNameComponent(car);
                if (component == null) return;

                VehicleState state = GetOrCreateState(car);
                if (state == null) return;

                string current = component.Name ?? "";
                // The original name must be resolved before the payload is written. Once the
                // payload is in place, only the cache or a catalog-name fallback can recover the
                // real name.
                string original = GetOriginalCarName(car, current);
                if (object.ReferenceEquals(sHoveredCar, car) && string.IsNullOrEmpty(sHoveredOriginalName))
                {
                    sHoveredOriginalName = original;
                }

                string native = BuildHoverPayload(car, state, original);

                if (current != native) component.SetName(native);
                sHoverNameApplied = true;
            }
            finally
            {
                ProfileClient.End(perfToken);
            }
        }

        /// <summary>
        /// Maps cleanliness to a material state: at or below DirtyCarFineThreshold it is VeryDirty,
        /// at or below 70 it is Dirty, and otherwise Default. For example, 70.0 gives Dirty when it
        /// is above the fine threshold, while 70.01 gives Default. The last applied state per
        /// object id prevents repeat SetMaterial calls.
        /// </summary>
        private static void ApplyCleanlinessMaterialState(CarOwnable car, VehicleState state)
        {
            if (car == null || state == null) return;
            string key = GetCarNameKey(car);
            if (string.IsNullOrEmpty(key)) return;

            bool unsupported;
            // A car whose non-Default request failed once is never tried again in this session,
            // because the flag is cleared only on world quit.
            if (sCleanlinessMaterialUnsupported.TryGetValue(key, out unsupported) && unsupported) return;

            float cleanliness = Clamp(state.Cleanliness);
            string desired;
            if (cleanliness <= DirtyCarFineThreshold) desired = "VeryDirty";
            else if (cleanliness <= 70f) desired = "Dirty";
            else desired = "Default";

            string current;
            bool hasState = sCleanlinessMaterialStates.TryGetValue(key, out current);
            if (hasState && current == desired) return;

            // Do not create a native material application until a vehicle crosses
            // the dirt threshold.
            if (!hasState && desired == "Default")
            {
                // Recording Default without applying it means repeated clean calls stop at the
                // equality check, while the first drop to Dirty still counts as a transition.
                sCleanlinessMaterialStates[key] = desired;
                return;
            }

            if (TrySetVehicleMaterialState(car, desired))
            {
                sCleanlinessMaterialStates[key] = desired;
                Log("CLEANLINESS MATERIAL car=" + SafeCarName(car) + " cleanliness=" + cleanliness.ToString("0.00") + " state=" + desired);
                return;
            }

            // Only non-Default failures are cached. A failed return to Default is logged and will
            // be retried on the next call.
            if (desired != "Default") sCleanlinessMaterialUnsupported[key] = true;
            Log("CLEANLINESS MATERIAL unsupported car=" + SafeCarName(car) + " requested=" + desired);
        }

        /// <summary>
        /// Walks from the car's runtime type up through its base types, using DeclaredOnly so each
        /// level is searched once. It invokes the first SetMaterial overload taking either (string)
        /// or (string, bool), passing false for the bool. It returns false when no overload matches
        /// or the call throws.
        /// </summary>
        private static bool TrySetVehicleMaterialState(CarOwnable car, string materialState)
        {
            if (car == null || string.IsNullOrEmpty(materialState)) return false;
            try
            {
                Type type = car.GetType();
                while (type != null)
                {
                    MethodInfo[] methods = CachedMethods(
                        type,
                        BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    for (int m = 0; m < methods.Length; m++)
                    {
                        MethodInfo method = methods[m];
                        if (method == null || method.Name != "SetMaterial") continue;
                        ParameterInfo[] parameters = CachedParameters(method);
                        if (parameters.Length == 1 && parameters[0].ParameterType == typeof(string))
                        {
                            method.Invoke(car, new object[] { materialState });
                            return true;
                        }
                        if (parameters.Length == 2 && parameters[0].ParameterType == typeof(string) && parameters[1].ParameterType == typeof(bool))
                        {
                            method.Invoke(car, new object[] { materialState, false });
                            return true;
                        }
                    }
                    type = type.BaseType;
                }
            }
            catch (TargetInvocationException)
            {
                return false;
            }
            catch (ResetException)
            {
                throw;
            }
            catch
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// The key is the ObjectId text. An empty key on failure tells callers to skip caching for
        /// that car.
        /// </summary>
        private static string GetCarNameKey(CarOwnable car)
        {
            if (car == null) return "";
            try
            {
                return car.ObjectId.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Recognises a payload string. The Russian owner prefix alone is enough. An English
        /// "Owner:" also needs the Fuel, Condition and Cleanliness markers with their % separators,
        /// so that an ordinary name such as "Owner: my truck" is not mistaken for a payload. These
        /// markers must stay in step with BuildHoverPayload.
        /// </summary>
        private static bool IsDriveLifePayload(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            if (value.StartsWith("Хозяин:", StringComparison.Ordinal)) return true;
            return value.StartsWith("Owner:", StringComparison.Ordinal) &&
                   value.IndexOf("\nFuel:", StringComparison.Ordinal) >= 0 &&
                   value.IndexOf("%\nCondition:", StringComparison.Ordinal) >= 0 &&
                   value.IndexOf("%\nCleanliness:", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// A cached entry always wins. Otherwise the payload is stripped, and the result is cached
        /// when the key is known. For example, a current name that is entirely a payload has no
        /// leading newline, so stripping returns it unchanged; it is then seen as a payload and
        /// replaced by the catalog name.
        /// </summary>
        private static string GetOriginalCarName(CarOwnable car, string current)
        {
            string key = GetCarNameKey(car);
            string stored;
            if (!string.IsNullOrEmpty(key) && sOriginalCarNames.TryGetValue(key, out stored)) return stored ?? "";

            string value = StripDriveLifeTooltip(current);
            if (IsDriveLifePayload(value)) value = "";
            if (string.IsNullOrEmpty(value)) value = SafeCarName(car);

            if (!string.IsNullOrEmpty(key)) sOriginalCarNames[key] = value ?? "";
            return value ?? "";
        }

        /// <summary>
        /// Same lookup as GetOriginalCarName, but it never writes the cache, so restore paths
        /// cannot record a payload-derived name as original.
        /// </summary>
        private static string GetStoredOriginalCarName(CarOwnable car, string current)
        {
            string key = GetCarNameKey(car);
            string stored;
            if (!string.IsNullOrEmpty(key) && sOriginalCarNames.TryGetValue(key, out stored)) return stored ?? "";

            string value = StripDriveLifeTooltip(current);
            if (IsDriveLifePayload(value)) value = SafeCarName(car);
            return value ?? "";
        }

        /// <summary>
        /// Cuts at the earliest newline that starts a payload. For example, "Sedan\nOwner:
        /// Ann\nFuel: 40%\nCondition: 90%\nCleanliness: 75%" becomes "Sedan". An English "\nOwner:"
        /// that is not followed by a full payload is ignored, so such names stay intact.
        /// </summary>
        private static string StripDriveLifeTooltip(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";

            int cut = value.IndexOf("\nХозяин:", StringComparison.Ordinal);
            int englishCut = value.IndexOf("\nOwner:", StringComparison.Ordinal);
            if (englishCut >= 0 && !IsDriveLifePayload(value.Substring(englishCut + 1))) englishCut = -1;
            if (cut < 0 || (englishCut >= 0 && englishCut < cut)) cut = englishCut;
            if (cut >= 0) return value.Substring(0, cut);
            return value;
        }

        /// <summary>
        /// Writes payloads to every active-household car. A single try surrounds the loop, so one
        /// exception skips the remaining cars for this pass.
        /// </summary>
        private static void ApplyNativeTooltipNamesToActiveCars()
        {
            try
            {
                CarOwnable[] cars = PerformanceWorldObjects<CarOwnable>();
                if (cars == null) return;
                for (int i = 0; i < cars.Length; i++)
                {
                    CarOwnable car = cars[i];
                    if (car == null || !IsActiveHouseholdCar(car)) continue;
                    ApplyNativeTooltipName(car);
                }
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception e)
            {
                ReportErrorOnce("APPLY_NATIVE_TOOLTIPS", e);
            }
        }

        /// <summary>
        /// Visits all cars, not only household ones, because a car can keep a payload after leaving
        /// the household. It never adds a NameComponent and writes only when the name differs.
        /// </summary>
        public static void RestoreAllNativeTooltipNames()
        {
            try
            {
                CarOwnable[] cars = PerformanceWorldObjects<CarOwnable>();
                if (cars == null) return;
                for (int i = 0; i < cars.Length; i++)
                {
                    CarOwnable car = cars[i];
                    if (car == null) continue;
                    NameComponent component = car.NameComponent;
                    if (component == null) continue;
                    string current = component.Name ?? "";
                    string original = GetStoredOriginalCarName(car, current);
                    if (current != original) component.SetName(original);
                }
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception e)
            {
                ReportErrorOnce("RESTORE_NATIVE_TOOLTIPS", e);
            }
        }

        /// <summary>
        /// Refuses to run while a save is already in progress or a post-save reapply is still
        /// pending. It mirrors the auto-center data and refreshes identities. It then restores real
        /// names so the save stores them, clears hover state, and schedules the payload reapply 0.1
        /// seconds later.
        /// </summary>
        public static void PrepareForSave()
        {
            if (sPreparingForSave || sTooltipReapplyScheduled) return;
            sPreparingForSave = true;
            BeginPerformanceSnapshot();
            sPerformanceSavePasses++;
            sPerformanceIdentity.Clear();
            InvalidatePerformanceStateIndex();

            try
            {
                EnsureStateStore();
                MirrorAutoCenterDataToDirectStore();
                sPortableAutoCenterRestoreNextAt = 0L;
                RestorePortableAutoCenterSettingsIfNeeded(AutoCenterLot());
                WritePortableAutoCenterBlueprint(AutoCenterLot());
                if (sPersistedData.AutoCenterRepairBays != null) sSavedAutoCenterRepairBays = sPersistedData.AutoCenterRepairBays;
                if (sPersistedData.AutoCenterServiceParkingMarkers != null) sSavedAutoCenterServiceParkingMarkers = sPersistedData.AutoCenterServiceParkingMarkers;
                RefreshStateIdentitiesForSave();

                RestoreAllNativeTooltipNames();
                sHoveredCar = null;
                sHoveredOriginalName = "";
                sHoverNameApplied = false;
                ClearTooltipCleanupState();

                sTooltipReapplyScheduled = true;
                // The captured epoch makes the alarm do nothing if the world epoch has moved on
                // before it fires.
                long saveEpoch = sPerformanceWorldEpoch;
                try
                {
                    AlarmManager.Global.AddAlarm(0.1f, TimeUnit.Seconds, new AlarmTimerCallback(() =>
                    {
                        if (saveEpoch == sPerformanceWorldEpoch)
                            ReapplyNativeTooltipsAfterSave();
                    }), "DriveLife tooltip reapply", AlarmType.NeverPersisted, null);
                }
                catch
                {
                    // When the alarm cannot be scheduled, the pending flag is dropped so the next
                    // save is not blocked; names then stay restored until something reapplies
                    // them.
                    sTooltipReapplyScheduled = false;
                }
            }
            finally
            {
                sPreparingForSave = false;
                EndPerformanceSnapshot();
            }
        }

        /// <summary>
        /// The pending flag is cleared before the reapply, so a save that starts during or after it
        /// is allowed.
        /// </summary>
        private static void ReapplyNativeTooltipsAfterSave()
        {
            sTooltipReapplyScheduled = false;
            ApplyNativeTooltipNamesToActiveCars();
        }

        /// <summary>
        /// The hover fields are reset before the null check, so hover state is cleared even when no
        /// car was hovered. Failures are swallowed.
        /// </summary>
        public static void RestoreHoveredCarName()
        {
            CarOwnable car = sHoveredCar;
            sHoveredCar = null;
            sHoveredOriginalName = "";
            sHoverNameApplied = false;
            if (car == null) return;

            try
            {
                NameComponent component = car.NameComponent;
                if (component == null) return;
                string current = component.Name ?? "";
                string original = GetStoredOriginalCarName(car, current);
                if (current != original) component.SetName(original);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a payload such as "Owner: Ann Lee\nFuel: 40%\nCondition: 90%\nCleanliness: 75%".
        /// Its separators are exactly what IsDriveLifePayload and StripDriveLifeTooltip search for.
        /// </summary>
        private static string BuildHoverPayload(CarOwnable car, VehicleState state, string originalName)
        {
            StringBuilder text = new StringBuilder(160);
            text.Append(DriveText.L("Хозяин: ", "Owner: "));
            text.Append(GetOwnerName(car));
            text.Append(DriveText.L("\nТопливо: ", "\nFuel: "));
            text.Append(Percent(state.Fuel));
            text.Append(DriveText.L("%\nСостояние: ", "%\nCondition: "));
            text.Append(Percent(state.Condition));
            text.Append(DriveText.L("%\nЧистота: ", "%\nCleanliness: "));
            text.Append(Percent(state.Cleanliness));
            text.Append("%");
            return text.ToString();
        }

        /// <summary>
        /// Clamps to 0–100 and rounds with Math.Round's default to-even mode, so 42.5 gives 42 and
        /// 43.5 gives 44.
        /// </summary>
        private static int Percent(float value)
        {
            if (value < 0f) value = 0f;
            if (value > 100f) value = 100f;
            return (int)Math.Round(value);
        }

        /// <summary>
        /// Resolves state in three tiers. An exact id match comes first. Next, a rebind candidate
        /// from FindBestRebindState is taken over under the new id. Only then is a fresh state
        /// created and added to sVehicleStates.
        /// </summary>
        public static VehicleState GetOrCreateState(CarOwnable car)
        {
            if (car == null) return null;
            EnsureStateStore();

            ObjectGuid id = car.ObjectId;
            VehicleState state = FindState(id);
            if (state != null)
            {
                UpdateStateIdentity(car, state, false);
                return state;
            }

            VehicleState rebind = FindBestRebindState(car, null);
            if (rebind != null)
            {
                ObjectGuid oldId = rebind.VehicleId;
                UpdateStateIdentity(car, rebind, false);
                StateLog("REBIND lazy car=" + SafeCarName(car) + " oldId=" + oldId.ToString() + " newId=" + id.ToString() +
                    " fuel=" + rebind.Fuel.ToString("0.00") + " condition=" + rebind.Condition.ToString("0.00") +
                    " cleanliness=" + rebind.Cleanliness.ToString("0.00"));
                return rebind;
            }

            state = new VehicleState(id);
            UpdateStateIdentity(car, state, true);
            sVehicleStates.Add(state);
            StateLog("CREATE car=" + SafeCarName(car) + " id=" + id.ToString() + " fuel=100.00 condition=100.00 cleanliness=100.00");
            Log("STATE CREATE car=" + SafeCarName(car) + " id=" + id.ToString());
            return state;
        }

        /// <summary>
        /// Any car with a stored state counts as a household car; otherwise the membership test
        /// runs without state.
        /// </summary>
        public static bool IsActiveHouseholdCar(CarOwnable car)
        {
            if (car == null) return false;
            if (FindState(car.ObjectId) != null) return true;
            return IsActiveHouseholdCarWithoutStoredState(car);
        }

        /// <summary>
        /// Returns the first household sim whose preferred vehicle is this exact car object. A sim
        /// whose lookup throws is skipped.
        /// </summary>
        private static Sim FindPreferredOwner(CarOwnable car)
        {
            Household household = Household.ActiveHousehold;
            if (household == null || car == null) return null;

            List<Sim> sims = household.Sims;
            if (sims == null) return null;

            for (int i = 0; i < sims.Count; i++)
            {
                Sim sim = sims[i];
                if (sim == null) continue;
                try
                {
                    object preferred = sim.GetPreferredVehicle();
                    if (object.ReferenceEquals(preferred, car)) return sim;
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Falls back from the preferred owner's full name to the household name, and then to a
        /// not-assigned label.
        /// </summary>
        private static string GetOwnerName(CarOwnable car)
        {
            Sim owner = FindPreferredOwner(car);
            if (owner != null && !string.IsNullOrEmpty(owner.FullName))
                return owner.FullName;

            Household household = Household.ActiveHousehold;
            if (household != null && !string.IsNullOrEmpty(household.Name))
                return DriveText.L("семья ", "household ") + household.Name;

            return DriveText.L("не назначен", "not assigned");
        }

        /// <summary>
        /// Uses the catalog name, or the runtime type name when the catalog name is empty or
        /// throws.
        /// </summary>
        private static string SafeCarName(CarOwnable car)
        {
            if (car == null) return "<null>";
            try
            {
                string name = car.CatalogName;
                if (!string.IsNullOrEmpty(name)) return name;
            }
            catch
            {
            }
            return car.GetType().Name;
        }

        /// <summary>
        /// Creates state only for cars that qualify through their own membership, so priming cannot
        /// be triggered by an existing stored state.
        /// </summary>
        private static void PrimeActiveHouseholdCars()
        {
            try
            {
                CarOwnable[] cars = PerformanceWorldObjects<CarOwnable>();
                if (cars == null) return;
                for (int i = 0; i < cars.Length; i++)
                {
                    CarOwnable car = cars[i];
                    if (car == null) continue;
                    if (!IsActiveHouseholdCarWithoutStoredState(car)) continue;
                    GetOrCreateState(car);
                }
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception e)
            {
                ReportErrorOnce("PRIME_CARS", e);
            }
        }

        private static VehicleState FindState(ObjectGuid id)
        {
            return PerformanceVehicleState(id);
        }

        /// <summary>
        /// True only when the car sits in an inventory that really contains it. That inventory must
        /// be the shared family inventory or the inventory of an instantiated, living household
        /// sim. The loop runs over a copy of the description list.
        /// </summary>
        private static bool IsInActiveHouseholdInventory(CarOwnable car)
        {
            Household household = Household.ActiveHousehold;
            if (household == null || car == null || car.HasBeenDestroyed) return false;
            Inventory inventory = Inventory.ParentInventory(car);
            if (inventory == null || !inventory.Contains(car)) return false;
            if (household.SharedFamilyInventory != null && object.ReferenceEquals(inventory, household.SharedFamilyInventory.Inventory)) return true;
            List<SimDescription> sims = new List<SimDescription>(household.AllSimDescriptions);
            foreach (SimDescription description in sims)
            {
                Sim sim = description == null ? null : description.CreatedSim;
                if (sim == null || sim.HasBeenDestroyed) continue;
                if (object.ReferenceEquals(inventory, sim.Inventory)) return true;
            }
            return false;
        }

        /// <summary>
        /// Appends cars still inside the inventory, skipping destroyed cars and any already in the
        /// list, so calling it on several inventories builds one list without duplicates.
        /// </summary>
        private static void AddCarsFromInventory(Inventory inventory, List<CarOwnable> cars)
        {
            if (inventory == null) return;
            List<CarOwnable> found = inventory.FindAll<CarOwnable>(false);
            if (found == null) return;

            foreach (CarOwnable car in found)
            {
                if (car == null || car.HasBeenDestroyed || !inventory.Contains(car)) continue;
                if (!cars.Contains(car)) cars.Add(car);
            }
        }
    }
}
