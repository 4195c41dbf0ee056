/*
 * Keeps the auto-center staff on task and pays them for repair time, working on Sims' interaction
 * queues, which it only reads and cancels through guarded, best-effort calls. The queue snapshot
 * and the computer-work test feed the founder enforcement, which lives on a single shared
 * timestamp: it lets real computer work run, clears stale or duplicate desk interactions, and
 * pushes a fresh one only when the queue is empty. The payroll pair turns sim minutes of verified
 * repair into household funds in two-hour periods, with per-role static trackers. The fixer-car
 * helpers name a store job from an interaction, decide which jobs two workers may share on one
 * car, and cache the matching interaction definitions per car type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects.Electronics;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.Gameplay.Services;
using Sims3.Gameplay.ThoughtBalloons;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.UI;

namespace VelvaLia.DriveLife {
    public partial class DriveLifeController {
        /// <summary>
        /// Collects every interaction the Sim has queued, running or transitioning, and puts
        /// CurrentInteraction first when it is not already present; an empty list means the Sim is
        /// idle or has no queue.
        /// </summary>
        internal static List<InteractionInstance> AutoCenterQueueSnapshot(Sim sim) {
            List<InteractionInstance> result = new List<InteractionInstance>();
            if (sim == null || sim.InteractionQueue == null) {
                return result;
            }
            try {
                AddAutoCenterQueueValue(result, sim.InteractionQueue.InteractionList);
                AddAutoCenterQueueValue(result, sim.InteractionQueue.RunningInteraction);
                AddAutoCenterQueueValue(result, sim.InteractionQueue.TransitionInteraction);
            } catch {
                // The queue layout is not public EA API. CurrentInteraction at
                // the end remains a best-effort compatibility snapshot.
            }
            // Runs in its own try so a failure reading the queue fields still leaves the current
            // interaction in the result.
            try {
                InteractionInstance current = sim.CurrentInteraction;
                if (current != null && !result.Contains(current)) result.Insert(0, current);
            } catch {
            }
            return result;
        }

        /// <summary>
        /// Unlike the snapshot, this reads the queue's running interaction plus the member named
        /// mRunningInteractions, and does not add queued or current interactions.
        /// </summary>
        internal static List<InteractionInstance> AutoCenterRunningInteractions(Sim sim) {
            List<InteractionInstance> result = new List<InteractionInstance>();
            if (sim == null || sim.InteractionQueue == null) return result;
            AddAutoCenterQueueValue(result, sim.InteractionQueue.RunningInteraction);
            AddAutoCenterQueueValue(result, ReadAutoCenterMember(
                sim.InteractionQueue, "mRunningInteractions"));
            return result;
        }

        /// <summary>
        /// A null Sim, a null queue or a failed read all count as busy, so callers that push new
        /// work back off instead of piling onto a queue they cannot inspect.
        /// </summary>
        private static bool AutoCenterInteractionQueueBusy(Sim sim) {
            if (sim == null || sim.InteractionQueue == null) {
                return true;
            }
            try {
                return AutoCenterQueueSnapshot(sim).Count > 0;
            } catch {
                return true;
            }
        }

        /// <summary>
        /// Matches only when the target is this exact computer object and the interaction's type
        /// name contains BrowseWeb, UseComputer or ComputerInteraction, ignoring case; any other
        /// target or name is not computer work.
        /// </summary>
        private static bool AutoCenterInteractionLooksLikeComputerWork(
            InteractionInstance interaction,
            Computer computer) {
            if (interaction == null || computer == null
                || !object.ReferenceEquals(interaction.Target, computer)) {
                return false;
            }
            try {
                string typeName = interaction.GetType().FullName ?? interaction.GetType().Name;
                return typeName.IndexOf("BrowseWeb", StringComparison.OrdinalIgnoreCase) >= 0
                    || typeName.IndexOf("UseComputer", StringComparison.OrdinalIgnoreCase) >= 0
                    || typeName.IndexOf("ComputerInteraction", StringComparison.OrdinalIgnoreCase) >= 0;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Counts matching interactions across the whole snapshot, so the current interaction is
        /// included; a failure partway through returns the count reached so far.
        /// </summary>
        private static int AutoCenterComputerWorkCount(Sim sim, Computer computer) {
            if (sim == null || computer == null) return 0;
            int count = 0;
            try {
                List<InteractionInstance> queued = AutoCenterQueueSnapshot(sim);
                for (int i = 0; i < queued.Count; i++) {
                    if (AutoCenterInteractionLooksLikeComputerWork(queued[i], computer)) {
                        count++;
                    }
                }
            } catch {
            }
            return count;
        }

        /// <summary>
        /// Cancels only the interactions that pass the computer-work test and leaves the rest of
        /// the queue alone. Each of the three steps has its own try, so a setter that throws does
        /// not stop the cancel call or the remaining interactions.
        /// </summary>
        private static void CancelAutoCenterComputerWorkOnly(Sim sim, Computer computer) {
            if (sim == null || computer == null || sim.InteractionQueue == null) {
                return;
            }
            try {
                List<InteractionInstance> queued = AutoCenterQueueSnapshot(sim);
                for (int i = 0; i < queued.Count; i++) {
                    InteractionInstance interaction = queued[i];
                    if (!AutoCenterInteractionLooksLikeComputerWork(interaction, computer)) {
                        continue;
                    }
                    // MustRun is cleared and CancellableByPlayer set before the cancel call is
                    // made.
                    try { interaction.MustRun = false; } catch {
                    }
                    try { interaction.CancellableByPlayer = true; } catch {
                    }
                    try { sim.InteractionQueue.CancelInteraction(interaction, false); } catch {
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// Returns the first computer in the lot's list that is not destroyed and whose current lot
        /// is this lot, so an object listed for the lot but moved elsewhere is skipped; null when
        /// none qualifies.
        /// </summary>
        private static Computer FindAutoCenterFounderComputer(Lot lot) {
            if (lot == null) {
                return null;
            }
            try {
                Computer[] computers = PerformanceLotObjects<Computer>(lot);
                if (computers == null) {
                    return null;
                }
                foreach (Computer computer in computers) {
                    if (computer == null
                        || computer.HasBeenDestroyed
                        || computer.LotCurrent != lot) {
                        continue;
                    }
                    return computer;
                }
            } catch {
            }
            return null;
        }

        /// <summary>
        /// Applies the same type-name test as the computer-work check, but only to the founder's
        /// current interaction, not to queued ones.
        /// </summary>
        private static bool AutoCenterFounderWorkingAtComputer(
            Sim founder, Computer computer) {
            if (founder == null || computer == null) {
                return false;
            }
            try {
                InteractionInstance current = founder.CurrentInteraction;
                if (current == null || !object.ReferenceEquals(current.Target, computer)) {
                    return false;
                }
                string typeName = current.GetType().FullName ?? current.GetType().Name;
                return typeName.IndexOf("BrowseWeb", StringComparison.OrdinalIgnoreCase) >= 0
                    || typeName.IndexOf("UseComputer", StringComparison.OrdinalIgnoreCase) >= 0
                    || typeName.IndexOf("ComputerInteraction", StringComparison.OrdinalIgnoreCase) >= 0;
            } catch {
            }
            return false;
        }

        /// <summary>
        /// Looser than the working test: any current interaction aimed at this computer counts,
        /// whatever its type.
        /// </summary>
        private static bool AutoCenterFounderHeadingToComputer(Sim founder, Computer computer) {
            if (founder == null || computer == null) {
                return false;
            }
            try {
                InteractionInstance current = founder.CurrentInteraction;
                if (current != null && object.ReferenceEquals(current.Target, computer)) {
                    return true;
                }
            } catch {
            }
            return false;
        }

        /// <summary>
        /// Runs in a fixed order: founder and lot checks, autonomy lock and going-home block, walk
        /// to the lot if elsewhere, guard and departure cleanup, then the desk logic. The desk
        /// logic shares sAutoCenterFounderDeskPushAt, which holds the sim tick of the last push or
        /// clear. The profile window is closed in finally on every return path.
        /// </summary>
        private static void EnforceAutoCenterFounderAtComputer(
            Sim founder, Lot lot) {
            long profile = Talsavel.Performance.ProfileClient.Begin(
                "DriveLife", "EnforceAutoCenterFounderAtComputer");
            try {
                if (founder == null || lot == null
                    || founder.InteractionQueue == null
                    || AutoCenterBuyerIsGhost(founder)) {
                    return;
                }

                LockAutoCenterStaffAutonomy(founder);
                BlockAutoCenterStaffGoingHome(founder);

                // A founder off the lot is only sent back here; the desk logic waits for a later
                // call when the founder is on the lot.
                if (founder.LotCurrent != lot) {
                    QueueAutoCenterStaffToLot(founder, lot, "founder");
                    return;
                }

                EnsureAutoCenterCustomerQueueGuard(founder);
                CancelAutoCenterDepartureInteractionsOnly(founder, lot);

                Computer computer = FindAutoCenterFounderComputer(lot);
                if (computer == null) {
                    return;
                }

                // Founder already doing computer work: the timestamp is refreshed on each call, so
                // the 1-minute wait below counts from the last moment work was seen.
                long now = SimClock.CurrentTicks;
                bool founderDoesComputerWork = false;
                try {
                    founderDoesComputerWork = AutoCenterInteractionLooksLikeComputerWork(
                        founder.CurrentInteraction, computer);
                } catch {
                }
                if (founderDoesComputerWork) {
                    sAutoCenterFounderDeskPushAt = now;
                    return;
                }

                // The current interaction has already failed the work test, so these are queued,
                // not yet running, desk interactions.
                int workCount = AutoCenterComputerWorkCount(founder, computer);
                // Exactly one waiting desk interaction: the first sighting only stamps the time,
                // and it is cancelled only when 5 sim minutes have passed since the stamp.
                // Example: stamped at T, still waiting at T+3 minutes it stays, at T+6 it is
                // cleared and T+6 becomes the new stamp.
                if (workCount == 1) {
                    if (sAutoCenterFounderDeskPushAt == 0L) {
                        sAutoCenterFounderDeskPushAt = now;
                        return;
                    }
                    if (now - sAutoCenterFounderDeskPushAt
                        < SimClock.ConvertToTicks(5f, TimeUnit.Minutes)) {
                        return;
                    }
                    CancelAutoCenterComputerWorkOnly(founder, computer);
                    sAutoCenterFounderDeskPushAt = now;
                    Log("AUTOCENTER FOUNDER DESK STALE CLEARED sim="
                        + (founder.SimDescription == null ? "0" : founder.SimDescription.SimDescriptionId.ToString()));
                    return;
                }
                // Two or more queued desk interactions are treated as duplicates and all of them
                // are cancelled at once, with no wait.
                if (workCount > 1) {
                    CancelAutoCenterComputerWorkOnly(founder, computer);
                    sAutoCenterFounderDeskPushAt = now;
                    Log("AUTOCENTER FOUNDER DESK DUPLICATES CLEARED sim="
                        + (founder.SimDescription == null ? "0" : founder.SimDescription.SimDescriptionId.ToString())
                        + " count=" + workCount);
                    return;
                }
                // No desk work queued: a new push waits at least 1 sim minute after the last
                // stamp, and only happens into a completely empty queue.
                if (sAutoCenterFounderDeskPushAt != 0L
                    && now - sAutoCenterFounderDeskPushAt
                    < SimClock.ConvertToTicks(1f, TimeUnit.Minutes)) {
                    return;
                }
                if (AutoCenterInteractionQueueBusy(founder)) {
                    return;
                }

                // The names are tried in this order, full nested-type names before short names, so
                // BrowseWeb is preferred over UseComputer.
                bool queued = QueueAutoCenterEaInteraction(founder, computer, new string[] {
                    "Sims3.Gameplay.Objects.Electronics.Computer+BrowseWeb",
                    "BrowseWeb",
                    "Sims3.Gameplay.Objects.Electronics.Computer+UseComputer",
                    "UseComputer" });
                // Stamped whether or not queueing succeeded, so a failed push is retried no sooner
                // than a minute later.
                sAutoCenterFounderDeskPushAt = now;
                Log("AUTOCENTER FOUNDER DESK PUSH sim="
                    + (founder.SimDescription == null ? "0" : founder.SimDescription.SimDescriptionId.ToString())
                    + " computer=" + computer.ObjectId.Value
                    + " queued=" + queued);
            } finally {
                Talsavel.Performance.ProfileClient.End(profile);
            }
        }

        /// <summary>
        /// Counts as paid repair only when the Sim and the target are both on this lot. On a store
        /// fixer car only the engine, body and wax jobs pay, so a rev job earns nothing; on an
        /// owned car the interaction type name must contain Repair, TuneUp, ImproveHorsepower or
        /// ImproveFireEngine.
        /// </summary>
        private static bool AutoCenterWorkerIsDoingPaidRepair(
            Sim sim, Lot lot) {
            if (sim == null || sim.HasBeenDestroyed || lot == null
                || sim.LotCurrent != lot) {
                return false;
            }

            try {
                InteractionInstance current = sim.CurrentInteraction;
                if (current == null) {
                    return false;
                }
                GameObject target = current.Target as GameObject;
                if (target == null || target.HasBeenDestroyed
                    || target.LotCurrent != lot) {
                    return false;
                }
                if (IsAutoCenterStoreFixerCar(target)) {
                    string job = AutoCenterFixerCarJob(current, target);
                    return job == kAutoCenterEngineJob
                        || job == kAutoCenterBodyJob
                        || job == kAutoCenterWaxJob;
                }
                if (target is CarOwnable) {
                    string typeName = current.GetType().FullName ?? current.GetType().Name;
                    return typeName.IndexOf("Repair", StringComparison.OrdinalIgnoreCase) >= 0
                        || typeName.IndexOf("TuneUp", StringComparison.OrdinalIgnoreCase) >= 0
                        || typeName.IndexOf("ImproveHorsepower", StringComparison.OrdinalIgnoreCase) >= 0
                        || typeName.IndexOf("ImproveFireEngine", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            } catch (ResetException) {
                throw;
            } catch (Exception ex) {
                ReportErrorOnce("AUTOCENTER_PAYROLL_WORK_CHECK", ex);
            }
            return false;
        }

        /// <summary>
        /// Turns repair time into wages for one role, updating that role's tracker through the ref
        /// arguments. legacyOwed is always zeroed and otherwise unused here.
        /// </summary>
        private static void UpdateAutoCenterWorkerPayroll(
            SimDescription employee,
            bool repairingNow,
            long now,
            string role,
            ref ulong trackedId,
            ref long lastTick,
            ref long workedTicks,
            ref int legacyOwed) {
            legacyOwed = 0;
            ulong employeeId = employee == null ? 0UL : employee.SimDescriptionId;
            // A different employee, including none, restarts the tracker, so worked time is never
            // carried from one Sim to another.
            if (trackedId != employeeId) {
                trackedId = employeeId;
                lastTick = 0L;
                workedTicks = 0L;
            }
            if (employeeId == 0UL) {
                return;
            }
            // Clearing lastTick when not repairing means the next repairing call only sets a fresh
            // baseline, so idle gaps are never paid.
            if (!repairingNow) {
                lastTick = 0L;
                return;
            }

            long step = SimClock.ConvertToTicks(120f, TimeUnit.Minutes);
            if (step <= 0L) return;
            // The first repairing call, or a clock that has not moved forward, only records the
            // baseline.
            if (lastTick == 0L || now <= lastTick) {
                lastTick = now;
                return;
            }
            long delta = now - lastTick;
            lastTick = now;
            // Gaps over 5 sim minutes between calls are dropped entirely, so a pause in updates
            // cannot be paid as continuous work; lastTick has already moved forward.
            if (delta > SimClock.ConvertToTicks(5f, TimeUnit.Minutes)) {
                return;
            }
            workedTicks += delta;
            // Whole 120-minute periods are paid and the remainder is kept. Example: 2.5 periods
            // worked pays 2 × kAutoCenterWagePerTwoHours and leaves half a period accrued.
            long periods = workedTicks / step;
            if (periods <= 0L) return;

            Household household = employee.Household;
            if (household == null) {
                // With no household the whole periods are discarded and only the partial period is
                // kept, so that pay is not owed later.
                workedTicks %= step;
                Log("AUTOCENTER PAYROLL SKIPPED no_household role=" + role
                    + " sim=" + employeeId);
                return;
            }
            // The period count is capped before the checked cast; an amount that still does not
            // fit an int throws OverflowException, which the generic catch below handles.
            long paidPeriods = Math.Min(periods, 10737418L);
            int amount = checked((int)(paidPeriods * kAutoCenterWagePerTwoHours));
            if (amount <= 0) return;
            try {
                household.ModifyFamilyFunds(amount);
                // Worked time is reduced only after funds were added, by exactly the periods paid.
                workedTicks -= paidPeriods * step;
                Log("AUTOCENTER PAYROLL GRANTED role=" + role
                    + " sim=" + employeeId
                    + " amount=" + amount
                    + " periodMinutes=120 source=game work=repair");
                // Only the player role gets a notification, and only when its Sim exists and is
                // selectable.
                if (role == "player") {
                    Sim playerSim = employee.CreatedSim;
                    if (playerSim != null && playerSim.IsSelectable) {
                        playerSim.ShowTNSIfSelectable(
                            DriveText.L("Drive Life: зарплата за ремонт §", "Drive Life: repair wages §") + amount + ".",
                            StyledNotification.NotificationStyle.kSimTalking);
                    }
                }
            } catch (ResetException) {
                throw;
            } catch (Exception ex) {
                // On failure whole periods are dropped and the remainder kept, so a failing
                // payment is not retried every call.
                workedTicks %= step;
                ReportErrorOnce("AUTOCENTER_PAYROLL", ex);
            }
        }

        /// <summary>
        /// Updates the master and the player mechanic on each call using the same clock reading;
        /// each has its own static id, last tick, worked ticks and owed fields.
        /// </summary>
        private static void MaintainAutoCenterPayroll(
            Lot lot,
            SimDescription masterDescription,
            SimDescription playerDescription) {
            long profile = Talsavel.Performance.ProfileClient.Begin(
                "DriveLife", "MaintainAutoCenterPayroll");
            try {
                try {
                    // One-time reset guarded by sAutoCenterRepairPayrollMigrated: trackers left
                    // from the earlier presence-based payroll are zeroed so that time is not paid
                    // as repair work.
                    if (!sAutoCenterRepairPayrollMigrated) {
                        sAutoCenterPayrollMasterId = 0UL;
                        sAutoCenterPayrollMasterLastTick = 0L;
                        sAutoCenterPayrollMasterWorkedTicks = 0L;
                        sAutoCenterPayrollMasterOwed = 0;
                        sAutoCenterPayrollPlayerId = 0UL;
                        sAutoCenterPayrollPlayerLastTick = 0L;
                        sAutoCenterPayrollPlayerWorkedTicks = 0L;
                        sAutoCenterPayrollPlayerOwed = 0;
                        sAutoCenterRepairPayrollMigrated = true;
                        Log("AUTOCENTER PAYROLL migrated presence_to_repair_work");
                    }
                    long now = SimClock.CurrentTicks;
                    Sim master = masterDescription == null ? null : masterDescription.CreatedSim;
                    bool masterRepairing = AutoCenterWorkerIsDoingPaidRepair(master, lot);
                    UpdateAutoCenterWorkerPayroll(masterDescription, masterRepairing, now,
                        "master", ref sAutoCenterPayrollMasterId,
                        ref sAutoCenterPayrollMasterLastTick,
                        ref sAutoCenterPayrollMasterWorkedTicks,
                        ref sAutoCenterPayrollMasterOwed);

                    Sim player = playerDescription == null ? null : playerDescription.CreatedSim;
                    bool playerRepairing = AutoCenterWorkerIsDoingPaidRepair(player, lot);
                    UpdateAutoCenterWorkerPayroll(playerDescription, playerRepairing, now,
                        "player", ref sAutoCenterPayrollPlayerId,
                        ref sAutoCenterPayrollPlayerLastTick,
                        ref sAutoCenterPayrollPlayerWorkedTicks,
                        ref sAutoCenterPayrollPlayerOwed);
                } catch (ResetException) {
                    throw;
                } catch (Exception ex) {
                    ReportErrorOnce("AUTOCENTER_PAYROLL_TICK", ex);
                }
            } finally {
                Talsavel.Performance.ProfileClient.End(profile);
            }
        }

        /// <summary>
        /// Logs at most once per window: each log that goes through pushes
        /// sAutoCenterMasterDutyNextLogAt ahead by DirtyCarFineThreshold sim minutes, and the calls
        /// in between are dropped.
        /// </summary>
        private static void LogAutoCenterDutyBlocked(Sim master, string reason) {
            long now = SimClock.CurrentTicks;
            if (sAutoCenterMasterDutyNextLogAt != 0L && now < sAutoCenterMasterDutyNextLogAt) {
                return;
            }
            sAutoCenterMasterDutyNextLogAt = now + SimClock.ConvertToTicks(
                DirtyCarFineThreshold, TimeUnit.Minutes);
            string current = "none";
            try {
                if (master != null && master.CurrentInteraction != null) {
                    current = master.CurrentInteraction.GetType().FullName;
                }
            } catch {
            }
            Log("AUTOCENTER MASTER DUTY WAIT reason=" + reason + " current=" + current);
        }

        /// <summary>
        /// Matches on the type name alone, with any target and a wider set of words (Fix and Paint
        /// too) than the payroll check, so it can report repairing while no wage accrues.
        /// </summary>
        private static bool AutoCenterMasterIsRepairing(Sim master) {
            if (master == null) {
                return false;
            }
            try {
                InteractionInstance current = master.CurrentInteraction;
                if (current == null) {
                    return false;
                }
                string type = current.GetType().FullName ?? current.GetType().Name;
                return type.IndexOf("Repair", StringComparison.OrdinalIgnoreCase) >= 0
                    || type.IndexOf("Fix", StringComparison.OrdinalIgnoreCase) >= 0
                    || type.IndexOf("Paint", StringComparison.OrdinalIgnoreCase) >= 0
                    || type.IndexOf("ImproveFireEngine", StringComparison.OrdinalIgnoreCase) >= 0
                    || type.IndexOf("ImproveHorsepower", StringComparison.OrdinalIgnoreCase) >= 0
                    || type.IndexOf("TuneUp", StringComparison.OrdinalIgnoreCase) >= 0;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Returns the store job name an interaction performs on this fixer car, or an empty string
        /// when the interaction is cancelled, aims at another object or matches nothing. The
        /// concrete DriveLife work types are checked first, then type-name matches in the order
        /// body, engine, wax or polish, rev; the first match wins.
        /// </summary>
        private static string AutoCenterFixerCarJob(
            InteractionInstance interaction,
            GameObject fixerCar) {
            if (interaction == null || interaction.Cancelled || fixerCar == null
                || !object.ReferenceEquals(interaction.Target, fixerCar)) {
                return "";
            }
            try {
                if (interaction is DriveLifeStoreEmployeeEngineWork) {
                    return kAutoCenterEngineJob;
                }
                if (interaction is DriveLifeStoreEmployeeBodyWork) {
                    return kAutoCenterBodyJob;
                }
                string type = interaction.GetType().FullName ?? interaction.GetType().Name;
                if (type.IndexOf(kAutoCenterBodyJob, StringComparison.OrdinalIgnoreCase) >= 0) {
                    return kAutoCenterBodyJob;
                }
                if (type.IndexOf(kAutoCenterEngineJob, StringComparison.OrdinalIgnoreCase) >= 0) {
                    return kAutoCenterEngineJob;
                }
                if (type.IndexOf("Wax", StringComparison.OrdinalIgnoreCase) >= 0
                    || type.IndexOf("Polish", StringComparison.OrdinalIgnoreCase) >= 0) {
                    return kAutoCenterWaxJob;
                }
                if (type.IndexOf(kAutoCenterRevJob, StringComparison.OrdinalIgnoreCase) >= 0
                    || type.IndexOf("RevCar", StringComparison.OrdinalIgnoreCase) >= 0) {
                    return kAutoCenterRevJob;
                }
            } catch {
            }
            return "";
        }

        private static bool AutoCenterInteractionIsFixerCarWork(
            InteractionInstance interaction,
            GameObject fixerCar) {
            return AutoCenterFixerCarJob(interaction, fixerCar).Length > 0;
        }

        /// <summary>
        /// Checks the current interaction first, then the snapshot, and returns the first job
        /// found; empty when the worker has none on this car.
        /// </summary>
        private static string AutoCenterWorkerFixerCarJob(
            Sim worker,
            GameObject fixerCar) {
            if (worker == null || fixerCar == null) return "";
            try {
                string current = AutoCenterFixerCarJob(worker.CurrentInteraction, fixerCar);
                if (current.Length > 0) return current;
                List<InteractionInstance> queue = AutoCenterQueueSnapshot(worker);
                for (int i = 0; i < queue.Count; i++) {
                    string job = AutoCenterFixerCarJob(queue[i], fixerCar);
                    if (job.Length > 0) return job;
                }
            } catch {
            }
            return "";
        }

        /// <summary>
        /// An empty job on either side never conflicts. Otherwise only the engine and body pair may
        /// run together: engine with body is allowed, while engine with engine, or wax with
        /// anything, is not.
        /// </summary>
        private static bool AutoCenterStoreJobsCompatible(string first, string second) {
            if (string.IsNullOrEmpty(first) || string.IsNullOrEmpty(second)) return true;
            return (first == kAutoCenterEngineJob && second == kAutoCenterBodyJob)
                || (first == kAutoCenterBodyJob && second == kAutoCenterEngineJob);
        }

        /// <summary>
        /// With includeMenuRequest false, DriveLifeStoreEmployeeWork interactions are skipped, so
        /// only the actual job interactions count as holding the job.
        /// </summary>
        private static bool AutoCenterWorkerHoldsStoreJob(
            Sim worker,
            GameObject car,
            string job,
            bool includeMenuRequest) {
            List<InteractionInstance> queue = AutoCenterQueueSnapshot(worker);
            for (int i = 0; i < queue.Count; i++) {
                InteractionInstance interaction = queue[i];
                if (!includeMenuRequest && interaction is DriveLifeStoreEmployeeWork) {
                    continue;
                }
                if (AutoCenterFixerCarJob(interaction, car) == job) return true;
            }
            return false;
        }

        /// <summary>
        /// The worker itself is never its own conflict; any queued or current job by the other Sim
        /// on this car that is incompatible with the requested job blocks it.
        /// </summary>
        private static bool AutoCenterWorkerConflictsWithStoreJob(
            Sim other,
            Sim worker,
            GameObject car,
            string requestedJob) {
            if (other == null || other.HasBeenDestroyed || object.ReferenceEquals(other, worker)) {
                return false;
            }
            List<InteractionInstance> queue = AutoCenterQueueSnapshot(other);
            for (int i = 0; i < queue.Count; i++) {
                string otherJob = AutoCenterFixerCarJob(queue[i], car);
                if (otherJob.Length > 0 && !AutoCenterStoreJobsCompatible(requestedJob, otherJob)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only the master and the player mechanic are checked as possible rivals; whichever of
        /// them is the worker is ignored by the conflict test.
        /// </summary>
        private static bool AutoCenterStoreJobBlockedByOther(
            Sim worker,
            GameObject car,
            string job) {
            SimDescription masterDescription = FindAutoCenterMasterDescription();
            SimDescription playerDescription = FindAutoCenterPlayerMechanicDescription();
            return AutoCenterWorkerConflictsWithStoreJob(
                       masterDescription == null
                           ? null
                           : masterDescription.CreatedSim,
                       worker, car, job)
                   || AutoCenterWorkerConflictsWithStoreJob(
                       playerDescription == null
                           ? null
                           : playerDescription.CreatedSim,
                       worker, car, job);
        }

        /// <summary>
        /// Walks up the base types to the first closed InteractionDefinition&lt;,,&gt; and decides
        /// on that one alone: its actor argument must accept a Sim and its target argument must
        /// accept the car type.
        /// </summary>
        private static bool AutoCenterStoreDefinitionFits(Type definitionType, Type carType) {
            if (definitionType == null || carType == null) return false;
            for (Type t = definitionType; t != null; t = t.BaseType) {
                if (!t.IsGenericType) continue;
                Type definition = t.GetGenericTypeDefinition();
                if (definition == typeof(InteractionDefinition<,,>)) {
                    Type[] args = t.GetGenericArguments();
                    return args[0].IsAssignableFrom(typeof(Sim))
                        && args[1].IsAssignableFrom(carType);
                }
            }
            return false;
        }

        /// <summary>
        /// Definitions that do not fit are rejected and not cached; a fitting one replaces any
        /// earlier entry for the same car type and job.
        /// </summary>
        private static bool RememberAutoCenterStoreDefinition(
            Type carType,
            string job,
            InteractionDefinition definition) {
            if (definition == null
                || !AutoCenterStoreDefinitionFits(definition.GetType(), carType)) {
                return false;
            }
            Dictionary<string, InteractionDefinition> cache;
            if (!sAutoCenterStoreDefinitions.TryGetValue(carType, out cache)) {
                cache = new Dictionary<string, InteractionDefinition>();
                sAutoCenterStoreDefinitions.Add(carType, cache);
            }
            cache[job] = definition;
            return true;
        }

        /// <summary>
        /// Searches in three steps: the per-type cache, then the car's own interaction pairs whose
        /// definition maps to this job, then nested types named exactly as the job anywhere up the
        /// car's type hierarchy. A miss caches nothing, so the search runs again next time.
        /// </summary>
        private static InteractionDefinition FindAutoCenterStoreDefinition(
            GameObject car,
            string job) {
            if (car == null || string.IsNullOrEmpty(job)) return null;
            Type carType = car.GetType();
            Dictionary<string, InteractionDefinition> cache;
            InteractionDefinition cached;
            if (sAutoCenterStoreDefinitions.TryGetValue(carType, out cache)
                && cache.TryGetValue(job, out cached)) {
                return cached;
            }
            foreach (InteractionObjectPair pair in car.Interactions) {
                if (pair == null) continue;
                if (AutoCenterNativeFixerWorkFromDefinition(pair.InteractionDefinition) != job) {
                    continue;
                }
                if (RememberAutoCenterStoreDefinition(carType, job, pair.InteractionDefinition)) {
                    return pair.InteractionDefinition;
                }
            }
            for (Type scan = carType; scan != null; scan = scan.BaseType) {
                Type[] nested = scan.GetNestedTypes(
                    BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < nested.Length; i++) {
                    if (nested[i].Name != job) continue;
                    InteractionDefinition definition =
                        AutoCenterDefinitionFromTypeOrNested(nested[i]);
                    if (RememberAutoCenterStoreDefinition(carType, job, definition)) {
                        return definition;
                    }
                }
            }
            return null;
        }

        internal static void LogAutoCenterStoreWork(string text) {
            QueueBufferedDiagnostic("DriveLife_" + "WORK" + "__", text);
        }

        /// <summary>
        /// Shared store work needs the worker and the car both on the auto-center lot, the worker
        /// not a ghost, and the worker to be the master or an active-household player mechanic; it
        /// is then allowed unless another worker holds an incompatible job on the same car.
        /// </summary>
        internal static bool CanRunAutoCenterSharedStoreWork(
            Sim worker,
            GameObject car,
            string job) {
            Lot lot = AutoCenterLot();
            if (worker == null || worker.HasBeenDestroyed
                || car == null || car.HasBeenDestroyed || lot == null
                || !object.ReferenceEquals(car.LotCurrent, lot)
                || !object.ReferenceEquals(worker.LotCurrent, lot)
                || AutoCenterBuyerIsGhost(worker)) {
                return false;
            }
            bool eligibleWorker = IsAutoCenterMaster(worker)
                || (worker.IsInActiveHousehold && IsAutoCenterPlayerMechanic(worker));
            return eligibleWorker && !AutoCenterStoreJobBlockedByOther(worker, car, job);
        }

        /// <summary>
        /// The top byte of a metadata token selects the metadata table: 0x70 user strings,
        /// 0x01/0x02/0x1B type references, definitions and specs, 0x06 method definitions, 0x0A
        /// member references, 0x04 fields. Returns null when nothing resolves.
        /// </summary>
        private static string AutoCenterStoreRuntimeReference(
            Module module, int token) {
            int table = token >> 24;
            try {
                if (table == 0x70) return "string: " + module.ResolveString(token);
                if (table == 0x01 || table == 0x02 || table == 0x1B) {
                    return "type: " + module.ResolveType(token).FullName;
                }
                // Member references are tried as methods first; if that resolve throws, control
                // falls through and the same token is tried as a field.
                if (table == 0x06 || table == 0x0A) {
                    try {
                        MethodBase method = module.ResolveMethod(token);
                        return method.DeclaringType.FullName + "::" + method.ToString();
                    } catch {
                    }
                }
                if (table == 0x04 || table == 0x0A) {
                    FieldInfo field = module.ResolveField(token);
                    return field.DeclaringType.FullName + "::" + field.Name;
                }
            } catch {
            }
            return null;
        }
    }
}
