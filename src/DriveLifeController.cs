/*
 * Buffers diagnostic text per export prefix, drains it to native export files on a game alarm, and
 * keeps per-phase timing and event counters for a performance report. It also reconciles persisted
 * mod data with static mirror fields and migrates its schema, and refreshes the identity fields
 * stored for each car. Text goes from QueueBufferedDiagnostic into a per-prefix StringBuilder and
 * a pending-prefix list. A single alarm then flushes one prefix per firing through
 * WriteDiagnosticExport. ResetPerformanceRuntime bumps a world epoch so alarms scheduled before a
 * reset do nothing. EnsureStateStore must run before sPersistedData is used, and
 * UpdateStateIdentity calls it before touching the serial counter.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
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

namespace VelvaLia.DriveLife
{
    public partial class DriveLifeController
    {
        /// <summary>
        /// Writes the counters and every recorded slice cost straight to a fresh export file under
        /// its own prefix, without going through the buffered queue or its size limits.
        /// </summary>
        static void ExportPerformanceReport()
        {
            StringBuilder report = new StringBuilder(768);
            report.Append("DriveLife ").Append(Version).Append("\r\n")
                .Append("metadataSearches=").Append(sPerformanceMetadataSearches.ToString())
                .Append(" worldQueries=").Append(sPerformanceWorldQueries.ToString())
                .Append(" lotQueries=").Append(sPerformanceLotQueries.ToString())
                .Append(" snapshotHits=").Append(sPerformanceSnapshotHits.ToString()).Append("\r\n")
                .Append("relevantVehicleEvents=").Append(sRelevantVehicleEvents.ToString())
                .Append(" ignoredForeignVehicleEvents=").Append(sIgnoredForeignVehicleEvents.ToString())
                .Append(" scopedObjectEvents=").Append(sScopedObjectEvents.ToString())
                .Append(" nativeLogFalseReturns=").Append(sDiagnosticNativeFalseReturns.ToString()).Append("\r\n");
            report.Append("equipmentMenuPasses=").Append(sEquipmentMenuPasses.ToString())
                .Append(" equipmentMenuSkips=").Append(sEquipmentMenuSkips.ToString()).Append("\r\n");
            // One line per recorded phase; with no slices recorded the report holds only the three
            // header lines.
            foreach (KeyValuePair<string, PerformanceSliceCost> entry in sPerformanceSliceCosts)
            {
                report.Append("slice[").Append(entry.Key).Append("] calls=").Append(entry.Value.Calls.ToString())
                    .Append(" elapsedMs=").Append(entry.Value.TotalMilliseconds.ToString())
                    .Append(" maxMs=").Append(entry.Value.MaxMilliseconds.ToString()).Append("\r\n");
            }

            WriteDiagnosticExport("DriveLife_PERF__", report.ToString());
        }

        /// <summary>
        /// Opens one export file for the prefix, appends the content and closes it. Every failure
        /// is swallowed. A handle of zero means no file was opened, so nothing is written or
        /// closed.
        /// </summary>
        static void WriteDiagnosticExport(string prefix, string content)
        {
            uint handle = 0u;
            try
            {
                try
                {
                    // The handle is filled in by reference and stays zero when creation fails.
                    Simulator.CreateExportFile(ref handle, prefix);
                    if (handle != 0u)
                    {
                        AppendNativeDiagnostic(handle, content);
                    }
                }
                catch
                {
                }
            }
            finally
            {
                // Closing sits in the finally so a file that was opened is closed even when the
                // append throws.
                if (handle != 0u)
                {
                    try
                    {
                        Simulator.CloseScriptErrorFile(handle);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Drains every pending prefix synchronously. Each FlushBufferedDiagnosticPrefix call
        /// removes the prefix it was given, so index 0 changes on each pass and the loop ends.
        /// </summary>
        static void FlushRoutineLog()
        {
            // A flush already in progress owns the buffers, and draining from inside it would
            // recurse into the export.
            if (sRoutineLogFlushing)
            {
                return;
            }

            while (sDiagnosticPendingPrefixes.Count > 0)
            {
                FlushBufferedDiagnosticPrefix(sDiagnosticPendingPrefixes[0]);
            }
        }

        static void QueueRoutineLog(string text)
        {
            QueueBufferedDiagnostic("DriveLife__", text);
        }

        /// <summary>
        /// Appends one timestamped line to the buffer for the prefix and schedules a delayed flush.
        /// Null text becomes an empty line. Text over 8192 characters is cut to 8192 and marked "
        /// [truncated]".
        /// </summary>
        static void QueueBufferedDiagnostic(string prefix, string text)
        {
            if (text == null)
            {
                text = "";
            }

            if (text.Length > 8192)
            {
                text = text.Substring(0, 8192) + " [truncated]";
            }

            StringBuilder buffer;
            // The routine prefix uses its dedicated buffer; any other prefix gets a buffer created
            // on first use.
            if (prefix == "DriveLife__")
            {
                buffer = sRoutineLogBuffer;
            }
            else if (!sDiagnosticLogBuffers.TryGetValue(prefix, out buffer))
            {
                buffer = new StringBuilder(1024);
                sDiagnosticLogBuffers[prefix] = buffer;
            }

            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + "\r\n";
            int limit = prefix == "DriveLife__" ? kRoutineLogBufferLimit : kProgressLogBufferLimit;
            // Flushing first keeps each export near the prefix's limit. A single line longer than
            // the limit is still appended whole after the flush.
            if (buffer.Length + line.Length > limit)
            {
                FlushBufferedDiagnosticPrefix(prefix);
            }

            // The prefix is listed only when its buffer goes from empty to non-empty, and Contains
            // prevents duplicates. After the flush above, the prefix was removed, so it is listed
            // again here.
            if (buffer.Length == 0 && !sDiagnosticPendingPrefixes.Contains(prefix))
            {
                sDiagnosticPendingPrefixes.Add(prefix);
            }

            buffer.Append(line);
            // Does nothing when an alarm is already pending, so a burst of lines shares one flush
            // about five seconds later.
            QueueDiagnosticFlush(5f);
        }

        /// <summary>
        /// Exports and empties one prefix's buffer. The prefix is dropped from the pending list
        /// before the export, so a silently failing write still lets the drain loop advance. A
        /// missing or empty buffer only drops the prefix.
        /// </summary>
        static void FlushBufferedDiagnosticPrefix(string prefix)
        {
            if (sRoutineLogFlushing)
            {
                return;
            }

            StringBuilder buffer;
            if (prefix == "DriveLife__")
            {
                buffer = sRoutineLogBuffer;
            }
            else if (!sDiagnosticLogBuffers.TryGetValue(prefix, out buffer))
            {
                sDiagnosticPendingPrefixes.Remove(prefix);
                return;
            }

            if (buffer.Length == 0)
            {
                sDiagnosticPendingPrefixes.Remove(prefix);
                return;
            }

            // Set so that logging from inside the export cannot start a nested flush. It is
            // cleared in the finally, and the export time is recorded under "log-export".
            sRoutineLogFlushing = true;
            int started = Environment.TickCount;
            try
            {
                string content = buffer.ToString();
                buffer.Length = 0;
                sDiagnosticPendingPrefixes.Remove(prefix);
                WriteDiagnosticExport(prefix, content);
            }
            finally
            {
                sRoutineLogFlushing = false;
                RecordPerformanceSlice("log-export", started);
            }
        }

        static void QueueDiagnosticFlush(float delay)
        {
            // At most one flush alarm exists at a time, and none is scheduled when nothing is
            // pending.
            if (sRoutineLogFlushAlarm != AlarmHandle.kInvalidHandle || sDiagnosticPendingPrefixes.Count == 0)
            {
                return;
            }

            // ResetPerformanceRuntime increments the epoch, so an alarm captured before a reset
            // returns without touching the new state.
            long epoch = sPerformanceWorldEpoch;
            try
            {
                sRoutineLogFlushAlarm = AlarmManager.Global.AddAlarm(delay, TimeUnit.Seconds, delegate
                {
                    if (epoch != sPerformanceWorldEpoch)
                    {
                        return;
                    }

                    // The handle is cleared before rescheduling so the call below is not blocked
                    // by the guard. Each firing flushes one prefix: with three pending, they go
                    // out at 5 s, then 0.25 s later, then 0.25 s after that.
                    sRoutineLogFlushAlarm = AlarmHandle.kInvalidHandle;
                    if (sDiagnosticPendingPrefixes.Count > 0)
                    {
                        FlushBufferedDiagnosticPrefix(sDiagnosticPendingPrefixes[0]);
                    }

                    if (sDiagnosticPendingPrefixes.Count > 0)
                    {
                        QueueDiagnosticFlush(0.25f);
                    }
                }, "DriveLife buffered diagnostics", AlarmType.DeleteOnReset, null);
            }
            catch
            {
                // If the alarm cannot be added, everything pending is drained at once rather than
                // left waiting.
                FlushRoutineLog();
            }
        }

        /// <summary>
        /// Adds one call's elapsed milliseconds to the running count, total and maximum for the
        /// phase. Callers pass an Environment.TickCount value taken when the work started.
        /// </summary>
        internal static void RecordPerformanceSlice(string phase, int started)
        {
            try
            {
                // Subtracting in int and casting to uint gives the right span across a TickCount
                // wrap in the default unchecked context: started int.MaxValue-5 and now
                // int.MinValue+4 yield 10.
                uint elapsed = (uint)(Environment.TickCount - started);
                PerformanceSliceCost cost;
                // A phase not yet recorded leaves cost at its default. The updated value is
                // written back under the phase key at the end.
                sPerformanceSliceCosts.TryGetValue(phase, out cost);
                cost.Calls++;
                cost.TotalMilliseconds += elapsed;
                if (elapsed > cost.MaxMilliseconds)
                {
                    cost.MaxMilliseconds = elapsed;
                }

                sPerformanceSliceCosts[phase] = cost;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Gives the same per-slice figures as the report, on one line with each entry led by a
        /// space, for appending to PerformanceSummary.
        /// </summary>
        static string PerformanceSliceSummary()
        {
            StringBuilder summary = new StringBuilder();
            foreach (KeyValuePair<string, PerformanceSliceCost> entry in sPerformanceSliceCosts)
            {
                summary.Append(" slice[").Append(entry.Key).Append("] calls=").Append(entry.Value.Calls.ToString())
                    .Append(" elapsedMs=").Append(entry.Value.TotalMilliseconds.ToString())
                    .Append(" maxMs=").Append(entry.Value.MaxMilliseconds.ToString());
            }

            return summary.ToString();
        }

        /// <summary>
        /// Clears runtime-only caches and counters, for example between worlds. With flush true,
        /// buffered text is exported first. Otherwise the routine buffer is discarded, and the
        /// other prefix buffers are dropped by the Clear below.
        /// </summary>
        static void ResetPerformanceRuntime(bool flush)
        {
            if (sRoutineLogFlushAlarm != AlarmHandle.kInvalidHandle)
            {
                try
                {
                    AlarmManager.Global.RemoveAlarm(sRoutineLogFlushAlarm);
                }
                catch
                {
                }
            }

            // Cleared even when RemoveAlarm threw, so QueueDiagnosticFlush can schedule again.
            sRoutineLogFlushAlarm = AlarmHandle.kInvalidHandle;
            if (flush)
            {
                // Draining has to happen before the buffer dictionary and pending list are cleared
                // below, or their text would be lost.
                FlushRoutineLog();
            }
            else
            {
                sRoutineLogBuffer.Length = 0;
            }

            sDiagnosticLogBuffers.Clear();
            sDiagnosticPendingPrefixes.Clear();
            sPerformanceSliceCosts.Clear();
            ClearAutoCenterInboundScan();
            sDiagnosticNativeFalseReturns = 0L;
            sRelevantVehicleEvents = 0L;
            sIgnoredForeignVehicleEvents = 0L;
            sScopedObjectEvents = 0L;
            // Alarm closures compare against their captured epoch, so this makes any surviving
            // flush alarm a no-op.
            sPerformanceWorldEpoch++;
            DriveLifeRideAround.ClearActiveRideRuntime();
            sPerformanceSnapshotDepth = 0;
            ClearPerformanceSnapshot();
            sPerformanceMembers.Clear();
            sPerformanceMethodLists.Clear();
            sPerformanceParameters.Clear();
            sPerformanceStateIndex.Clear();
            InvalidatePerformanceStateIndex();
            sPerformanceIdentity.Clear();
            sDirtyFineCarCandidates = null;
            sDirtyFineCandidatesHousehold = null;
            sDirtyCarTravelSpare.Clear();
            sHoverRefreshValid = false;
            sHoverRefreshHousehold = null;
            sHoverRefreshCar = null;
            sPreparingForSave = false;
            sAutoCenterWorkRunning = false;
            sAutoCenterAccessRunning = false;
            sEquipmentMenuLot = null;
            sEquipmentMenuNextTick = sEquipmentMenuLastTick = 0L;
            sEquipmentMenuPasses = sEquipmentMenuSkips = 0L;
            sTooltipReapplyScheduled = false;
            sDistanceBatchCar = null;
            sDistanceBatchDepth = 0;
            sDistanceBatchChanged = false;
            sPerformanceMetadataSearches = sPerformanceWorldQueries = sPerformanceLotQueries = sPerformanceSnapshotHits = 0L;
            sPerformanceHoverSkips = sPerformanceSavePasses = 0L;
        }

        static string PerformanceSummary()
        {
            return "PERF metadataSearches=" + sPerformanceMetadataSearches.ToString() +
                " worldQueries=" + sPerformanceWorldQueries.ToString() +
                " lotQueries=" + sPerformanceLotQueries.ToString() +
                " snapshotHits=" + sPerformanceSnapshotHits.ToString() +
                " hoverSkips=" + sPerformanceHoverSkips.ToString() +
                " savePasses=" + sPerformanceSavePasses.ToString() +
                PerformanceSliceSummary();
        }

        /// <summary>
        /// Hooks the world load, world quit and object-placed events once, when the type is first
        /// initialized.
        /// </summary>
        static DriveLifeController()
        {
            World.sOnWorldLoadFinishedEventHandler += new EventHandler(OnWorldLoadFinished);
            World.sOnWorldQuitEventHandler += new EventHandler(OnWorldQuit);
            World.OnObjectPlacedInLotEventHandler += new EventHandler(OnObjectPlacedInLot);
        }

        /// <summary>
        /// True when any of the four ids is non-zero; the ages are not checked.
        /// </summary>
        static bool AutoCenterWrapperHasIdentity()
        {
            return sPersistedData != null &&
                (sPersistedData.AutoCenterLotId != 0UL ||
                 sPersistedData.AutoCenterFounderId != 0UL ||
                 sPersistedData.AutoCenterMasterId != 0UL ||
                 sPersistedData.AutoCenterPlayerMechanicId != 0UL);
        }

        /// <summary>
        /// Same test as the wrapper check, applied to the static mirror fields.
        /// </summary>
        static bool AutoCenterDirectStoreHasIdentity()
        {
            return sSavedAutoCenterLotId != 0UL ||
                   sSavedAutoCenterFounderId != 0UL ||
                   sSavedAutoCenterMasterId != 0UL ||
                   sSavedAutoCenterPlayerMechanicId != 0UL;
        }

        /// <summary>
        /// Copies all six auto-center values, ages included, from the persisted object into the
        /// static fields; does nothing with no persisted object.
        /// </summary>
        static void MirrorAutoCenterDataToDirectStore()
        {
            if (sPersistedData == null)
            {
                return;
            }

            sSavedAutoCenterLotId = sPersistedData.AutoCenterLotId;
            sSavedAutoCenterFounderId = sPersistedData.AutoCenterFounderId;
            sSavedAutoCenterFounderAge = sPersistedData.AutoCenterFounderAge;
            sSavedAutoCenterMasterId = sPersistedData.AutoCenterMasterId;
            sSavedAutoCenterMasterAge = sPersistedData.AutoCenterMasterAge;
            sSavedAutoCenterPlayerMechanicId = sPersistedData.AutoCenterPlayerMechanicId;
        }

        /// <summary>
        /// Runs at most once per set flag. When both stores hold an identity, the static fields win
        /// and overwrite the persisted object. When only the persisted object has one, it is copied
        /// out. When neither has one, nothing changes.
        /// </summary>
        static void HydrateAutoCenterDataFromPersistentStores()
        {
            if (sAutoCenterPersistenceHydrated || sPersistedData == null)
            {
                return;
            }

            sAutoCenterPersistenceHydrated = true;
            bool directHasIdentity = AutoCenterDirectStoreHasIdentity();
            bool wrapperHasIdentity = AutoCenterWrapperHasIdentity();
            if (directHasIdentity)
            {
                sPersistedData.AutoCenterLotId = sSavedAutoCenterLotId;
                sPersistedData.AutoCenterFounderId = sSavedAutoCenterFounderId;
                sPersistedData.AutoCenterFounderAge = sSavedAutoCenterFounderAge;
                sPersistedData.AutoCenterMasterId = sSavedAutoCenterMasterId;
                sPersistedData.AutoCenterMasterAge = sSavedAutoCenterMasterAge;
                sPersistedData.AutoCenterPlayerMechanicId = sSavedAutoCenterPlayerMechanicId;
            }
            else if (wrapperHasIdentity)
            {
                MirrorAutoCenterDataToDirectStore();
            }
        }

        /// <summary>
        /// Makes sure the persisted object and its lists exist, reconciles them with the static
        /// copies, applies schema migrations, and finally mirrors the auto-center ids back to the
        /// static fields.
        /// </summary>
        static void EnsureStateStore()
        {
            if (sPersistedData == null)
            {
                sPersistedData = new DriveLifePersistedData();
            }

            if (sPersistedData.VehicleStates == null)
            {
                sPersistedData.VehicleStates = new List<VehicleState>();
            }

            if (sPersistedData.DirtyFineAccounts == null)
            {
                sPersistedData.DirtyFineAccounts = new List<DirtyFineHouseholdAccount>();
            }

            HydrateAutoCenterDataFromPersistentStores();
            // A non-empty static marker list replaces the persisted one. Otherwise a non-empty
            // persisted list becomes the static one, and when both are empty both point to the
            // static list. Afterward both fields reference one list object, so edits through
            // either are seen by both.
            if (sSavedAutoCenterServiceParkingMarkers == null)
            {
                sSavedAutoCenterServiceParkingMarkers = new List<AutoCenterServiceParkingMarker>();
            }
            if (sPersistedData.AutoCenterServiceParkingMarkers == null)
            {
                sPersistedData.AutoCenterServiceParkingMarkers = new List<AutoCenterServiceParkingMarker>();
            }
            if (sSavedAutoCenterServiceParkingMarkers.Count > 0)
            {
                sPersistedData.AutoCenterServiceParkingMarkers = sSavedAutoCenterServiceParkingMarkers;
            }
            else if (sPersistedData.AutoCenterServiceParkingMarkers.Count > 0)
            {
                sSavedAutoCenterServiceParkingMarkers = sPersistedData.AutoCenterServiceParkingMarkers;
            }
            else
            {
                sPersistedData.AutoCenterServiceParkingMarkers = sSavedAutoCenterServiceParkingMarkers;
            }
            // Repair bays follow the same rule as the parking markers.
            if (sSavedAutoCenterRepairBays == null)
            {
                sSavedAutoCenterRepairBays = new List<AutoCenterRepairBay>();
            }
            if (sPersistedData.AutoCenterRepairBays == null)
            {
                sPersistedData.AutoCenterRepairBays = new List<AutoCenterRepairBay>();
            }
            if (sSavedAutoCenterRepairBays.Count > 0)
            {
                sPersistedData.AutoCenterRepairBays = sSavedAutoCenterRepairBays;
            }
            else if (sPersistedData.AutoCenterRepairBays.Count > 0)
            {
                sSavedAutoCenterRepairBays = sPersistedData.AutoCenterRepairBays;
            }
            else
            {
                sPersistedData.AutoCenterRepairBays = sSavedAutoCenterRepairBays;
            }
            // An empty persisted list picks up the non-null states already held in the static
            // list. The static field then aliases the persisted list.
            if (sPersistedData.VehicleStates.Count == 0 &&
                sVehicleStates != null &&
                sVehicleStates.Count > 0 &&
                !object.ReferenceEquals(sPersistedData.VehicleStates, sVehicleStates))
            {
                for (int i = 0; i < sVehicleStates.Count; i++)
                {
                    VehicleState state = sVehicleStates[i];
                    if (state != null)
                    {
                        sPersistedData.VehicleStates.Add(state);
                    }
                }
            }
            sVehicleStates = sPersistedData.VehicleStates;
            // Migration to version 4 clears a master or player mechanic id that equals the
            // founder's. For example, founder 42 and master 42 leave master 0 with age 0. Founder
            // 0 triggers nothing.
            if (sPersistedData.SchemaVersion < 4)
            {
                if (sPersistedData.AutoCenterFounderId != 0UL &&
                    sPersistedData.AutoCenterMasterId == sPersistedData.AutoCenterFounderId)
                {
                    sPersistedData.AutoCenterMasterId = 0UL;
                    sPersistedData.AutoCenterMasterAge = 0;
                }
                if (sPersistedData.AutoCenterFounderId != 0UL &&
                    sPersistedData.AutoCenterPlayerMechanicId == sPersistedData.AutoCenterFounderId)
                {
                    sPersistedData.AutoCenterPlayerMechanicId = 0UL;
                }
                sPersistedData.SchemaVersion = 4;
            }
            // The step to version 5 changes only the version number.
            if (sPersistedData.SchemaVersion < 5)
            {
                sPersistedData.SchemaVersion = 5;
            }
            MirrorAutoCenterDataToDirectStore();
        }

        /// <summary>
        /// Returns 0 when no preferred owner is found or the lookup throws.
        /// </summary>
        static ulong GetPreferredOwnerSimDescriptionId(CarOwnable car)
        {
            try
            {
                Sim preferred = FindPreferredOwner(car);
                if (preferred != null && preferred.SimDescription != null)
                {
                    return preferred.SimDescription.SimDescriptionId;
                }
            }
            catch
            {
            }

            return 0UL;
        }

        /// <summary>
        /// Tries the current lot, then the home lot, then the owner lot, then the active
        /// household's lot, and returns 0 if all fail. Only the current lot is rejected for an id
        /// of 0 or ulong.MaxValue.
        /// </summary>
        static ulong GetVehicleIdentityLotId(CarOwnable car)
        {
            if (car == null)
            {
                return 0UL;
            }

            try
            {
                Lot currentLot = car.LotCurrent;
                if (currentLot != null && currentLot.LotId != 0UL && currentLot.LotId != ulong.MaxValue)
                {
                    return currentLot.LotId;
                }
            }
            catch
            {
            }

            try
            {
                Lot home = car.LotHome;
                if (home != null)
                {
                    return home.LotId;
                }
            }
            catch
            {
            }

            try
            {
                Lot owner = car.GetOwnerLot();
                if (owner != null)
                {
                    return owner.LotId;
                }
            }
            catch
            {
            }

            try
            {
                Lot active = Household.ActiveHouseholdLot;
                if (active != null)
                {
                    return active.LotId;
                }
            }
            catch
            {
            }

            return 0UL;
        }

        /// <summary>
        /// Copies the car's id, name, type, preferred owner, lot and position into its state. With
        /// touch set, it stamps the state with a new, higher serial from the persisted counter.
        /// </summary>
        static void UpdateStateIdentity(CarOwnable car, VehicleState state, bool touch)
        {
            if (car == null || state == null)
            {
                return;
            }

            ObjectGuid objectId = car.ObjectId;
            // The state is now tied to a different object id, so the cached state index is
            // invalidated.
            if (!state.VehicleId.Equals(objectId))
            {
                InvalidatePerformanceStateIndex();
            }
            long currentTick = SimClock.CurrentTicks;
            PerformanceIdentityMemo memo;
            // One CarOwnable can receive an immediate HoverOver after a
            // distance edit. Refresh mutable odometer, fuel, condition, and
            // cleanliness on every event, but do not rebuild its presentation
            // identity twice during the same dispatch.
            if (sPerformanceIdentity.TryGetValue(objectId, out memo) &&
                object.ReferenceEquals(memo.State, state) &&
                memo.Tick == currentTick &&
                object.ReferenceEquals(memo.Car.Target, car))
            {
                // A memo hit still advances the serial, so each touch within one tick gets its own
                // serial.
                if (touch)
                {
                    EnsureStateStore();
                    sPersistedData.NextTouchSerial++;
                    state.LastTouchSerial = sPersistedData.NextTouchSerial;
                }
                return;
            }
            state.VehicleId = objectId;
            // The memo is null only when the lookup missed. A reused memo keeps its weak reference
            // when it already points at this car, and the weak reference does not keep the car
            // alive.
            if (memo == null)
            {
                memo = new PerformanceIdentityMemo();
            }
            if (memo.Car == null || !object.ReferenceEquals(memo.Car.Target, car))
            {
                memo.Car = new WeakReference(car);
            }
            memo.State = state;
            memo.Tick = currentTick;
            // Stored before the lookups below so a second call in the same tick hits the memo even
            // if one of them throws.
            sPerformanceIdentity[objectId] = memo;
            try
            {
                // A failing lookup stores an empty string rather than leaving the previous value.
                state.CatalogIdentity = SafeCarName(car);
            }
            catch
            {
                state.CatalogIdentity = "";
            }

            try
            {
                state.TypeIdentity = car.GetType().FullName;
            }
            catch
            {
                state.TypeIdentity = "";
            }

            state.PreferredOwnerSimDescriptionId = GetPreferredOwnerSimDescriptionId(car);
            state.LastLotId = GetVehicleIdentityLotId(car);
            try
            {
                // These coordinates are what IdentityDistanceSquared later compares against; a
                // failed read keeps the old ones.
                Vector3 position = car.Position;
                state.LastPositionX = position.x;
                state.LastPositionY = position.y;
                state.LastPositionZ = position.z;
            }
            catch
            {
            }

            if (touch)
            {
                // EnsureStateStore guarantees sPersistedData exists before its counter is
                // incremented.
                EnsureStateStore();
                sPersistedData.NextTouchSerial++;
                state.LastTouchSerial = sPersistedData.NextTouchSerial;
            }
        }

        /// <summary>
        /// Squared distance from the car's current position to the last stored one; a move of (3,
        /// 4, 0) gives 25. Null input or a failed position read returns float.MaxValue, so such a
        /// pair ranks farthest in any comparison.
        /// </summary>
        static float IdentityDistanceSquared(CarOwnable car, VehicleState state)
        {
            if (car == null || state == null)
            {
                return float.MaxValue;
            }

            try
            {
                Vector3 position = car.Position;
                float dx = position.x - state.LastPositionX;
                float dy = position.y - state.LastPositionY;
                float dz = position.z - state.LastPositionZ;
                return dx * dx + dy * dy + dz * dz;
            }
            catch
            {
                return float.MaxValue;
            }
        }
    }
}
