/*
 * Runs the sale of finished cars left at registered repair bays on the auto center lot.
 * MaintainAutoCenterCarSales walks each saved bay and starts a random delay for a fixed car. When
 * the delay ends it picks an instantiated, living, idle townie from another lot and queues a
 * community-lot visit for them. Once that buyer is on the lot, it either queues the purchase
 * interaction or settles the sale directly when they are already at the car. The bays in
 * sSavedAutoCenterRepairBays hold the shared sale state, which MarkAutoCenterBuyerAtCar and
 * ReportAutoCenterBuyerFailure also update; failed buyers get a per-Sim cooldown in
 * sAutoCenterBuyerRetryAfter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Talsavel.Performance;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;


namespace VelvaLia.DriveLife
{
    public partial class DriveLifeController
    {
    // Never pick deceased household members.  A ghost can be a free townie
    // on the community lot, which would make the purchase interaction target
    // a ghost instead of a living Sim.
    static bool AutoCenterBuyerIsGhost(Sims3.Gameplay.Actors.Sim sim)
    {
        // A null Sim or description counts as a ghost, so every caller that uses this as a filter
        // rejects it.
        if (sim == null || sim.SimDescription == null) return true;

        // Both the Sim and its description are probed through ReadAutoCenterMember under several
        // candidate names; only a value that is a true bool decides the result, and anything else
        // falls through to the next check.
        object[] targets = new object[] { sim, sim.SimDescription };
        for (int i = 0; i < targets.Length; i++)
        {
            object target = targets[i];
            object ghost = ReadAutoCenterMember(target, new string[] {
                "IsGhost", "mIsGhost", "IsGhostSim", "IsGhostForm", "IsPlayableGhost"
            });
            if ((ghost is bool) && ((bool)ghost)) return true;

            object dead = ReadAutoCenterMember(target, new string[] { "IsDead", "mIsDead" });
            if ((dead is bool) && ((bool)dead)) return true;
        }

        // Any death style other than "none" marks the Sim as dead.
        object styleValue = ReadAutoCenterMember(
            sim.SimDescription,
            new string[] { "DeathStyle", "DeathStyleVal", "mDeathStyle", "mDeathStyleVal" });
        if (styleValue != null)
        {
            // The death style is compared as text, so an enum name or a numeric zero both count as
            // no death; a value printing as "None" or "0" passes, and any other non-null value
            // returns true.
            string style = styleValue.ToString();
            if (style != "None" && style != "0" && style != "DeathTypeNone" && style != "NoneDeath")
            {
                return true;
            }
        }

        // Ghosts can also be recorded as an occult type.
        object occult = ReadAutoCenterMember(sim.SimDescription,
            new string[] { "OccultManager", "mOccultManager" });
        if (occult != null)
        {
            try
            {
                // Each HasOccultType overload taking a single enum is called with that enum's
                // Ghost member, matched case-insensitively; if parsing or invoking throws, the
                // empty catch ends this check and it does not mark the Sim as a ghost.
                MethodInfo[] methods = CachedMethods(occult.GetType(),
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                for (int i = 0; i < methods.Length; i++)
                {
                    if (methods[i].Name != "HasOccultType") continue;
                    ParameterInfo[] parameters = CachedParameters(methods[i]);
                    if (parameters.Length != 1 || !parameters[0].ParameterType.IsEnum) continue;
                    Object ghostType = Enum.Parse(parameters[0].ParameterType, "Ghost", true);
                    object result = methods[i].Invoke(occult, new object[] { ghostType });
                    if (result is bool && (bool)result) return true;
                }
            }
            catch { }
        }
        return false;
    }

    static bool AutoCenterBuyerFreeForVisit(Sims3.Gameplay.Actors.Sim sim)
    {
        // A Sim with no interaction queue cannot be given a visit, so it is reported as not free.
        if (sim == null || sim.InteractionQueue == null) return false;
        List<InteractionInstance> queue = AutoCenterQueueSnapshot(sim);
        InteractionInstance current = sim.CurrentInteraction;
        // The running interaction is merged into the snapshot so it is judged along with the
        // queued ones.
        if (current != null && !queue.Contains(current)) queue.Add(current);
        for (int i = 0; i < queue.Count; i++)
        {
            if (queue[i] == null) continue;
            string name = queue[i].GetType().Name;
            // Any interaction whose type name contains none of Idle, Stand, DoNothing or WaitFor
            // (ignoring case) marks the Sim busy; an empty queue with no current interaction
            // counts as free.
            if (name.IndexOf("Idle", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("Stand", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("DoNothing", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("WaitFor", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }
        }
        return true;
    }

    static Sims3.Gameplay.Actors.Sim FindAutoCenterCarBuyer(Lot lot)
    {
        // Returns the first instantiated Sim that passes every filter, so the choice follows the
        // order of the world object array and involves no ranking.
        Sims3.Gameplay.Actors.Sim[] sims = PerformanceWorldObjects<Sims3.Gameplay.Actors.Sim>();
        if (sims == null) return null;

        for (int i = 0; i < sims.Length; i++)
        {
            Sims3.Gameplay.Actors.Sim sim = sims[i];
            // Sims already on the auto center lot are skipped, so a chosen buyer always has to
            // travel there.
            if (sim == null || sim.HasBeenDestroyed || sim.SimDescription == null ||
                sim.IsPet || sim.InteractionQueue == null ||
                sim.LotCurrent == lot || AutoCenterBuyerIsGhost(sim)) continue;

            SimDescription description = sim.SimDescription;
            // TeenOrAbove together with the explicit Teen test admits only ages above teen; Sims
            // without a home lot, selectable Sims and the auto center's founder, master and player
            // mechanic are excluded.
            if (sim.LotHome == null || !description.IsHuman || !description.TeenOrAbove ||
                description.Age == CASAgeGenderFlags.Teen ||
                IsAutoCenterSelectableSim(sim) || IsAutoCenterFounder(sim) ||
                IsAutoCenterMaster(sim) || IsAutoCenterPlayerMechanic(sim) ||
                !AutoCenterBuyerFreeForVisit(sim)) continue;

            // One Sim can only own one sale bay.  Do not let a second order hijack
            // a Sim that has already been queued for another car.
            bool assigned = false;
            List<AutoCenterRepairBay> bays = sSavedAutoCenterRepairBays;
            if (bays != null)
            {
                for (int j = 0; j < bays.Count; j++)
                {
                    if (bays[j] != null && bays[j].SaleBuyerId == description.SimDescriptionId)
                    {
                        assigned = true;
                        break;
                    }
                }
            }
            // A Sim still inside a cooldown set by a rejected queue or by
            // ReportAutoCenterBuyerFailure is skipped until SimClock passes the stored tick.
            long retryAfter;
            if (sAutoCenterBuyerRetryAfter.TryGetValue(description.SimDescriptionId, out retryAfter) &&
                SimClock.CurrentTicks < retryAfter)
            {
                continue;
            }
            if (!assigned) return sim;
        }
        return null;
    }

    static Sims3.Gameplay.Actors.Sim FindAutoCenterBuyerById(ulong id)
    {
        // Id 0 is the value bays use for no buyer, so it never matches a Sim. Ghosts are not
        // returned either, so a buyer who dies reads as missing to the caller.
        if (id == 0) return null;
        Sims3.Gameplay.Actors.Sim[] sims = PerformanceWorldObjects<Sims3.Gameplay.Actors.Sim>();
        if (sims == null) return null;
        for (int i = 0; i < sims.Length; i++)
        {
            if (sims[i] != null && !sims[i].HasBeenDestroyed &&
                sims[i].SimDescription != null && !AutoCenterBuyerIsGhost(sims[i]) &&
                sims[i].SimDescription.SimDescriptionId == id)
            {
                return sims[i];
            }
        }
        return null;
    }

    static bool QueueAutoCenterCarBuyer(Sims3.Gameplay.Actors.Sim buyer, Lot lot, GameObject car)
    {
        // Idle and ghost status are checked again at queue time, since the Sim may have picked up
        // work or died after being chosen.
        if (buyer == null || buyer.HasBeenDestroyed || lot == null || car == null || buyer.InteractionQueue == null ||
            !AutoCenterBuyerFreeForVisit(buyer) || AutoCenterBuyerIsGhost(buyer)) return false;
        // ResetException is rethrown so a Sim reset is not absorbed; any other failure is reported
        // once under its own key and counts as not queued.
        try
        {
            // The visit gets priority High+4, is flagged MustRun, and is added with AddNext ahead
            // of other queued work; AddNext's result becomes the return value.
            VisitCommunityLot visit = VisitCommunityLot.Singleton.CreateInstance(lot, buyer,
                new InteractionPriority(InteractionPriorityLevel.High + 4), false, true) as VisitCommunityLot;
            if (visit == null) return false;
            visit.MustRun = true;
            return buyer.InteractionQueue.AddNext(visit);
        }
        catch (Sims3.SimIFace.ResetException) { throw; }
        catch (Exception ex) { ReportErrorOnce("AUTOCENTER_SALE_VISIT_QUEUE", ex); return false; }
    }

    static bool QueueAutoCenterBuyerPurchase(Sims3.Gameplay.Actors.Sim buyer, Lot lot, GameObject car)
    {
        // A buyer can receive a base community-lot visit or a custom arrival
        // interaction after the card is created.  Do not treat that ordinary
        // visit as disqualifying: force the authored purchase ahead of queued
        // visit work once this Sim has really arrived on this lot.
        if (buyer == null || lot == null || car == null ||
            buyer.LotCurrent != lot || buyer.InteractionQueue == null || AutoCenterBuyerIsGhost(buyer)) return false;

        // The buyer must already be on this lot. Returning true when a purchase for this car
        // already exists lets the caller treat a repeated arrival as success without queuing a
        // second one.
        try
        {
            List<InteractionInstance> queue = AutoCenterQueueSnapshot(buyer);
            InteractionInstance current = buyer.CurrentInteraction;
            if (current != null && !queue.Contains(current)) queue.Add(current);

            // Only a queued/current pair for this exact car is an active sale.
            // The visit-ready notification can be repeated, so never queue a
            // second authored purchase and stack extra payment side effects.
            for (int i = 0; i < queue.Count; i++)
            {
                // A match needs both the purchase type and this exact car as target; a purchase
                // aimed at another car does not block queuing.
                if (queue[i] is DriveLifeAutoCenterBuyerPurchase && ReferenceEquals(queue[i].Target, car))
                {
                    return true;
                }
            }

            InteractionInstance interaction =
                DriveLifeAutoCenterBuyerPurchase.Singleton.CreateInstance(car, buyer,
                    new InteractionPriority(InteractionPriorityLevel.High + 4), false, true);
            if (interaction == null) return false;
            interaction.MustRun = true;
            // Only a successful AddNext is logged; the caller logs rejections through the
            // throttled wait log.
            bool queued = buyer.InteractionQueue.AddNext(interaction);
            if (queued)
            {
                Log("AUTOCENTER SALE BUYER ON LOT purchase queued sim=" + buyer.SimDescription.SimDescriptionId);
            }
            return queued;
        }
        catch (Sims3.SimIFace.ResetException) { throw; }
        catch (Exception ex) { ReportErrorOnce("AUTOCENTER_SALE_PURCHASE_QUEUE", ex); return false; }
    }

    static bool AutoCenterBuyerHasPendingCarAction(Sims3.Gameplay.Actors.Sim buyer, GameObject car)
    {
        // Unlike the purchase check above, an interaction of any type targeting the car counts
        // here: the current one is tested first, then the queued ones.
        if (buyer == null || car == null) return false;
        InteractionInstance current = buyer.CurrentInteraction;
        if (current != null && ReferenceEquals(current.Target, car)) return true;
        List<InteractionInstance> queue = AutoCenterQueueSnapshot(buyer);
        for (int i = 0; i < queue.Count; i++)
        {
            if (queue[i] != null && ReferenceEquals(queue[i].Target, car)) return true;
        }
        return false;
    }

    static void ReleaseQueuedAutoCenterBuyerPurchases(Sims3.Gameplay.Actors.Sim buyer, GameObject car)
    {
        if (buyer == null || buyer.InteractionQueue == null) return;
        List<InteractionInstance> queue = AutoCenterQueueSnapshot(buyer);
        for (int i = 0; i < queue.Count; i++)
        {
            InteractionInstance action = queue[i];
            // Only queued purchases for this car are cancelled; the one currently running is left
            // to finish.
            if (action is DriveLifeAutoCenterBuyerPurchase &&
                !ReferenceEquals(action, buyer.CurrentInteraction) &&
                ReferenceEquals(action.Target, car))
            {
                buyer.InteractionQueue.CancelInteraction(action, false);
            }
        }
    }

    static bool AutoCenterCarInUse(GameObject car, Lot lot)
    {
        // Checks every Sim on the lot without excluding anyone.
        return AutoCenterCarInUseByOther(car, lot, null);
    }

    static bool AutoCenterCarInUseByOther(GameObject car, Lot lot,
        Sims3.Gameplay.Actors.Sim exclude)
    {
        // A missing car or lot reports in use, which makes the sale loop wait instead of sending a
        // buyer; a lot whose Sim list comes back null reports not in use.
        if (car == null || lot == null) return true;
        Sims3.Gameplay.Actors.Sim[] sims = PerformanceLotObjects<Sims3.Gameplay.Actors.Sim>(lot);
        if (sims == null) return false;
        for (int i = 0; i < sims.Length; i++)
        {
            Sims3.Gameplay.Actors.Sim sim = sims[i];
            if (sim == null || sim == exclude || sim.HasBeenDestroyed) continue;
            List<InteractionInstance> queue = AutoCenterQueueSnapshot(sim);
            for (int j = 0; j < queue.Count; j++)
            {
                // Any Sim whose queue snapshot holds an interaction targeting the car blocks the
                // sale.
                if (queue[j] != null && ReferenceEquals(queue[j].Target, car)) return true;
            }
        }
        return false;
    }

    static bool AutoCenterFinishedCarAwaitingBuyer(GameObject car)
    {
        // True only when the car is fixed and some bay offers it with a due tick that is set and
        // already passed; a due tick of 0 means no sale timer is running.
        if (car == null || !AutoCenterFixerCarIsFixed(car)) return false;
        List<AutoCenterRepairBay> bays = sSavedAutoCenterRepairBays;
        if (bays == null) return false;

        long now = SimClock.CurrentTicks;
        for (int i = 0; i < bays.Count; i++)
        {
            if (bays[i] != null && bays[i].SaleReadyObjectId == car.ObjectId.Value &&
                bays[i].SaleDueTick != 0 && now >= bays[i].SaleDueTick)
            {
                return true;
            }
        }
        return false;
    }

    static void LogAutoCenterSaleWait(int bayIndex, string reason)
    {
        long now = SimClock.CurrentTicks;
        long after;
        // Throttles by bay index: a message is dropped until 15 game minutes after the last one
        // logged for that index. Index -1 covers the no-bays case and prints as bay=0.
        if (sAutoCenterSaleDiagnosticAfter.TryGetValue(bayIndex, out after) && now < after) return;
        sAutoCenterSaleDiagnosticAfter[bayIndex] =
            now + SimClock.ConvertToTicks(15f, TimeUnit.Minutes);
        Log("AUTOCENTER SALE WAIT bay=" + (bayIndex + 1).ToString() + " reason=" + reason);
    }

    static void ReleaseAutoCenterMasterFromSoldCar(GameObject car, Lot lot)
    {
        if (car == null || lot == null) return;
        // Only the master's instantiated Sim, and only while it stands on this lot, is considered.
        SimDescription master = FindAutoCenterMasterDescription();
        Sims3.Gameplay.Actors.Sim sim = master == null ? null : master.CreatedSim;
        if (sim == null || sim.InteractionQueue == null || sim.LotCurrent != lot) return;

        try
        {
            List<InteractionInstance> queue = AutoCenterQueueSnapshot(sim);
            InteractionInstance current = sim.CurrentInteraction;
            if (current != null && !queue.Contains(current)) queue.Add(current);
            // Only release FixCarJob work that targets this car.
            for (int i = 0; i < queue.Count; i++)
            {
                InteractionInstance interaction = queue[i];
                // An interaction is cancelled only if it targets this car and
                // AutoCenterFixerCarJob returns a non-empty result for it. A failure cancelling
                // one interaction is ignored so the remaining ones are still tried.
                if (interaction != null && ReferenceEquals(interaction.Target, car) &&
                    AutoCenterFixerCarJob(interaction, car).Length != 0)
                {
                    try { sim.InteractionQueue.CancelInteraction(interaction, false); }
                    catch (Sims3.SimIFace.ResetException) { throw; }
                    catch (Exception) { }
                }
            }
        }
        catch (Sims3.SimIFace.ResetException) { throw; }
        catch (Exception ex) { ReportErrorOnce("AUTOCENTER_SALE_RELEASE_MASTER", ex); }
    }

    public static void ReportAutoCenterBuyerFailure(Sims3.Gameplay.Actors.Sim buyer,
        GameObject car, string reason)
    {
        if (buyer == null || buyer.SimDescription == null) return;
        ulong id = buyer.SimDescription.SimDescriptionId;
        // A failed sale check on a car that still exists and is fixed sets no cooldown, so the
        // buyer stays eligible. Every other reason blocks the buyer for DirtyCarFineThreshold game
        // minutes.
        bool purchaseChecksFailed = reason == "sale_checks_failed" && car != null &&
            !car.HasBeenDestroyed && AutoCenterFixerCarIsFixed(car);
        if (!purchaseChecksFailed)
        {
            sAutoCenterBuyerRetryAfter[id] = SimClock.CurrentTicks +
                SimClock.ConvertToTicks(DirtyCarFineThreshold, TimeUnit.Minutes);
        }
        List<AutoCenterRepairBay> bays = sSavedAutoCenterRepairBays;
        bool pendingBuyerArrived = false;
        if (bays != null)
        {
            for (int i = 0; i < bays.Count; i++)
            {
                AutoCenterRepairBay bay = bays[i];
                if (bay == null || bay.SaleBuyerId != id) continue;
                // With a car given, only the bay offering that car is touched; with a null car,
                // every bay assigned to this buyer is.
                if (car != null && bay.SaleReadyObjectId != car.ObjectId.Value) continue;

                // Example: the car is gone and the buyer was marked at it at tick R. If now falls
                // between R and R plus 3 game minutes, the car is taken as handed over, and the
                // bay is left for settlement instead of being reset.
                bool exactBuyerSettlement =
                    (car == null || car.HasBeenDestroyed) &&
                    bay.SaleBuyerReachedCarTick > 0 &&
                    SimClock.CurrentTicks >= bay.SaleBuyerReachedCarTick &&
                    SimClock.CurrentTicks - bay.SaleBuyerReachedCarTick <=
                        SimClock.ConvertToTicks(3f, TimeUnit.Minutes);
                // Last-resort repair for the exact visit already marked at the
                // car: if its transient purchase was destroyed we still await
                // the authored payment/transfer.  Never accept a different
                // bay, visitor, or stale arrival tick here.
                bool recoverableBuyerSettlement =
                    purchaseChecksFailed &&
                    bay.SaleBuyerReachedCarTick > 0 &&
                    bay.SaleDueTick > 0 &&
                    bay.SaleReadyObjectId == car.ObjectId.Value;
                // car.ObjectId is read in the recoverable case only after purchaseChecksFailed is
                // true, and that already required a non-null car. In either settlement case the
                // bay keeps its buyer, so the pending payment can still land.
                if (exactBuyerSettlement || recoverableBuyerSettlement)
                {
                    pendingBuyerArrived = true;
                    Log("AUTOCENTER SALE BUYER SETTLEMENT PENDING bay=" + (i + 1).ToString() +
                        " sim=" + id.ToString() + " reason=" + reason);
                    continue;
                }
                // Only the buyer fields are cleared. SaleReadyObjectId and SaleDueTick stay, so
                // the next maintenance pass, with the due tick already passed, goes straight to
                // choosing another buyer.
                bay.SaleBuyerId = 0;
                bay.SaleBuyerQueuedTick = 0;
                bay.SaleBuyerReachedCarTick = 0;
                Log("AUTOCENTER SALE BUYER FAILED bay=" + (i + 1).ToString() +
                    " sim=" + id.ToString() + " reason=" + reason);
            }
        }
        // Only the actual buyer goes home.  Releasing the Master is handled
        // separately and only while this car is still the pending sale.
        if (!pendingBuyerArrived && !AutoCenterBuyerIsGhost(buyer))
        {
            // Going home is skipped while a settlement is pending, and any exception from
            // MakeSimGoHome is ignored.
            try { Sims3.Gameplay.Actors.Sim.MakeSimGoHome(buyer, false); } catch { }
        }
    }

    static void MaintainAutoCenterCarSales(Lot lot)
    {
        // Profiling spans the whole pass, and the finally ends it on every path, including the
        // early returns.
        long profilerEnter = ProfileClient.Begin("DriveLife", "MaintainAutoCenterCarSales");
        try
        {
            if (lot == null) return;
            // This handles only finished cars left at the registered customer
            // bays.  No finished car means no visitor or money.
        try
        {
            List<AutoCenterRepairBay> bays = sSavedAutoCenterRepairBays;
            if (bays == null || bays.Count == 0)
            {
                // A missing or empty bay list is logged through the throttle under index -1, and
                // the pass ends without clearing the world-load flag.
                LogAutoCenterSaleWait(-1, "no_registered_repair_bays");
                return;
            }
            GameObject[] lotObjects = PerformanceLotObjects<GameObject>(lot);
            if (lotObjects == null) return;
            // One timestamp is used for the whole pass, so every bay is compared against the same
            // time.
            long now = SimClock.CurrentTicks;

            for (int i = 0; i < bays.Count; i++)
            {
                AutoCenterRepairBay bay = bays[i];
                // Bays registered on other lots are left untouched.
                if (bay == null || bay.LotId != lot.LotId) continue;

                GameObject car = AutoCenterFinishedCarAtBay(lot, bay, lotObjects);
                if (car == null)
                {
                    // An owned AutoCenter vehicle may still be visibly on the
                    // lot after leaving its registered customer pad.  Reclaim it
                    // before any sale rejection/repeat branch can strand it.
                    if (ReconcileAutoCenterVanishedSale(lot, bay, i, lotObjects, now))
                    {
                        // A vanished sale handled by the reconciliation skips the diagnostics and
                        // the reset below.
                        continue;
                    }

                    // Report the nearest Fixer or car for diagnostics and reset
                    // the bay's pending sale.
                    string nearestInfo = "none";
                    // Candidates are objects on this lot whose type name contains Fixer or that
                    // are CarOwnable. Squared distances are compared with each other, so no square
                    // root is needed.
                    float nearestSquared = float.MaxValue;
                    for (int j = 0; j < lotObjects.Length; j++)
                    {
                        GameObject candidateObject = lotObjects[j];
                        if (candidateObject == null || candidateObject.HasBeenDestroyed ||
                            candidateObject.LotCurrent != lot) continue;
                        if (candidateObject.GetType().Name.IndexOf("Fixer", StringComparison.OrdinalIgnoreCase) < 0 &&
                            !(candidateObject is CarOwnable)) continue;
                        float distance = AutoCenterBayDistanceSquared(bay, candidateObject);
                        if (distance < nearestSquared)
                        {
                            nearestSquared = distance;
                            nearestInfo = candidateObject.GetType().FullName +
                                " distSquared=" + distance.ToString("0.0", CultureInfo.InvariantCulture) +
                                " fixed=" + AutoCenterFixerCarIsFixed(candidateObject);
                        }
                    }
                    LogAutoCenterSaleWait(i, "no_finished_car nearest=" + nearestInfo +
                        " pendingBuyer=" + bay.SaleBuyerId.ToString() +
                        " reachedTick=" + bay.SaleBuyerReachedCarTick.ToString());
                    // With no finished car at the bay, every sale field is cleared, so a car that
                    // arrives later starts a fresh timer; LastSoldObjectId is kept.
                    bay.SaleReadyObjectId = 0;
                    bay.SaleDueTick = 0;
                    bay.SaleBuyerId = 0;
                    bay.SaleBuyerQueuedTick = 0;
                    bay.SaleBuyerReachedCarTick = 0;
                    continue;
                }
                ulong carId = car.ObjectId.Value;
                // A finished car that has not been sold yet starts a delayed sale.
                if (bay.LastSoldObjectId != carId)
                {
                    // A new sale starts when the bay offers a different car or has no timer.
                    // Example: the ready id is 0 after a reset and car 77 appears, so the ready id
                    // becomes 77 and the due tick becomes now plus a random 180 to 240 game
                    // minutes.
                    if (bay.SaleReadyObjectId != carId || bay.SaleDueTick == 0)
                    {
                        // On the first pass after a world load, a bay that already had a ready car
                        // and a running timer keeps its due tick even though the car id changed,
                        // so a reloaded car does not restart its wait.
                        bool retainDeadlineAcrossMigration = sAutoCenterSaleRebindOnWorldLoad &&
                            bay.SaleReadyObjectId != 0 && bay.SaleDueTick > 0;
                        bay.SaleReadyObjectId = carId;
                        if (!retainDeadlineAcrossMigration)
                        {
                            bay.SaleDueTick = now + SimClock.ConvertToTicks(
                                RandomUtil.GetInt(180, 240), TimeUnit.Minutes);
                        }
                        // Any earlier buyer belonged to the previous car, so all buyer fields are
                        // cleared.
                        bay.SaleBuyerId = 0;
                        bay.SaleBuyerQueuedTick = 0;
                        bay.SaleBuyerReachedCarTick = 0;
                        Log("AUTOCENTER SALE READY bay=" + (i + 1).ToString() +
                            " car=" + carId.ToString() +
                            " retainedDeadline=" + retainDeadlineAcrossMigration.ToString() +
                            " dueTick=" + bay.SaleDueTick.ToString());
                    }

                    // Wait for the random three-to-four hour sale delay before
                    // sending a buyer.
                    if (now < bay.SaleDueTick) continue;
                    // The sale waits, logging through the throttle, until a founder with a
                    // household is found.
                    SimDescription founderDescription = FindAutoCenterFounderDescription();
                    if (founderDescription == null || founderDescription.Household == null)
                    {
                        LogAutoCenterSaleWait(i, "founder_household_missing");
                        continue;
                    }
                    // Exactly one buyer may own a given sale.  Do not retarget
                    // or remove someone merely because they are currently busy.
                    if (bay.SaleBuyerId != 0)
                    {
                        // An assigned buyer who can no longer be found is cleared. The second
                        // lookup then runs with id 0 and returns null, which sends this bay to the
                        // retry branch.
                        Sims3.Gameplay.Actors.Sim assignedBuyer = FindAutoCenterBuyerById(bay.SaleBuyerId);
                        if (assignedBuyer == null) { bay.SaleBuyerId = 0; bay.SaleBuyerQueuedTick = 0; }
                        Sims3.Gameplay.Actors.Sim assigned = FindAutoCenterBuyerById(bay.SaleBuyerId);
                        // An assignment holds for 120 game minutes from SaleBuyerQueuedTick, and a
                        // queued tick later than now also fails. Example: queued at T, the bay is
                        // still waiting at T plus 130 minutes, so the window is over and the buyer
                        // is dropped for a new one.
                        if (assigned != null && !assigned.HasBeenDestroyed &&
                            now >= bay.SaleBuyerQueuedTick &&
                            now - bay.SaleBuyerQueuedTick < SimClock.ConvertToTicks(120f, TimeUnit.Minutes))
                        {
                            // Proximity is resolved locally on this lot once the
                            // exact buyer has arrived.
                            if (assigned.LotCurrent == lot)
                            {
                                // Once the buyer has been marked at the car, drop
                                // queued purchases that are not yet running.
                                if (bay.SaleBuyerReachedCarTick > 0)
                                {
                                    ReleaseQueuedAutoCenterBuyerPurchases(assigned, car);
                                }
                                // Distance is measured on the ground plane only (x and z), and 9
                                // is a squared limit of 3 units. For example, dx=2 and dz=2 give 8
                                // and count as near; dx=3 and dz=1 give 10 and do not.
                                Vector3 buyerPoint = assigned.Position;
                                Vector3 carPoint = car.Position;
                                float localDx = buyerPoint.x - carPoint.x;
                                float localDz = buyerPoint.z - carPoint.z;
                                bool actualAction = bay.SaleBuyerReachedCarTick > 0 &&
                                    now >= bay.SaleBuyerReachedCarTick;
                                bool near = localDx * localDx + localDz * localDz <= 9f;
                                if (actualAction || near)
                                {
                                    // An interaction already targeting this car is
                                    // left to run; otherwise settle the sale here.
                                    if (!AutoCenterBuyerHasPendingCarAction(assigned, car))
                                    {
                                        // Marking records the arrival tick that
                                        // ReportAutoCenterBuyerFailure uses to tell a settled sale
                                        // from a failed one. The master's fixer work on the car is
                                        // released before payment.
                                        if (!actualAction)
                                        {
                                            MarkAutoCenterBuyerAtCar(assigned, car);
                                        }
                                        ReleaseAutoCenterMasterFromSoldCar(car, lot);
                                        // When payment does not complete, the buyer stays assigned
                                        // and the next pass tries again within the 120-minute
                                        // window.
                                        if (CompleteAutoCenterCarSale(assigned, car))
                                        {
                                            Log("AUTOCENTER SALE BUYER PROXIMITY SETTLED bay=" + (i + 1).ToString());
                                            continue;
                                        }
                                        LogAutoCenterSaleWait(i, "buyer_near_car_but_payment_not_completed");
                                        continue;
                                    }
                                }
                                // Queue the purchase for the exact buyer; this does
                                // not add money itself and cannot call arbitrary Sims.
                                if (QueueAutoCenterBuyerPurchase(assigned, lot, car)) continue;
                                LogAutoCenterSaleWait(i, "buyer_arrived_purchase_queue_rejected");
                                continue;
                            }
                            // Give the exact visit up to 45 game minutes to arrive
                            // and remain at the lot.
                            if (now - bay.SaleBuyerQueuedTick <=
                                SimClock.ConvertToTicks(45f, TimeUnit.Minutes) ||
                                AutoCenterStaffAlreadyGoing(assigned, lot))
                            {
                                // Between 45 and 120 minutes the buyer is still awaited if
                                // AutoCenterStaffAlreadyGoing reports them on the way. Otherwise
                                // the failure call clears the bay's buyer, sets a cooldown and
                                // sends the Sim home.
                                continue;
                            }
                            ReportAutoCenterBuyerFailure(assigned, car, "buyer_visit_interrupted");
                            continue;
                        }
                        // Reached when the buyer is missing, the 120-minute window has run out, or
                        // the queued tick lies ahead of now; the bay falls through to choose a new
                        // buyer in this same pass.
                        Log("AUTOCENTER SALE BUYER RETRY bay=" + (i + 1).ToString());
                        bay.SaleBuyerId = 0;
                        bay.SaleBuyerQueuedTick = 0;
                    }

                    // Only release the AutoCenter Master once the completed
                    // car is actually on offer.
                    ReleaseAutoCenterMasterFromSoldCar(car, lot);
                    // The sale is postponed while any Sim on the lot, the master included, still
                    // has queued work targeting the car.
                    if (AutoCenterCarInUse(car, lot))
                    {
                        LogAutoCenterSaleWait(i, "car_still_in_use");
                        continue;
                    }
                    // Use only Sims that are already instantiated in the world.
                    Sims3.Gameplay.Actors.Sim buyer = FindAutoCenterCarBuyer(lot);
                    if (buyer == null)
                    {
                        LogAutoCenterSaleWait(i, "no_free_instantiated_townie");
                        continue;
                    }
                    // Buyer fields are set before queuing, so FindAutoCenterCarBuyer already sees
                    // this Sim as taken when it handles later bays in this pass. On failure they
                    // are rolled back, and the Sim gets the same cooldown that
                    // ReportAutoCenterBuyerFailure applies.
                    bay.SaleBuyerId = buyer.SimDescription.SimDescriptionId;
                    bay.SaleBuyerQueuedTick = now;
                    bay.SaleBuyerReachedCarTick = 0;
                    // Queue directly to the lot's existing visit behavior, then
                    // buy from the car.
                    if (!QueueAutoCenterCarBuyer(buyer, lot, car))
                    {
                        bay.SaleBuyerId = 0;
                        bay.SaleBuyerQueuedTick = 0;
                        sAutoCenterBuyerRetryAfter[buyer.SimDescription.SimDescriptionId] =
                            now + SimClock.ConvertToTicks(DirtyCarFineThreshold, TimeUnit.Minutes);
                        LogAutoCenterSaleWait(i, "buyer_queue_rejected");
                        continue;
                    }
                    Log("AUTOCENTER SALE BUYER SENT bay=" + (i + 1).ToString() +
                        " sim=" + buyer.SimDescription.SimDescriptionId.ToString() +
                        " car=" + carId.ToString());
                }
            }
            // The world-load flag is cleared only after a full pass; early returns and caught
            // exceptions leave it set for the next pass.
            sAutoCenterSaleRebindOnWorldLoad = false;
        }
        catch (Sims3.SimIFace.ResetException) { throw; }
        catch (Exception ex) { ReportErrorOnce("AUTOCENTER_SALE_UPDATE", ex); }
        }
        finally
        {
            // Runs on every exit, including early returns and handled exceptions.
            ProfileClient.End(profilerEnter);
        }
    }

    /// <summary>
    /// AutoCenterBuyerIsGhost treats a null Sim or description as a ghost, so those are forbidden
    /// too.
    /// </summary>
    public static bool IsAutoCenterForbiddenBuyer(Sims3.Gameplay.Actors.Sim buyer)
    {
        // Ghosts and dead Sims may never buy a car.
        return AutoCenterBuyerIsGhost(buyer);
    }

    public static void MarkAutoCenterBuyerAtCar(Sims3.Gameplay.Actors.Sim buyer,
        GameObject car)
    {
        // This records a monotonic "visit arrived" fact, not a liveness check.
        // It is set only if the same saved bay, the same buyer, and the
        // finished-car fact all still hold.
        if (buyer == null || buyer.SimDescription == null || car == null ||
            car.HasBeenDestroyed || AutoCenterBuyerIsGhost(buyer) ||
            !AutoCenterFixerCarIsFixed(car)) return;
        try
        {
            // The bay is matched against the auto center lot, and both buyer and car must be
            // standing on it.
            Lot lot = AutoCenterLot();
            if (lot == null || buyer.LotCurrent != lot || car.LotCurrent != lot) return;
            List<AutoCenterRepairBay> bays = sSavedAutoCenterRepairBays;
            if (bays == null) return;
            for (int i = 0; i < bays.Count; i++)
            {
                AutoCenterRepairBay bay = bays[i];
                if (bay == null || bay.LotId != lot.LotId) continue;
                // A bay qualifies only if it offers this car, has not already sold it, is assigned
                // to this buyer and its sale timer has passed; only the first qualifying bay is
                // marked.
                if (bay.SaleReadyObjectId != car.ObjectId.Value ||
                    bay.LastSoldObjectId == car.ObjectId.Value ||
                    bay.SaleBuyerId != buyer.SimDescription.SimDescriptionId ||
                    bay.SaleDueTick == 0 ||
                    SimClock.CurrentTicks < bay.SaleDueTick) continue;
                // A repeated call moves the tick forward to the current time, which restarts the
                // 3-minute settlement window in ReportAutoCenterBuyerFailure.
                bay.SaleBuyerReachedCarTick = SimClock.CurrentTicks;
                Log("AUTOCENTER SALE BUYER REACHED bay=" + (i + 1).ToString() +
                    " car=" + car.ObjectId.Value.ToString() +
                    " buyer=" + buyer.SimDescription.SimDescriptionId.ToString());
                return;
            }
        }
        catch (Sims3.SimIFace.ResetException) { throw; }
        catch (Exception ex) { ReportErrorOnce("AUTOCENTER_SALE_BUYER_REACHED", ex); }
    }
    }
}
