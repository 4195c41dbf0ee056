/*
 * Sends a player-chosen active-household car to a parking space at the registered auto center,
 * then confirms the car actually ends up parked there. Run picks either a free visitor space or
 * the space assigned to a role. It claims that space twice: in two static tables shared by every
 * instance and alarm watcher, and in the game's own ParkingSpace reservation. It then queues the
 * game's VisitCommunityLot to do the driving and hands the claim to ServiceNativeVisitArrival.
 * That watcher polls on half-minute alarms and keeps the claim's last-seen time fresh. Once the
 * visit has ended, it parks the car with native ParkInSpace and passes it to
 * ServiceParkingArrival, which needs five good checks before it registers the customer arrival.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.SimIFace.RouteDestinations;
using Sims3.UI;

namespace VelvaLia.DriveLife {
    // This build reserves the native ParkingSpace before starting its route.
    public abstract class DriveLifeAutoCenterBase : Interaction<Sim, CarOwnable> {
        /// <summary>
        /// Reservations for role-assigned spaces, keyed by the role number, so each role has at
        /// most one registered claim at a time. The table is shared by every interaction instance
        /// and by the alarm-driven watchers, and ResetServiceParkingReservations empties it.
        /// </summary>
        private static readonly Dictionary<int, ServiceParkingReservation> sServiceParkingReservations =
            new Dictionary<int, ServiceParkingReservation>();
        /// <summary>
        /// Reservations for unassigned visitor spaces (role 0), keyed by the ParkingSpace's
        /// ObjectId value. Several visitor trips can therefore run at once, as long as each one
        /// targets a different space.
        /// </summary>
        private static readonly Dictionary<ulong, ServiceParkingReservation> sVisitorParkingReservations =
            new Dictionary<ulong, ServiceParkingReservation>();
        /// <summary>
        /// Reflective handle on ParkingSpace's reservation field. Reserve writes the car into this
        /// field directly, then reads ReservedVehicle back to confirm the write. If the lookup
        /// yields null, Reserve refuses every trip with an access message.
        /// </summary>
        private static readonly FieldInfo sNativeReservedVehicleField = DriveLifeController.CachedField(
            typeof(ParkingSpace), "mReservedVehicle",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// One trip's claim on a space. Role 0 marks a visitor claim keyed by VisitorParkingId; any
        /// other role is keyed by Role. Visit holds the queued native visit, if any. Each watcher
        /// check refreshes LastObservedAt, which lets ServiceReservationStillNeeded tell a watched
        /// claim from an abandoned one.
        /// </summary>
        private sealed class ServiceParkingReservation {
            internal int Role;
            internal Sim Actor;
            internal CarOwnable Car;
            internal ParkingSpace Parking;
            internal ulong VisitorParkingId;
            internal InteractionInstance Visit;
            internal long LastObservedAt;
        }

        /// <summary>
        /// Tells whether this exact object is still the registered entry for its key. A newer claim
        /// can replace an older one under the same role or space, so watchers and Release compare
        /// by reference before touching shared state. A null argument yields false.
        /// </summary>
        private static bool OwnsServiceReservation(ServiceParkingReservation reservation) {
            if (reservation == null) { return false; }
            ServiceParkingReservation owner;
            bool found = reservation.Role == 0
                ? sVisitorParkingReservations.TryGetValue(reservation.VisitorParkingId, out owner)
                : sServiceParkingReservations.TryGetValue(reservation.Role, out owner);
            return found && object.ReferenceEquals(owner, reservation);
        }

        /// <summary>
        /// Finds the space a watcher should judge arrival against. A role claim looks up the role's
        /// currently assigned space again, so a reassigned role is followed. A visitor claim keeps
        /// its original space only while that space still counts as auto-center visitor parking;
        /// otherwise it returns null, which both watchers treat as a failure.
        /// </summary>
        private static ParkingSpace ResolveReservationParking(ServiceParkingReservation reservation) {
            if (reservation == null) { return null; }
            if (reservation.Role != 0) {
                return DriveLifeController.FindAutoCenterServiceParking(reservation.Role);
            }
            if (!DriveLifeController.IsAutoCenterVisitorParking(reservation.Parking)) { return null; }
            return reservation.Parking;
        }

        /// <summary>
        /// Answers whether a space must be left alone for this car. A null or destroyed space
        /// counts as reserved. So does any tracked claim that is still needed, whether a visitor
        /// claim (looked up by ObjectId) or a role claim. Only after those checks is the game's own
        /// reservation consulted.
        /// </summary>
        internal static bool IsParkingReservedForAnotherTrip(ParkingSpace parking, CarOwnable car) {
            if (parking == null || parking.HasBeenDestroyed) { return true; }
            ServiceParkingReservation visitorOwner;
            if (sVisitorParkingReservations.TryGetValue(parking.ObjectId.Value, out visitorOwner)
                && ServiceReservationStillNeeded(visitorOwner)) {
                return true;
            }
            // Role claims are keyed by role, not by space, so they are scanned for the same
            // ParkingSpace object by reference.
            foreach (ServiceParkingReservation serviceOwner in sServiceParkingReservations.Values) {
                if (object.ReferenceEquals(serviceOwner.Parking, parking)
                    && ServiceReservationStillNeeded(serviceOwner)) {
                    return true;
                }
            }
            // If the native reservation is empty or held by this same car, the space is free. A
            // native claim held by something that is not a CarOwnable is always respected. A claim
            // held by another car counts only while NativeReservationHasLiveTrip finds that car in
            // use.
            IUsesParkingSpace nativeReservation = parking.ReservedVehicle;
            if (nativeReservation == null || object.ReferenceEquals(nativeReservation, car)) { return false; }
            CarOwnable nativeVehicle = nativeReservation as CarOwnable;
            return nativeVehicle == null || NativeReservationHasLiveTrip(nativeVehicle, parking);
        }

        /// <summary>
        /// Looks for the exact visit instance in the actor's queue snapshot. A null actor or null
        /// visit yields false, which lets a watcher with no queued visit go straight to its parking
        /// logic.
        /// </summary>
        private static bool ServiceVisitQueued(Sim actor, InteractionInstance visit) {
            if (actor == null || visit == null) { return false; }
            var queue = DriveLifeController.AutoCenterQueueSnapshot(actor);
            for (int i = 0; i < queue.Count; i++) {
                if (object.ReferenceEquals(queue[i], visit)) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Decides whether a claim still blocks other trips. A missing or destroyed actor, car or
        /// space frees the claim. A visit still in the queue, or any driver in the car, keeps it.
        /// Otherwise the actor must be on the space's lot and the last watcher check must be no
        /// more than two sim minutes old.
        /// </summary>
        private static bool ServiceReservationStillNeeded(ServiceParkingReservation reservation) {
            if (reservation == null || reservation.Actor == null
                || reservation.Actor.HasBeenDestroyed || reservation.Car == null
                || reservation.Car.HasBeenDestroyed || reservation.Parking == null
                || reservation.Parking.HasBeenDestroyed) {
                return false;
            }
            if (ServiceVisitQueued(reservation.Actor, reservation.Visit) || reservation.Car.Driver != null) {
                return true;
            }
            // A current tick earlier than LastObservedAt counts as stale. Watchers refresh the
            // time every half minute, so a watched claim stays inside the window. Example: a claim
            // last seen 3 sim minutes ago, with nobody driving and the visit gone, is treated as
            // stale and can be replaced.
            return object.ReferenceEquals(reservation.Actor.LotCurrent, reservation.Parking.LotCurrent)
                && SimClock.CurrentTicks >= reservation.LastObservedAt
                && SimClock.CurrentTicks - reservation.LastObservedAt
                    <= SimClock.ConvertToTicks(2f, TimeUnit.Minutes);
        }

        /// <summary>
        /// Treats another car's native reservation as live when that car is being driven, is
        /// pending use, or is already parked in this space. Otherwise it scans every sim for one
        /// whose reserved vehicle is this car and that has a VisitCommunityLot queued to the
        /// space's lot. A null world list counts as no live trip.
        /// </summary>
        private static bool NativeReservationHasLiveTrip(CarOwnable car, ParkingSpace parking) {
            if (car == null || car.HasBeenDestroyed) { return false; }
            if (car.Driver != null || car.PendingUse
                || object.ReferenceEquals(parking.GetParkedVehicle(), car)) {
                return true;
            }
            Sim[] sims = DriveLifeController.PerformanceWorldObjects<Sim>();
            if (sims == null) { return false; }
            for (int i = 0; i < sims.Length; i++) {
                Sim sim = sims[i];
                if (sim == null || sim.HasBeenDestroyed
                    || !object.ReferenceEquals(sim.GetReservedVehicle(), car)) {
                    continue;
                }
                var queue = DriveLifeController.AutoCenterQueueSnapshot(sim);
                for (int j = 0; j < queue.Count; j++) {
                    if (queue[j] is VisitCommunityLot
                        && object.ReferenceEquals(queue[j].Target, parking.LotCurrent)) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Drops every claim. The values are copied into a list first because Release removes
        /// entries from these same dictionaries, which would break enumeration. The Clear calls
        /// then remove any entry Release skipped because it no longer owned its key.
        /// </summary>
        public static void ResetServiceParkingReservations() {
            List<ServiceParkingReservation> releases = new List<ServiceParkingReservation>(sServiceParkingReservations.Values);
            releases.AddRange(sVisitorParkingReservations.Values);
            for (int i = 0; i < releases.Count; i++) { Release(releases[i]); }
            sServiceParkingReservations.Clear();
            sVisitorParkingReservations.Clear();
        }

        /// <summary>
        /// Claims a space for one trip, in both the tracking table and the native ParkingSpace. On
        /// refusal it returns false, with a localized reason in failure. On success the claim is
        /// registered and belongs to the caller, who must either hand it to a watcher or call
        /// Release. failure starts as a generic message and is overwritten by specific refusals.
        /// </summary>
        private static bool Reserve(int role, Sim actor, CarOwnable car, ParkingSpace parking,
                out ServiceParkingReservation reservation, out string failure) {
            reservation = null;
            failure = DriveText.L("не удалось зарезервировать парковку услуги.", "could not reserve the service parking space.");
            if (actor == null || car == null || parking == null || parking.LotCurrent == null) { return false; }
            // Visitor claims have extra rules. The space must still qualify as visitor parking and
            // be unoccupied for this car. The same car also may not hold another still-needed
            // claim in either table, so one car cannot be sent to two spaces at once.
            if (role == 0) {
                if (!DriveLifeController.IsAutoCenterVisitorParking(parking)
                    || DriveLifeController.IsAutoCenterServiceParkingOccupied(parking, car)) {
                    failure = DriveText.L("в автоцентре нет свободной парковки без назначения.", "there is no free unassigned parking space at the auto center.");
                    return false;
                }
                List<ServiceParkingReservation> others = new List<ServiceParkingReservation>(sServiceParkingReservations.Values);
                others.AddRange(sVisitorParkingReservations.Values);
                for (int i = 0; i < others.Count; i++) {
                    if (object.ReferenceEquals(others[i].Car, car) && ServiceReservationStillNeeded(others[i])) {
                        failure = DriveText.L("поездка этого автомобиля к месту уже выполняется.", "this car is already traveling to the destination.");
                        return false;
                    }
                }
            }
            // Looks up the entry under this claim's key. If that entry is still needed and is for
            // the very same space, the trip is refused; the message depends on whether the entry
            // is this car's or another car's. An entry for a different space, or a stale one, is
            // released and replaced.
            ServiceParkingReservation existing;
            bool haveExisting = role == 0
                ? sVisitorParkingReservations.TryGetValue(parking.ObjectId.Value, out existing)
                : sServiceParkingReservations.TryGetValue(role, out existing);
            if (haveExisting) {
                if (object.ReferenceEquals(existing.Parking, parking) && ServiceReservationStillNeeded(existing)) {
                    failure = object.ReferenceEquals(existing.Car, car)
                        ? DriveText.L("поездка этого автомобиля к месту уже выполняется.", "this car is already traveling to the destination.")
                        : DriveText.L("к этому месту уже направляется другая машина.", "another car is already heading to this space.");
                    return false;
                }
                // The old claim is released before the native field is written. Otherwise its
                // UnReserveSpot, which checks for the same car, could clear the new claim.
                Release(existing);
                DriveLifeController.RideLog("SERVICE STALE RESERVATION RELEASED role=" + role);
            }
            // No native state has been touched yet, so refusing here leaves nothing to undo.
            if (sNativeReservedVehicleField == null) {
                failure = DriveText.L("не удалось получить доступ к бронированию штатной парковки.", "could not access the standard parking reservation.");
                return false;
            }
            IUsesParkingSpace nativeCar = car;
            if (nativeCar == null) {
                failure = DriveText.L("этот транспорт не поддерживает выбранную парковку.", "this vehicle does not support the selected parking space.");
                return false;
            }
            try {
                // Never overwrite a base-game or another configured mod's essential
                // lot-exit reservation.
                IUsesParkingSpace existingNative = parking.ReservedVehicle;
                if (existingNative != null && !object.ReferenceEquals(existingNative, nativeCar)) {
                    CarOwnable otherCar = existingNative as CarOwnable;
                    if (otherCar == null || NativeReservationHasLiveTrip(otherCar, parking)) {
                        failure = DriveText.L("парковка зарезервирована для другого автомобиля.", "the space is reserved for another car.");
                        return false;
                    }
                    // A cancelled player visit may leave the shared native
                    // space reserved after its Drive Life service row is gone.
                    // Release only an orphaned CarOwnable reservation; unknown
                    // non-car reservations remain untouchable.
                    parking.UnReserveSpot(existingNative);
                    DriveLifeController.RideLog("SERVICE ORPHAN NATIVE RESERVATION RELEASED role=" + role);
                }
                // Writes the car straight into the ParkingSpace's reservation field via
                // reflection, then reads ReservedVehicle back. If the readback differs, the claim
                // fails with the generic message and nothing is registered.
                sNativeReservedVehicleField.SetValue(parking, nativeCar);
                if (!object.ReferenceEquals(parking.ReservedVehicle, nativeCar)) { return false; }
                // The new entry records the current tick as LastObservedAt, so it counts as
                // observed from the start. VisitorParkingId is stored only for role 0. Any earlier
                // entry under the same key was released above.
                reservation = new ServiceParkingReservation {
                    Role = role,
                    Actor = actor,
                    Car = car,
                    Parking = parking,
                    VisitorParkingId = role == 0 ? parking.ObjectId.Value : 0UL,
                    LastObservedAt = SimClock.CurrentTicks
                };
                if (role == 0) { sVisitorParkingReservations[reservation.VisitorParkingId] = reservation; }
                else { sServiceParkingReservations[role] = reservation; }
                // Native ParkingSpace can keep an older reservation for the same car
                // on another bay of this lot.
                ParkingSpace[] siblings = DriveLifeController.PerformanceLotObjects<ParkingSpace>(parking.LotCurrent);
                // Among the bays the lot query returns, any other bay still natively reserved for
                // this car has that claim removed. After this step, the chosen bay is the only one
                // of them reserved for the car.
                if (siblings != null) {
                    for (int i = 0; i < siblings.Length; i++) {
                        if (siblings[i] != null && !object.ReferenceEquals(siblings[i], parking)
                            && object.ReferenceEquals(siblings[i].ReservedVehicle, nativeCar)) {
                            siblings[i].UnReserveSpot(nativeCar);
                        }
                    }
                }
                DriveLifeController.RideLog("SERVICE NATIVE BAY RESERVED role=" + role + " car=" + car.ObjectId + " parking=" + parking.ObjectId);
                return true;
            } catch (ResetException) {
                Release(reservation);
                throw;
            } catch (Exception e) {
                // Any other exception is logged and reported through failure. As with a reset,
                // Release only acts once the claim has been registered.
                Release(reservation);
                failure = DriveText.L("не удалось забронировать парковку услуги; подробности записаны в журнал.", "could not reserve the service space; details have been written to the log.");
                DriveLifeController.RideLog("SERVICE NATIVE BAY RESERVE_ERROR " + e);
                return false;
            }
        }

        /// <summary>
        /// Undoes a claim only if this object still owns its key, so a late watcher cannot release
        /// a newer claim. The native reservation is removed only while it still names this car.
        /// Exceptions from that step are swallowed, and the table entry is removed afterwards
        /// either way.
        /// </summary>
        private static void Release(ServiceParkingReservation reservation) {
            if (!OwnsServiceReservation(reservation)) { return; }
            try {
                ParkingSpace parking = reservation.Parking;
                // A retry may hand the same exact space to a different car.
                // Never let an older timer release the current owner's claim.
                if (parking != null && !parking.HasBeenDestroyed
                    && object.ReferenceEquals(parking.ReservedVehicle, reservation.Car)) {
                    parking.UnReserveSpot(reservation.Car);
                }
            } catch {
                // Cleanup must not mask the original service-arrival failure.
            }
            // The entry is removed under the claim's own key: VisitorParkingId for role 0, Role
            // otherwise.
            if (reservation.Role == 0) {
                sVisitorParkingReservations.Remove(reservation.VisitorParkingId);
            } else {
                sServiceParkingReservations.Remove(reservation.Role);
            }
        }

        /// <summary>
        /// Shows a notification prefixed with the mod name. A success uses the system-message
        /// style; a failure uses the debug-alert style.
        /// </summary>
        private static void ParkingMessage(string message, bool success) {
            StyledNotification.Show(new StyledNotification.Format(
                "Drive Life: " + message,
                success ? StyledNotification.NotificationStyle.kSystemMessage
                        : StyledNotification.NotificationStyle.kDebugAlert));
        }

        /// <summary>
        /// Confirms the car physically sits in the space. It must exist, be on the space's lot,
        /// have no driver, and not be flagged as inventoried. An exception while reading the flag
        /// counts as not parked. The remaining test uses horizontal distance only and ignores
        /// height.
        /// </summary>
        private static bool VerifyPhysicalParking(CarOwnable car, ParkingSpace parking) {
            if (car == null || parking == null || car.HasBeenDestroyed
                || car.LotCurrent != parking.LotCurrent || car.Driver != null) { return false; }
            // Short delayed Remove(Car) can still be queued when the GetOut
            // animation finishes. Verify persistent inventory status too.
            try {
                if (DriveLifeController.TryGetInventoryFlag(car, out bool inInventory) && inInventory) {
                    return false;
                }
            } catch {
                return false;
            }
            Vector3 c = car.Position;
            Vector3 p = parking.Position;
            float dx = c.x - p.x;
            float dz = c.z - p.z;
            // A squared XZ distance of at most 5 means within about 2.24 units of the space's
            // origin. For example, an offset of 2 by 1 gives 4 + 1 = 5 and passes, while 2 by 1.2
            // gives 5.44 and fails.
            return (dx * dx + dz * dz) <= 5f;
        }

        private static Route PlanServiceRoadRoute(Sim actor, ParkingSpace parking, int role) {
            if (actor != null && parking != null && parking.LotCurrent != null) {
                Route lotRoute = actor.CreateRoute();
                if (lotRoute != null) {
                    LotDestination lotDest = new LotDestination();
                    lotDest.mLotId = parking.LotCurrent.LotId;
                    lotRoute.AddDestination(lotDest);
                    RoutePlanResult lotResult = lotRoute.Plan();
                    DriveLifeController.RideLog("SERVICE TRIP LOT FIRST role=" + role + " success=" + lotResult.Succeeded() + " " + DriveLifeRideAround.DescribePaths(lotRoute));
                    if (lotResult.Succeeded()) { return lotRoute; }
                }
            }
            DriveLifeController.RideLog("SERVICE TRIP LOT FIRST fallback=radial");
            float[] radii = new float[] { 12f, 25f, 40f, 60f };
            for (int i = 0; i < radii.Length; i++) {
                Route route = actor.CreateRoute();
                if (route == null) { return null; }
                RadialRangeDestination rr = new RadialRangeDestination();
                rr.mCenterPoint = parking.Position;
                rr.mfMinRadius = 0f;
                rr.mfMaxRadius = radii[i];
                route.AddDestination(rr);
                RoutePlanResult result = route.Plan();
                DriveLifeController.RideLog("SERVICE TRIP road PLAN role=" + role + " radius=" + radii[i].ToString("0") + " success=" + result.Succeeded()
                    + " " + DriveLifeRideAround.DescribePaths(route));
                if (result.Succeeded()) { return route; }
            }
            Route fallback = actor.CreateRoute();
            if (fallback == null) { return null; }
            LotDestination lot = new LotDestination();
            lot.mLotId = parking.LotCurrent.LotId;
            fallback.AddDestination(lot);
            RoutePlanResult fallbackResult = fallback.Plan();
            DriveLifeController.RideLog("SERVICE TRIP lot fallback PLAN role=" + role + " success=" + fallbackResult.Succeeded()
                + " " + DriveLifeRideAround.DescribePaths(fallback));
            return fallbackResult.Succeeded() ? fallback : null;
        }

        /// <summary>
        /// Returns the runtime type name of the actor's Posture, read by reflection. When that is
        /// not possible it returns a marker instead: missing, unknown (no such property), none
        /// (null posture), or error_ plus the exception type. Callers match on these strings.
        /// </summary>
        private static string ServiceActorPosture(Sim actor) {
            if (actor == null) { return "missing"; }
            try {
                PropertyInfo property = DriveLifeController.CachedProperty(actor.GetType(), "Posture",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property == null) { return "unknown"; }
                object posture = property.GetValue(actor, null);
                return posture == null ? "none" : posture.GetType().Name;
            } catch (Exception e) {
                return "error_" + e.GetType().Name;
            }
        }

        /// <summary>
        /// Reads the actor's Parent by reflection and compares it by reference with the car. Any
        /// failure to read counts as not parented.
        /// </summary>
        private static bool ServiceActorParentedToCar(Sim actor, CarOwnable car) {
            if (actor == null || car == null) { return false; }
            try {
                PropertyInfo property = DriveLifeController.CachedProperty(actor.GetType(), "Parent",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                return property != null && object.ReferenceEquals(property.GetValue(actor, null), car);
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Reports the actor as out of the car only when the posture can be read and its type name
        /// contains none of Vehicle, Car or Driver, in any letter case. The actor must also not be
        /// parented to the car, and the car's driver must not be the actor. An unknown or error
        /// posture yields false, so uncertainty counts as still seated.
        /// </summary>
        private static bool ServiceActorOut(Sim actor, CarOwnable car) {
            if (actor == null || car == null) { return false; }
            string posture = ServiceActorPosture(actor);
            if (posture == "unknown" || posture.StartsWith("error_", StringComparison.Ordinal)) {
                return false;
            }
            bool stillSeated = posture.IndexOf("Vehicle", StringComparison.OrdinalIgnoreCase) >= 0
                || posture.IndexOf("Car", StringComparison.OrdinalIgnoreCase) >= 0
                || posture.IndexOf("Driver", StringComparison.OrdinalIgnoreCase) >= 0;
            return !stillSeated && !ServiceActorParentedToCar(actor, car) && !object.ReferenceEquals(car.Driver, actor);
        }

        /// <summary>
        /// Builds a one-line key=value snapshot of the actor and car for reset logs. The
        /// route-action lookups have their own handlers, and the outer handler appends
        /// snapshotError. A failure part way through therefore still returns whatever was gathered.
        /// </summary>
        private static string ServiceDiagnosticState(Sim actor, CarOwnable car) {
            StringBuilder b = new StringBuilder();
            try {
                b.Append(" actorId=").Append(actor == null ? "none" : actor.ObjectId.ToString());
                b.Append(" carId=").Append(car == null ? "none" : car.ObjectId.ToString());
                if (actor != null) {
                    b.Append(" actorDestroyed=").Append(actor.HasBeenDestroyed);
                    b.Append(" posture=").Append(ServiceActorPosture(actor));
                    b.Append(" actorPos=").Append(actor.Position.ToString());
                    b.Append(" actorLot=").Append(actor.LotCurrent == null ? "none" : actor.LotCurrent.LotId.ToString());
                    b.Append(" parentToCar=").Append(ServiceActorParentedToCar(actor, car));
                    InteractionInstance current = actor.CurrentInteraction;
                    b.Append(" current=").Append(current == null ? "none" : current.GetType().FullName);
                    try {
                        object action = actor.RoutingComponent == null ? null : actor.RoutingComponent.GetCurrentRouteAction();
                        b.Append(" actorRouteAction=").Append(action == null ? "none" : action.GetType().Name);
                    } catch (Exception e) { b.Append(" actorRouteActionError=").Append(e.GetType().Name); }
                }
                if (car != null) {
                    b.Append(" carDestroyed=").Append(car.HasBeenDestroyed);
                    b.Append(" carPos=").Append(car.Position.ToString());
                    b.Append(" carLot=").Append(car.LotCurrent == null ? "none" : car.LotCurrent.LotId.ToString());
                    b.Append(" driverIsActor=").Append(object.ReferenceEquals(car.Driver, actor));
                    b.Append(" driverNull=").Append(car.Driver == null);
                    bool inventory = false;
                    bool inventoryKnown = DriveLifeController.TryGetInventoryFlag(car, out inventory);
                    b.Append(" inventoryKnown=").Append(inventoryKnown);
                    b.Append(" inventory=").Append(inventory);
                    try {
                        object action = car.RoutingComponent == null ? null : car.RoutingComponent.GetCurrentRouteAction();
                        b.Append(" carRouteAction=").Append(action == null ? "none" : action.GetType().Name);
                    } catch (Exception e) { b.Append(" carRouteActionError=").Append(e.GetType().Name); }
                }
            } catch (Exception e) {
                b.Append(" snapshotError=").Append(e.GetType().Name).Append(":").Append(e.Message);
            }
            return b.ToString();
        }

        /// <summary>
        /// Player entry point. It validates the request, finds and reserves the space, queues the
        /// native visit when needed, and starts ServiceNativeVisitArrival. The claim is handed over
        /// only once that watcher has started; until then the finally block releases it on every
        /// return or exception.
        /// </summary>
        public override bool Run() {
            Sim actor = Actor;
            CarOwnable selectedCarOwnable = Target;
            Car car = selectedCarOwnable;
            if (actor == null || selectedCarOwnable == null || car == null) { return false; }
            // Refuses before any search when no auto center is registered.
            if (!DriveLifeController.HasRegisteredAutoCenter()) {
                ParkingMessage(DriveText.L("сначала учреди автоцентр.", "found an auto center first."), false);
                return false;
            }
            // Role 0 asks for a free visitor space suited to this car; any other role asks for the
            // space assigned to that role. A null result is reported with a message matching the
            // case.
            ParkingSpace parking = ServiceParkingRole == 0
                ? DriveLifeController.FindAutoCenterVisitorParking(selectedCarOwnable)
                : DriveLifeController.FindAutoCenterServiceParking(ServiceParkingRole);
            if (parking == null) {
                ParkingMessage(ServiceParkingRole == 0
                        ? DriveText.L("в автоцентре нет свободной парковки без назначения.", "there is no free unassigned parking space at the auto center.")
                        : DriveText.L("назначь парковку для «", "assign a parking space for «") + ServiceName + "».", false);
                return false;
            }
            // Occupancy is checked with this car passed in, so the car's own presence does not
            // block it. Reserve repeats this test for visitor spaces.
            if (DriveLifeController.IsAutoCenterServiceParkingOccupied(parking, selectedCarOwnable)) {
                ParkingMessage(DriveText.L("место «", "the space «") + ServiceName + DriveText.L("» занято.", "» is occupied."), false);
                return false;
            }
            // A car that CanStartNormalTrip rejects is refused before anything is reserved, so
            // there is no claim to undo.
            if (!DriveLifeController.CanStartNormalTrip(selectedCarOwnable)) {
                ParkingMessage(DriveText.L("недостаточно топлива или машина требует ремонта для поездки.", "not enough fuel or the car needs repairs before traveling."), false);
                return false;
            }
            ServiceParkingReservation reservation;
            string failureReason;
            // A registered claim exists after this call. Reserve's failure text is both logged and
            // shown to the player.
            if (!Reserve(ServiceParkingRole, actor, selectedCarOwnable, parking,
                    out reservation, out failureReason)) {
                DriveLifeController.RideLog("SERVICE RESERVE REFUSED role=" + ServiceParkingRole
                    + " car=" + selectedCarOwnable.ObjectId + " reason=" + failureReason);
                ParkingMessage(failureReason, false);
                return false;
            }
            // reservationTransferred becomes true only after the arrival watcher has started, and
            // it decides whether finally releases the claim. phase names the last step reached,
            // for the reset log.
            bool reservationTransferred = false;
            ServiceParkingArrival watchdog = null;
            string phase = "starting";
            try {
                // The interaction can be cancelled by the player, and so can the visit queued
                // below. The watcher fails the trip when the visit disappears while the actor is
                // out of the car and away from the lot.
                CancellableByPlayer = true;
                Lot destLot = parking.LotCurrent;
                if (destLot == null) { return false; }
                DriveLifeController.RideLog("SERVICE TRIP START role=" + ServiceParkingRole
                    + " lot=" + destLot.LotId + " car=" + selectedCarOwnable.ObjectId);
                // Confirms the chosen space is among the bays the lot query returns for the
                // destination lot. If it is not, the trip is refused with a message and no visit
                // is queued. Errors other than a reset also end the trip here, and finally
                // releases the claim.
                try {
                    ParkingSpace[] lotParking = DriveLifeController.PerformanceLotObjects<ParkingSpace>(destLot);
                    int parkingObjects = lotParking == null ? 0 : lotParking.Length;
                    bool targetOnFetchedLot = false;
                    if (lotParking != null) {
                        for (int pi = 0; pi < lotParking.Length; pi++) {
                            if (object.ReferenceEquals(lotParking[pi], parking)) { targetOnFetchedLot = true; break; }
                        }
                    }
                    DriveLifeController.RideLog("SERVICE LOT PREPARED role=" + ServiceParkingRole
                        + " bays=" + parkingObjects + " targetPresent=" + targetOnFetchedLot);
                    if (!targetOnFetchedLot) {
                        ParkingMessage(DriveText.L("отмеченная парковка пока недоступна на участке.", "the assigned parking space is not yet available on the lot."), false);
                        return false;
                    }
                } catch (ResetException) { throw; }
                catch (Exception e) { DriveLifeController.RideLog("SERVICE LOT PREPARE ERROR " + e.GetType().Name + ": " + e.Message); return false; }
                // Native Visit is used whenever the actor is not yet on the
                // service lot or is still in the car.
                VisitCommunityLot nativeVisit = null;
                // If the actor is already on the service lot and out of the car, no visit is
                // created. ServiceVisitQueued reports false for a null visit, so the watcher then
                // goes straight to parking.
                if (!object.ReferenceEquals(actor.LotCurrent, destLot) || !ServiceActorOut(actor, selectedCarOwnable)) {
                    phase = "queue_native_visit";
                    // The visit targets the destination lot with RequiredNPCBehavior priority. The
                    // two boolean arguments are passed as they stand.
                    nativeVisit = VisitCommunityLot.Singleton.CreateInstance(
                        destLot, actor, new InteractionPriority(InteractionPriorityLevel.RequiredNPCBehavior), false, true) as VisitCommunityLot;
                    if (nativeVisit == null || actor.InteractionQueue == null) {
                        DriveLifeController.RideLog("SERVICE NATIVE VISIT unavailable role=" + ServiceParkingRole);
                        return false;
                    }
                    nativeVisit.CancellableByPlayer = true;
                    // The visit is stored on the claim before queueing, so
                    // ServiceReservationStillNeeded keeps the claim while the visit waits in the
                    // queue.
                    reservation.Visit = nativeVisit;
                    // A reserved vehicle together with a queued VisitCommunityLot is the pairing
                    // NativeReservationHasLiveTrip looks for. If AddNext fails, the reserved
                    // vehicle is cleared again.
                    actor.SetReservedVehicle(car);
                    if (!actor.InteractionQueue.AddNext(nativeVisit)) {
                        DriveLifeController.RideLog("SERVICE NATIVE VISIT queue failed role=" + ServiceParkingRole);
                        actor.SetReservedVehicle(null);
                        return false;
                    }
                }
                phase = "native_visit_queued";
                // The watcher receives the visit, which may be null, and the claim. If the watcher
                // cannot start, a queued visit is cancelled and the reserved vehicle cleared;
                // finally then releases the claim.
                ServiceNativeVisitArrival nativeArrival = new ServiceNativeVisitArrival(actor, selectedCarOwnable, destLot, ServiceParkingRole, ServiceName, nativeVisit, reservation);
                if (!nativeArrival.Start()) {
                    if (nativeVisit != null && actor.InteractionQueue != null) {
                        actor.InteractionQueue.CancelInteraction(nativeVisit, false);
                        actor.SetReservedVehicle(null);
                    }
                    return false;
                }
                // The claim now belongs to the watcher, and finally will not release it.
                reservationTransferred = true;
                // Role 3 also records a garage request for the car: 4 when ServiceName equals the
                // painting label that DriveText.L returns, otherwise 3.
                if (ServiceParkingRole == 3) {
                    DriveLifeController.SetAutoCenterGarageRequest(selectedCarOwnable,
                        ServiceName == DriveText.L("Покраска", "Painting") ? 4 : 3);
                }
                DriveLifeController.RideLog("SERVICE NATIVE VISIT QUEUED role=" + ServiceParkingRole + " car=" + selectedCarOwnable.ObjectId + " destLot=" + destLot.LotId + " actor=" + actor.ObjectId);
                return true;
            } catch (ResetException e) {
                try {
                    DriveLifeController.RideLog("SERVICE TRIP route RESET role=" + ServiceParkingRole
                        + " phase=" + phase + ServiceDiagnosticState(actor, selectedCarOwnable));
                    DriveLifeController.ServiceResetLog("SERVICE TRIP RESET STACK role=" + ServiceParkingRole
                        + " phase=" + phase + " exception=" + e, true);
                    new ServiceResetDiagnosticProbe(actor, selectedCarOwnable, ServiceParkingRole).Start();
                } catch (Exception logError) {
                    try { DriveLifeController.RideLog("SERVICE TRIP RESET LOG ERROR " + logError.GetType().Name + ": " + logError.Message); } catch { }
                }
                if (watchdog != null) {
                    if (reservationTransferred) { watchdog.RouteEnded(false); }
                }
                throw;
            } catch (Exception e) {
                DriveLifeController.RideLog("SERVICE TRIP error " + e.GetType().Name + ": " + e.Message);
                if (watchdog != null) { watchdog.Cancel("interaction_exception"); }
                return false;
            } finally {
                if (!reservationTransferred) {
                    // Native ParkingSpace may retain its own reservation until
                    // explicitly changed. Release only after every pre-queue
                    // failure/return. A successfully queued native Visit keeps
                    // the reservation until accepted arrival or service cleanup.
                    Release(reservation);
                }
            }
        }

        /// <summary>
        /// Alarm-driven watcher that confirms a car stays parked on its claimed space. Each Check
        /// refreshes the claim's LastObservedAt, and the watcher stops quietly once the claim is no
        /// longer owned. In stability mode it needs five good checks in a row, a minute apart,
        /// before Complete reports success. Its other branch follows a moving car toward the bay,
        /// asks the driver out, and retries native parking, giving up after fixed check counts.
        /// </summary>
        private sealed class ServiceParkingArrival {
            private readonly Sim mActor;
            private readonly CarOwnable mCar;
            private readonly int mRole;
            private readonly string mService;
            /// <summary>
            /// The route the actor is driving, when one is supplied. TryFinishLivingRoadRoute
            /// replaces its tail.
            /// </summary>
            private readonly Route mLivingRoute;
            private readonly ServiceParkingReservation mReservation;
            /// <summary>
            /// A parked car does not count until mRouteDone is set; RouteEnded and
            /// StartStabilityOnly set it.
            /// </summary>
            private bool mRouteDone;
            private bool mExitRequested;
            private bool mEnded;
            /// <summary>
            /// mChecks counts every Check. mNearChecks counts only checks made while close.
            /// mStillChecks counts consecutive checks in which the car moved no more than 0.5
            /// units.
            /// </summary>
            private int mChecks;
            private int mNearChecks;
            private int mStillChecks;
            private bool mArrivalRegionLogged;
            private int mExitTries;
            private int mParkAttempts;
            private int mNextPostRouteExitCheck;
            private int mLastPostRouteParkCheck;
            private bool mProvisionalReleaseAttempted;
            private int mProvisionalReleaseAtCheck;
            private bool mRoadsideExitRequested;
            private int mRoadsideExitAtCheck;
            /// <summary>
            /// mParkedAwaitingStability switches Check into the stability branch, where
            /// mStableChecks counts consecutive good checks.
            /// </summary>
            private bool mParkedAwaitingStability;
            /// <summary>
            /// Ensures the actor's reserved vehicle is cleared only once, on the first good
            /// stability check.
            /// </summary>
            private bool mReservationClearedAfterRoute;
            private int mStableChecks;
            /// <summary>
            /// The car's position at the previous check, valid only once mHaveLastPosition is true;
            /// it feeds mStillChecks.
            /// </summary>
            private Vector3 mLastPosition;
            private bool mHaveLastPosition;

            public ServiceParkingArrival(Sim actor, CarOwnable car, int role, string service,
                    Route livingRoute, ServiceParkingReservation reservation) {
                mActor = actor; mCar = car; mRole = role; mService = service;
                mLivingRoute = livingRoute;
                mReservation = reservation;
            }

            /// <summary>
            /// Schedules the first Check half a sim minute out. It returns false on a scheduling
            /// error so the caller can fail cleanly; a reset is rethrown.
            /// </summary>
            public bool Start() {
                try {
                    DriveLifeController.RideLog("SERVICE TRIP watchdog START role=" + mRole + " car=" + mCar.ObjectId);
                    Queue(0.5f);
                    return true;
                } catch (ResetException) { throw; }
                catch (Exception e) {
                    DriveLifeController.RideLog("SERVICE TRIP watchdog start ERROR " + e.GetType().Name + ": " + e.Message);
                    return false;
                }
            }

            /// <summary>
            /// Marks the route as finished; the success flag is only logged.
            /// </summary>
            public void RouteEnded(bool success) {
                mRouteDone = true;
                DriveLifeController.RideLog("SERVICE TRIP watchdog ROUTE END role=" + mRole + " success=" + success);
            }

            /// <summary>
            /// Puts the watcher straight into stability checking with the counter at zero, for a
            /// car the caller has already placed.
            /// </summary>
            public void StartStabilityOnly() {
                mRouteDone = true;
                mParkedAwaitingStability = true;
                mStableChecks = 0;
                DriveLifeController.RideLog("SERVICE PARK VERIFY START role="
                    + mRole + " reason=inline_postroute_placement");
            }

            /// <summary>
            /// Ends the watcher and releases its claim. Because mEnded is set first, repeated calls
            /// and any Check already queued do nothing.
            /// </summary>
            public void Cancel(string reason) {
                if (mEnded) { return; }
                mEnded = true;
                DriveLifeController.RideLog("SERVICE TRIP watchdog CANCEL role=" + mRole + " reason=" + reason);
                DriveLifeAutoCenterBase.Release(mReservation);
            }

            /// <summary>
            /// Each call schedules one persisted alarm. Check queues the next one itself, so the
            /// chain stops whenever Check returns without queuing.
            /// </summary>
            private void Queue(float minutes) {
                AlarmManager.Global.AddAlarm(minutes, TimeUnit.Minutes, Check, "DriveLife service bay arrival", AlarmType.AlwaysPersisted, null);
            }
            /// <summary>
            /// Polls every half minute when near the service lot and every minute otherwise.
            /// </summary>
            private void QueueNext(bool nearServiceLot) {
                Queue(nearServiceLot ? 0.5f : 1.0f);
            }

            /// <summary>
            /// Horizontal squared distance. The thresholds below are compared squared too, so 50f *
            /// 50f means 50 units.
            /// </summary>
            private static float SquaredDistance(Vector3 a, Vector3 b) {
                float dx = a.x - b.x;
                float dz = a.z - b.z;
                return dx * dx + dz * dz;
            }

            /// <summary>
            /// Confirms the car is still listed in the world object query. A null list or any
            /// exception counts as absent.
            /// </summary>
            private static bool CarStillInWorldQuery(CarOwnable car) {
                if (car == null || car.HasBeenDestroyed) { return false; }
                // Use the same queryable world registry as the picker.
                try {
                    CarOwnable[] cars = DriveLifeController.PerformanceWorldObjects<CarOwnable>();
                    if (cars == null) { return false; }
                    for (int i = 0; i < cars.Length; i++) {
                        if (object.ReferenceEquals(cars[i], car)) { return true; }
                    }
                } catch {
                }
                return false;
            }

            /// <summary>
            /// Returns the same result strings as ServiceActorPosture.
            /// </summary>
            private static string GetActorPostureName(Sim actor) {
                if (actor == null) { return "missing"; }
                try {
                    PropertyInfo prop = DriveLifeController.CachedProperty(actor.GetType(), "Posture",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (prop == null) { return "unknown"; }
                    object posture = prop.GetValue(actor, null);
                    return posture == null ? "none" : posture.GetType().Name;
                } catch (Exception e) {
                    return "error_" + e.GetType().Name;
                }
            }

            /// <summary>
            /// Name-based seated test. A null or empty name counts as not seated, and so do the
            /// unknown and error_ markers, whereas ServiceActorOut treats those markers as still
            /// seated.
            /// </summary>
            private static bool IsStillSeatedInCar(string posture) {
                if (string.IsNullOrEmpty(posture)) { return false; }
                return posture.IndexOf("Vehicle", StringComparison.OrdinalIgnoreCase) >= 0
                    || posture.IndexOf("Car", StringComparison.OrdinalIgnoreCase) >= 0
                    || posture.IndexOf("Driver", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            private static bool IsActorParentedToCar(Sim actor, CarOwnable car) {
                if (actor == null || car == null) { return false; }
                try {
                    PropertyInfo prop = DriveLifeController.CachedProperty(actor.GetType(), "Parent",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    return prop != null && object.ReferenceEquals(prop.GetValue(actor, null), car);
                } catch {
                    return false;
                }
            }

            private void LogActorAfterParking(ParkingSpace parking) {
                if (parking == null || mActor == null) { return; }
                InteractionInstance current = mActor.CurrentInteraction;
                DriveLifeController.RideLog("SERVICE SIM AFTER PARK role=" + mRole
                    + " actor=" + mActor.ObjectId
                    + " actorPos=" + mActor.Position.ToString()
                    + " actorLot=" + (mActor.LotCurrent == null ? "none" : mActor.LotCurrent.LotId.ToString())
                    + " onServiceLot=" + object.ReferenceEquals(mActor.LotCurrent, parking.LotCurrent)
                    + " posture=" + GetActorPostureName(mActor)
                    + " parentedToCar=" + IsActorParentedToCar(mActor, mCar)
                    + " active=" + (current == null ? "none" : current.GetType().FullName));
            }

            /// <summary>
            /// Cuts the remaining route short. It takes the end point of the segment being driven,
            /// plans a new route from there to within 4 units of the car with interrupting exit
            /// reasons turned off, and installs it from the next segment on. It returns false if
            /// any step fails; a reset is rethrown.
            /// </summary>
            private bool TryFinishLivingRoadRoute() {
                if (mLivingRoute == null || mActor == null || mCar == null) { return false; }
                try {
                    uint current = mLivingRoute.GetCurrentSegment();
                    Vector3 end = Vector3.Empty;
                    if (!mLivingRoute.GetSegmentEndPoint(current, out end)) {
                        DriveLifeController.RideLog("SERVICE ROUTE SHORTEN no segment end role=" + mRole);
                        return false;
                    }
                    Route shortened = mActor.CreateRoute();
                    if (shortened == null) { return false; }
                    shortened.ExitReasonsInterrupt = 0;
                    RadialRangeDestination rr = new RadialRangeDestination();
                    rr.mCenterPoint = mCar.Position;
                    rr.mfMinRadius = 0f;
                    rr.mfMaxRadius = 4f;
                    shortened.AddDestination(rr);
                    RoutePlanResult result = shortened.ReplanFromPoint(end);
                    if (!result.Succeeded()) {
                        DriveLifeController.RideLog("SERVICE ROUTE SHORTEN plan failed role=" + mRole);
                        return false;
                    }
                    mLivingRoute.Replace(current + 1u, shortened);
                    DriveLifeController.RideLog("SERVICE ROUTE SHORTEN installed role=" + mRole
                        + " current=" + current + " carPos=" + mCar.Position.ToString()
                        + " actorPos=" + mActor.Position.ToString()
                        + " driver=" + object.ReferenceEquals(mCar.Driver, mActor));
                    return true;
                } catch (ResetException) { throw; }
                catch (Exception e) {
                    DriveLifeController.RideLog("SERVICE ROUTE SHORTEN error " + e.GetType().Name + ": " + e.Message);
                    return false;
                }
            }

            /// <summary>
            /// Runs only once. It logs the result with the actor's location and action, registers
            /// the customer arrival for this role only on success, and releases the claim in both
            /// cases. On failure it also tells the player.
            /// </summary>
            private void Complete(bool success, string reason) {
                if (mEnded) { return; }
                mEnded = true;
                DriveLifeController.RideLog("SERVICE PARK result role=" + mRole + " success=" + success
                    + " reason=" + reason + " checks=" + mChecks + " actorLot="
                    + (mActor == null || mActor.LotCurrent == null ? "none" : mActor.LotCurrent.LotId.ToString())
                    + " actorPos=" + (mActor == null ? "none" : mActor.Position.ToString())
                    + " action=" + (mActor == null || mActor.CurrentInteraction == null ? "none" : mActor.CurrentInteraction.GetType().Name));
                if (success) {
                    DriveLifeController.RegisterAutoCenterCustomerArrival(mActor, mRole);
                }
                DriveLifeAutoCenterBase.Release(mReservation);
                if (!success) {
                    DriveLifeAutoCenterBase.ParkingMessage(DriveText.L("не удалось поставить машину на место «", "could not park the car at «") + mService + DriveText.L("». Проверь парковку и маршрут.", "». Check the parking space and route."), false);
                }
            }

            /// <summary>
            /// One poll. If the claim has been replaced, the watcher ends without releasing, since
            /// the new owner holds it. Otherwise it refreshes LastObservedAt, which keeps
            /// ServiceReservationStillNeeded true, and fails if the car, the actor or the resolved
            /// space is gone.
            /// </summary>
            private void Check() {
                if (mEnded) { return; }
                try {
                    if (!DriveLifeAutoCenterBase.OwnsServiceReservation(mReservation)) {
                        mEnded = true;
                        return;
                    }
                    mReservation.LastObservedAt = SimClock.CurrentTicks;
                    mChecks++;
                    ParkingSpace parking = DriveLifeAutoCenterBase.ResolveReservationParking(mReservation);
                    if (mCar == null || mCar.HasBeenDestroyed || mActor == null || mActor.HasBeenDestroyed || parking == null) {
                        Complete(false, "missing_car_actor_or_marked_space"); return;
                    }
                    // Stability branch. Every check must find the route done, the actor out of the
                    // car, the car physically in the space, still present in the world query, and
                    // not inventoried. A single bad check fails the trip.
                    if (mParkedAwaitingStability) {
                        bool stillSeated = IsStillSeatedInCar(GetActorPostureName(mActor))
                            || IsActorParentedToCar(mActor, mCar);
                        bool physical = !stillSeated && DriveLifeAutoCenterBase.VerifyPhysicalParking(mCar, parking);
                        bool queryPresent = CarStillInWorldQuery(mCar);
                        bool inventoryKnown = DriveLifeController.TryGetInventoryFlag(mCar, out bool inventoryForStability);
                        DriveLifeController.RideLog("SERVICE PARK STABILITY role=" + mRole
                            + " check=" + mStableChecks + " routeDone=" + mRouteDone
                            + " physical=" + physical + " seated=" + stillSeated + " queryPresent=" + queryPresent
                            + " invKnown=" + inventoryKnown + " inventory=" + inventoryForStability
                            + " destroyed=" + mCar.HasBeenDestroyed
                            + " lot=" + (mCar.LotCurrent == null ? "none" : mCar.LotCurrent.LotId.ToString())
                            + " pos=" + mCar.Position.ToString());
                        if (!mRouteDone || !physical || !queryPresent
                            || (inventoryKnown && inventoryForStability)) {
                            Complete(false, "car_no_longer_on_marked_space_after_route");
                            return;
                        }
                        // Clears the actor's reserved vehicle once, on the first good check; an
                        // error there is only logged.
                        if (!mReservationClearedAfterRoute) {
                            mReservationClearedAfterRoute = true;
                            try {
                                mActor.SetReservedVehicle(null);
                                DriveLifeController.RideLog("SERVICE SIM RESERVED CAR CLEARED after route");
                            } catch (ResetException) { throw; }
                            catch (Exception e) {
                                DriveLifeController.RideLog("SERVICE SIM RESERVATION ERROR "
                                    + e.GetType().Name + ": " + e.Message);
                            }
                        }
                        // The actor's state is logged on the first and fifth check. The first
                        // check comes half a minute after Start and later checks follow a minute
                        // apart. Counters 0 to 4 pass, and the increment that reaches 5 completes,
                        // about 4.5 sim minutes after Start.
                        if (mStableChecks == 0 || mStableChecks == 4) {
                            LogActorAfterParking(parking);
                        }
                        mStableChecks++;
                        if (mStableChecks >= 5) {
                            Complete(true, "stable_on_marked_space_after_route");
                        } else {
                            Queue(1f);
                        }
                        return;
                    }
                    // Approach branch. An inventory flag that cannot be read leaves carInInventory
                    // false.
                    bool carInInventory = false;
                    try { DriveLifeController.TryGetInventoryFlag(mCar, out carInInventory); } catch { }
                    float carDist2 = SquaredDistance(mCar.Position, parking.Position);
                    bool onTargetLot = object.ReferenceEquals(mCar.LotCurrent, parking.LotCurrent);
                    float actorDist2 = SquaredDistance(mActor.Position, parking.Position);
                    // The actor is near when on the bay's lot or within 60 units. close also needs
                    // the car on that lot or within 50 units. A car in inventory counts as close
                    // once the route has ended and the actor is near.
                    bool actorNearService = object.ReferenceEquals(mActor.LotCurrent, parking.LotCurrent) || actorDist2 <= 60f * 60f;
                    bool close = (onTargetLot || carDist2 <= 50f * 50f) && actorNearService;
                    if (carInInventory && actorNearService && mRouteDone) {
                        close = true;
                    }
                    // nearBay is a tighter zone: the car on the lot or within 25 units, and the
                    // actor within 30 units. It is logged once.
                    bool nearBay = (onTargetLot || carDist2 <= 25f * 25f) && actorDist2 <= 30f * 30f;
                    if (nearBay && !mArrivalRegionLogged) {
                        mArrivalRegionLogged = true;
                        DriveLifeController.RideLog("SERVICE TRIP BAY APPROACH role=" + mRole
                            + " dist2=" + carDist2.ToString("0.0")
                            + " actorDist2=" + actorDist2.ToString("0.0")
                            + " routeDone=" + mRouteDone);
                    }
                    bool driver = object.ReferenceEquals(mCar.Driver, mActor);
                    string posture = GetActorPostureName(mActor);
                    bool seated = IsStillSeatedInCar(posture) || IsActorParentedToCar(mActor, mCar);
                    // A move of at most 0.5 units since the last check (0.25 squared) extends the
                    // still streak; any larger move resets it.
                    if (mHaveLastPosition && SquaredDistance(mLastPosition, mCar.Position) <= 0.25f) { mStillChecks++; }
                    else { mStillChecks = 0; }
                    mLastPosition = mCar.Position;
                    mHaveLastPosition = true;
                    // State is logged on the first check, on every fifteenth check, and on the
                    // first close check.
                    if (mChecks == 1 || (mChecks % 15) == 0 || (close && mNearChecks == 0)) {
                        DriveLifeController.RideLog("SERVICE TRIP watchdog state role=" + mRole
                            + " routeDone=" + mRouteDone + " close=" + close + " dist2=" + carDist2.ToString("0.0")
                            + " actorDist2=" + actorDist2.ToString("0.0") + " driver=" + driver + " posture=" + posture
                            + " seated=" + seated + " provisional=" + mProvisionalReleaseAttempted + " still="
                            + mStillChecks + " inventory=" + carInInventory
                            + " carLot=" + (mCar.LotCurrent == null ? "none" : mCar.LotCurrent.LotId.ToString()));
                    }
                    // Far away with the route still running, the watcher keeps waiting with
                    // one-minute polls until 480 checks. Far away after the route has ended, it
                    // fails at once.
                    if (!close && !mRouteDone) {
                        if (mChecks >= 480) { Complete(false, "route_timeout_far_from_bay"); }
                        else { QueueNext(false); }
                        return;
                    }
                    if (!close && mRouteDone) {
                        Complete(false, "route_ended_far_from_bay");
                        return;
                    }
                    mNearChecks++;
                    // Close, route done, actor out, and car physically parked: the watcher moves
                    // into the stability branch.
                    if (mRouteDone && !seated && DriveLifeAutoCenterBase.VerifyPhysicalParking(mCar, parking)) {
                        mParkedAwaitingStability = true;
                        mStableChecks = 0;
                        DriveLifeController.RideLog("SERVICE PARK VERIFY START role="
                            + mRole + " reason=already_physical routeDone=True");
                        Queue(1f);
                        return;
                    }
                    if (!mRouteDone) {
                        // While still driving near the bay, the route tail is shortened once,
                        // after two still checks. That check number is kept to time the later
                        // steps.
                        if (nearBay && mStillChecks >= 2 && !mProvisionalReleaseAttempted) {
                            mProvisionalReleaseAttempted = true;
                            mProvisionalReleaseAtCheck = mChecks;
                            bool worked = TryFinishLivingRoadRoute();
                            DriveLifeController.RideLog("SERVICE ROUTE FINISH REQUEST role=" + mRole
                                + " shortened=" + worked + " actorPos=" + mActor.Position.ToString() + " carPos=" + mCar.Position.ToString()
                                + " driver=" + driver + " posture=" + posture);
                        }
                    }
                    // GetOut is requested once if, after the shortening, the car stays still for
                    // six checks in a row and at least six checks have passed. The actor must
                    // still be driving and seated, and the car must not be inventoried.
                    if (!mRouteDone && nearBay && !carInInventory && mStillChecks >= 6
                        && mProvisionalReleaseAttempted && mChecks - mProvisionalReleaseAtCheck >= 6
                        && !mRoadsideExitRequested && driver && seated) {
                        mRoadsideExitRequested = true;
                        mRoadsideExitAtCheck = mChecks;
                        DriveLifeController.RideLog("SERVICE ROAD EXIT REQUEST role=" + mRole
                            + " routeDone=False still=" + mStillChecks + " carPos=" + mCar.Position.ToString()
                            + " actorPos=" + mActor.Position.ToString() + " posture=" + posture);
                        try {
                            Car carForExit = mCar;
                            if (carForExit != null) {
                                carForExit.GetOut(mActor, false);
                            }
                            DriveLifeController.RideLog("SERVICE ROAD EXIT RETURNED role=" + mRole
                                + " driver=" + object.ReferenceEquals(mCar.Driver, mActor)
                                + " posture=" + GetActorPostureName(mActor)
                                + " carPos=" + mCar.Position.ToString()
                                + " actorPos=" + mActor.Position.ToString());
                        } catch (ResetException) { throw; }
                        catch (Exception e) {
                            DriveLifeController.RideLog("SERVICE ROAD EXIT ERROR role=" + mRole
                                + " " + e.GetType().Name + ": " + e.Message);
                        }
                    }
                    // Exactly twelve checks after that request, a follow-up state line is logged.
                    if (!mRouteDone && mRoadsideExitRequested
                        && mChecks - mRoadsideExitAtCheck == 12) {
                        DriveLifeController.RideLog("SERVICE ROAD EXIT FOLLOWUP role=" + mRole
                            + " driver=" + object.ReferenceEquals(mCar.Driver, mActor)
                            + " posture=" + GetActorPostureName(mActor)
                            + " actorPos=" + mActor.Position.ToString()
                            + " carPos=" + mCar.Position.ToString());
                    }
                    // While still driving, the watcher gives up once more than 45 checks have
                    // passed since the shortening. Otherwise it keeps polling at the near or far
                    // rate.
                    if (!mRouteDone) {
                        if (mProvisionalReleaseAttempted && mChecks - mProvisionalReleaseAtCheck > 45) {
                            Complete(false, "route_did_not_finish_after_tail_shorten");
                            return;
                        }
                        if (mNearChecks == 1 || (mNearChecks % 10) == 0) {
                            DriveLifeController.RideLog("SERVICE PARK WAIT ROAD END role=" + mRole
                                + " driver=" + driver + " posture=" + posture
                                + " provisional=" + mProvisionalReleaseAttempted);
                        }
                        QueueNext(close);
                        return;
                    }
                    // Route arrival and actual release are separate. Keep the
                    // driver reservation until the route finished, the posture
                    // left the car, and the car query/geometry see the space.
                    if (driver || seated) {
                        // Route done but the actor still in the car: GetOut is retried at most
                        // five times, three checks apart.
                        if (mChecks >= mNextPostRouteExitCheck && mExitTries < 5) {
                            mNextPostRouteExitCheck = mChecks + 3;
                            mExitTries++;
                            try {
                                Car carForExit = mCar;
                                if (carForExit != null) {
                                    carForExit.GetOut(mActor, false);
                                    DriveLifeController.RideLog("SERVICE PARK POSTROUTE EXIT role=" + mRole
                                        + " try=" + mExitTries + " posture=" + posture + " driver=" + driver);
                                }
                            } catch (ResetException) { throw; }
                            catch (Exception e) { DriveLifeController.RideLog("SERVICE PARK POSTROUTE EXIT ERROR " + e.GetType().Name + ": " + e.Message); }
                        }
                    } else {
                        // Actor out: native parking is tried when no one drives the car and the
                        // space is not taken by another car, at most once every three checks. An
                        // inventoried car is purged from inventories first. A placement that
                        // passes VerifyPhysicalParking enters the stability branch.
                        bool parkAttempted = false;
                        if (mCar.Driver == null && (mParkAttempts == 0 || (mChecks - mLastPostRouteParkCheck) >= 3)
                            && !DriveLifeController.IsAutoCenterServiceParkingOccupied(parking, mCar)) {
                            bool inInventory = false;
                            bool inventoryKnownNow = DriveLifeController.TryGetInventoryFlag(mCar, out inInventory);
                            int removedNow = 0;
                            if (inventoryKnownNow && inInventory) {
                                removedNow = DriveLifeRideAround.PurgeCarFromInventories(mActor, mCar);
                            }
                            DriveLifeController.RideLog("SERVICE PARK POSTROUTE PREP role=" + mRole
                                + " knownInventory=" + inventoryKnownNow + " inInventory=" + inInventory
                                + " removed=" + removedNow + " posture=" + posture + " carId=" + mCar.ObjectId);
                            bool accepted = DriveLifeRideAround.TryInvokeNativeParkCarInSpace(mActor, mCar, parking.LotCurrent, parking);
                            mParkAttempts++;
                            mLastPostRouteParkCheck = mChecks;
                            bool physicalNow = DriveLifeAutoCenterBase.VerifyPhysicalParking(mCar, parking);
                            DriveLifeController.RideLog("SERVICE PARK POSTROUTE attempt role=" + mRole
                                + " count=" + mParkAttempts + " native=" + accepted + " physical=" + physicalNow
                                + " queryPresent=" + CarStillInWorldQuery(mCar));
                            if (physicalNow) {
                                mParkedAwaitingStability = true;
                                mStableChecks = 0;
                                DriveLifeController.RideLog("SERVICE PARK VERIFY START role="
                                    + mRole + " reason=postroute_placement");
                                Queue(1f);
                                return;
                            }
                            parkAttempted = true;
                        }
                        if (!parkAttempted && (mNearChecks == 1 || (mNearChecks % 10) == 0)) {
                            DriveLifeController.RideLog("SERVICE PARK waiting role=" + mRole
                                + " driver=" + (mCar.Driver == null ? "none" : "other")
                                + " posture=" + posture + " seated=" + seated + " routeDone=" + mRouteDone);
                        }
                    }
                    // Gives up after 180 close checks or 600 checks in total; otherwise polls
                    // again.
                    if (mNearChecks >= 180 || mChecks >= 600) { Complete(false, "unable_to_release_or_park_car"); }
                    else { QueueNext(close); }
                } catch (ResetException) { throw; }
                catch (Exception e) {
                    DriveLifeController.RideLog("SERVICE PARK watchdog exception " + e.GetType().Name + ": " + e.Message);
                    // Each exception costs one retry a minute later, until 600 checks have passed.
                    if (mChecks >= 600) { Complete(false, "watchdog_exception_limit"); } else { Queue(1f); }
                }
            }
        }

        // The native Visit owns the actual trip. Once it has ended and the car
        // is at the service lot, the selected space is finalized with native
        // ParkInSpace and handed to the stability watcher.
        private sealed class ServiceNativeVisitArrival {
            private readonly Sim mActor;
            private readonly CarOwnable mCar;
            private readonly Lot mLot;
            private readonly int mRole;
            private readonly string mService;
            /// <summary>
            /// The visit queued by Run, or null when the actor was already out of the car on the
            /// service lot.
            /// </summary>
            private readonly InteractionInstance mVisit;
            private readonly ServiceParkingReservation mReservation;
            private int mChecks;
            private bool mDone;
            /// <summary>
            /// Speed override state. mServiceSpeedApplied says whether RestoreServiceTripSpeed has
            /// anything to undo. mServiceCarHasMoved latches on the first real movement. The last
            /// position and last check number throttle how often the override is reapplied.
            /// </summary>
            private bool mServiceSpeedApplied;
            private bool mServiceCarHasMoved;
            private int mLastServiceSpeedCheck;
            private float mLastServiceSpeedX;
            private float mLastServiceSpeedZ;

            /// <summary>
            /// While the actor drives during the active visit, replaces the car's routing speed and
            /// acceleration with DriveLifeController's ride values. Nothing is set until the car
            /// has moved more than 0.05 units between checks (0.0025 squared). After that, the
            /// override is refreshed at most every two checks.
            /// </summary>
            private void ApplyServiceTripSpeedIfDriving(bool nativeVisitActive) {
                if (!nativeVisitActive || mCar == null || mActor == null
                    || !object.ReferenceEquals(mCar.Driver, mActor)) {
                    return;
                }
                Car car = mCar;
                if (car == null) { return; }
                try {
                    float moveDx = car.Position.x - mLastServiceSpeedX;
                    float moveDz = car.Position.z - mLastServiceSpeedZ;
                    mLastServiceSpeedX = car.Position.x;
                    mLastServiceSpeedZ = car.Position.z;
                    if (moveDx * moveDx + moveDz * moveDz > 0.0025f) {
                        mServiceCarHasMoved = true;
                    }
                    // Never overwrite the speed while held at a stop sign or
                    // otherwise stationary.
                    if (!mServiceCarHasMoved
                        || (mServiceSpeedApplied && (mChecks - mLastServiceSpeedCheck) < 2)) {
                        return;
                    }
                    // The speed is the car's own CarSpeed scaled by the ride factor; for example,
                    // CarSpeed 10 with factor 0.8 gives 8. A zero or negative speed or
                    // acceleration falls back to 0.010, so the route never receives a non-positive
                    // value.
                    float factor = DriveLifeController.GetRideSpeedFactor(mCar);
                    float nativeLegalSpeed = car.CarSpeed * factor;
                    float acceleration = DriveLifeController.GetRideAccelerationValue(mCar);
                    if (nativeLegalSpeed <= 0f) { nativeLegalSpeed = 0.010f; }
                    if (acceleration <= 0f) { acceleration = 0.010f; }
                    Route.SetCarAcceleration(car.ObjectId, acceleration);
                    Route.SetCarSpeed(car.ObjectId, nativeLegalSpeed);
                    bool firstApply = !mServiceSpeedApplied;
                    mServiceSpeedApplied = true;
                    mLastServiceSpeedCheck = mChecks;
                    // Logged on the first application and on every twelfth check.
                    if (firstApply || (mChecks % 12) == 0) {
                        DriveLifeController.RideLog((firstApply
                            ? "SERVICE NATIVE SPEED MOVING APPLIED role="
                            : "SERVICE NATIVE SPEED MOVING REFRESH role=") + mRole + " car=" + car.ObjectId
                            + " check=" + mChecks + " level=" + DriveLifeController.GetRideSpeedLevel(mCar)
                            + " factor=" + factor.ToString("0.000") + " speed=" + nativeLegalSpeed.ToString("0.000")
                            + " accel=" + acceleration.ToString("0.000"));
                    }
                } catch (ResetException) { throw; }
                catch (Exception e) {
                    DriveLifeController.RideLog("SERVICE NATIVE SPEED ERROR " + e);
                }
            }

            /// <summary>
            /// Puts back the car's own CarAcceleration and CarSpeed, but only if an override was
            /// applied. The flag is cleared first, so repeat calls do nothing.
            /// </summary>
            private void RestoreServiceTripSpeed() {
                if (!mServiceSpeedApplied) { return; }
                mServiceSpeedApplied = false;
                Car car = mCar;
                if (car == null || car.HasBeenDestroyed) { return; }
                try {
                    Route.SetCarAcceleration(car.ObjectId, car.CarAcceleration);
                    Route.SetCarSpeed(car.ObjectId, car.CarSpeed);
                    DriveLifeController.RideLog("SERVICE NATIVE SPEED RESTORED role="
                        + mRole + " car=" + car.ObjectId);
                } catch (ResetException) { throw; }
                catch (Exception e) {
                    DriveLifeController.RideLog("SERVICE NATIVE SPEED RESTORE ERROR " + e);
                }
            }

            /// <summary>
            /// The last position starts at the car's current spot, so the first check sees only
            /// movement made since construction.
            /// </summary>
            public ServiceNativeVisitArrival(Sim actor, CarOwnable car, Lot lot, int role, string service, InteractionInstance visit, ServiceParkingReservation reservation) {
                mActor = actor; mCar = car; mLot = lot; mRole = role; mService = service; mVisit = visit; mReservation = reservation;
                mLastServiceSpeedX = car == null ? 0f : car.Position.x;
                mLastServiceSpeedZ = car == null ? 0f : car.Position.z;
            }

            public bool Start() {
                try { Queue(); DriveLifeController.RideLog("SERVICE NATIVE WATCH START role=" + mRole + " car=" + mCar.ObjectId + " visit=" + (mVisit == null ? "none" : mVisit.GetType().Name)); return true; }
                catch (ResetException) { throw; } catch (Exception e) { DriveLifeController.RideLog("SERVICE NATIVE WATCH START ERROR " + e); return false; }
            }

            /// <summary>
            /// Schedules a half-minute persisted alarm. Each Check queues the next one itself
            /// unless it finishes.
            /// </summary>
            private void Queue() {
                AlarmManager.Global.AddAlarm(0.5f, TimeUnit.Minutes, Check, "DriveLife native service arrival", AlarmType.AlwaysPersisted, null);
            }

            /// <summary>
            /// Terminal failure, run once. It restores speed, releases the claim, clears the
            /// actor's reserved vehicle if it is still this car, and tells the player the car was
            /// not moved.
            /// </summary>
            private void Fail(string reason) {
                if (mDone) { return; }
                mDone = true;
                RestoreServiceTripSpeed();
                DriveLifeAutoCenterBase.Release(mReservation);
                if (mActor != null && object.ReferenceEquals(mActor.GetReservedVehicle(), mCar)) { mActor.SetReservedVehicle(null); }
                DriveLifeController.RideLog("SERVICE NATIVE FAIL role=" + mRole + " reason=" + reason + " car=" + (mCar == null ? "none" : mCar.ObjectId.ToString()));
                DriveLifeAutoCenterBase.ParkingMessage(DriveText.L("не удалось завершить поездку на «", "could not complete the trip to «") + mService + DriveText.L("»; автомобиль не переносился принудительно.", "»; the car has not been forcibly moved."), false);
            }

            /// <summary>
            /// One poll. A claim that is no longer owned ends the watcher without releasing.
            /// Otherwise LastObservedAt is refreshed, and the actor, car, lot and resolved space
            /// are checked before the visit and actor state are read.
            /// </summary>
            private void Check() {
                if (mDone) { return; }
                try {
                    if (!DriveLifeAutoCenterBase.OwnsServiceReservation(mReservation)) {
                        mDone = true;
                        return;
                    }
                    mReservation.LastObservedAt = SimClock.CurrentTicks;
                    mChecks++;
                    ParkingSpace parking = DriveLifeAutoCenterBase.ResolveReservationParking(mReservation);
                    if (mActor == null || mActor.HasBeenDestroyed || mCar == null
                            || mCar.HasBeenDestroyed || parking == null || mLot == null) {
                        Fail("missing_actor_car_or_space"); return;
                    }
                    InteractionInstance current = mActor.CurrentInteraction;
                    // The visit is active when it is the actor's current interaction, and queued
                    // when it is still in the queue. The speed override runs only while the visit
                    // is active and the actor is seated.
                    bool activeVisit = mVisit != null && object.ReferenceEquals(current, mVisit);
                    bool queuedVisit = DriveLifeAutoCenterBase.ServiceVisitQueued(mActor, mVisit);
                    bool actorSeated = !DriveLifeAutoCenterBase.ServiceActorOut(mActor, mCar);
                    ApplyServiceTripSpeedIfDriving(activeVisit && actorSeated);
                    bool actorOnLot = object.ReferenceEquals(mActor.LotCurrent, mLot);
                    float actorDx = mActor.Position.x - parking.Position.x;
                    float actorDz = mActor.Position.z - parking.Position.z;
                    // The actor is near when on the lot or within 40 units of the space; the car
                    // is near when on the lot or within 50 units.
                    bool actorNear = actorOnLot || (actorDx * actorDx + actorDz * actorDz <= 40f * 40f);
                    bool inventory = false;
                    bool inventoryKnown = DriveLifeController.TryGetInventoryFlag(mCar, out inventory);
                    float dx = mCar.Position.x - parking.Position.x, dz = mCar.Position.z - parking.Position.z;
                    bool carNear = object.ReferenceEquals(mCar.LotCurrent, mLot) || (dx * dx + dz * dz <= 50f * 50f);
                    // Logs on the first check, on every twelfth check, and on every check where
                    // the actor is near, out of the car, and has no active visit.
                    if (mChecks == 1 || (mChecks % 12) == 0 || (actorNear && !activeVisit && !actorSeated)) {
                        DriveLifeController.RideLog("SERVICE NATIVE STATE role=" + mRole + " check=" + mChecks
                            + " activeVisit=" + activeVisit + " current=" + (current == null ? "none" : current.GetType().Name)
                            + " actorOnLot=" + actorOnLot + " actorNear=" + actorNear + " seated=" + actorSeated
                            + " carNear=" + carNear + " invKnown=" + inventoryKnown + " inventory=" + inventory
                            + " driver=" + (mCar.Driver == null ? "none" : mCar.Driver.ObjectId.ToString()) + " carId=" + mCar.ObjectId + " speedApplied=" + mServiceSpeedApplied + " moved=" + mServiceCarHasMoved + " carPos=" + mCar.Position);
                    }
                    // Once the car is genuinely at its bay and the visit has
                    // ended with the driver out, continue with the stability
                    // watcher.
                    if (DriveLifeAutoCenterBase.VerifyPhysicalParking(mCar, parking) && !activeVisit && !queuedVisit && !actorSeated) {
                        HandoffToStability(); return;
                    }
                    if (!activeVisit && !queuedVisit && !actorSeated && !actorNear) { Fail("native_visit_cancelled_or_interrupted"); return; }
                    if (activeVisit || queuedVisit || actorSeated || !actorNear) {
                        if (mChecks >= 720) { Fail("native_visit_timeout_or_driver_still_seated"); } else { Queue(); }
                        return;
                    }
                    // Past this point the visit is over and the actor is out and near. The car
                    // must be near or known to be inventoried, and the space must not be taken by
                    // another car.
                    if (!carNear && (!inventoryKnown || !inventory)) { Fail("original_car_not_arrived_stock_selected_other_vehicle"); return; }
                    if (DriveLifeController.IsAutoCenterServiceParkingOccupied(parking, mCar)) { Fail("marked_space_occupied"); return; }
                    int removedInventory = 0;
                    // An inventoried car is purged from inventories before native ParkInSpace
                    // runs. The result is then checked physically rather than trusted.
                    if (inventoryKnown && inventory) { removedInventory = DriveLifeRideAround.PurgeCarFromInventories(mActor, mCar); }
                    bool accepted = DriveLifeRideAround.TryInvokeNativeParkCarInSpace(mActor, mCar, mLot, parking);
                    bool physical = DriveLifeAutoCenterBase.VerifyPhysicalParking(mCar, parking);
                    DriveLifeController.RideLog("SERVICE NATIVE PARK role=" + mRole + " car=" + mCar.ObjectId + " removedFromInventory=" + removedInventory + " accepted=" + accepted + " physical=" + physical);
                    if (physical) {
                        HandoffToStability();
                        return;
                    }
                    // If the car was taken out of inventory but did not land in the space, it is
                    // offered back to the household's shared inventory before the trip fails;
                    // errors there are only logged.
                    if (removedInventory > 0 && !physical) {
                        try { var h = mActor.Household; if (h != null && h.SharedFamilyInventory != null && h.SharedFamilyInventory.Inventory != null) { h.SharedFamilyInventory.Inventory.TryToAdd(mCar); } } catch (Exception e) { DriveLifeController.RideLog("SERVICE NATIVE RESTORE ERROR " + e.GetType().Name + ": " + e.Message); }
                    }
                    Fail("native_parking_not_physical");
                } catch (ResetException) { DriveLifeAutoCenterBase.Release(mReservation); mDone = true; throw; }
                catch (Exception e) { DriveLifeController.RideLog("SERVICE NATIVE ERROR " + e); Fail("native_arrival_exception"); }
            }

            /// <summary>
            /// Passes the claim to a ServiceParkingArrival in stability mode, with the route marked
            /// done. This watcher is marked done and restores speed only after the new one is
            /// scheduled; if scheduling fails, Fail releases the claim.
            /// </summary>
            private void HandoffToStability() {
                ServiceParkingArrival watcher = new ServiceParkingArrival(mActor, mCar, mRole, mService, null, mReservation);
                watcher.RouteEnded(true);
                watcher.StartStabilityOnly();
                if (!watcher.Start()) { Fail("stability_watcher_failed"); return; }
                mDone = true;
                RestoreServiceTripSpeed();
                DriveLifeController.RideLog("SERVICE NATIVE SUCCESS PENDING STABILITY role=" + mRole + " car=" + mCar.ObjectId);
            }
        }

        /// <summary>
        /// After a reset during Run, samples the actor and car state twelve times, half a sim
        /// minute apart, and writes the lines in batches.
        /// </summary>
        private sealed class ServiceResetDiagnosticProbe {
            private const int kMaxSamples = 12;
            private readonly Sim mActor;
            private readonly CarOwnable mCar;
            private readonly int mRole;
            private int mSample;
            private readonly StringBuilder mBatch = new StringBuilder();

            public ServiceResetDiagnosticProbe(Sim actor, CarOwnable car, int role) {
                mActor = actor; mCar = car; mRole = role;
            }

            public void Start() {
                Schedule();
                DriveLifeController.RideLog("SERVICE TRIP RESET PROBE START role="
                    + mRole + " samples=" + kMaxSamples);
            }

            private void Schedule() {
                AlarmManager.Global.AddAlarm(0.5f, TimeUnit.Minutes, Check,
                    "DriveLife service post-reset diagnostic", AlarmType.AlwaysPersisted, null);
            }

            private void Check() {
                mSample++;
                try {
                    // Each line is stamped with real wall-clock time. The batch is written on
                    // samples 3, 6, 9 and 12 and emptied after each write.
                    mBatch.Append(DateTime.Now.ToString("HH:mm:ss.fff"))
                        .Append(" SERVICE TRIP RESET PROBE role=").Append(mRole)
                        .Append(" sample=").Append(mSample)
                        .Append(ServiceDiagnosticState(mActor, mCar))
                        .Append("\r\n");
                    if ((mSample % 3) == 0 || mSample == kMaxSamples) {
                        DriveLifeController.ServiceResetLog(mBatch.ToString(), false);
                        mBatch.Length = 0;
                    }
                } catch (ResetException) { throw; }
                catch (Exception e) {
                    DriveLifeController.RideLog("SERVICE TRIP RESET PROBE ERROR role="
                        + mRole + " sample=" + mSample + " error=" + e);
                }
                // Reschedules until the twelfth sample, so the probe spans about six sim minutes
                // after it starts.
                if (mSample < kMaxSamples) {
                    try { Schedule(); } catch (ResetException) { throw; }
                    catch (Exception e) {
                        DriveLifeController.RideLog("SERVICE TRIP RESET PROBE SCHEDULE ERROR "
                            + e.GetType().Name + ": " + e.Message);
                    }
                } else {
                    DriveLifeController.RideLog("SERVICE TRIP RESET PROBE FINISHED role=" + mRole);
                }
            }
        }

        /// <summary>
        /// Localized service label, used in messages and compared against the painting label for
        /// role 3.
        /// </summary>
        protected abstract string ServiceName { get; }
        /// <summary>
        /// 0 selects any free visitor space; any other value selects the space assigned to that
        /// role and is the key in the role reservation table.
        /// </summary>
        protected abstract int ServiceParkingRole { get; }
        /// <summary>
        /// Availability test. It passes only for player-directed use by a non-pet Sim in the active
        /// household, on an active-household car with no service in progress and no payment
        /// pending.
        /// </summary>
        public static bool ServiceTest(Sim actor, CarOwnable target, bool isAutonomous) {
            return !isAutonomous && actor != null && actor.IsInActiveHousehold && !actor.IsPet
                && target != null && DriveLifeController.IsActiveHouseholdCar(target)
                && !DriveLifeController.IsAutoCenterServiceInProgress(target)
                && !DriveLifeController.IsAutoCenterServicePaymentPending(target);
        }
        /// <summary>
        /// Menu path with a single localized entry.
        /// </summary>
        public static string[] ServicePath() { return new string[] { DriveText.L("Поехать в автомастерскую", "Drive to Auto Center") }; }
    }
}
