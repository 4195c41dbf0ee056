using System;
using System.Collections.Generic;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects.Electronics;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;

namespace VelvaLia.DriveLife
{
    public partial class DriveLifeController
    {
        private static void InstallAutoCenterInteractionsOnComputers()
        {
            try
            {
                Computer[] computers = PerformanceWorldObjects<Computer>();
                for (int i = 0; computers != null && i < computers.Length; i++)
                    InstallAutoCenterInteractionsOnComputer(computers[i]);
            }
            catch (ResetException) { throw; }
            catch (Exception ex) { ReportErrorOnce("INSTALL_COMPUTER_INTERACTIONS", ex); }
        }

        private static void InstallAutoCenterInteractionsOnSims()
        {
            try
            {
                Sim[] sims = PerformanceWorldObjects<Sim>();
                for (int i = 0; sims != null && i < sims.Length; i++)
                    InstallAutoCenterInteractionsOnSim(sims[i]);
            }
            catch (ResetException) { throw; }
            catch (Exception ex) { ReportErrorOnce("INSTALL_SIM_INTERACTIONS", ex); }
        }

        /// <summary>
        /// Every Sim carries the staff, mechanic job, canister and founder payment entries; their
        /// own Tests decide who sees them.
        /// </summary>
        private static void InstallAutoCenterInteractionsOnSim(Sim sim)
        {
            if (sim == null || sim.HasBeenDestroyed) return;

            AddInteractionsBatch(sim, new InteractionDefinition[]
            {
                AssignDriveLifeAutoCenterMaster.Singleton,
                DismissDriveLifeAutoCenterMaster.Singleton,
                AskDriveLifeMechanicJob.Singleton,
                QuitDriveLifeMechanicJob.Singleton,
                DriveLifeBuyFuelCanister.Singleton,
                DriveLifePayFuelAtFounder.Singleton,
                DriveLifePayWashAtFounder.Singleton,
                DriveLifePayRepairAtFounder.Singleton,
                DriveLifePayPaintAtFounder.Singleton,
                DriveLifePayPaintAfterRepairAtFounder.Singleton
            });
        }

        private static void InstallAutoCenterParkingInteractions()
        {
            try
            {
                ParkingSpace[] spaces = PerformanceWorldObjects<ParkingSpace>();
                for (int i = 0; spaces != null && i < spaces.Length; i++)
                    InstallAutoCenterParkingInteractionsOnParking(spaces[i]);
            }
            catch (ResetException) { throw; }
            catch (Exception ex) { ReportErrorOnce("INSTALL_PARKING_INTERACTIONS", ex); }
        }

        private static void InstallAutoCenterParkingInteractionsOnParking(ParkingSpace parking)
        {
            if (parking == null || parking.HasBeenDestroyed) return;

            AddInteractionsBatch(parking, new InteractionDefinition[]
            {
                DriveLifeParkingAssignFuel.Singleton,
                DriveLifeParkingAssignWash.Singleton,
                DriveLifeParkingAssignRepair.Singleton,
                DriveLifeParkingUnassign.Singleton
            });
        }

        /// <summary>
        /// Keeps one attached guard per Sim. A guard whose Sim now has a different queue (after a
        /// reset, for example) is detached and replaced.
        /// </summary>
        private static void EnsureAutoCenterCustomerQueueGuard(Sim sim)
        {
            if (sim == null || sim.HasBeenDestroyed || sim.InteractionQueue == null) return;

            AutoCenterCustomerQueueGuard guard;
            if (sAutoCenterCustomerQueueGuards.TryGetValue(sim, out guard))
            {
                if (guard != null && object.ReferenceEquals(guard.Queue, sim.InteractionQueue)) return;
                if (guard != null) guard.Detach();
                sAutoCenterCustomerQueueGuards.Remove(sim);
            }

            guard = new AutoCenterCustomerQueueGuard(sim);
            // The guard is kept even when it cannot attach, so the lookup is not repeated on every
            // pass.
            bool attached = guard.Attach();
            sAutoCenterCustomerQueueGuards[sim] = guard;
            Log("SERVICE CUSTOMER QUEUE GUARD sim=" + sim.ObjectId + " attached=" + attached);
        }

