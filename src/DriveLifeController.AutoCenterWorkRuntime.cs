/*
 * Runs the auto center's staff and work loop. Event listeners for death, age transitions and Sim
 * instantiation keep permanent staff alive and protected. Three repeating alarms drive staff
 * protection, the work update and the access update. AutoCenterWorkUpdate runs the per-tick
 * maintenance steps in a fixed order and times each step as a performance slice. The same class
 * also holds helpers that status text and the repair worker use. It also stores a parking-space
 * and repair-bay blueprint inside the lot description, as a tag whose payload is encoded with its
 * own Base64 routines, so that lot layout data travels with the lot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.UI;

namespace VelvaLia.DriveLife
{
    public partial class DriveLifeController
    {
        /// <summary>
        /// Maps progress of an active personal repair to a stage: 0 when no repair is running or
        /// its window is empty, 1 during the first half, 2 from the midpoint on. For example, with
        /// start 1000 and end 3000 ticks the duration is 2000. At tick 1900, 900*2 = 1800 &lt; 2000
        /// gives stage 1. At tick 2000, 2000 is not below 2000, so it gives stage 2.
        /// </summary>
        public static int GetAutoCenterPersonalRepairStage(CarOwnable car)
        {
            if (!IsAutoCenterPersonalRepairActive(car))
            {
                return 0;
            }

            VehicleState state = FindState(car.ObjectId);
            // A non-positive duration means the paid window was never set or ends before it
            // starts, so no progress can be computed and stage 0 is returned.
            long duration = state.PaidServiceEndTick - state.PaidServiceStartTick;
            if (duration <= 0L)
            {
                return 0;
            }

            long elapsed = SimClock.CurrentTicks - state.PaidServiceStartTick;
            // Comparing elapsed*2 with duration tests the halfway point without division, so
            // integer rounding can't shift the boundary.
            return elapsed * 2L < duration ? 1 : 2;
        }

        /// <summary>
        /// Writes one timestamped line, e.g. "2024-01-01 10:00:00.000 SERVICE REPAIR WORKER ...",
        /// to a native export file. Every exception is swallowed, so diagnostic logging can never
        /// interrupt the repair flow.
        /// </summary>
        private static void AutoCenterRepairLog(string message)
        {
            uint handle = 0U;
            try
            {
                // A zero handle means the file could not be opened; the write is skipped, and the
                // finally block also skips closing.
                Simulator.CreateExportFile(ref handle, "DriveLife_REPAIR__");
                if (handle != 0U)
                {
                    string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") +
                        " SERVICE REPAIR " + message + "\r\n";
                    AppendNativeDiagnostic(handle, line);
                }
            }
            catch { }
            finally
            {
                // Closing happens in finally so the native handle is released even when the write
                // throws.
                if (handle != 0U)
                {
                    try { Simulator.CloseScriptErrorFile(handle); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Prefixes "WORKER " so lines from the repair worker can be told apart from other repair
        /// log lines in the same file.
        /// </summary>
        public static void LogAutoCenterPersonalRepair(string value)
        {
            AutoCenterRepairLog("WORKER " + value);
        }

        /// <summary>
        /// Makes sure the master has a personal-repair worker queued against the customer car. It
        /// returns false only when no parked customer car has an active personal repair. Every
        /// other path returns true, even when nothing can be queued, so callers treat the duty as
        /// still pending.
        /// </summary>
        private static bool EnsureAutoCenterPersonalRepairDuty(
            Sim master,
            Lot lot)
        {
            CarOwnable car = GetParkedAutoCenterCustomerCar(
                 3);
            if (car == null || !IsAutoCenterPersonalRepairActive(car))
            {
                return false;
            }

            // A master who is missing, destroyed, off the lot, not the master, or the player
            // mechanic can't take the job. The method still reports true, because the repair
            // itself is active.
            if (master == null ||
                master.HasBeenDestroyed ||
                master.InteractionQueue == null ||
                master.LotCurrent != lot ||
                !IsAutoCenterMaster(master) ||
                IsAutoCenterPlayerMechanic(master))
            {
                return true;
            }

            List<InteractionInstance> queued =
                AutoCenterQueueSnapshot(master);
            // Checks a snapshot of the queue so the same worker isn't pushed twice for the same
            // car. The match requires both the worker type and the identical target car.
            for (int i = 0; i < queued.Count; i++)
            {
                if (queued[i] is DriveLifePersonalRepairWorker &&
                    object.ReferenceEquals(queued[i].Target, car))
                {
                    return true;
                }
            }

            long now = SimClock.CurrentTicks;
            // Throttle: once a push has been tried, another attempt waits two game minutes. The
            // next allowed time is set before the attempt, so failed or throwing pushes are
            // throttled too.
            if (now < sAutoCenterPersonalRepairPushAt)
            {
                return true;
            }
            sAutoCenterPersonalRepairPushAt = now +
                SimClock.ConvertToTicks(2f, TimeUnit.Minutes);

            try
            {
                // Critical priority plus AddNext puts the repair ahead of whatever the master is
                // doing now.
                InteractionInstance work =
                    DriveLifePersonalRepairWorker.Singleton.CreateInstance(
                        car,
                        master,
                        new InteractionPriority(
                            InteractionPriorityLevel.Critical),
                        false,
                        true);
                if (work != null && master.InteractionQueue.AddNext(work))
                {
                    // Store work is cancelled only after the worker is actually in the queue, so a
                    // failed push leaves the master's current store job intact.
                    CancelAutoCenterStoreWorkForCustomer(master, lot);
                    Log("SERVICE REPAIR WORKER QUEUED car=" +
                        car.ObjectId.ToString());
                }
                else
                {
                    Log("SERVICE REPAIR WORKER QUEUE_FAILED car=" +
                        car.ObjectId.ToString());
                }
            }
            catch (ResetException)
            {
                // ResetException is rethrown so a script reset still unwinds; every other error is
                // only logged.
                throw;
            }
            catch (Exception x)
            {
                Log("SERVICE REPAIR WORKER QUEUE_ERROR " + x.ToString());
            }
            return true;
        }

        /// <summary>
        /// Builds the master's status line. Checks run in a fixed order and the first match wins:
        /// no master assigned, Sim not yet created, off the lot, repairing the service car,
        /// repairing a customer car, then the on-duty variants.
        /// </summary>
        private static string AutoCenterMasterDutyText(
            SimDescription masterDescription,
            Lot lot)
        {
            if (masterDescription == null)
            {
                return DriveText.L("не назначен", "not assigned");
            }

            Sim master = masterDescription.CreatedSim;
            if (master == null || master.HasBeenDestroyed)
            {
                return DriveText.L("ожидает создания", "waiting to appear");
            }

            if (lot == null || master.LotCurrent != lot)
            {
                return DriveText.L("возвращается в автоцентр",
                    "returning to the auto center");
            }

            // The service-car check comes before the customer-repair check, so a master whose
            // queue holds Fixer Upper work is reported as repairing that car.
            GameObject workCar = FindAutoCenterFixerCar(lot);
            if (workCar != null &&
                AutoCenterMasterHasFixerCarWork(master, workCar))
            {
                return DriveText.L("чинит служебную Store-машину",
                    "repairing the service Fixer Upper Car");
            }

            if (AutoCenterMasterIsRepairing(master))
            {
                return DriveText.L("чинит клиентскую машину",
                    "repairing a customer's car");
            }

            // When a player mechanic is recorded, this text is used even if no service car was
            // found. Without a mechanic, the same text needs an existing workCar, and otherwise
            // the not-found text applies.
            if (sPersistedData != null &&
                sPersistedData.AutoCenterPlayerMechanicId != 0UL)
            {
                return DriveText.L(
                    "на смене; возвращается к служебной Store-машине",
                    "on duty; returning to the service Fixer Upper Car");
            }

            if (workCar != null)
            {
                return DriveText.L(
                    "на смене; возвращается к служебной Store-машине",
                    "on duty; returning to the service Fixer Upper Car");
            }

            return DriveText.L("на смене; Store-машина не найдена",
                "on duty; Fixer Upper Car not found");
        }

        /// <summary>
        /// Periodic protection pass for the founder and the master. Both are resolved fresh on each
        /// call, so a reassigned master is picked up on the next run.
        /// </summary>
        private static void MaintainAutoCenterStaff()
        {
            // The profiling token is ended in the outer finally, so the profile scope closes even
            // when a ResetException is rethrown.
            long profileToken=Talsavel.Performance.ProfileClient.Begin("DriveLife","MaintainAutoCenterStaff");
            try{
            try
            {
                EnsureStateStore();
                SimDescription founderDescription =
                    FindAutoCenterFounderDescription();
                if (founderDescription != null)
                {
                    ProtectAutoCenterStaff(founderDescription);
                }

                SimDescription masterDescription =
                    FindAutoCenterMasterDescription();
                // The master is protected separately only when it is a different Sim from the
                // founder, so one person holding both roles is protected once per pass.
                if (masterDescription != null &&
                    (founderDescription == null ||
                    masterDescription.SimDescriptionId !=
                    founderDescription.SimDescriptionId))
                {
                    ProtectAutoCenterStaff(masterDescription);
                }
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception x)
            {
                ReportErrorOnce("AUTOCENTER_STAFF_MAINTAIN", x);
            }
            }
            finally{Talsavel.Performance.ProfileClient.End(profileToken);}
        }

        /// <summary>
        /// Main auto center tick. Its steps run in order: staff, payroll, repair bays and parking,
        /// store work and car sales, paid services and the customer travel lock, equipment and
        /// uniforms, and finally master duty. Each step's duration is recorded under its own slice
        /// name.
        /// </summary>
        private static void AutoCenterWorkUpdate()
        {
            long profileToken=Talsavel.Performance.ProfileClient.Begin("DriveLife","AutoCenterWorkUpdate");
            try{
            // Reentrancy guard: the instantiation listener calls this method directly. A call that
            // arrives while a pass is running returns at once rather than nesting. It still passes
            // through the outer finally, so profiling ends correctly.
            if (sAutoCenterWorkRunning)
            {
                return;
            }

            // The flag is cleared in the inner finally, so an exception or an early return inside
            // the pass can't leave the update locked out for good.
            sAutoCenterWorkRunning = true;
            int pStart = Environment.TickCount;
            BeginPerformanceSnapshot();
            try
            {
                int p = Environment.TickCount;
                EnsureStateStore();
                Lot lot = AutoCenterLot();
                // With no auto center lot, payroll and uniforms still run with nulls so they can
                // react to the missing lot. The return still triggers the finally that ends the
                // snapshot and records the slice.
                if (lot == null)
                {
                    MaintainAutoCenterPayroll(null, null, null);
                    MaintainAutoCenterUniforms(null, null, null);
                    return;
                }

                SimDescription founderDescription =
                    FindAutoCenterFounderDescription();
                Sim founder = founderDescription == null ? null :
                    founderDescription.CreatedSim;
                if (founder != null && !founder.HasBeenDestroyed)
                {
                    FillAutoCenterStaffMotives(founder);
                    EnforceAutoCenterFounderAtComputer(founder, lot);
                }

                SimDescription masterDescription =
                    FindAutoCenterMasterDescription();
                Sim master = masterDescription == null ? null :
                    masterDescription.CreatedSim;
                SimDescription mechanicDescription =
                    FindAutoCenterPlayerMechanicDescription();
                Sim mechanic = mechanicDescription == null ? null :
                    mechanicDescription.CreatedSim;

                RecordPerformanceSlice("garage-staff", p);
                // The slice timer p is reset before each group, so each RecordPerformanceSlice
                // covers only the group of work since the previous reset.
                p = Environment.TickCount;
                MaintainAutoCenterPayroll(
                    lot,
                    masterDescription,
                    mechanicDescription);
                RestorePortableAutoCenterSettingsIfNeeded(lot);
                MaintainAutoCenterRepairBays(lot);
                ClearPerformanceSnapshot();
                MaintainAutoCenterParkingForCustomers(lot);
                RecordPerformanceSlice("garage-bays-parking", p);
                p = Environment.TickCount;
                CancelAutoCenterDestroyedStoreWork(master);
                CancelAutoCenterDestroyedStoreWork(mechanic);
                MaintainAutoCenterEmployeeOnlyStoreWorkMenus(lot);
MaintainAutoCenterCarSales(lot);
                ClearPerformanceSnapshot();
                RecordPerformanceSlice("garage-store-sales", p);
                p = Environment.TickCount;
                UpdatePaidAutoCenterServices(lot);
                // The travel lock has its own catch so a failure there is logged and the remaining
                // steps, equipment, uniforms and master duty, still run.
                try
                {
                    MaintainAutoCenterCustomerTravelLock(lot);
                }
                catch (ResetException)
                {
                    throw;
                }
                catch (Exception travelException)
                {
                    Log("SERVICE CUSTOMER TRAVEL ERROR " +
                        travelException.GetType().Name);
                }
                RecordPerformanceSlice("garage-paid-services", p);
                p = Environment.TickCount;
                InstallAutoCenterServiceEquipmentInteractions();
                MaintainAutoCenterUniforms(
                    lot,
                    masterDescription,
                    mechanicDescription);
                RecordPerformanceSlice("garage-equipment-uniforms", p);
                p = Environment.TickCount;
                if (master != null && !master.HasBeenDestroyed)
                {
                    // masterDescription is non-null here because master came from it. When the
                    // master is also the founder, the duty rules are skipped, because the founder
                    // was already held at the computer earlier in this pass.
                    bool masterIsFounder = founderDescription != null &&
                        masterDescription.SimDescriptionId ==
                        founderDescription.SimDescriptionId;
                    if (!masterIsFounder)
                    {
                        FillAutoCenterStaffMotives(master);
                        EnforceAutoCenterMasterOnDuty(
                            master,
                            mechanic,
                            lot);
                    }
                }

                RecordPerformanceSlice("garage-master-duty", p);
}
            catch (ResetException)
            {
                throw;
            }
            catch (Exception x)
            {
                ReportErrorOnce("AUTOCENTER_WORK_UPDATE", x);
            }
            finally
            {
                sAutoCenterWorkRunning = false;
                EndPerformanceSnapshot();
                RecordPerformanceSlice("garage-work", pStart);
            }
            }
            finally{Talsavel.Performance.ProfileClient.End(profileToken);}
        }

        /// <summary>
        /// Finds the Sim an event is about, in this order: target as Sim, target as SimDescription,
        /// then the event's actor/source member read by the listed names, again as Sim or as
        /// SimDescription. Returns null when none of these applies.
        /// </summary>
        private static SimDescription AutoCenterStaffFromEvent(Event e)
        {
            if (e == null)
            {
                return null;
            }

            Sim sim = e.TargetObject as Sim;
            if (sim != null)
            {
                return sim.SimDescription;
            }

            SimDescription description = e.TargetObject as SimDescription;
            if (description != null)
            {
                return description;
            }

            object owner = ReadAutoCenterMember(
                e,
                "Actor",
                "mActor",
                "SourceObject",
                "mSourceObject");
            sim = owner as Sim;
            if (sim != null)
            {
                return sim.SimDescription;
            }

            return owner as SimDescription;
        }

        /// <summary>
        /// Age-transition listener. For permanent staff it reapplies protection and logs the block.
        /// It always returns Keep so the listener stays registered, even after an error.
        /// </summary>
        private static ListenerAction OnAutoCenterStaffAgeTransition(Event e)
        {
            try
            {
                SimDescription description = AutoCenterStaffFromEvent(e);
                if (description != null &&
                    IsAutoCenterPermanentStaff(description))
                {
                    ProtectAutoCenterStaff(description);
                    Log("AUTOCENTER STAFF AGE BLOCKED sim=" +
                        description.SimDescriptionId.ToString());
                }
            }
            catch (Exception x)
            {
                ReportErrorOnce("AUTOCENTER_STAFF_AGE", x);
            }

            return ListenerAction.Keep;
        }

        /// <summary>
        /// Death listener for permanent staff. It clears the dead flag and death style on the
        /// description and on any live Sim, then calls whichever resurrect method is found by the
        /// listed names, and finally reapplies protection.
        /// </summary>
        private static ListenerAction OnAutoCenterStaffDied(Event e)
        {
            try
            {
                SimDescription description = AutoCenterStaffFromEvent(e);
                if (description == null ||
                    !IsAutoCenterPermanentStaff(description))
                {
                    return ListenerAction.Keep;
                }

                // The dead flag and death style are reset on the description first, so the record
                // no longer reads as dead even when there is no instantiated Sim to resurrect.
                WriteAutoCenterMember(
                    description, false, "IsDead", "mIsDead");
                WriteAutoCenterMember(
                    description, 0, "DeathStyle", "mDeathStyle",
                    "DeathStyleVal", "mDeathStyleVal");

                Sim sim = description.CreatedSim;
                if (sim != null)
                {
                    WriteAutoCenterMember(sim, false, "IsDead", "mIsDead");
                    InvokeAutoCenterNoArg(
                        sim,
                        "ResurrectSim", "DeathResurrectSim", "Resurrect");
                }

                InvokeAutoCenterNoArg(
                    description,
                    "ResurrectSim", "DeathResurrectSim", "Resurrect");
                ProtectAutoCenterStaff(description);
                Log("AUTOCENTER STAFF DEATH INTERCEPT sim=" +
                    description.SimDescriptionId.ToString());
            }
            catch (Exception x)
            {
                ReportErrorOnce("AUTOCENTER_STAFF_DEATH", x);
            }

            return ListenerAction.Keep;
        }

        /// <summary>
        /// Runs on every Sim instantiation. Each Sim gets the auto center interactions. Permanent
        /// staff are also protected and get an immediate staff and work pass, so they start duty
        /// without waiting for the next alarm.
        /// </summary>
        private static ListenerAction OnAutoCenterStaffInstantiated(Event e)
        {
            ClearPerformanceSnapshot();
            try
            {
                Sim sim = e == null ? null : e.TargetObject as Sim;
                if (sim != null)
                {
                    InstallAutoCenterInteractionsOnSim(sim);
                    if (sim.SimDescription != null &&
                        IsAutoCenterPermanentStaff(sim.SimDescription))
                    {
                        // The lock recorded under this description belongs to the Sim that this one replaces.
                        sAutoCenterStaffAutonomyLock.Remove(sim.SimDescription.SimDescriptionId);
                        ProtectAutoCenterStaff(sim.SimDescription);
                        MaintainAutoCenterStaff();
                        AutoCenterWorkUpdate();
                    }
                }
            }
            catch (Exception x)
            {
                ReportErrorOnce("AUTOCENTER_STAFF_INSTANTIATED", x);
            }

            return ListenerAction.Keep;
        }

        /// <summary>
        /// Registers the three event listeners and three repeating alarms. Calling Stop first means
        /// repeated registration replaces the existing handles rather than adding duplicates. Alarm
        /// schedules are: protection first after 2 minutes and then every 10, work after 0.5 and
        /// then every 1, access after 0.25 and then every 0.5.
        /// </summary>
        private static void RegisterAutoCenterMasterRuntime()
        {
            StopAutoCenterMasterRuntime();

            try
            {
                sAutoCenterMasterDeathListener =
                    EventTracker.AddListener(
                        EventTypeId.kSimDied,
                        OnAutoCenterStaffDied);
                sAutoCenterMasterAgeListener =
                    EventTracker.AddListener(
                        EventTypeId.kSimAgeTransition,
                        OnAutoCenterStaffAgeTransition);
                sAutoCenterMasterInstantiatedListener =
                    EventTracker.AddListener(
                        EventTypeId.kSimInstantiated,
                        OnAutoCenterStaffInstantiated);
                // NeverPersisted alarms are not saved with the game, so these exist only while
                // this registration is in effect.
                sAutoCenterStaffProtectionAlarm =
                    AlarmManager.Global.AddAlarmRepeating(
                        2f,
                        TimeUnit.Minutes,
                        MaintainAutoCenterStaff,
                        10f,
                        TimeUnit.Minutes,
                        "DriveLife auto center staff protection",
                        AlarmType.NeverPersisted,
                        null);
                sAutoCenterWorkAlarm =
                    AlarmManager.Global.AddAlarmRepeating(
                        0.5f,
                        TimeUnit.Minutes,
                        AutoCenterWorkUpdate,
                        1f,
                        TimeUnit.Minutes,
                        "DriveLife auto center work",
                        AlarmType.NeverPersisted,
                        null);
                sAutoCenterAccessAlarm =
                    AlarmManager.Global.AddAlarmRepeating(
                        0.25f,
                        TimeUnit.Minutes,
                        AutoCenterAccessUpdate,
                        0.5f,
                        TimeUnit.Minutes,
                        "DriveLife auto center access",
                        AlarmType.NeverPersisted,
                        null);
                // Access rules are applied once right away rather than after the first 0.25-minute
                // delay.
                AutoCenterAccessUpdate();
            }
            catch (Exception x)
            {
                ReportErrorOnce("AUTOCENTER_STAFF_RUNTIME", x);
            }
        }

        /// <summary>
        /// Tears down listeners and alarms, then resets the transient timers and caches. Each
        /// removal has its own try so one failure can't keep the others from being removed. Handles
        /// are reset afterwards, so calling Stop again is harmless.
        /// </summary>
        private static void StopAutoCenterMasterRuntime()
        {
            try
            {
                if (sAutoCenterMasterDeathListener != null)
                {
                    EventTracker.RemoveListener(sAutoCenterMasterDeathListener);
                }
            }
            catch { }

            try
            {
                if (sAutoCenterMasterAgeListener != null)
                {
                    EventTracker.RemoveListener(sAutoCenterMasterAgeListener);
                }
            }
            catch { }

            try
            {
                if (sAutoCenterMasterInstantiatedListener != null)
                {
                    EventTracker.RemoveListener(sAutoCenterMasterInstantiatedListener);
                }
            }
            catch { }

            // Fields are nulled even when removal threw, so a later Register never tries to remove
            // a stale listener.
            sAutoCenterMasterDeathListener = null;
            sAutoCenterMasterAgeListener = null;
            sAutoCenterMasterInstantiatedListener = null;

            try
            {
                if (sAutoCenterStaffProtectionAlarm != AlarmHandle.kInvalidHandle)
                {
                    AlarmManager.Global.RemoveAlarm(sAutoCenterStaffProtectionAlarm);
                }
            }
            catch { }

            try
            {
                if (sAutoCenterWorkAlarm != AlarmHandle.kInvalidHandle)
                {
                    AlarmManager.Global.RemoveAlarm(sAutoCenterWorkAlarm);
                }
            }
            catch { }

            try
            {
                if (sAutoCenterAccessAlarm != AlarmHandle.kInvalidHandle)
                {
                    AlarmManager.Global.RemoveAlarm(sAutoCenterAccessAlarm);
                }
            }
            catch { }

            sAutoCenterStaffProtectionAlarm = AlarmHandle.kInvalidHandle;
            sAutoCenterWorkAlarm = AlarmHandle.kInvalidHandle;
            sAutoCenterAccessAlarm = AlarmHandle.kInvalidHandle;
            // Zero lets the next founder desk push happen at once after a restart.
            sAutoCenterFounderDeskPushAt = 0L;
            if (sAutoCenterAccessEjectUntil != null)
            {
                sAutoCenterAccessEjectUntil.Clear();
            }
            if (sAutoCenterCustomerArrivalUntil != null)
            {
                sAutoCenterCustomerArrivalUntil.Clear();
            }
            if (sAutoCenterGhostPresenceLogUntil != null)
            {
                sAutoCenterGhostPresenceLogUntil.Clear();
            }
            ClearAutoCenterInboundScan();
            sAutoCenterParkingSweepNextAt = 0L;
            sAutoCenterForeignCarRetryAt.Clear();
            if (sAutoCenterBuyerLeavingUntil != null)
            {
                sAutoCenterBuyerLeavingUntil.Clear();
            }
            if (sAutoCenterBuyerDepartureAt != null)
            {
                sAutoCenterBuyerDepartureAt.Clear();
            }
            ClearAutoCenterCustomerQueueGuards();
            if (sAutoCenterStaffAutonomyLock != null)
            {
                sAutoCenterStaffAutonomyLock.Clear();
            }
        }

        /// <summary>
        /// "R" with the invariant culture gives text that parses back to the same float on any
        /// locale. For example, 1.5 is always written "1.5", never "1,5".
        /// </summary>
        private static string PortableFloat(float value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uses the same invariant culture as PortableFloat. Text that parses to NaN or infinity is
        /// rejected, so corrupt tag data can't put non-finite coordinates into positions.
        /// </summary>
        private static bool PortableParseFloat(string value, out float result)
        {
            return float.TryParse(
                    value,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out result) &&
                !float.IsNaN(result) && !float.IsInfinity(result);
        }

        /// <summary>
        /// Base64-style encoder using kPortableBase64Alphabet with '=' padding. Output length is
        /// ((n+2)/3)*4. For example, 5 bytes give capacity 8; the second group has remaining = 2,
        /// so its third character comes from b1 and its fourth is '='.
        /// </summary>
        private static string PortableBase64Encode(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return "";
            }

            StringBuilder output =
                new StringBuilder(((data.Length + 2) / 3) * 4);
            // Each loop turn packs up to three bytes into four 6-bit indexes. Missing bytes count
            // as zero and are replaced by '=' in the output.
            for (int index = 0; index < data.Length; index += 3)
            {
                int remaining = data.Length - index;
                int b0 = data[index];
                int b1 = remaining > 1 ? data[index + 1] : 0;
                int b2 = remaining > 2 ? data[index + 2] : 0;
                output.Append(kPortableBase64Alphabet[b0 >> 2]);
                output.Append(
                    kPortableBase64Alphabet[((b0 & 3) << 4) | (b1 >> 4)]);
                output.Append(
                    remaining > 1
                        ? kPortableBase64Alphabet[((b1 & 15) << 2) | (b2 >> 6)]
                        : '=');
                output.Append(
                    remaining > 2 ? kPortableBase64Alphabet[b2 & 63] : '=');
            }
            return output.ToString();
        }

        /// <summary>
        /// Inverse of PortableBase64Encode. Null or empty input gives an empty array. A length that
        /// is not a multiple of 4, characters outside the alphabet, '=' in the third slot without
        /// '=' in the fourth, or padding before the last group all throw FormatException.
        /// </summary>
        private static byte[] PortableBase64Decode(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return new byte[0];
            }
            if ((value.Length & 3) != 0)
            {
                throw new FormatException("Invalid portable tag length");
            }

            // Only the last two characters can be padding. By this point the length is a nonzero
            // multiple of 4, so index Length-2 exists. For example, an 8-character input ending in
            // one '=' gives (8/4*3)-1 = 5 bytes.
            int padding = 0;
            if (value[value.Length - 1] == '=')
            {
                padding++;
            }
            if (value[value.Length - 2] == '=')
            {
                padding++;
            }
            byte[] result = new byte[(value.Length / 4 * 3) - padding];
            int cursor = 0;
            for (int index = 0; index < value.Length; index += 4)
            {
                int a = kPortableBase64Alphabet.IndexOf(value[index]);
                int b = kPortableBase64Alphabet.IndexOf(value[index + 1]);
                bool padC = value[index + 2] == '=';
                bool padD = value[index + 3] == '=';
                int c = padC ? 0 : kPortableBase64Alphabet.IndexOf(value[index + 2]);
                int d = padD ? 0 : kPortableBase64Alphabet.IndexOf(value[index + 3]);
                if (a < 0 || b < 0 || c < 0 || d < 0 ||
                    (padC && !padD) || ((padC || padD) && index + 4 != value.Length))
                {
                    throw new FormatException("Invalid portable tag data");
                }
                // A padded slot adds no byte, so cursor ends exactly at result.Length whenever the
                // padding count matches the checks above.
                result[cursor++] = (byte)((a << 2) | (b >> 4));
                if (!padC)
                {
                    result[cursor++] = (byte)(((b & 15) << 4) | (c >> 2));
                }
                if (!padD)
                {
                    result[cursor++] = (byte)(((c & 3) << 6) | d);
                }
            }
            return result;
        }
        /// <summary>
        /// Returns the object that holds the lot description text. If the description member is
        /// missing or is itself a string, the lot itself is used as the holder.
        /// </summary>
        private static object PortableLotDescriptionOwner(Lot lot)
        {
            if (lot == null)
            {
                return null;
            }
            object owner = ReadAutoCenterMember(
                lot,
                "LotDescription", "mLotDescription", "DescriptionData");
            return owner == null || owner is string ? lot : owner;
        }

        /// <summary>
        /// Reads the description text from the holder. If that gives no string and the holder is a
        /// separate object, it retries on the lot. Returns "" when no text is found, so callers
        /// never get null.
        /// </summary>
        private static string PortableLotDescription(Lot lot)
        {
            object owner = PortableLotDescriptionOwner(lot);
            object value = ReadAutoCenterMember(
                owner,
                "Description", "mDescription", "DescriptionText",
                "mDescriptionText");
            if (!(value is string) && owner != lot)
            {
                value = ReadAutoCenterMember(
                    lot,
                    "Description", "mDescription", "DescriptionText",
                    "mDescriptionText");
            }
            return value as string ?? "";
        }

        /// <summary>
        /// Writes through the same holder as PortableLotDescription reads from, and falls back to
        /// the lot itself only when the holder is a separate object.
        /// </summary>
        private static bool PortableSetLotDescription(
            Lot lot,
            string description)
        {
            object owner = PortableLotDescriptionOwner(lot);
            if (WriteAutoCenterMember(
                    owner,
                    description,
                    "Description", "mDescription", "DescriptionText",
                    "mDescriptionText"))
            {
                return true;
            }
            return owner != lot &&
                WriteAutoCenterMember(
                    lot,
                    description,
                    "Description", "mDescription", "DescriptionText",
                    "mDescriptionText");
        }
        /// <summary>
        /// Removes the first tag from its prefix through the next ']' and trims trailing
        /// whitespace. For example, "Garage\n" + prefix + "abc]" becomes "Garage". Text with no
        /// prefix, or with a prefix but no closing bracket, comes back unchanged.
        /// </summary>
        private static string PortableStripTag(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }

            int start = value.IndexOf(
                kPortableAutoCenterPrefix,
                StringComparison.Ordinal);
            if (start < 0)
            {
                return value;
            }

            int end = value.IndexOf(
                "]",
                start + kPortableAutoCenterPrefix.Length,
                StringComparison.Ordinal);
            if (end < 0)
            {
                return value;
            }

            return value.Remove(start, end + 1 - start).TrimEnd();
        }

        /// <summary>
        /// Serializes parking roles and repair bays into a prefixed tag appended to the lot
        /// description. It returns true when the tag is already present unchanged or was written
        /// and read back. It returns false for another lot, no parking spaces, no space with a
        /// role, a description that doesn't accept the write, or an error.
        /// </summary>
        private static bool WritePortableAutoCenterBlueprint(Lot lot)
        {
            if (lot == null || sPersistedData == null ||
                lot.LotId != sPersistedData.AutoCenterLotId)
            {
                return false;
            }

            try
            {
                ParkingSpace[] spaces =
                    PerformanceLotObjects<ParkingSpace>(lot);
                if (spaces == null || spaces.Length == 0)
                {
                    return false;
                }

                // Plain-text payload: a "v2" header, then ";P,x,y,z,role,fx,fz" for each parking
                // space and ";B,x,y,z,fx,fy,fz,level,key" for each repair bay. Floats go through
                // PortableFloat so the text parses the same on any locale.
                StringBuilder data = new StringBuilder("v2");
                int roles = 0;
                for (int index = 0; index < spaces.Length; index++)
                {
                    ParkingSpace space = spaces[index];
                    if (space == null ||
                        space.HasBeenDestroyed ||
                        space.LotCurrent != lot)
                    {
                        continue;
                    }

                    // Spaces with role 0 are still written, but only spaces with a positive role
                    // count toward roles. A lot where no space has a role is not worth storing.
                    int role = GetAutoCenterServiceParkingRole(space);
                    if (role > 0)
                    {
                        roles++;
                    }
                    // Side effect: saved parking markers that match this space take its current
                    // forward direction, so they stay aligned with the layout being written.
                    for (int marker = 0;
                         marker < sSavedAutoCenterServiceParkingMarkers.Count;
                         marker++)
                    {
                        AutoCenterServiceParkingMarker saved =
                            sSavedAutoCenterServiceParkingMarkers[marker];
                        if (AutoCenterServiceParkingMatches(saved, space))
                        {
                            saved.ForwardX = space.ForwardVector.x;
                            saved.ForwardZ = space.ForwardVector.z;
                        }
                    }

                    Vector3 marked = space.Position;
                    data.Append(";P,")
                        .Append(PortableFloat(marked.x)).Append(',')
                        .Append(PortableFloat(marked.y)).Append(',')
                        .Append(PortableFloat(marked.z)).Append(',')
                        .Append(role).Append(',')
                        .Append(PortableFloat(space.ForwardVector.x)).Append(',')
                        .Append(PortableFloat(space.ForwardVector.z));
                }

                if (roles == 0)
                {
                    return false;
                }

                if (sSavedAutoCenterRepairBays != null)
                {
                    for (int index = 0;
                         index < sSavedAutoCenterRepairBays.Count;
                         index++)
                    {
                        AutoCenterRepairBay saved =
                            sSavedAutoCenterRepairBays[index];
                        if (saved == null || saved.LotId != lot.LotId)
                        {
                            continue;
                        }
                        // The broken-car resource key is UTF-8 encoded with PortableBase64Encode,
                        // so its raw text doesn't appear inside the comma-separated record. A null
                        // key becomes an empty field.
                        string carKey = PortableBase64Encode(
                            Encoding.UTF8.GetBytes(
                                saved.BrokenCarResourceKey ?? ""));
                        data.Append(";B,")
                            .Append(PortableFloat(saved.X)).Append(',')
                            .Append(PortableFloat(saved.Y)).Append(',')
                            .Append(PortableFloat(saved.Z)).Append(',')
                            .Append(PortableFloat(saved.ForwardX)).Append(',')
                            .Append(PortableFloat(saved.ForwardY)).Append(',')
                            .Append(PortableFloat(saved.ForwardZ)).Append(',')
                            .Append(saved.Level).Append(',')
                            .Append(carKey);
                    }
                }

                // The whole payload is encoded again and wrapped in the prefix and ']'.
                // PortableStripTag can then find and replace it on the next save.
                string tag = kPortableAutoCenterPrefix +
                    PortableBase64Encode(Encoding.UTF8.GetBytes(data.ToString())) +
                    "]";
                string original = PortableLotDescription(lot);
                // Any earlier tag is removed first, so repeated saves replace the tag instead of
                // stacking copies. The user's description text is kept above the tag on its own
                // line.
                string replacement =
                    PortableStripTag(original).TrimEnd() + "\n" + tag;
                // Skipping an identical write avoids touching the description, and the log, when
                // nothing has changed.
                if (original == replacement)
                {
                    return true;
                }

                // The text is read back after writing, because a write that reports success may
                // not stick. A mismatch is logged as a read-only description. The logged byte
                // count is the length of the payload before encoding.
                bool written = PortableSetLotDescription(lot, replacement) &&
                    PortableLotDescription(lot) == replacement;

                if (written)
                {
                    Log("AUTOCENTER LOT BLUEPRINT STORED roles=" +
                        roles.ToString() + " bytes=" + data.Length.ToString());
                }
                else
                {
                    Log("AUTOCENTER LOT BLUEPRINT UNAVAILABLE description is read-only");
                }
                return written;
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception x)
            {
                ReportErrorOnce("AUTOCENTER_LOT_BLUEPRINT_SAVE", x);
                return false;
            }
        }
    }
}
