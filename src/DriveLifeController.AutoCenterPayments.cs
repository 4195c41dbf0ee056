/*
 * Sells Auto Center services to active-household Sims for a car parked in a service space: refuel
 * (role 1), wash (2), repair (3), paint (4), and paint added to a running repair (5).
 * RunAutoCenterServicePayment prices the service and reserves the car in
 * sPendingAutoCenterPayments. It walks the payer to the founder and re-checks with
 * AutoCenterCheckoutCarStillParked at each delay, then charges and has StartPaidAutoCenterService
 * write the VehicleState fields. For paint, StartPaidAutoCenterService clears the
 * sAutoCenterPaintPushAt throttle and calls EnsureAutoCenterPersonalPaintDuty. That method queues
 * a paint worker on the master and releases the master's store-car work.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Services;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.Gameplay.ObjectComponents;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.UI;
using Sims3.UI.CAS;

namespace VelvaLia.DriveLife
{
    public partial class DriveLifeController
    {
        /// <summary>
        /// Returns false only when no car sits at the shared repair/paint space or that car has no
        /// active personal paint. In every other case it returns true, whether a worker was queued,
        /// already queued, throttled, failed, or the master cannot take the job.
        /// </summary>
        private static bool EnsureAutoCenterPersonalPaintDuty(
            Sim master,
            Lot lot)
        {
            // Roles 3 to 5 all use the space looked up with role 3, so paint work is found at the
            // repair space.
            CarOwnable paintCar = GetParkedAutoCenterCustomerCar(3);
            if (paintCar == null || !IsAutoCenterPersonalPaintActive(paintCar))
                return false;
            // With paint active but no usable master (missing, destroyed, off the lot, not the
            // master, or a player mechanic), nothing is queued and the result is still true.
            if (master == null || master.HasBeenDestroyed ||
                master.InteractionQueue == null ||
                master.LotCurrent != lot ||
                !IsAutoCenterMaster(master) ||
                IsAutoCenterPlayerMechanic(master))
                return true;

            List<InteractionInstance> queue =
                AutoCenterQueueSnapshot(master);
            // A paint worker already aimed at this exact car means the duty is covered, so no
            // second one is pushed.
            for (int i = 0; i < queue.Count; i++)
            {
                if (queue[i] is DriveLifePersonalPaintWorker &&
                    object.ReferenceEquals(queue[i].Target, paintCar))
                    return true;
            }

            long now = SimClock.CurrentTicks;
            // Throttle: at most one push attempt every 2 Sim minutes. The next allowed time is
            // stored before the attempt, so a rejected or failed push also waits;
            // StartPaidAutoCenterService sets the field to 0 to skip the wait.
            if (now < sAutoCenterPaintPushAt)
                return true;
            sAutoCenterPaintPushAt = now + SimClock.ConvertToTicks(
                2f,
                TimeUnit.Minutes);

            try
            {
                // RequiredNPCBehavior priority together with AddNext puts the paint job at the
                // front of the master's queue.
                InteractionInstance instance =
                    DriveLifePersonalPaintWorker.Singleton.CreateInstance(
                        paintCar,
                        master,
                        new InteractionPriority(
                            InteractionPriorityLevel.RequiredNPCBehavior),
                        false,
                        true);
                if (instance != null &&
                    master.InteractionQueue.AddNext(instance))
                {
                    // Store-car work is cancelled only after the paint job is accepted, so a
                    // rejected push leaves the master's current work in place.
                    CancelAutoCenterStoreWorkForCustomer(
                        master,
                        lot);
                    Log("PAINT WORKER QUEUED car=" +
                        paintCar.ObjectId);
                }
                else
                {
                    Log("PAINT WORKER_QUEUE_REJECTED car=" +
                        paintCar.ObjectId);
                }
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log("PAINT WORKER ERROR " + ex.ToString());
            }
            return true;
        }

        /// <summary>
        /// Cancels each queued interaction of the master that is fixer-car work on a store fixer
        /// car on the given lot, logging one line per cancelled item. Other targets and other lots
        /// are left alone.
        /// </summary>
        private static void CancelAutoCenterStoreWorkForCustomer(
            Sim master,
            Lot lot)
        {
            // Players acting as mechanics and Sims who are not the master keep their queue
            // untouched.
            if (master == null || master.InteractionQueue == null ||
                !IsAutoCenterMaster(master) ||
                IsAutoCenterPlayerMechanic(master))
                return;
            List<InteractionInstance> queue =
                AutoCenterQueueSnapshot(master);
            for (int i = 0; i < queue.Count; i++)
            {
                InteractionInstance instance = queue[i];
                GameObject target =
                    instance == null ? null :
                    instance.Target as GameObject;
                // Entries with a null instance or a target that is not a GameObject are skipped,
                // as is work on any other lot or car.
                if (target == null || target.LotCurrent != lot ||
                    !IsAutoCenterStoreFixerCar(target) ||
                    !AutoCenterInteractionIsFixerCarWork(
                        instance,
                        target))
                    continue;
                master.InteractionQueue.CancelInteraction(
                    instance,
                    false);
                Log("SERVICE BACKGROUND_STORE_WORK_RELEASED master=" +
                    master.ObjectId);
            }
        }

        public static void LogAutoCenterPersonalPaint(string value)
        {
            Log("PAINT " + value);
        }

        /// <summary>
        /// Gate for the payment interaction: role must be 1 to 5, and the actor must be a non-pet
        /// active-household Sim standing on the registered Auto Center lot. The car at the role's
        /// space must also be household-owned and not already mid-payment. CanPayPaintingForCar
        /// gives the final answer for every role, not only the paint roles.
        /// </summary>
        public static bool CanPayAutoCenterService(Sim actor, int role)
        {
            if (actor == null || actor.IsPet || !actor.IsInActiveHousehold ||
                role < 1 ||
                role > 5 ||
                !HasRegisteredAutoCenter() || AutoCenterLot() == null ||
                actor.LotCurrent != AutoCenterLot()) return false;

            // Refuel and wash each have their own space; repair and both paint roles share space
            // 3.
            CarOwnable car = GetParkedAutoCenterCustomerCar(
                role >= 3 ? 3 : role);
            if (car == null || IsAutoCenterServicePaymentPending(car)) return false;
            if (!IsActiveHouseholdCar(car)) return false;
            VehicleState state = GetOrCreateState(car);
            return CanPayPaintingForCar(car, state, role);
        }

        /// <summary>
        /// Finds the customer car for a service space. The vehicle the space itself reports wins if
        /// it is physically parked at the Auto Center. Otherwise the nearest physically parked car
        /// on the lot is taken, measured on the ground plane with squared distance under 5.
        /// </summary>
        private static CarOwnable GetParkedAutoCenterCustomerCar(int role)
        {
            ParkingSpace space = FindAutoCenterServiceParking(role);
            if (space == null || space.LotCurrent == null) return null;
            CarOwnable[] cars = PerformanceLotObjects<CarOwnable>(
                space.LotCurrent);
            // A null lot car list ends the search before the space's own parked vehicle is even
            // looked at.
            if (cars == null) return null;

            CarOwnable parked = space.GetParkedVehicle() as CarOwnable;
            if (parked != null && !parked.HasBeenDestroyed &&
                IsPhysicallyParkedAtAutoCenter(parked))
                return parked;

            CarOwnable nearest = null;
            // Squared limit 5 is about 2.24 units in X/Z, with height ignored. A car offset by
            // dx=1.5, dz=1.5 gives 4.5 and qualifies; dx=2, dz=1 gives exactly 5 and does not.
            float bestDistanceSquared = 5f;
            for (int i = 0; i < cars.Length; i++)
            {
                CarOwnable candidate = cars[i];
                if (candidate == null || candidate.HasBeenDestroyed ||
                    !IsPhysicallyParkedAtAutoCenter(candidate)) continue;
                float dx = candidate.Position.x - space.Position.x;
                float dz = candidate.Position.z - space.Position.z;
                float distanceSquared = dx * dx + dz * dz;
                if (distanceSquared < bestDistanceSquared)
                {
                    nearest = candidate;
                    bestDistanceSquared = distanceSquared;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Shows a medium-length speech balloon with the given icon over the Sim. Errors are logged
        /// by type name and swallowed, except ResetException.
        /// </summary>
        private static void ShowAutoCenterPayBalloon(
            Sim actor,
            string iconName)
        {
            try
            {
                if (actor == null || actor.ThoughtBalloonManager == null) return;
                Sims3.Gameplay.ThoughtBalloons.ThoughtBalloonManager.BalloonData data =
                    new Sims3.Gameplay.ThoughtBalloons.ThoughtBalloonManager.BalloonData(iconName);
                data.BalloonType =
                    Sims3.Gameplay.ThoughtBalloons.ThoughtBalloonTypes.kSpeechBalloon;
                data.Duration =
                    Sims3.Gameplay.ThoughtBalloons.ThoughtBalloonDuration.Medium;
                data.LowAxis =
                    Sims3.Gameplay.ThoughtBalloons.ThoughtBalloonAxis.kDislike;
                data.HighAxis =
                    Sims3.Gameplay.ThoughtBalloons.ThoughtBalloonAxis.kDislike;
                actor.ThoughtBalloonManager.ShowBalloon(data);
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log("SERVICE PAY BALLOON error=" + ex.GetType().Name +
                    " icon=" + iconName);
            }
        }

        /// <summary>
        /// Waits in real wall-clock seconds, not Sim time. It yields with Simulator.Sleep(0) on
        /// each pass so other simulation work keeps running. A zero or negative count returns at
        /// once.
        /// </summary>
        private static void WaitAutoCenterPaymentSeconds(int seconds)
        {
            DateTime finish = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < finish)
                Simulator.Sleep(0u);
        }

        /// <summary>
        /// Re-validation used between the slow steps of a payment. All of these must still hold:
        /// the actor is on the lot, the car exists, the service is still allowed, the reservation
        /// for this car carries this role, and the car is still the one found at the role's space.
        /// </summary>
        private static bool AutoCenterCheckoutCarStillParked(
            Sim actor,
            CarOwnable car,
            VehicleState state,
            int role)
        {
            if (actor == null || actor.LotCurrent != AutoCenterLot() ||
                car == null || car.HasBeenDestroyed || state == null)
                return false;
            // Role 5 may pass even when CanPayPaintingForCar refuses. This only works while no
            // paid service is set and no paint-after-repair is flagged, which is the case
            // StartPaidAutoCenterService turns into a standalone paint job.
            if (!CanPayPaintingForCar(car, state, role) &&
                (role != 5 ||
                 state.PaidServiceRole != 0 ||
                 state.AutoCenterPaidPaintAfterRepair))
                return false;
            int paidRole;
            // The reservation is written by RunAutoCenterServicePayment just before checkout
            // starts. A missing entry or a different role fails the check.
            if (!sPendingAutoCenterPayments.TryGetValue(car, out paidRole) ||
                paidRole != role)
                return false;
            return GetParkedAutoCenterCustomerCar(role >= 3 ? 3 : role) == car;
        }

        /// <summary>
        /// Records a paid service on the car's state. Once a role is set, further calls for
        /// ordinary roles do nothing. That lets RunAutoCenterServicePayment call it more than once,
        /// including from its finally block, without restarting timers.
        /// </summary>
        private static void StartPaidAutoCenterService(
            CarOwnable car,
            VehicleState state,
            int role,
            float current,
            int amount)
        {
            if (state == null) return;
            // Role 5 branch: with paint-after-repair already flagged, nothing happens. With no
            // active service, it becomes a standalone paint job: garage request 4, then a call as
            // role 4. With a repair (3) active, paint is flagged to follow it. With any other
            // active role, nothing happens.
            if (role == 5)
            {
                if (state.AutoCenterPaidPaintAfterRepair) return;
                if (state.PaidServiceRole == 0)
                {
                    state.AutoCenterGarageRequest = 4;
                    StartPaidAutoCenterService(
                        car,
                        state,
                        4,
                        current,
                        amount);
                    return;
                }
                if (state.PaidServiceRole != 3)
                    return;
                state.AutoCenterPaidPaintAfterRepair = true;
                UpdateStateIdentity(car, state, true);
                Log("PAINT PAID_AFTER_REPAIR car=" + car.ObjectId);
                return;
            }
            // An already active service blocks a new one, so only the first call for a car takes
            // effect.
            if (state.PaidServiceRole != 0) return;
            long now = SimClock.CurrentTicks;
            state.PaidServiceRole = role;
            // Repair and paint get zero start and end ticks. Refuel ends 15 Sim minutes after now
            // and wash 180. For example, refuel paid at tick T ends at T plus ConvertToTicks(15
            // minutes).
            state.PaidServiceStartTick =
                role == 3 ||
                role == 4 ? 0L : now;
            state.PaidServiceEndTick =
                role == 3 ||
                role == 4 ? 0L :
                now + SimClock.ConvertToTicks(
                    role == 1 ?
                    15f : 180f,
                    TimeUnit.Minutes);
            // The starting fuel, cleanliness or condition percent is kept with the service.
            state.PaidServiceStartPercent = current;
            UpdateStateIdentity(car, state, true);
            // Each follow-up refresh has its own try so one failure cannot stop the later ones;
            // errors are only logged.
            try { RefreshCriticalTravelRestriction(car); }
            catch (Exception ex) { Log("SERVICE PAY TRAVEL LOCK ERROR " + ex.GetType().Name); }
            try { MaintainAutoCenterCustomerTravelLock(AutoCenterLot()); }
            catch (Exception ex) { Log("SERVICE CUSTOMER TRAVEL ERROR " + ex.GetType().Name); }
            if (role == 2)
            {
                try { UpdateAutoCenterWashFountains(AutoCenterLot()); }
                catch (Exception ex) { Log("SERVICE WASH FOUNTAIN ERROR " + ex.GetType().Name); }
            }
            if (role == 3)
            {
                AutoCenterRepairLog("PAID_AWAIT_WORKER car=" +
                    car.ObjectId + " initial=" + current.ToString("0.00") +
                    " charge=" + amount);
            }
            if (role == 4)
            {
                Log("PAINT PAID_AWAIT_WORKER car=" + car.ObjectId +
                    " charge=" + amount);
                // Clearing the throttle lets the dispatch below run at once, even if an earlier
                // push attempt set a later time.
                sAutoCenterPaintPushAt = 0L;
                try
                {
                    // The master is looked up through the persisted master id. A missing
                    // description or Sim gives null, which EnsureAutoCenterPersonalPaintDuty
                    // handles without queuing anything.
                    SimDescription masterDescription = FindAutoCenterDescription(
                        sPersistedData.AutoCenterMasterId);
                    Sim paintMaster = masterDescription == null ? null : masterDescription.CreatedSim;
                    EnsureAutoCenterPersonalPaintDuty(
                        paintMaster,
                        AutoCenterLot());
                }
                catch (ResetException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log("PAINT INITIAL_DISPATCH_ERROR " + ex.ToString());
                }
            }
            Log("SERVICE PAY START role=" + role + " car=" + car.ObjectId +
                " cost=" + amount + " start=" + now +
                " finish=" + state.PaidServiceEndTick);
        }

        /// <summary>
        /// Full checkout flow. It checks eligibility, prices the service, reserves the car, routes
        /// to the founder, and re-checks the car at each delay. It then checks funds, lets the Sim
        /// pick a paint for paint roles, shows balloons, charges, starts the service and shows a
        /// receipt. The return value says whether the service is now recorded on the car.
        /// </summary>
        public static bool RunAutoCenterServicePayment(
            Sim actor,
            int role)
        {
            if (!CanPayAutoCenterService(actor, role)) return false;
            if (role < 1 ||
                role > 5)
                return false;
            CarOwnable car = GetParkedAutoCenterCustomerCar(
                role >= 3 ? 3 : role);
            if (car == null)
            {
                actor.ShowTNSIfSelectable(DriveText.L(
                    "Drive Life: сначала поставьте свой автомобиль на парковку услуги.",
                    "Drive Life: park your car in the service space first."
                ),
                    StyledNotification.NotificationStyle.kDebugAlert);
                return false;
            }
            VehicleState state = GetOrCreateState(car);
            // A car that already has a service is refused. The one exception is role 5 on a car
            // under repair (3), which adds paint after that repair. A car whose payment is already
            // in progress is refused too.
            if (state == null ||
                state.PaidServiceRole != 0 &&
                (role != 5 ||
                 state.PaidServiceRole != 3) ||
                IsAutoCenterServicePaymentPending(car))
            {
                actor.ShowTNSIfSelectable(DriveText.L(
                    "Drive Life: этот автомобиль уже обслуживается или оплачивается.",
                    "Drive Life: this car is already being serviced or paid for."
                ),
                    StyledNotification.NotificationStyle.kDebugAlert);
                return false;
            }
            // The measured value is cleanliness for a wash, fuel for refuel, and condition for
            // repair and both paint roles.
            float current = role == 2 ?
                Clamp(state.Cleanliness) : role == 1 ?
                GetFuel(car) : GetCondition(car);
            // Refuel costs ceil((100 - fuel) * 5); for example, fuel 62.3 gives ceil(188.5) = 189.
            // A wash is a flat 400. Paint uses kAutoCenterPaintPrice. Repair costs ceil((100 -
            // condition) * kAutoCenterPersonalRepairPricePerPercent).
            int amount = role == 1 ?
                (int)Math.Ceiling(
                    (100f - current) * 5f) :
                role == 2 ?
                400 :
                (role == 4 || role == 5 ?
                kAutoCenterPaintPrice :
                (int)Math.Ceiling(
                    (100f - current) *
                    kAutoCenterPersonalRepairPricePerPercent));
            // A full tank or full condition prices at zero, so the Sim is told there is nothing to
            // do and nothing is charged.
            if (amount == 0 &&
                (role == 1 ||
                 role == 3))
            {
                actor.ShowTNSIfSelectable(DriveText.L(
                    "Drive Life: " +
                    (role == 1 ?
                     "бак уже заполнен на 100%." :
                     "состояние автомобиля уже 100%."),
                    "Drive Life: " +
                    (role == 1 ?
                     "the fuel tank is already 100% full." :
                     "the car's condition is already 100%.")
                ),
                    StyledNotification.NotificationStyle.kSystemMessage);
                return false;
            }
            SimDescription founderDescription =
                FindAutoCenterFounderDescription();
            Sim founder = founderDescription == null ?
                null : founderDescription.CreatedSim;
            // Payment goes through the founder, who must be a live Sim on the Auto Center lot.
            if (founder == null || founder.HasBeenDestroyed ||
                founder.LotCurrent != AutoCenterLot())
            {
                actor.ShowTNSIfSelectable(DriveText.L(
                    "Drive Life: администратор недоступен.",
                    "Drive Life: the administrator is unavailable."
                ),
                    StyledNotification.NotificationStyle.kDebugAlert);
                return false;
            }
            // Checked again right before reserving; from here on, the finally block removes the
            // reservation on every exit path.
            if (IsAutoCenterServicePaymentPending(car)) return false;
            sPendingAutoCenterPayments[car] = role;
            bool charged = false;
            bool accepted = false;
            Log("SERVICE PAY RESERVED role=" + role +
                " car=" + car.ObjectId);
            try
            {
                // Unless the payer is the founder, the payer walks to within 1.5 to 3.5 units of
                // the founder; a failed route cancels without charging.
                if (!object.ReferenceEquals(actor, founder) &&
                    !actor.RouteToObjectRadialRange(
                        founder,
                        1.5f,
                        3.5f))
                {
                    Log("SERVICE PAY route_to_founder_failed role=" + role);
                    return false;
                }
                // Routing takes time, so the car is checked again after it.
                if (!AutoCenterCheckoutCarStillParked(
                        actor,
                        car,
                        state,
                        role))
                {
                    actor.ShowTNSIfSelectable(DriveText.L(
                        "Drive Life: оплата отменена — автомобиль не на нужной парковке.",
                        "Drive Life: payment cancelled — the car is not in the required space."
                    ),
                        StyledNotification.NotificationStyle.kDebugAlert);
                    Log("SERVICE PAY CANCELLED after_route role=" + role);
                    return false;
                }
                if (actor.Household == null ||
                    actor.Household.FamilyFunds < amount)
                {
                    actor.ShowTNSIfSelectable(DriveText.L(
                        "Drive Life: недостаточно средств. Требуется §",
                        "Drive Life: insufficient funds. Required: §"
                    ) + amount.ToString(CultureInfo.InvariantCulture) + ".",
                        StyledNotification.NotificationStyle.kDebugAlert);
                    return false;
                }
                // For both paint roles the Sim chooses a paint here. Cancelling the choice ends
                // the payment without a charge.
                if ((role == 4 || role == 5) &&
                    !ChooseAutoCenterPaintForPayment(actor, car, state))
                    return false;
                // The paint choice can take time, so the car is checked once more.
                if (!AutoCenterCheckoutCarStillParked(
                        actor,
                        car,
                        state,
                        role))
                    return false;
                ShowAutoCenterPayBalloon(
                    actor,
                    "balloon_simoleon");
                Simulator.Sleep(30u);
                ShowAutoCenterPayBalloon(
                    founder,
                    "balloon_car");
                Log("SERVICE PAY VISUAL role=" + role +
                    " customer=simoleon founder=car");
                // A real-time pause of 3 seconds lets the balloons play before the last check and
                // the charge.
                WaitAutoCenterPaymentSeconds(3);
                // Last check before the charge; the car leaving now still cancels without spending
                // money.
                if (!AutoCenterCheckoutCarStillParked(
                        actor,
                        car,
                        state,
                        role))
                {
                    actor.ShowTNSIfSelectable(DriveText.L(
                        "Drive Life: оплата отменена — автомобиль перемещён с парковки.",
                        "Drive Life: payment cancelled — the car was moved out of the space."
                    ),
                        StyledNotification.NotificationStyle
                        .kDebugAlert);
                    Log("SERVICE PAY CANCELLED before_charge role=" +
                        role);
                    return false;
                }
                Log("SERVICE PAY CHARGE_ATTEMPT role=" + role +
                    " amount=" + amount);
                // The charge label follows the role; both paint roles use the same paint label.
                if (!TryChargeAutoCenterService(
                        actor,
                        amount,
                        (role == 3 ?
                         "car_repair" :
                         (role == 2 ?
                          "car_wash" :
                          (role == 1 ?
                           "refuel" :
                           "car_paint"))),
                        false))
                {
                    actor.ShowTNSIfSelectable(DriveText.L(
                        "Drive Life: оплата не прошла.",
                        "Drive Life: payment failed."
                    ),
                        StyledNotification.NotificationStyle.kDebugAlert);
                    return false;
                }
                // From this point a charge has been made. If the service is not recorded by the
                // end, the finally block tries once more to start it.
                charged = true;
                if (role == 4 || role == 5)
                {
                    // For paint, the payer, the founder as payee and the amount are stored on the
                    // car's state.
                    state.AutoCenterPaintPayerId =
                        actor.SimDescription.SimDescriptionId;
                    state.AutoCenterPaintPayeeId =
                        founderDescription.SimDescriptionId;
                    state.AutoCenterPaintAmountPaid = amount;
                }
                // The service is started before the modal receipt, so the car's state is already
                // set while the dialog pauses the simulator.
                StartPaidAutoCenterService(
                    car,
                    state,
                    role,
                    current,
                    amount);
                // Role 5 counts as accepted if paint was flagged to follow a repair or it became a
                // standalone paint job (role 4). Other roles need their own role recorded.
                accepted = role ==
                    5 ?
                    state.AutoCenterPaidPaintAfterRepair ||
                    state.PaidServiceRole ==
                    4 :
                    state.PaidServiceRole == role;
                Log("SERVICE PAY CHARGED role=" + role +
                    " amount=" + amount);
                WaitAutoCenterPaymentSeconds(3);
                try
                {
                    SimpleMessageDialog.Show(
                        DriveText.L(
                            "Drive Life — Автомастерская",
                            "Drive Life — Auto Center"),
                        DriveText.L(
                            "Спасибо за оплату!\n\n",
                            "Thank you for your payment!\n\n") +
                        (role == 3 ?
                         DriveText.L("Ремонт", "Repairs") :
                         (role == 2 ?
                          DriveText.L("Автомойка", "Car wash") :
                          (role == 1 ?
                           DriveText.L("Заправка", "Refueling") :
                           DriveText.L("Покраска", "Painting")))) +
                        ": §" + amount.ToString(CultureInfo.InvariantCulture) +
                        ".\n" + (role == 5 ?
                        DriveText.L(
                        "Покраска начнётся сразу после ремонта и продлится 3 игровых часа.",
                        "Painting will begin after repairs and take 3 Sim hours."
                        ) :
                        (role == 3 ?
                        DriveText.L(
                            "Ремонт длится 4 игровых часа. Состояние постепенно восстановится до 100%.",
                            "Repairs take 4 Sim hours. Condition will gradually recover to 100%."
                        ) :
                        (role == 2 ?
                        DriveText.L(
                            "Мойка продлится 3 игровых часа. Чистота повысится постепенно до 100%.",
                            "The car wash takes 3 Sim hours. Cleanliness will gradually increase to 100%."
                        ) :
                        (role == 1 ?
                        DriveText.L(
                            "Автомобиль будет заправлен в течение 15 игровых минут.",
                            "The car will be refueled within 15 Sim minutes."
                        ) : DriveText.L(
                            "Покраска продлится 3 игровых часа.",
                            "Painting takes 3 Sim hours."))))),
                        ModalDialog.PauseMode.PauseSimulator);
                }
                catch (ResetException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log("SERVICE PAY DIALOG exception=" + ex.ToString());
                }
                // Second start call: it does nothing if the first one recorded the service, and
                // otherwise retries after the dialog.
                StartPaidAutoCenterService(
                    car,
                    state,
                    role,
                    current,
                    amount);
                accepted = role ==
                    5 ?
                    state.AutoCenterPaidPaintAfterRepair ||
                    state.PaidServiceRole ==
                    4 :
                    state.PaidServiceRole == role;
                return accepted;
            }
            finally
            {
                // If money was taken but no service was recorded, and the state still allows it
                // (no active role, or role 5 over a repair), one more start is attempted. Its
                // errors are logged, not thrown.
                if (charged && !accepted &&
                    (state.PaidServiceRole == 0 ||
                     role == 5 &&
                     state.PaidServiceRole ==
                     3))
                {
                    try
                    {
                        StartPaidAutoCenterService(
                            car,
                            state,
                            role,
                            current,
                            amount);
                        Log("SERVICE PAY RECOVERED_AFTER_CHARGE role=" +
                            role);
                    }
                    catch (Exception ex)
                    {
                        Log("SERVICE PAY RECOVERY_ERROR role=" + role +
                            " error=" + ex.ToString());
                    }
                }
                // The reservation is always released, whether the payment was accepted, cancelled
                // or failed.
                sPendingAutoCenterPayments.Remove(car);
                Log("SERVICE PAY RELEASED role=" + role +
                    " car=" + car.ObjectId + " charged=" + charged);
            }
        }
    }
}