        private static void ClearAutoCenterCustomerQueueGuards()
        {
            foreach (AutoCenterCustomerQueueGuard guard in sAutoCenterCustomerQueueGuards.Values)
            {
                if (guard != null) guard.Detach();
            }
            sAutoCenterCustomerQueueGuards.Clear();
        }

        /// <summary>
        /// Only a Sim standing on the center lot is held. The founder and the master are always
        /// held, as their duty passes do; anyone else only while a car on the lot is in a paid
        /// service.
        /// </summary>
        private static void CancelAutoCenterGuardedDepartures(Sim sim, Lot centerLot, bool paidServiceOnLot)
        {
            if (sim == null || sim.HasBeenDestroyed || centerLot == null || sim.LotCurrent != centerLot) return;
            if (!paidServiceOnLot && !IsAutoCenterPermanentStaff(sim.SimDescription)) return;
            CancelAutoCenterDepartureInteractionsOnly(sim, centerLot);
        }

        private static bool AutoCenterHasPaidServiceOnLot(Lot lot)
        {
            if (lot == null) return false;
            CarOwnable[] cars = PerformanceLotObjects<CarOwnable>(lot);
            for (int i = 0; cars != null && i < cars.Length; i++)
            {
                if (IsAutoCenterServiceInProgress(cars[i])) return true;
            }
            return false;
        }

