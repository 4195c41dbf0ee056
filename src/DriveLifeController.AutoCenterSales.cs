/*
 * Settles sales of finished cars from auto center repair bays, keeps those bays stocked with
 * broken cars, and finds the Store fixer-car interactions that workers use on them. A bay record
 * holds a ready car, an assigned buyer and due ticks. When the buyer reaches the car,
 * CompleteAutoCenterCarSale credits the founder's household, destroys the car, clears the record
 * and sets RefillDueTick 720 minutes ahead. If the car has already gone,
 * ReconcileAutoCenterVanishedSale pays instead. MaintainAutoCenterRepairBays then respawns a car
 * once that tick passes. Reflection helpers cache definitions per car type and read completion
 * fields by name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Sims3.SimIFace;
using Sims3.UI;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Utilities;

namespace VelvaLia.DriveLife
{
    public partial class DriveLifeController
    {
        /// <summary>
        /// Pays a pending sale whose car has left an empty bay, provided the assigned buyer had
        /// reached the car shortly before. Returns true only when the credit is confirmed and the
        /// bay record is cleared. On any false return the record is left as it was.
        /// </summary>
        private static bool ReconcileAutoCenterVanishedSale(
            Lot lot, AutoCenterRepairBay bay, int bayIndex,
            GameObject[] objects, long now)
        {
            // The sale must be ready, due, not already paid for this car, and the buyer must have
            // reached the car within the last 3 minutes. For example, reaching it at tick T passes
            // at T+2 minutes but fails at T+4 minutes. An occupied bay means the car is still
            // there, so that case is left to the normal sale path.
            if (lot == null || bay == null || bay.SaleReadyObjectId == 0UL ||
                bay.LastSoldObjectId == bay.SaleReadyObjectId ||
                bay.SaleBuyerId == 0UL || bay.SaleDueTick == 0L ||
                bay.SaleBuyerReachedCarTick <= 0L || bay.SaleDueTick > now ||
                now < bay.SaleBuyerReachedCarTick ||
                now - bay.SaleBuyerReachedCarTick >
                    SimClock.ConvertToTicks(3f, TimeUnit.Minutes) ||
                AutoCenterBayOccupied(lot, bay, objects))
                return false;

            Sim buyer = FindAutoCenterBuyerById(bay.SaleBuyerId);
            // The buyer must still be on this lot, not a ghost, and no farther than 12 from the
            // bay, since 144 is the squared distance.
            if (buyer == null || buyer.LotCurrent != lot || AutoCenterBuyerIsGhost(buyer) ||
                AutoCenterBayDistanceSquared(bay, buyer) > 144f)
                return false;

            // Money always goes to the founder's household, which may not be the active household.
            SimDescription founder = FindAutoCenterFounderDescription();
            Household household = founder == null ? null : founder.Household;
            if (household == null)
            {
                Log("AUTOCENTER SALE RECOVERY BLOCKED missing_founder_household bay=" +
                    (bayIndex + 1));
                return false;
            }

            int fundsBefore = household.FamilyFunds;
            // The sum is done in long so that a balance near int.MaxValue makes the method refuse
            // rather than wrap to a negative value.
            long expected = (long)fundsBefore + kAutoCenterFinishedCarSalePrice;
            if (expected > int.MaxValue)
                return false;
            try
            {
                household.ModifyFamilyFunds(kAutoCenterFinishedCarSalePrice);
            }
            catch (ResetException)
            {
                // Reset exceptions are rethrown so the game's reset can unwind. Any other failure
                // is reported once and leaves the bay untouched.
                throw;
            }
            catch (Exception ex)
            {
                ReportErrorOnce("AUTOCENTER_SALE_RECOVERY_CREDIT", ex);
                return false;
            }
            // Re-reading the funds confirms the credit. With 1000 before and price P, the balance
            // must read exactly 1000+P.
            int fundsAfter = household.FamilyFunds;
            if (fundsAfter != expected)
            {
                Log("AUTOCENTER SALE RECOVERY NOT CONFIRMED bay=" + (bayIndex + 1) +
                    " before=" + fundsBefore + " after=" + fundsAfter + " expected=" + expected);
                // If the balance rose by some other amount, that rise is taken back to restore the
                // starting figure. If it did not rise, there is nothing to undo.
                if (fundsAfter > fundsBefore)
                {
                    try { household.ModifyFamilyFunds(fundsBefore - fundsAfter); }
                    catch (ResetException) { throw; }
                    catch { }
                }
                return false;
            }

            // Setting LastSoldObjectId to the ready id makes both sale paths skip this car from
            // now on, so it cannot be paid twice.
            ulong recoveredSaleId = bay.SaleReadyObjectId;
            bay.LastSoldObjectId = recoveredSaleId;
            bay.LastSaleFounderId = founder.SimDescriptionId;
            bay.LastSaleFundsBefore = fundsBefore;
            bay.LastSaleFundsAfter = fundsAfter;
            bay.LastSaleTick = now;
            bay.SaleReadyObjectId = 0UL;
            bay.SaleDueTick = 0L;
            bay.SaleBuyerId = 0UL;
            bay.SaleBuyerQueuedTick = 0L;
            bay.SaleBuyerReachedCarTick = 0L;
            // The next broken car becomes due 720 sim minutes after this recovered sale.
            bay.RefillDueTick = now + SimClock.ConvertToTicks(720f, TimeUnit.Minutes);
            // The buyer is dropped from the leaving and eject timers before a fresh departure is
            // scheduled.
            sAutoCenterBuyerLeavingUntil.Remove(buyer.SimDescription.SimDescriptionId);
            sAutoCenterAccessEjectUntil.Remove(buyer.SimDescription.SimDescriptionId);
            Log("AUTOCENTER SALE PAID RECOVERED bay=" + (bayIndex + 1) +
                " car=" + recoveredSaleId + " founder=" + founder.SimDescriptionId +
                " amount=" + kAutoCenterFinishedCarSalePrice +
                " founderFundsBefore=" + fundsBefore +
                " founderFundsAfter=" + fundsAfter);
            ScheduleAutoCenterBuyerDeparture(buyer);
            return true;
        }

        /// <summary>
        /// Sells a fixed car to the buyer assigned to its bay. It credits the founder household,
        /// destroys the car and resets the bay, in that order. Returns false without clearing the
        /// bay when any check, the credit or the destroy fails.
        /// </summary>
        public static bool CompleteAutoCenterCarSale(Sim buyer, GameObject car)
        {
            if (buyer == null || buyer.SimDescription == null || car == null ||
                car.HasBeenDestroyed || AutoCenterBuyerIsGhost(buyer) ||
                !AutoCenterFixerCarIsFixed(car))
                return false;

            try
            {
                // The state store must exist before the saved bay list and persisted founder id
                // below are read.
                EnsureStateStore();
                Lot lot = AutoCenterLot();
                if (lot == null || car.LotCurrent != lot || buyer.LotCurrent != lot)
                    return false;
                SimDescription founder = FindAutoCenterFounderDescription();
                Household household = founder == null ? null : founder.Household;
                if (household == null)
                {
                    Log("AUTOCENTER SALE PAYMENT BLOCKED missing_founder_household founderId=" +
                        sPersistedData.AutoCenterFounderId + " car=" + car.ObjectId.Value);
                    return false;
                }

                List<AutoCenterRepairBay> bays = sSavedAutoCenterRepairBays;
                if (bays == null) return false;
                // Only a bay on this lot whose ready car is this car, whose buyer is this sim,
                // which has not already sold this car, and where the car physically sits can
                // complete. The first such bay wins.
                for (int i = 0; i < bays.Count; i++)
                {
                    AutoCenterRepairBay bay = bays[i];
                    if (bay == null || bay.LotId != lot.LotId ||
                        bay.SaleReadyObjectId != car.ObjectId.Value ||
                        bay.SaleBuyerId != buyer.SimDescription.SimDescriptionId ||
                        bay.LastSoldObjectId == car.ObjectId.Value ||
                        !AutoCenterBayAt(bay, car))
                        continue;

                    // The master is released from the car first. Any remaining use by someone
                    // other than the buyer then makes the sale wait. The bay keeps its sale state
                    // so a later call can retry.
                    ReleaseAutoCenterMasterFromSoldCar(car, lot);
                    if (AutoCenterCarInUseByOther(car, lot, buyer))
                    {
                        LogAutoCenterSaleWait(i, "buyer_reached_car_but_car_in_use");
                        return false;
                    }
                    ulong sold = car.ObjectId.Value;
                    // These values are captured only for the log lines, showing whether the payout
                    // landed in the active household.
                    bool founderHouseholdIsActive = ReferenceEquals(
                        household, Household.ActiveHousehold);
                    int activeFundsBefore = Household.ActiveHousehold == null
                        ? -1 : Household.ActiveHousehold.FamilyFunds;
                    int fundsBefore = household.FamilyFunds;
                    Log("AUTOCENTER SALE PAYOUT BEGIN bay=" + (i + 1) +
                        " founder=" + founder.SimDescriptionId +
                        " founderName=" + founder.FullName +
                        " founderFundsBefore=" + fundsBefore +
                        " founderHouseholdIsActive=" + founderHouseholdIsActive +
                        " activeFundsBefore=" + activeFundsBefore +
                        " amount=" + kAutoCenterFinishedCarSalePrice);

                    // Overflow is checked in long before crediting. A total above int.MaxValue
                    // blocks the sale.
                    long expected = (long)fundsBefore + kAutoCenterFinishedCarSalePrice;
                    if (expected > int.MaxValue)
                    {
                        Log("AUTOCENTER SALE FUNDS OVERFLOW founder=" + founder.SimDescriptionId +
                            " before=" + fundsBefore);
                        return false;
                    }
                    try { household.ModifyFamilyFunds(kAutoCenterFinishedCarSalePrice); }
                    catch (Exception ex)
                    {
                        ReportErrorOnce("AUTOCENTER_SALE_FUNDS_CREDIT", ex);
                        return false;
                    }
                    int fundsAfter = household.FamilyFunds;
                    // The same confirm-and-rollback rule applies as in the recovery path: an
                    // unexpected rise is subtracted back, and the sale is refused.
                    if (fundsAfter != expected)
                    {
                        Log("AUTOCENTER SALE FUNDS NOT CONFIRMED founder=" + founder.SimDescriptionId +
                            " before=" + fundsBefore + " after=" + fundsAfter +
                            " expected=" + expected);
                        if (fundsAfter > fundsBefore)
                        {
                            try { household.ModifyFamilyFunds(fundsBefore - fundsAfter); }
                            catch { }
                        }
                        return false;
                    }

                    // Payment happens before destruction. If Destroy throws (other than a reset)
                    // or leaves the car alive, the price is subtracted again, so the household
                    // does not keep both the money and the car.
                    bool destroyed = false;
                    try
                    {
                        car.Destroy();
                        destroyed = car.HasBeenDestroyed;
                    }
                    catch (ResetException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        ReportErrorOnce("AUTOCENTER_SALE_DESTROY", ex);
                    }
                    if (!destroyed)
                    {
                        try { household.ModifyFamilyFunds(-kAutoCenterFinishedCarSalePrice); }
                        catch { }
                        Log("AUTOCENTER SALE DESTROY FAILED refunded founder=" +
                            founder.SimDescriptionId + " car=" + sold);
                        return false;
                    }

                    // The bay record is reset only after both the credit and the destroy have
                    // succeeded.
                    bay.LastSoldObjectId = sold;
                    bay.LastSaleFounderId = founder.SimDescriptionId;
                    bay.LastSaleFundsBefore = fundsBefore;
                    bay.LastSaleFundsAfter = fundsAfter;
                    bay.LastSaleTick = SimClock.CurrentTicks;
                    bay.SaleBuyerReachedCarTick = 0L;
                    bay.SaleReadyObjectId = 0UL;
                    bay.SaleDueTick = 0L;
                    bay.SaleBuyerId = 0UL;
                    bay.SaleBuyerQueuedTick = 0L;
                    // A sale schedules the next broken car 720 sim minutes after the current tick.
                    bay.RefillDueTick = SimClock.CurrentTicks +
                        SimClock.ConvertToTicks(720f, TimeUnit.Minutes);
                    Log("AUTOCENTER BAY REFILL SCHEDULED slot=" + (i + 1) +
                        " dueTick=" + bay.RefillDueTick + " reason=sold");
                    ScheduleAutoCenterBuyerDeparture(buyer);
                    Log("AUTOCENTER SALE PAID bay=" + (i + 1) + " car=" + sold +
                        " sim=" + buyer.SimDescription.SimDescriptionId +
                        " founder=" + founder.SimDescriptionId +
                        " amount=" + kAutoCenterFinishedCarSalePrice +
                        " founderFundsBefore=" + fundsBefore +
                        " founderFundsAfter=" + fundsAfter +
                        " founderHouseholdIsActive=" + founderHouseholdIsActive +
                        " activeFundsBefore=" + activeFundsBefore +
                        " activeFundsAfter=" + (Household.ActiveHousehold == null
                            ? -1 : Household.ActiveHousehold.FamilyFunds));
                    return true;
                }
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Unexpected errors are reported once under a fixed key. Like the no-matching-bay
                // case, they end in a false return.
                ReportErrorOnce("AUTOCENTER_SALE_FINALIZE", ex);
            }
            return false;
        }

        /// <summary>
        /// Keeps every repair bay on the lot stocked, running at most once per 5 sim minutes. A bay
        /// holding a bound car has its refill state cleared. An empty bay gets a refill time and,
        /// once that time and its retry gate pass and no obstacle is in the way, a newly spawned
        /// broken car.
        /// </summary>
        private static void MaintainAutoCenterRepairBays(Lot lot)
        {
            // The profiling token opened here is always closed in the outer finally, including on
            // early returns.
            long profileToken = Talsavel.Performance.ProfileClient.Begin("DriveLife", "MaintainAutoCenterRepairBays");
            try
            {
                if (lot == null) return;
                long now = SimClock.CurrentTicks;
                // A next-check time of zero means the method has not run yet, so the first call is
                // never throttled.
                if (sAutoCenterRepairBaysNextCheckAt != 0L && now < sAutoCenterRepairBaysNextCheckAt)
                    return;
                // The next check time is set before any work, so a failing pass still waits 5
                // minutes before trying again.
                sAutoCenterRepairBaysNextCheckAt = now +
                    SimClock.ConvertToTicks(5f, TimeUnit.Minutes);
                try
                {
                EnsureStateStore();
                List<AutoCenterRepairBay> savedBays = sSavedAutoCenterRepairBays;
                if (savedBays == null) return;
                // Only the first record's LotId is compared, so the list is treated as belonging
                // to a single lot. On a different lot the list is replaced, the persisted data is
                // pointed at the new list, and both index-keyed dictionaries are cleared because
                // their keys referred to the old list.
                if (savedBays.Count > 0 && savedBays[0] != null && savedBays[0].LotId != lot.LotId)
                {
                    savedBays = new List<AutoCenterRepairBay>();
                    sSavedAutoCenterRepairBays = savedBays;
                    sPersistedData.AutoCenterRepairBays = savedBays;
                    sAutoCenterRepairBayEmptySince.Clear();
                    sAutoCenterRepairBayRetryAt.Clear();
                }
                GameObject[] physicalObjects = PerformanceLotObjects<GameObject>(lot);
                if (physicalObjects == null) return;
                // The bound list is read by the same index as savedBays below, so entry i is the
                // car found for bay i.
                List<GameObject> bound = BindAutoCenterRepairBayCars(lot, savedBays, physicalObjects);
                string installedStockKey = "";
                // The first non-empty resource key among the bays is the fallback for any bay that
                // has no key of its own.
                for (int bindingIndex = 0; bindingIndex < savedBays.Count; bindingIndex++)
                {
                    if (savedBays[bindingIndex] != null &&
                        !string.IsNullOrEmpty(savedBays[bindingIndex].BrokenCarResourceKey))
                    {
                        installedStockKey = savedBays[bindingIndex].BrokenCarResourceKey;
                        break;
                    }
                }
                // Persisted data is pointed at the list used for this pass, including when it was
                // replaced above.
                sPersistedData.AutoCenterRepairBays = savedBays;
                WritePortableAutoCenterBlueprint(lot);
                for (int i = 0; i < savedBays.Count; i++)
                {
                    AutoCenterRepairBay bay = savedBays[i];
                    if (bay == null || bay.LotId != lot.LotId) continue;
                    // A bay with a live bound car on this lot needs no refill, so its due tick,
                    // empty time and retry gate are cleared.
                    if (i < bound.Count && bound[i] != null &&
                        !bound[i].HasBeenDestroyed && bound[i].LotCurrent == lot)
                    {
                        bay.RefillDueTick = 0L;
                        sAutoCenterRepairBayEmptySince.Remove(i);
                        sAutoCenterRepairBayRetryAt.Remove(i);
                        continue;
                    }
                    if (bay.RefillDueTick <= 0L)
                    {
                        // A bay whose recorded sale left it empty is timed from the sale, so a
                        // reload does not restart the wait. For example, a sale at tick S with
                        // CurrentCarObjectId 0 or equal to the sold id gives S+720 minutes. Any
                        // other empty bay gets now+720 minutes.
                        bool recoveredFresh = bay.LastSoldObjectId != 0UL &&
                            bay.LastSaleTick > 0L &&
                            (bay.CurrentCarObjectId == 0UL ||
                             bay.CurrentCarObjectId == bay.LastSoldObjectId);
                        long refillAnchor = recoveredFresh ? bay.LastSaleTick : now;
                        bay.RefillDueTick = refillAnchor +
                            SimClock.ConvertToTicks(720f, TimeUnit.Minutes);
                        Log("AUTOCENTER BAY REFILL SCHEDULED slot=" + (i + 1) +
                            " dueTick=" + bay.RefillDueTick +
                            (recoveredFresh ? " reason=recovered_sale" : " reason=empty"));
                    }
                    if (now < bay.RefillDueTick)
                        continue;
                    long retryAt;
                    // A per-bay retry gate, set before every spawn attempt, makes a blocked or
                    // failed bay wait DirtyCarFineThreshold minutes before trying again.
                    if (sAutoCenterRepairBayRetryAt.TryGetValue(i, out retryAt) && now < retryAt)
                        continue;
                    sAutoCenterRepairBayRetryAt[i] = now + SimClock.ConvertToTicks(
                        DirtyCarFineThreshold, TimeUnit.Minutes);
                    if (AutoCenterRepairBayHasObstacle(lot, bay, physicalObjects))
                    {
                        Log("AUTOCENTER BAY REFILL WAIT slot=" + (i + 1) +
                            " reason=physical_car_obstacle dueTick=" + bay.RefillDueTick);
                        continue;
                    }
                    // The bay's own key is preferred, with the lot-wide installed key used when it
                    // has none.
                    string resourceKey = string.IsNullOrEmpty(bay.BrokenCarResourceKey)
                        ? installedStockKey : bay.BrokenCarResourceKey;
                    try
                    {
                        GameObject spawned = CreateAutoCenterBrokenCar(lot, bay, resourceKey);
                        if (spawned == null)
                        {
                            Log("AUTOCENTER BAY SPAWN REJECTED slot=" + (i + 1));
                            continue;
                        }
                        Log("AUTOCENTER BAY RESPAWNED slot=" + (i + 1) +
                            " car=" + spawned.ObjectId.Value);
                        // A successful spawn clears the due tick and both per-bay timers, just as
                        // a bound car does.
                        bay.RefillDueTick = 0L;
                        sAutoCenterRepairBayEmptySince.Remove(i);
                        sAutoCenterRepairBayRetryAt.Remove(i);
                    }
                    catch (ResetException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // The error key includes the bay index, so each bay's spawn failure is
                        // reported once on its own.
                        ReportErrorOnce("AUTOCENTER_BAY_SPAWN_" + i, ex);
                    }
                }
                }
                catch (ResetException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    ReportErrorOnce("AUTOCENTER_BAY_MAINTAIN", ex);
                }
            }
            finally
            {
                Talsavel.Performance.ProfileClient.End(profileToken);
            }
        }

        /// <summary>
        /// A master has work on the car when the job lookup returns a non-empty job name.
        /// </summary>
        private static bool AutoCenterMasterHasFixerCarWork(Sim master, GameObject fixerCar)
        {
            return AutoCenterWorkerFixerCarJob(master, fixerCar).Length > 0;
        }

        /// <summary>
        /// For an NPC master that is not the player mechanic, cancels queued Store FixerCar
        /// interactions for the engine or body job on this lot. Ones already wrapped as
        /// DriveLifeStoreCooperativeWork are skipped. Returns true if any interaction was
        /// cancelled.
        /// </summary>
        private static bool MigrateAutoCenterLegacyStoreWork(Sim master, Lot lot)
        {
            if (master == null || master.IsInActiveHousehold ||
                !IsAutoCenterMaster(master) || IsAutoCenterPlayerMechanic(master) ||
                master.InteractionQueue == null)
                return false;

            bool changed = false;
            // The method iterates over a snapshot because cancelling changes the live queue.
            List<InteractionInstance> queue = AutoCenterQueueSnapshot(master);
            for (int i = 0; i < queue.Count; i++)
            {
                InteractionInstance instance = queue[i];
                if (instance == null || instance.Cancelled ||
                    instance is DriveLifeStoreCooperativeWork)
                    continue;

                GameObject fixerCar = instance.Target as GameObject;
                // The full-name comparison matches only that exact Store type, not subclasses or
                // other fixer types.
                if (fixerCar == null || fixerCar.HasBeenDestroyed ||
                    !ReferenceEquals(fixerCar.LotCurrent, lot) ||
                    fixerCar.GetType().FullName != "Sims3.Store.Objects.FixerCar")
                    continue;

                string job = AutoCenterFixerCarJob(instance, fixerCar);
                if (job != kAutoCenterEngineJob && job != kAutoCenterBodyJob)
                    continue;

                // Only interactions whose type is nested in the Store FixerCar class are
                // cancelled, with the name compared ordinally.
                string instanceName = instance.GetType().FullName ?? "";
                if (!instanceName.StartsWith("Sims3.Store.Objects.FixerCar+",
                        StringComparison.Ordinal))
                    continue;

                instance.MustRun = false;
                master.InteractionQueue.CancelInteraction(instance, false);
                changed = true;
            }
            if (changed)
            {
                sAutoCenterMasterFixerCarPushAt = 0L;
                LogAutoCenterStoreWork("SHARED MIGRATE saved NPC native work sim=" +
                    master.ObjectId);
            }
            return changed;
        }

        /// <summary>
        /// Queues the Store interaction for a job on a fixer car. It returns true if the worker
        /// already holds the job, or if the queue accepts the new instance. requiredNpc selects
        /// RequiredNPCBehavior priority; otherwise the priority is High and the player may cancel
        /// it.
        /// </summary>
        private static bool QueueAutoCenterFixerCarJob(
            Sim worker, GameObject fixerCar, string job, bool requiredNpc)
        {
            if (worker == null || fixerCar == null || fixerCar.HasBeenDestroyed ||
                worker.InteractionQueue == null ||
                AutoCenterStoreJobBlockedByOther(worker, fixerCar, job))
                return false;
            if (AutoCenterWorkerHoldsStoreJob(worker, fixerCar, job, false))
                return true;
            try
            {
                InteractionDefinition definition = FindAutoCenterStoreDefinition(fixerCar, job);
                if (definition == null)
                {
                    // A missing definition is logged once per car type and job pair, keyed as type
                    // name, a bar, then the job.
                    string missingKey = fixerCar.GetType().FullName + "|" + job;
                    if (!sAutoCenterMissingFixerJobs.Contains(missingKey))
                    {
                        sAutoCenterMissingFixerJobs.Add(missingKey);
                        LogAutoCenterStoreWork("NATIVE DEFINITION MISSING job=" + job +
                            " carType=" + fixerCar.GetType().FullName);
                    }
                    return false;
                }
                InteractionInstance next = definition.CreateInstance(
                    fixerCar, worker,
                    new InteractionPriority(requiredNpc
                        ? InteractionPriorityLevel.RequiredNPCBehavior
                        : InteractionPriorityLevel.High),
                    false, true);
                if (next == null) return false;
                next.MustRun = false;
                if (!requiredNpc) next.CancellableByPlayer = true;
                // When the interaction's own Test refuses, the refusal is logged along with the
                // car's runtime report, and nothing is queued.
                if (!next.Test())
                {
                    LogAutoCenterStoreWork("NATIVE TEST REFUSED job=" + job +
                        " worker=" + worker.ObjectId + " car=" + fixerCar.ObjectId +
                        " carType=" + fixerCar.GetType().FullName +
                        " definition=" + definition.GetType().FullName);
                    ReportAutoCenterStoreRuntime(fixerCar);
                    return false;
                }
                if (!requiredNpc) ReportAutoCenterStoreRuntime(fixerCar);
                // Only the exact Store FixerCar type is wrapped in the cooperative work
                // interaction. Other types run the native instance directly.
                if (fixerCar.GetType().FullName == "Sims3.Store.Objects.FixerCar")
                {
                    next = DriveLifeStoreCooperativeWork.Create(next, job);
                }
                // AddNext puts the job at the front of the worker's queue, and its result is what
                // the method returns.
                bool queued = worker.InteractionQueue.AddNext(next);
                LogAutoCenterStoreWork("QUEUE job=" + job + " npc=" + requiredNpc +
                    " worker=" + worker.ObjectId + " car=" + fixerCar.ObjectId +
                    " accepted=" + queued + " run=" + next.GetType().FullName +
                    " definition=" + definition.GetType().FullName);
                return queued;
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogAutoCenterStoreWork("QUEUE ERROR job=" + job +
                    " carType=" + fixerCar.GetType().FullName +
                    " error=" + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Searches the car's type and each base type for nested types whose names contain Wax or
        /// Polish, case-insensitively, and returns the first that yields a definition. The result,
        /// including null, is cached per runtime type, so the reflection search runs only once per
        /// type.
        /// </summary>
        private static InteractionDefinition AutoCenterFindWaxDefinition(GameObject fixerCar)
        {
            if (fixerCar == null) return null;
            Type type = fixerCar.GetType();
            InteractionDefinition cached;
            if (sAutoCenterWaxDefinitions.TryGetValue(type, out cached)) return cached;
            try
            {
                for (Type probe = type; probe != null; probe = probe.BaseType)
                {
                    Type[] nested = probe.GetNestedTypes(
                        BindingFlags.Public | BindingFlags.NonPublic);
                    for (int i = 0; i < nested.Length; i++)
                    {
                        string name = nested[i].Name;
                        if (name.IndexOf("Wax", StringComparison.OrdinalIgnoreCase) < 0 &&
                            name.IndexOf("Polish", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        InteractionDefinition definition =
                            AutoCenterDefinitionFromTypeOrNested(nested[i]);
                        if (definition != null)
                        {
                            sAutoCenterWaxDefinitions[type] = definition;
                            Log("AUTOCENTER FIXERCAR WAX FOUND type=" + nested[i].FullName);
                            return definition;
                        }
                    }
                }
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception ex)
            {
                ReportErrorOnce("AUTOCENTER_WAX_DISCOVERY", ex);
            }
            sAutoCenterWaxDefinitions[type] = null;
            // The unavailable message is logged only the first time a type is found to lack a
            // waxing definition.
            if (!sAutoCenterWaxMissingTypes.Contains(type))
            {
                sAutoCenterWaxMissingTypes.Add(type);
                Log("AUTOCENTER FIXERCAR WAX UNAVAILABLE type=" + type.FullName +
                    " (no Store waxing definition found; engine/body unchanged)");
            }
            return null;
        }

        /// <summary>
        /// A car counts as fixed if its type is named FixerCarFixed, or if it is a Store fixer car
        /// whose percent complete is about 1 or about 100. This accepts both fraction and percent
        /// scales: 0.99995 and 100.0005 pass, while 50 or 0.5 do not. An unreadable or non-numeric
        /// value counts as not fixed.
        /// </summary>
        private static bool AutoCenterFixerCarIsFixed(GameObject fixerCar)
        {
            if (fixerCar == null || fixerCar.HasBeenDestroyed) return false;
            Type type = fixerCar.GetType();
            if (type != null && type.Name == "FixerCarFixed") return true;
            if (!IsAutoCenterStoreFixerCar(fixerCar)) return false;
            object completeValue = ReadAutoCenterMember(
                fixerCar, "mPercentComplete", "PercentComplete");
            if (completeValue == null) return false;
            try
            {
                float complete = Convert.ToSingle(
                    completeValue, CultureInfo.InvariantCulture);
                return (complete >= 0.9999f && complete <= 1.0001f) ||
                       (complete >= 99.999f && complete <= 100.001f);
            }
            catch { return false; }
        }

        /// <summary>
        /// Finds the rev interaction for an unfinished car by nested type names containing
        /// kAutoCenterRevJob or RevCar. It follows the same walk and per-type caching, including of
        /// null, as the wax lookup. Finished cars get null before the cache is consulted.
        /// </summary>
        private static InteractionDefinition AutoCenterFindRevDefinition(GameObject fixerCar)
        {
            if (fixerCar == null || AutoCenterFixerCarIsFixed(fixerCar)) return null;
            Type type = fixerCar.GetType();
            InteractionDefinition cached;
            if (sAutoCenterRevDefinitions.TryGetValue(type, out cached)) return cached;
            try
            {
                for (Type probe = type; probe != null; probe = probe.BaseType)
                {
                    Type[] nested = probe.GetNestedTypes(
                        BindingFlags.Public | BindingFlags.NonPublic);
                    for (int i = 0; i < nested.Length; i++)
                    {
                        string typeName = nested[i].Name;
                        if (typeName.IndexOf(kAutoCenterRevJob, StringComparison.OrdinalIgnoreCase) < 0 &&
                            typeName.IndexOf("RevCar", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        InteractionDefinition definition =
                            AutoCenterDefinitionFromTypeOrNested(nested[i]);
                        if (definition == null) continue;
                        sAutoCenterRevDefinitions[type] = definition;
                        Log("AUTOCENTER FIXERCAR REV FOUND type=" + nested[i].FullName);
                        return definition;
                    }
                }
            }
            catch (ResetException) { throw; }
            catch (Exception ex) { ReportErrorOnce("AUTOCENTER_REV_DISCOVERY", ex); }
            sAutoCenterRevDefinitions[type] = null;
            if (!sAutoCenterRevMissingTypes.Contains(type))
            {
                sAutoCenterRevMissingTypes.Add(type);
                Log("AUTOCENTER FIXERCAR REV UNAVAILABLE type=" + type.FullName);
            }
            return null;
        }

        /// <summary>
        /// A car can be revved only while it and its engine are unfinished. A true engine-completed
        /// flag, or an engine or overall progress of 1 or more, rules it out. Missing members do
        /// not block. For example, engine 0.4 and overall 0.2 give true, while a value that fails
        /// to convert gives false.
        /// </summary>
        private static bool AutoCenterCanRevUnfinishedCar(GameObject fixerCar)
        {
            if (fixerCar == null || AutoCenterFixerCarIsFixed(fixerCar)) return false;
            object engineCompleted = ReadAutoCenterMember(fixerCar,
                "mEngineCompleted", "EngineCompleted", "mEngineFixed", "EngineFixed");
            if (engineCompleted is bool && (bool)engineCompleted) return false;
            object enginePercent = ReadAutoCenterMember(fixerCar,
                "mEnginePercentComplete", "EnginePercentComplete",
                "mEngineProgress", "EngineProgress");
            if (enginePercent != null)
            {
                try
                {
                    if (Convert.ToSingle(enginePercent, CultureInfo.InvariantCulture) >= 1f)
                        return false;
                }
                catch { return false; }
            }
            object complete = ReadAutoCenterMember(fixerCar, "mPercentComplete", "PercentComplete");
            if (complete != null)
            {
                try
                {
                    if (Convert.ToSingle(complete, CultureInfo.InvariantCulture) >= 1f)
                        return false;
                }
                catch { return false; }
            }
            return true;
        }
    }
}
