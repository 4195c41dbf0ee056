/*
 * Decides which Sims may be on or heading to the auto center lot, and enforces that each update.
 * AutoCenterAccessUpdate is the driver: it guards against re-entry, finds the lot, runs the buyer
 * and customer maintenance steps, sweeps inbound visitors in batches, and then, for each Sim on
 * the lot, cancels car work it may not do and ejects it if access is denied. Every access decision
 * goes through IsAutoCenterAccessAllowed. The staff helpers lock or release aging, culling and
 * death flags by member name, and queue staff back to the lot. Interaction definitions are looked
 * up by type name across the loaded assemblies and cached, including misses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.Gameplay.Utilities;
using Sims3.Gameplay.EventSystem;
using Sims3.SimIFace;
using Sims3.UI;

namespace VelvaLia.DriveLife
{
    public partial class DriveLifeController
    {
        /// <summary>
        /// Checks run in a fixed order and the first match wins: ghost is refused, then selectable
        /// Sims, founder, master and player mechanic are admitted, then a Sim still inside its
        /// leaving-grace deadline, then the buyer of any saved repair bay sale. A null Sim or
        /// description is refused.
        /// </summary>
        private static bool IsAutoCenterAccessAllowed(Sims3.Gameplay.Actors.Sim sim)
        {
            if (sim == null || sim.SimDescription == null) { return false; }
            // Because this check comes first, a ghost is refused even when it is selectable or
            // staff.
            if (AutoCenterBuyerIsGhost(sim)) { return false; }
            if (IsAutoCenterSelectableSim(sim)) { return true; }
            if (IsAutoCenterFounder(sim) || IsAutoCenterMaster(sim) || IsAutoCenterPlayerMechanic(sim))
            {
                return true;
            }
            ulong id = sim.SimDescription.SimDescriptionId;
            long leavingUntil;
            // An expired deadline is dropped the first time it is read. For example, a deadline of
            // tick 1000 read at tick 1200 is removed, and the check falls through to the bay
            // buyers.
            if (sAutoCenterBuyerLeavingUntil.TryGetValue(id, out leavingUntil))
            {
                long now = SimClock.CurrentTicks;
                if (now < leavingUntil) { return true; }
                sAutoCenterBuyerLeavingUntil.Remove(id);
            }
            // A null list, or null entries in it, grant nothing. Any single bay whose SaleBuyerId
            // equals the Sim's description ID is enough.
            List<AutoCenterRepairBay> bays = sSavedAutoCenterRepairBays;
            if (bays != null)
            {
                for (int i = 0; i < bays.Count; i++)
                {
                    if (bays[i] != null && bays[i].SaleBuyerId == id)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reports whether the Sim is already on its way home. It matches the short type name of
        /// each queued or current interaction against GoHome, GoToHomeLot or ReturnHome, ignoring
        /// case. EjectAutoCenterVisitor uses it to leave a departing Sim alone.
        /// </summary>
        private static bool AutoCenterVisitorHasDeparture(Sims3.Gameplay.Actors.Sim sim)
        {
            if (sim == null || sim.InteractionQueue == null) { return false; }
            List<InteractionInstance> work = AutoCenterQueueSnapshot(sim);
            InteractionInstance current = sim.CurrentInteraction;
            // The current interaction may not be in the queue snapshot, so it is appended, and
            // Contains keeps it from being checked twice.
            if (current != null && !work.Contains(current)) { work.Add(current); }
            for (int i = 0; i < work.Count; i++)
            {
                InteractionInstance interaction = work[i];
                if (interaction == null) { continue; }
                string typeName = interaction.GetType().Name;
                if (typeName.IndexOf("GoHome", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf("GoToHomeLot", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf("ReturnHome", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Zeroing the next-check time as well makes the following BlockAutoCenterIncomingVisitors
        /// call start at once, with a full sweep treated as the first one.
        /// </summary>
        private static void ClearAutoCenterInboundScan()
        {
            sAutoCenterInboundScan = null;
            sAutoCenterInboundScanLot = null;
            sAutoCenterInboundScanCursor = 0;
            sAutoCenterInboundScanBudget = 0;
            sAutoCenterInboundScanLastTick = 0L;
            sAutoCenterInboundAccessNextCheckAt = 0L;
        }

        /// <summary>
        /// Spreads a scan of every world Sim over several calls. A snapshot array is taken and
        /// walked from a stored cursor, with at most one budget of Sims per call. A new sweep
        /// starts no more than once per two sim-minutes. After a reset, the first sweep covers the
        /// whole array in one call. Later sweeps use a quarter of the array, rounded up and never
        /// below one. For example, with 10 Sims the budget is (10+3)/4 = 3, so the calls handle 3,
        /// 3, 3 and then 1 Sim.
        /// </summary>
        private static void BlockAutoCenterIncomingVisitors(Lot lot)
        {
            if (lot == null) { ClearAutoCenterInboundScan(); return; }
            long now = SimClock.CurrentTicks;
            // A different lot, or a clock that reads earlier than the last call, makes the partial
            // scan and its timer invalid, so both are discarded.
            if (!ReferenceEquals(sAutoCenterInboundScanLot, lot) || now < sAutoCenterInboundScanLastTick)
            {
                ClearAutoCenterInboundScan();
            }
            sAutoCenterInboundScanLastTick = now;
            try
            {
                bool first;
                if (sAutoCenterInboundScan == null)
                {
                    // This gate applies only to starting a new sweep. A sweep already in progress
                    // keeps advancing on every call.
                    if (sAutoCenterInboundAccessNextCheckAt != 0L && now < sAutoCenterInboundAccessNextCheckAt) { return; }
                    // Only a cleared timer, which is zero, marks the first sweep that gets the
                    // full budget.
                    first = sAutoCenterInboundAccessNextCheckAt == 0L;
                    sAutoCenterInboundAccessNextCheckAt = now + SimClock.ConvertToTicks(2f, TimeUnit.Minutes);
                    sAutoCenterInboundScanLot = lot;
                    sAutoCenterInboundScan = PerformanceWorldObjects<Sims3.Gameplay.Actors.Sim>();
                    sAutoCenterInboundScanCursor = 0;
                    // The timer was already pushed forward, so a null snapshot is retried only
                    // after the two-minute wait.
                    if (sAutoCenterInboundScan == null) { return; }
                    // A new lot gets one immediate safety sweep; recurring sweeps
                    // are amortized across NPC batch turns.
                    sAutoCenterInboundScanBudget = first ? sAutoCenterInboundScan.Length : Math.Max(1, (sAutoCenterInboundScan.Length + 3) / 4);
                }
                // The end index is capped at the array length. For example, with length 10, cursor
                // 6 and budget 3, Sims 6 to 8 are processed.
                int count = Math.Min(sAutoCenterInboundScan.Length, sAutoCenterInboundScanCursor + sAutoCenterInboundScanBudget);
                while (sAutoCenterInboundScanCursor < count)
                {
                    Sims3.Gameplay.Actors.Sim visitor = sAutoCenterInboundScan[sAutoCenterInboundScanCursor++];
                    BlockAutoCenterIncomingVisitor(visitor, lot);
                }
                // A finished sweep drops the array but keeps the next-check time, so the next
                // sweep waits for the timer.
                if (sAutoCenterInboundScanCursor >= sAutoCenterInboundScan.Length)
                {
                    sAutoCenterInboundScan = null;
                    sAutoCenterInboundScanCursor = 0;
                    sAutoCenterInboundScanBudget = 0;
                }
            }
            catch (ResetException) { throw; }
            catch (Exception error) { ReportErrorOnce("AUTOCENTER_ACCESS_INBOUND", error); }
        }

        /// <summary>
        /// Cancels the interactions that would bring a Sim onto the lot. Sims already on the lot,
        /// destroyed Sims and allowed Sims are skipped. An interaction counts as inbound when it
        /// targets the lot with a travel-type name, or when its target is a game object currently
        /// on that lot.
        /// </summary>
        private static void BlockAutoCenterIncomingVisitor(Sims3.Gameplay.Actors.Sim visitor, Lot lot)
        {
            if (visitor == null || visitor.HasBeenDestroyed || visitor.SimDescription == null ||
                visitor.InteractionQueue == null || visitor.LotCurrent == lot || IsAutoCenterAccessAllowed(visitor))
            {
                return;
            }
            List<InteractionInstance> work = AutoCenterQueueSnapshot(visitor);
            InteractionInstance current = visitor.CurrentInteraction;
            if (current != null && !work.Contains(current)) { work.Add(current); }
            for (int i = 0; i < work.Count; i++)
            {
                InteractionInstance interaction = work[i];
                if (interaction == null) { continue; }
                bool inbound = false;
                // When the target is the lot itself, only travel-type names count, so other
                // interactions aimed at the lot are left queued.
                if (ReferenceEquals(interaction.Target, lot))
                {
                    string name = interaction.GetType().Name;
                    inbound = name.IndexOf("VisitCommunityLot", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              name.IndexOf("GoToCommunityLot", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              name.IndexOf("GoToLot", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              name.IndexOf("VisitLot", StringComparison.OrdinalIgnoreCase) >= 0;
                }
                else
                {
                    // For a non-lot target, the interaction type does not matter: any object
                    // standing on the lot makes it inbound.
                    GameObject target = interaction.Target as GameObject;
                    inbound = target != null && target.LotCurrent == lot;
                }
                if (!inbound) { continue; }
                // A failed cancel is ignored so the remaining interactions are still tried, while
                // ResetException is rethrown so a script reset is not swallowed.
                try
                {
                    visitor.InteractionQueue.CancelInteraction(interaction, false);
                    Log("AUTOCENTER ACCESS INBOUND BLOCK sim=" + visitor.SimDescription.SimDescriptionId);
                }
                catch (ResetException) { throw; }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Cancels car work on the lot by anyone except the master or a player mechanic. A store
        /// fixer car gets its job label from AutoCenterFixerCarJob. Any other CarOwnable is
        /// labelled customer_car_repair when the full type name contains Repair, TuneUp,
        /// ImproveHorsepower or ImproveFireEngine. Interactions whose target is off the lot, or not
        /// a GameObject, are skipped.
        /// </summary>
        private static void CancelAutoCenterVisitorCarWork(Sims3.Gameplay.Actors.Sim visitor, Lot lot)
        {
            if (visitor == null || visitor.InteractionQueue == null || lot == null || IsAutoCenterMaster(visitor) || IsAutoCenterPlayerMechanic(visitor)) { return; }
            try
            {
                List<InteractionInstance> work = AutoCenterQueueSnapshot(visitor);
                InteractionInstance current = visitor.CurrentInteraction;
                if (current != null && !work.Contains(current)) { work.Add(current); }
                for (int i = 0; i < work.Count; i++)
                {
                    InteractionInstance interaction = work[i];
                    if (interaction == null) { continue; }
                    GameObject target = interaction.Target as GameObject;
                    if (target == null || target.LotCurrent != lot) { continue; }
                    // An empty label means the work is allowed, so only a non-empty label leads to
                    // a cancel.
                    string unauthorizedJob = "";
                    if (IsAutoCenterStoreFixerCar(target))
                    {
                        unauthorizedJob = AutoCenterFixerCarJob(interaction, target);
                    }
                    else if (target is CarOwnable)
                    {
                        // Type.FullName can be null, so the short name is used as the fallback.
                        string name = interaction.GetType().FullName ?? interaction.GetType().Name;
                        if (name.IndexOf("Repair", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("TuneUp", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("ImproveHorsepower", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("ImproveFireEngine", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            unauthorizedJob = "customer_car_repair";
                        }
                    }
                    if (unauthorizedJob.Length == 0) { continue; }
                    bool cancelRequested = false;
                    try
                    {
                        visitor.InteractionQueue.CancelInteraction(interaction, false);
                        cancelRequested = true;
                    }
                    catch (ResetException) { throw; }
                    catch (Exception) { }
                    // A log line is written even when the cancel threw, and cancelRequested then
                    // reads false.
                    Log("AUTOCENTER ACCESS BLOCK UNAUTHORIZED WORK sim=" +
                        (visitor.SimDescription == null ? "unknown" : visitor.SimDescription.SimDescriptionId.ToString()) +
                        " job=" + unauthorizedJob + " cancelRequested=" + cancelRequested);
                }
            }
            catch (ResetException) { throw; }
            catch (Exception error) { ReportErrorOnce("AUTOCENTER_ACCESS_CANCEL_WORK", error); }
        }

        /// <summary>
        /// Sends a denied Sim home. It skips Sims that are off the lot, selectable or ghosts. Car
        /// work is cancelled first, even for a Sim that is already leaving. After that, a Sim with
        /// a departure queued is left alone. Otherwise every queued and current interaction is
        /// cancelled and the Sim is told to go home. This runs at most once per five sim-minutes
        /// per Sim ID.
        /// </summary>
        private static void EjectAutoCenterVisitor(Sims3.Gameplay.Actors.Sim sim, Lot lot)
        {
            if (sim == null || sim.HasBeenDestroyed || sim.SimDescription == null || lot == null || sim.LotCurrent != lot || IsAutoCenterSelectableSim(sim) || AutoCenterBuyerIsGhost(sim)) { return; }
            CancelAutoCenterVisitorCarWork(sim, lot);
            if (AutoCenterVisitorHasDeparture(sim)) { return; }
            ulong simId = sim.SimDescription.SimDescriptionId;
            long now = SimClock.CurrentTicks;
            long until;
            // While the stored deadline is still in the future, repeated updates do not cancel the
            // queue again or send the Sim home again.
            if (sAutoCenterAccessEjectUntil.TryGetValue(simId, out until) && now < until) { return; }
            // The cooldown is recorded before the cancel attempts, so it starts even if they all
            // fail.
            sAutoCenterAccessEjectUntil[simId] = now + SimClock.ConvertToTicks(5f, TimeUnit.Minutes);
            try
            {
                if (sim.InteractionQueue != null)
                {
                    List<InteractionInstance> cancel = AutoCenterQueueSnapshot(sim);
                    InteractionInstance current = sim.CurrentInteraction;
                    if (current != null && !cancel.Contains(current)) { cancel.Add(current); }
                    for (int i = 0; i < cancel.Count; i++)
                    {
                        try { sim.InteractionQueue.CancelInteraction(cancel[i], false); }
                        catch (ResetException) { throw; }
                        catch { }
                    }
                }
            }
            catch (ResetException) { throw; }
            catch { }
            // A failure to send the Sim home is ignored, and the eject is still logged.
            try { Sims3.Gameplay.Actors.Sim.MakeSimGoHome(sim, false); } catch { }
            Log("AUTOCENTER ACCESS EJECT sim=" + simId + " lot=" + lot.LotId);
        }

        /// <summary>
        /// Runs once per update. The order is: buyer departures, customer arrival, customer travel
        /// lock, inbound blocking, and then a pass over the Sims on the lot. The running flag and
        /// the performance snapshot are paired with their reset in the inner finally, and the
        /// profiler token is closed in the outer finally.
        /// </summary>
        private static void AutoCenterAccessUpdate()
        {
            long profileToken = Talsavel.Performance.ProfileClient.Begin("DriveLife", "AutoCenterAccessUpdate");
            try
            {
                // This early return sits outside the inner try, so it does not clear the flag that
                // belongs to the call already running.
                if (sAutoCenterAccessRunning) { return; }
                sAutoCenterAccessRunning = true;
                int perfTickStart = Environment.TickCount;
                BeginPerformanceSnapshot();
                try
                {
                    EnsureStateStore();
                    Lot lot = AutoCenterLot();
                    // A return inside the inner try still runs the finally, which clears the flag
                    // and records the timing slice.
                    if (lot == null) { return; }
                    UpdateAutoCenterBuyerDepartures(lot);
                    MaintainAutoCenterCustomerArrival(lot);
                    MaintainAutoCenterCustomerTravelLock(lot);
                    BlockAutoCenterIncomingVisitors(lot);
                    Sims3.Gameplay.Actors.Sim[] sims = null;
                    // A failed lot lookup is treated the same as finding no Sims.
                    try { sims = PerformanceLotObjects<Sims3.Gameplay.Actors.Sim>(lot); } catch { }
                    if (sims == null) { return; }
                    for (int i = 0; i < sims.Length; i++)
                    {
                        Sims3.Gameplay.Actors.Sim sim = sims[i];
                        if (sim == null || sim.HasBeenDestroyed || sim.SimDescription == null) { continue; }
                        // Ghosts on the lot are never ejected here; only their car work is
                        // cancelled. The presence log is throttled to once per 30 sim-minutes per
                        // Sim.
                        if (AutoCenterBuyerIsGhost(sim))
                        {
                            ulong ghostId = sim.SimDescription.SimDescriptionId;
                            long ghostLogUntil;
                            if (!sAutoCenterGhostPresenceLogUntil.TryGetValue(ghostId, out ghostLogUntil) ||
                                SimClock.CurrentTicks >= ghostLogUntil)
                            {
                                sAutoCenterGhostPresenceLogUntil[ghostId] = SimClock.CurrentTicks +
                                    SimClock.ConvertToTicks(30f, TimeUnit.Minutes);
                                Log("AUTOCENTER GHOST ON LOT sim=" + ghostId +
                                    " access=denied action=store_only_block movement=Afterlife");
                            }
                            CancelAutoCenterVisitorCarWork(sim, lot);
                            continue;
                        }
                        // Every Sim other than the master or a player mechanic, including admitted
                        // buyers, has unauthorized car work cancelled before the access check.
                        if (!IsAutoCenterMaster(sim) && !IsAutoCenterPlayerMechanic(sim)) { CancelAutoCenterVisitorCarWork(sim, lot); }
                        if (!IsAutoCenterAccessAllowed(sim)) { EjectAutoCenterVisitor(sim, lot); }
                    }
                }
                catch (ResetException) { throw; }
                catch (Exception error) { ReportErrorOnce("AUTOCENTER_ACCESS", error); }
                finally
                {
                    sAutoCenterAccessRunning = false;
                    EndPerformanceSnapshot();
                    // Records the real milliseconds elapsed since perfTickStart under the
                    // garage-access slice.
                    RecordPerformanceSlice("garage-access", perfTickStart);
                }
            }
            finally { Talsavel.Performance.ProfileClient.End(profileToken); }
        }

        /// <summary>
        /// Classifies an interaction as leaving the center lot. It uses the full type name. A
        /// home-type name is always a departure. Any Lot target other than the center lot is a
        /// departure. Otherwise a travel or shopping name is a departure. For example,
        /// VisitCommunityLot aimed at another lot returns true, and one aimed at the center lot
        /// returns false, both through the Lot branch.
        /// </summary>
        private static bool AutoCenterInteractionIsDeparture(InteractionInstance interaction, Lot centerLot)
        {
            if (interaction == null) { return false; }
            string name = "";
            // If reflection fails the name stays empty, so only the Lot target check can still
            // return true.
            try { name = interaction.GetType().FullName ?? interaction.GetType().Name; } catch { }
            if (name.IndexOf("GoHome", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("ReturnHome", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("KWGoHome", StringComparison.OrdinalIgnoreCase) >= 0) { return true; }
            Lot targetLot = interaction.Target as Lot;
            // Whenever both lots are known, a Lot target is decided here by identity alone.
            // Non-Lot targets, or a missing center lot, fall through to the name checks.
            if (targetLot != null && centerLot != null) { return !object.ReferenceEquals(targetLot, centerLot); }
            if (name.IndexOf("VisitCommunityLot", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("GoToLot", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("GoToCommunityLot", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("VisitLot", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("GoShopping", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                try { if (centerLot != null && object.ReferenceEquals(interaction.Target, centerLot)) { return false; } } catch { }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Cancels only the departure interactions in the staff Sim's queue snapshot; the current
        /// interaction is not included. Before each cancel request, MustRun is cleared and
        /// CancellableByPlayer is set. Each step is tried separately so that one failure does not
        /// skip the others. The count rises only when CancelInteraction returns without throwing.
        /// </summary>
        private static void CancelAutoCenterDepartureInteractionsOnly(Sims3.Gameplay.Actors.Sim sim, Lot centerLot)
        {
            if (sim == null || sim.InteractionQueue == null) { return; }
            int removed = 0;
            try
            {
                List<InteractionInstance> work = AutoCenterQueueSnapshot(sim);
                for (int i = 0; i < work.Count; i++)
                {
                    InteractionInstance interaction = work[i];
                    if (!AutoCenterInteractionIsDeparture(interaction, centerLot)) { continue; }
                    try { interaction.MustRun = false; } catch { }
                    try { interaction.CancellableByPlayer = true; } catch { }
                    try { sim.InteractionQueue.CancelInteraction(interaction, false); removed++; } catch { }
                }
            }
            catch { }
            if (removed > 0) { Log("AUTOCENTER STAFF DEPARTURE CANCELLED sim=" + (sim.SimDescription == null ? "0" : sim.SimDescription.SimDescriptionId.ToString()) + " count=" + removed); }
        }

        /// <summary>
        /// Keeps permanent staff from aging, being culled or dying. The first non-zero age read for
        /// a Sim is stored as its locked age, and any later different age is written back. The
        /// aging, culling and death flags are then written on every call. If the Sim is
        /// instantiated, the same death flags are set on it, its motives are filled, going home is
        /// blocked and autonomy is locked. ReleaseAutoCenterStaffProtection writes the opposite
        /// values.
        /// </summary>
        private static void ProtectAutoCenterStaff(SimDescription description)
        {
            // The state store is ensured before the guards, so the locked-age lookup below has it
            // in place.
            EnsureStateStore();
            if (description == null || !IsAutoCenterPermanentStaff(description)) { return; }
            ulong id = description.SimDescriptionId;
            int nowAge = ReadAutoCenterAge(description);
            int lockedAge = GetAutoCenterLockedAge(id);
            // Zero means no value for both ages, so an unreadable current age never becomes the
            // lock and never triggers a restore.
            if (lockedAge == 0 && nowAge != 0)
            {
                lockedAge = nowAge;
                SetAutoCenterLockedAge(id, nowAge);
            }
            // For example, with a locked age of 3 and a current reading of 4, the value 3 is
            // written back and the change from 4 to 3 is logged.
            if (lockedAge != 0 && nowAge != 0 && lockedAge != nowAge)
            {
                WriteAutoCenterMember(description, lockedAge, "Age", "mAge", "SimAge", "mSimAge");
                Log("AUTOCENTER STAFF AGE RESTORE sim=" + id + " from=" + nowAge + " to=" + lockedAge);
            }
            WriteAutoCenterMember(description, false, "AgingEnabled", "mAgingEnabled");
            WriteAutoCenterMember(description, 0f, "AgingYearsSinceLastAgeTransition", "mAgingYearsSinceLastAgeTransition", "YearsSinceLastAgeTransition");
            WriteAutoCenterMember(description, 0f, "AgingYearsPassedSinceLastTransition", "mAgingYearsPassedSinceLastTransition");
            WriteAutoCenterMember(description, true, "IsStoryProgressionProtected", "mIsStoryProgressionProtected");
            InvokeAutoCenterNoArg(description, "AddStoryLineProgressionProtection");
            WriteAutoCenterMember(description, false, "CanBeCulled", "mCanBeCulled");
            WriteAutoCenterMember(description, false, "AllowCulling", "mAllowCulling");
            WriteAutoCenterMember(description, true, "NeverCull", "mNeverCull");
            WriteAutoCenterMember(description, false, "Killable", "mKillable", "IsKillable");
            WriteAutoCenterMember(description, false, "CanDie", "mCanDie");
            WriteAutoCenterMember(description, false, "AllowDeath", "mAllowDeath");
            WriteAutoCenterMember(description, false, "CanBeKilled", "mCanBeKilled");
            WriteAutoCenterMember(description, true, "Immortal", "mImmortal", "IsImmortal", "mIsImmortal");
            // CreatedSim is null when the Sim is not instantiated, and then only the
            // description-level flags are set.
            Sims3.Gameplay.Actors.Sim sim = description.CreatedSim;
            if (sim != null)
            {
                WriteAutoCenterMember(sim, false, "Killable", "mKillable", "IsKillable");
                WriteAutoCenterMember(sim, false, "CanDie", "mCanDie");
                WriteAutoCenterMember(sim, false, "AllowDeath", "mAllowDeath");
                WriteAutoCenterMember(sim, false, "CanBeKilled", "mCanBeKilled");
                WriteAutoCenterMember(sim, true, "Immortal", "mImmortal", "IsImmortal", "mIsImmortal");
                // If a permanent Sim reloads/resets while on the lot, refill motives
                // and keep the lot-scoped NPC away from their home.
                FillAutoCenterStaffMotives(sim);
                BlockAutoCenterStaffGoingHome(sim);
                LockAutoCenterStaffAutonomy(sim);
            }
        }

        /// <summary>
        /// Reverses the protection flags and unlocks autonomy first. It has no permanent-staff
        /// check, so it acts on any non-null description. The stored locked age is left untouched
        /// and no age is written.
        /// </summary>
        private static void ReleaseAutoCenterStaffProtection(SimDescription description)
        {
            if (description == null) { return; }
            UnlockAutoCenterStaffAutonomy(description);
            WriteAutoCenterMember(description, true, "AgingEnabled", "mAgingEnabled");
            WriteAutoCenterMember(description, false, "IsStoryProgressionProtected", "mIsStoryProgressionProtected");
            InvokeAutoCenterNoArg(description, "RemoveStoryLineProgressionProtection");
            WriteAutoCenterMember(description, true, "CanBeCulled", "mCanBeCulled");
            WriteAutoCenterMember(description, true, "AllowCulling", "mAllowCulling");
            WriteAutoCenterMember(description, false, "NeverCull", "mNeverCull");
            WriteAutoCenterMember(description, true, "Killable", "mKillable", "IsKillable");
            WriteAutoCenterMember(description, true, "CanDie", "mCanDie");
            WriteAutoCenterMember(description, true, "AllowDeath", "mAllowDeath");
            WriteAutoCenterMember(description, true, "CanBeKilled", "mCanBeKilled");
            WriteAutoCenterMember(description, false, "Immortal", "mImmortal", "IsImmortal", "mIsImmortal");
            Sims3.Gameplay.Actors.Sim sim = description.CreatedSim;
            if (sim != null)
            {
                ReleaseAutoCenterStaffGoingHome(sim);
                WriteAutoCenterMember(sim, true, "Killable", "mKillable", "IsKillable");
                WriteAutoCenterMember(sim, true, "CanDie", "mCanDie");
                WriteAutoCenterMember(sim, true, "AllowDeath", "mAllowDeath");
                WriteAutoCenterMember(sim, true, "CanBeKilled", "mCanBeKilled");
                WriteAutoCenterMember(sim, false, "Immortal", "mImmortal", "IsImmortal", "mIsImmortal");
            }
        }

        /// <summary>
        /// True only when a queued interaction whose full type name contains VisitCommunityLot
        /// targets this exact lot. The current interaction is not checked, and errors count as not
        /// going.
        /// </summary>
        private static bool AutoCenterStaffAlreadyGoing(Sims3.Gameplay.Actors.Sim sim, Lot lot)
        {
            if (sim == null || lot == null || sim.InteractionQueue == null) { return false; }
            try
            {
                List<InteractionInstance> work = AutoCenterQueueSnapshot(sim);
                for (int i = 0; i < work.Count; i++)
                {
                    InteractionInstance interaction = work[i];
                    if (interaction == null) { continue; }
                    string typeName = interaction.GetType().FullName ?? interaction.GetType().Name;
                    if (typeName.IndexOf("VisitCommunityLot", StringComparison.OrdinalIgnoreCase) >= 0 && object.ReferenceEquals(interaction.Target, lot)) { return true; }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns true without queueing when the Sim is already on the lot or already travelling
        /// there. Otherwise it clears the queue and adds a must-run VisitCommunityLot at required
        /// NPC priority. The result is whatever AddNext returned. Ghosts, destroyed Sims and null
        /// inputs return false.
        /// </summary>
        private static bool QueueAutoCenterStaffToLot(Sims3.Gameplay.Actors.Sim sim, Lot lot, string role)
        {
            if (sim == null || lot == null || sim.HasBeenDestroyed || sim.InteractionQueue == null || AutoCenterBuyerIsGhost(sim)) { return false; }
            if (sim.LotCurrent == lot) { return true; }
            if (AutoCenterStaffAlreadyGoing(sim, lot)) { return true; }
            // The queue is cleared first, so the visit is added next into a queue emptied of the
            // Sim's other plans.
            try { InvokeAutoCenterNoArg(sim.InteractionQueue, "CancelAllInteractions"); } catch { }
            try
            {
                VisitCommunityLot visit = VisitCommunityLot.Singleton.CreateInstance(lot, sim, new InteractionPriority(InteractionPriorityLevel.RequiredNPCBehavior), false, true) as VisitCommunityLot;
                if (visit == null) { return false; }
                // If marking the trip as going to work fails, the visit is still queued.
                try { visit.SetTakingSimToWork(); } catch { }
                visit.MustRun = true;
                bool queued = sim.InteractionQueue.AddNext(visit);
                Log("AUTOCENTER STAFF RETURN role=" + role + " sim=" + (sim.SimDescription == null ? "0" : sim.SimDescription.SimDescriptionId.ToString()) + " lot=" + lot.LotId + " queued=" + queued);
                return queued;
            }
            catch (Exception error)
            {
                ReportErrorOnce("AUTOCENTER_STAFF_RETURN_" + role, error);
                return false;
            }
        }

        /// <summary>
        /// When some types cannot load, GetTypes throws ReflectionTypeLoadException. Its Types
        /// array holds the types that did load, with nulls in place of the failures, so callers
        /// must skip null entries.
        /// </summary>
        private static Type[] AutoCenterSafeAssemblyTypes(Assembly assembly)
        {
            if (assembly == null) { return new Type[0]; }
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException error) { return error.Types == null ? new Type[0] : error.Types; }
            catch { return new Type[0]; }
        }

        /// <summary>
        /// Returns the first non-null InteractionDefinition held in a static field named Singleton.
        /// The type itself is checked first, then its nested types in the order GetNestedTypes
        /// returns them. Any reflection error gives null.
        /// </summary>
        private static InteractionDefinition AutoCenterDefinitionFromTypeOrNested(Type type)
        {
            if (type == null) { return null; }
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            try
            {
                FieldInfo field = CachedField(type, "Singleton", flags);
                if (field != null)
                {
                    InteractionDefinition direct = field.GetValue(null) as InteractionDefinition;
                    if (direct != null) { return direct; }
                }
                Type[] nested = type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < nested.Length; i++)
                {
                    field = CachedField(nested[i], "Singleton", flags);
                    if (field != null)
                    {
                        InteractionDefinition value = field.GetValue(null) as InteractionDefinition;
                        if (value != null) { return value; }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Finds a definition by a type name that may be either short or full. Every loaded
        /// assembly is searched, and types that match the name but have no singleton are skipped.
        /// The first hit is cached. A miss is cached as null, so an unresolved name is never
        /// rescanned. Since short names can repeat, the first matching type in assembly order wins.
        /// </summary>
        private static InteractionDefinition FindAutoCenterEaDefinition(string typeName)
        {
            if (string.IsNullOrEmpty(typeName)) { return null; }
            InteractionDefinition cached;
            if (sAutoCenterEaDefinitionCache.TryGetValue(typeName, out cached)) { return cached; }
            try
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int a = 0; a < assemblies.Length; a++)
                {
                    Type[] types = AutoCenterSafeAssemblyTypes(assemblies[a]);
                    for (int i = 0; i < types.Length; i++)
                    {
                        Type type = types[i];
                        if (type == null) { continue; }
                        string fullName = type.FullName ?? "";
                        if (type.Name != typeName && fullName != typeName) { continue; }
                        InteractionDefinition found = AutoCenterDefinitionFromTypeOrNested(type);
                        if (found != null)
                        {
                            sAutoCenterEaDefinitionCache[typeName] = found;
                            return found;
                        }
                    }
                }
            }
            catch { }
            // Reached on a miss or after an exception, and either way the null is cached for this
            // name.
            sAutoCenterEaDefinitionCache[typeName] = null;
            return null;
        }

        /// <summary>
        /// Calls the four-argument overload with requiredNpc set to true.
        /// </summary>
        private static bool QueueAutoCenterEaInteraction(Sims3.Gameplay.Actors.Sim actor, GameObject target, string[] typeNames)
        {
            return QueueAutoCenterEaInteraction(actor, target, typeNames, true);
        }

        /// <summary>
        /// Tries the names in order and stops at the first instance that AddNext accepts. In
        /// required mode it uses RequiredNPCBehavior priority and sets MustRun, except on store
        /// fixer cars. Otherwise it uses PullPush priority, leaves MustRun false and lets the
        /// player cancel. For example, with ["A","B"], an unknown A is skipped and, if B is queued,
        /// the result is true.
        /// </summary>
        private static bool QueueAutoCenterEaInteraction(Sims3.Gameplay.Actors.Sim actor, GameObject target, string[] typeNames, bool requiredNpc)
        {
            if (actor == null || target == null || actor.InteractionQueue == null || typeNames == null) { return false; }
            for (int i = 0; i < typeNames.Length; i++)
            {
                try
                {
                    InteractionDefinition definition = FindAutoCenterEaDefinition(typeNames[i]);
                    if (definition == null) { continue; }
                    InteractionInstance instance = definition.CreateInstance(target, actor, new InteractionPriority(requiredNpc ? InteractionPriorityLevel.RequiredNPCBehavior : InteractionPriorityLevel.PullPush), false, true);
                    if (instance == null) { continue; }
                    // MustRun is assigned in both modes, so a non-required instance always ends
                    // with MustRun false.
                    instance.MustRun = requiredNpc && !IsAutoCenterStoreFixerCar(target);
                    if (!requiredNpc) { instance.CancellableByPlayer = true; }
                    if (actor.InteractionQueue.AddNext(instance)) { return true; }
                }
                catch (ResetException) { throw; }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Accepts either InteractionInstance values or collections that hold
        /// them (directly or through an interaction member). Only instances are
        /// added to the result.
        /// </summary>
        private static void AddAutoCenterQueueValue(List<InteractionInstance> result, object value)
        {
            if (result == null || value == null) { return; }
            // A direct instance is added and the method returns at once, so its own members are
            // never enumerated.
            InteractionInstance direct = value as InteractionInstance;
            if (direct != null) { if (!result.Contains(direct)) { result.Add(direct); } return; }
            // Values that are neither an instance nor enumerable add nothing.
            IEnumerable enumerable = value as IEnumerable;
            if (enumerable == null) { return; }
            foreach (object item in enumerable)
            {
                InteractionInstance interaction = item as InteractionInstance;
                if (interaction == null && item != null)
                {
                    try
                    {
                        // An item that is not an instance is searched for one of several
                        // interaction member names. Items that yield none, or that throw while
                        // being read, are skipped.
                        interaction = ReadAutoCenterMember(item, "InteractionInstance", "mInteractionInstance", "Interaction", "mInteraction") as InteractionInstance;
                    }
                    catch { }
                }
                // Contains keeps each instance in the list only once, even when several
                // collections hold it.
                if (interaction != null && !result.Contains(interaction)) { result.Add(interaction); }
            }
        }

    }
}