        /// <summary>
        /// While an active-household car on the center lot is in a paid service or awaits payment,
        /// the household's Sims on the lot lose their travel entries. They are given back once no
        /// such car remains, or when the Sim leaves the lot. A null lot gives everything back.
        /// </summary>
        private static void MaintainAutoCenterCustomerTravelLock(Lot lot)
        {
            bool locked = false;
            CarOwnable[] cars = lot == null ? null : PerformanceLotObjects<CarOwnable>(lot);
            for (int i = 0; cars != null && i < cars.Length && !locked; i++)
            {
                CarOwnable car = cars[i];
                locked = car != null && !car.HasBeenDestroyed && IsActiveHouseholdCar(car) &&
                    (IsAutoCenterServiceInProgress(car) || IsAutoCenterServicePaymentPending(car));
            }

            // The keys are copied because entries are removed inside the loop.
            List<Sim> hidden = new List<Sim>(sAutoCenterCustomerTravelHidden.Keys);
            for (int i = 0; i < hidden.Count; i++)
            {
                Sim sim = hidden[i];
                if (locked && !sim.HasBeenDestroyed && sim.LotCurrent == lot) continue;
                List<InteractionObjectPair> pairs = sAutoCenterCustomerTravelHidden[sim];
                sAutoCenterCustomerTravelHidden.Remove(sim);
                if (sim.HasBeenDestroyed || pairs == null) continue;
                for (int j = 0; j < pairs.Count; j++)
                {
                    if (pairs[j] != null) AddInteraction(sim, pairs[j].InteractionDefinition);
                }
                Log("SERVICE CUSTOMER TRAVEL RESTORED sim=" + sim.ObjectId + " count=" + pairs.Count);
            }

            if (!locked) return;

            Sim[] sims = PerformanceLotObjects<Sim>(lot);
            for (int i = 0; sims != null && i < sims.Length; i++)
            {
                Sim sim = sims[i];
                if (sim == null || sim.HasBeenDestroyed || !IsAutoCenterSelectableSim(sim)) continue;
                EnsureAutoCenterCustomerQueueGuard(sim);

                // Pairs are collected first and removed afterwards, so the list is not changed
                // while it is enumerated.
                List<InteractionObjectPair> travel = new List<InteractionObjectPair>();
                foreach (InteractionObjectPair pair in sim.Interactions)
                {
                    if (pair == null || pair.InteractionDefinition == null) continue;
                    string typeName = pair.InteractionDefinition.GetType().FullName ?? "";
                    string label;
                    if (IsStockCarTravelInteraction(pair, null, out label) ||
                        typeName.IndexOf("GoHome", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        typeName.IndexOf("ReturnHome", StringComparison.OrdinalIgnoreCase) >= 0)
                        travel.Add(pair);
                }
                if (travel.Count == 0) continue;

                List<InteractionObjectPair> store;
                if (!sAutoCenterCustomerTravelHidden.TryGetValue(sim, out store))
                {
                    store = new List<InteractionObjectPair>();
                    sAutoCenterCustomerTravelHidden[sim] = store;
                }
                for (int j = 0; j < travel.Count; j++)
                {
                    sim.Interactions.Remove(travel[j]);
                    store.Add(travel[j]);
                }
                Log("SERVICE CUSTOMER TRAVEL HIDDEN sim=" + sim.ObjectId + " count=" + travel.Count);
            }
        }

        /// <summary>
        /// Moves every running paid service on: fuel, cleanliness and condition rise from the
        /// start percent toward 100 as the service time passes, and at PaidServiceEndTick the
        /// service ends. Repair and paint have no end tick until their worker begins. A repair
        /// with paint booked after it hands the car straight on to paint.
        /// </summary>
        private static void UpdatePaidAutoCenterServices(Lot lot)
        {
            long now = SimClock.CurrentTicks;
            bool washing = false;
            bool washEnded = false;
            // A copy, because starting the paint after a repair may touch the state list.
            List<VehicleState> states = new List<VehicleState>(sVehicleStates);
            for (int i = 0; i < states.Count; i++)
            {
                VehicleState state = states[i];
                if (state == null || state.PaidServiceRole == 0 || state.PaidServiceEndTick <= 0L) continue;
                try
                {
                    CarOwnable car = GameObject.GetObject<CarOwnable>(state.VehicleId);
                    if (car == null || car.HasBeenDestroyed) continue;
                    int role = state.PaidServiceRole;
                    bool finished = now >= state.PaidServiceEndTick;
                    if (role >= 1 && role <= 3)
                    {
                        long duration = state.PaidServiceEndTick - state.PaidServiceStartTick;
                        float done = finished || duration <= 0L ? 1f :
                            (float)(now - state.PaidServiceStartTick) / duration;
                        float value = Clamp(state.PaidServiceStartPercent +
                            (100f - state.PaidServiceStartPercent) * done);
                        if (role == 1) state.Fuel = Math.Max(state.Fuel, value);
                        else if (role == 2) state.Cleanliness = Math.Max(state.Cleanliness, value);
                        else state.Condition = Math.Max(state.Condition, value);
                    }
                    if (!finished)
                    {
                        if (role == 2) washing = true;
                        ApplyNativeTooltipName(car);
                        continue;
                    }

                    if (role == 4)
                    {
                        // The style editor holds the design; the paint is applied on a later pass.
                        if (PaintDesignerBusy()) continue;
                        bool applied = TryApplyAutoCenterPaint(car, state);
                        // Clearing the paid amount lets the car be painted again later; a failed
                        // paint is refunded instead, which clears it as well.
                        if (applied) state.AutoCenterPaintAmountPaid = 0;
                        else RefundFailedAutoCenterPainting(car);
                        Log("PAINT FINISHED car=" + car.ObjectId + " applied=" + applied);
                    }

                    state.PaidServiceRole = 0;
                    state.PaidServiceStartTick = 0L;
                    state.PaidServiceEndTick = 0L;
                    if (role == 2)
                    {
                        ApplyCleanlinessMaterialState(car, state);
                        washEnded = true;
                    }
                    if (role == 3) AutoCenterRepairLog("FINISHED car=" + car.ObjectId);
                    UpdateStateIdentity(car, state, true);
                    ApplyNativeTooltipName(car);
                    RefreshCriticalTravelRestriction(car);
                    Log("SERVICE PAY FINISH role=" + role + " car=" + car.ObjectId);

                    // Paid paint after repair starts as a plain paint (role 4) the moment the
                    // repair ends, with the colour and payment already recorded.
                    if (role == 3 && state.AutoCenterPaidPaintAfterRepair)
                    {
                        state.AutoCenterPaidPaintAfterRepair = false;
                        state.AutoCenterGarageRequest = 4;
                        StartPaidAutoCenterService(car, state, 4, Clamp(state.Condition), state.AutoCenterPaintAmountPaid);
                    }
                }
                catch (ResetException) { throw; }
                catch (Exception ex) { Log("SERVICE PAY FINISH ERROR " + ex.GetType().Name); }
            }

            // The jets are switched when a wash ends, and again while a wash runs with nothing
            // recorded yet (after a load, for example).
            if (washEnded || (washing && sAutoCenterWashJetRunning.Count == 0))
            {
                try { UpdateAutoCenterWashFountains(lot); }
                catch (ResetException) { throw; }
                catch (Exception ex) { Log("SERVICE WASH FOUNTAIN ERROR " + ex.GetType().Name); }
            }
        }

        /// <summary>
        /// Car wash equipment within kAutoCenterWashJetRadius of the wash parking space runs while
        /// the car parked there is being washed, and is stopped otherwise. Each object is switched
        /// only when its recorded state changes. A wash with no equipment at its space warns the
        /// player at most once per Sim hour.
        /// </summary>
        private static void UpdateAutoCenterWashFountains(Lot lot)
        {
            if (lot == null) return;
            CarOwnable car = GetParkedAutoCenterCustomerCar(2);
            VehicleState state = car == null ? null : FindState(car.ObjectId);
            bool washing = state != null && state.PaidServiceRole == 2;
            ParkingSpace space = FindAutoCenterServiceParking(2);
            GameObject[] objects = PerformanceLotObjects<GameObject>(lot);
            if (objects == null) return;

            float radiusSquared = kAutoCenterWashJetRadius * kAutoCenterWashJetRadius;
            bool equipmentAtSpace = false;
            for (int i = 0; i < objects.Length; i++)
            {
                GameObject obj = objects[i];
                if (!IsAutoCenterServiceEquipment(obj, 2)) continue;
                bool atSpace = false;
                if (space != null)
                {
                    float dx = obj.Position.x - space.Position.x;
                    float dz = obj.Position.z - space.Position.z;
                    atSpace = dx * dx + dz * dz <= radiusSquared;
                }
                if (atSpace) equipmentAtSpace = true;
                bool run = washing && atSpace;
                string key = obj.ObjectId.ToString();
                bool running;
                if (sAutoCenterWashJetRunning.TryGetValue(key, out running) && running == run) continue;
                bool switched = run ? TryInvokeAutoCenterNoArg(obj, "TurnOn") : TryInvokeAutoCenterNoArg(obj, "TurnOff");
                sAutoCenterWashJetRunning[key] = run;
                Log("SERVICE WASH JET " + (run ? "START" : "STOP") + " object=" + key + " switched=" + switched);
            }

            long now = SimClock.CurrentTicks;
            if (washing && !equipmentAtSpace && now >= sAutoCenterWashParkingWarningAt)
            {
                sAutoCenterWashParkingWarningAt = now + SimClock.ConvertToTicks(60f, TimeUnit.Minutes);
                Notify(DriveText.L(
                    "Drive Life: у парковки автомойки нет оборудования автомойки, струи не запущены.",
                    "Drive Life: there is no car wash equipment at the car wash parking space, so the jets cannot run."), true);
            }
        }
    }
}
