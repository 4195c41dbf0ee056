/*
 * Manages the parking spaces on the auto center lot. Spaces get service roles (1 refueling, 2 car
 * wash, 3 repairs) from saved markers that match a space by position and facing. Unmarked spaces,
 * role 0, serve visitors. A throttled sweep sends foreign cars parked there back to their owners'
 * household inventory, or destroys them when no owner lot is found. Active-household sims can move
 * their own parked car onto a marked service space, and each move is checked and undone if it
 * fails. Every lookup starts from AutoCenterLot() and the lot's ParkingSpace list, and
 * ResetException is always rethrown so that sim resets are not swallowed.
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
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.Gameplay.Services;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.UI;

namespace VelvaLia.DriveLife
{
    public partial class DriveLifeController
    {
        private static void MaintainAutoCenterParkingForCustomers(Lot lot)
        {
            // Profiling is begun before any early return, and the finally block always ends it, so
            // every exit path closes the measurement.
            long backendTicks = Talsavel.Performance.ProfileClient.Begin("DriveLife", "MaintainAutoCenterParkingForCustomers");
            try
            {
                // The sweep runs only for the lot that AutoCenterLot() currently returns; other
                // lots passed in are ignored.
                if (lot == null || !object.ReferenceEquals(lot, AutoCenterLot())) return;
                long now = SimClock.CurrentTicks;
                // Throttle: a stored value of zero lets the first call run, and after that the
                // sweep runs at most once per 2 seconds of sim time.
                if (sAutoCenterParkingSweepNextAt != 0L && now < sAutoCenterParkingSweepNextAt) return;
                sAutoCenterParkingSweepNextAt = now + SimClock.ConvertToTicks(2f, TimeUnit.Seconds);
                try
                {
                    ParkingSpace[] spaces = PerformanceLotObjects<ParkingSpace>(lot);
                    if (spaces == null) return;
                    for (int i = 0; i < spaces.Length; i++)
                    {
                        ParkingSpace space = spaces[i];
                        if (space == null || space.HasBeenDestroyed) continue;
                        CarOwnable car = space.GetParkedVehicle() as CarOwnable;
                        if (car == null || car.HasBeenDestroyed || !object.ReferenceEquals(car.LotCurrent, lot)) continue;
                        if (!object.ReferenceEquals(space.GetParkedVehicle(), car)) continue;
                        // Cars owned by the active household are never touched; only other
                        // households' or unowned cars are candidates.
                        if (IsActiveHouseholdCar(car)) continue;
                        // A car that is being driven or has a pending use is left alone. If
                        // reading these members throws, the car is also skipped rather than
                        // handled.
                        try { if (car.Driver != null || car.PendingUse) continue; } catch (ResetException) { throw; } catch { continue; }
                        long retryAt;
                        // Per-car cooldown keyed by ObjectId, lasting DirtyCarFineThreshold
                        // seconds. A car that was preserved, or whose return failed, is retried
                        // only after it expires, not on every 2-second sweep.
                        if (sAutoCenterForeignCarRetryAt.TryGetValue(car.ObjectId, out retryAt) && now < retryAt) continue;
                        sAutoCenterForeignCarRetryAt[car.ObjectId] = now + SimClock.ConvertToTicks(DirtyCarFineThreshold, TimeUnit.Seconds);
                        Lot ownerLot = null;
                        try { ownerLot = car.LotHome; } catch (ResetException) { throw; } catch { }
                        // The home lot is used first; GetOwnerLot() is the fallback only when
                        // LotHome is null or throws.
                        if (ownerLot == null) { try { ownerLot = car.GetOwnerLot(); } catch (ResetException) { throw; } catch { } }
                        // An owner lot counts only if it is not the auto center itself and its id
                        // is neither 0 nor ulong.MaxValue. Any other case falls through to
                        // destruction.
                        if (ownerLot != null && !object.ReferenceEquals(ownerLot, lot) && ownerLot.LotId != 0UL && ownerLot.LotId != ulong.MaxValue)
                        {
                            Household ownerHousehold = null;
                            try { ownerHousehold = ownerLot.Household; } catch (ResetException) { throw; } catch { }
                            // If the owner lot has no household, belongs to the active household,
                            // or has no shared inventory, the car is kept where it is and only
                            // logged.
                            if (ownerHousehold == null || object.ReferenceEquals(ownerHousehold, Household.ActiveHousehold) || ownerHousehold.SharedFamilyInventory == null || ownerHousehold.SharedFamilyInventory.Inventory == null)
                            { Log("AUTOCENTER FOREIGN PARKING preserve unidentified owner car=" + car.ObjectId); continue; }
                            bool moved = false;
                            // TryToAdd's result is logged but not acted on, so a car the inventory
                            // refuses stays parked until its cooldown allows another try.
                            try { moved = ownerHousehold.SharedFamilyInventory.Inventory.TryToAdd(car); } catch (ResetException) { throw; } catch (Exception ex) { Log("AUTOCENTER FOREIGN PARKING return failed=" + ex.GetType().Name); }
                            Log("AUTOCENTER FOREIGN PARKING return_to_owner car=" + car.ObjectId + " ok=" + moved.ToString());
                        }
                        else
                        {
                            Log("AUTOCENTER FOREIGN PARKING remove_unowned car=" + car.ObjectId + " space=" + space.ObjectId);
                            // The car is unowned, or its owner lot is invalid or is the auto
                            // center, so it is destroyed outright.
                            car.Destroy();
                        }
                    }
                    // A crude bound on the cooldown map: past 400 entries, all cooldowns reset at
                    // once, and every foreign car becomes eligible again on the next sweep.
                    if (sAutoCenterForeignCarRetryAt.Count > 400) sAutoCenterForeignCarRetryAt.Clear();
                }
                catch (ResetException) { throw; }
                catch (Exception ex) { ReportErrorOnce("AUTOCENTER_FOREIGN_PARKING", ex); }
            }
            finally { Talsavel.Performance.ProfileClient.End(backendTicks); }
        }

        // ==================== AUTO CENTER SERVICE PARKING ====================

        public static ParkingSpace FindAutoCenterServiceParking(int role)
        {
            // Only roles 1 to 3 have service spaces. Painting, role 4 in PaidServiceRole, has no
            // parking role, so it returns null here.
            if (role < 1 || role > 3) return null;
            EnsureStateStore();
            Lot lot = AutoCenterLot();
            if (lot == null) return null;
            ParkingSpace[] spaces = PerformanceLotObjects<ParkingSpace>(lot);
            if (spaces == null) return null;
            // Returns the first space in lot-object order whose saved marker gives this role. Each
            // role keeps at most one marker per lot, but that one marker could match more than one
            // nearby space.
            for (int i = 0; i < spaces.Length; i++) if (spaces[i] != null && GetAutoCenterServiceParkingRole(spaces[i]) == role) return spaces[i];
            return null;
        }

        public static bool IsAutoCenterVisitorParking(ParkingSpace parking)
        {
            Lot lot = AutoCenterLot();
            // A visitor space is any live space on the auto center lot with no matching role
            // marker (role 0).
            return lot != null && parking != null && !parking.HasBeenDestroyed && object.ReferenceEquals(parking.LotCurrent, lot) && GetAutoCenterServiceParkingRole(parking) == 0;
        }

        public static ParkingSpace FindAutoCenterVisitorParking(CarOwnable car)
        {
            Lot lot = AutoCenterLot();
            if (lot == null || car == null || car.HasBeenDestroyed) return null;
            ParkingSpace[] spaces = PerformanceLotObjects<ParkingSpace>(lot);
            if (spaces == null) return null;
            // Picks the first visitor space that no other car occupies and that no other trip has
            // reserved. The incoming car itself does not count as occupying a space.
            for (int i = 0; i < spaces.Length; i++) if (IsAutoCenterVisitorParking(spaces[i]) && !IsAutoCenterServiceParkingOccupied(spaces[i], car) && !DriveLifeAutoCenterBase.IsParkingReservedForAnotherTrip(spaces[i], car)) return spaces[i];
            return null;
        }

        public static bool IsAutoCenterServiceParkingOccupied(ParkingSpace parking, CarOwnable incoming)
        {
            // A null space, or one not on a lot, is treated as occupied so that callers never
            // choose it.
            if (parking == null || parking.LotCurrent == null) return true;
            IUsesParkingSpace parkedVehicle = parking.GetParkedVehicle();
            // The space's own parked-vehicle link decides first. Only when it is empty, or holds
            // the incoming car, do we fall back to proximity.
            if (parkedVehicle != null && !object.ReferenceEquals(parkedVehicle, incoming)) return true;

            // Proximity check for cars standing on a space without being linked to it. Each other
            // car is assigned to its single nearest space within squared distance 5 (radius about
            // 2.24), and the space is occupied if it is that nearest space for any car.
            CarOwnable[] cars = PerformanceLotObjects<CarOwnable>(parking.LotCurrent);
            ParkingSpace[] spaces = PerformanceLotObjects<ParkingSpace>(parking.LotCurrent);
            if (cars == null || spaces == null) return false;
            for (int c = 0; c < cars.Length; c++)
            {
                CarOwnable other = cars[c];
                if (other == null || other.HasBeenDestroyed || object.ReferenceEquals(other, incoming)) continue;
                float bestDistance = 5f;
                ParkingSpace nearest = null;
                for (int s = 0; s < spaces.Length; s++)
                {
                    ParkingSpace candidate = spaces[s];
                    if (candidate == null) continue;
                    float dx = other.Position.x - candidate.Position.x;
                    float dz = other.Position.z - candidate.Position.z;
                    float distance = dx * dx + dz * dz;
                    // A candidate must be nearer by more than 0.01 to replace the best. A near tie
                    // clears the pick, so a car midway between two spaces (squared distances 3.000
                    // and 3.005) counts for neither unless a later space is clearly closer.
                    if (distance < bestDistance - 0.01f)
                    {
                        bestDistance = distance;
                        nearest = candidate;
                    }
                    else if (Math.Abs(distance - bestDistance) <= 0.01f)
                    {
                        nearest = null;
                    }
                }
                if (object.ReferenceEquals(nearest, parking)) return true;
            }
            return false;
        }

        private static bool IsPhysicallyParkedAtAutoCenter(CarOwnable car)
        {
            Lot lot = AutoCenterLot();
            if (car == null || car.HasBeenDestroyed || lot == null || !object.ReferenceEquals(car.LotCurrent, lot)) return false;
            // Only the active household's cars that nobody is driving qualify; foreign cars are
            // handled by the sweep instead.
            if (car.Driver != null || !IsActiveHouseholdCar(car)) return false;
            bool removed;
            // If the inventory flag can be read and marks the car as removed, it is not treated as
            // parked, even while still on the lot.
            if (TryGetInventoryFlag(car, out removed) && removed) return false;
            ParkingSpace[] spaces = PerformanceLotObjects<ParkingSpace>(lot);
            if (spaces == null) return false;
            // An exact parked-vehicle link is accepted first. The loop below is the fallback for a
            // car standing within squared distance 5 of any space without being linked to it.
            for (int i = 0; i < spaces.Length; i++) if (spaces[i] != null && object.ReferenceEquals(spaces[i].GetParkedVehicle(), car)) return true;
            for (int i = 0; i < spaces.Length; i++)
            {
                ParkingSpace space = spaces[i];
                if (space != null)
                {
                    Vector3 carPosition = car.Position;
                    Vector3 spacePosition = space.Position;
                    float dx = carPosition.x - spacePosition.x;
                    float dz = carPosition.z - spacePosition.z;
                    if (dx * dx + dz * dz <= 5f) return true;
                }
            }
            return false;
        }

        public static bool IsAutoCenterServiceInProgress(CarOwnable car)
        {
            if (car == null || car.HasBeenDestroyed) return false;
            VehicleState state = FindState(car.ObjectId);
            // A stored PaidServiceRole other than 0 means a paid service is under way; a car with
            // no stored state is never in service.
            return state != null && state.PaidServiceRole != 0;
        }

        public static bool CanTransferAutoCenterParking(Sim actor, CarOwnable car)
        {
            Lot lot = AutoCenterLot();
            // The actor must be a non-pet member of the active household and be on the auto center
            // lot, and the car must pass the physical-parking test.
            return actor != null && actor.IsInActiveHousehold && !actor.IsPet && lot != null && object.ReferenceEquals(actor.LotCurrent, lot) && IsPhysicallyParkedAtAutoCenter(car);
        }

        private static ParkingSpace FindAutoCenterCarSourceParking(CarOwnable car)
        {
            // This gate applies the same distance test as below. While positions do not change,
            // the proximity search that follows therefore finds a space whenever the gate passes.
            if (!IsPhysicallyParkedAtAutoCenter(car)) return null;
            Lot lot = AutoCenterLot();
            ParkingSpace[] spaces = lot == null ? null : PerformanceLotObjects<ParkingSpace>(lot);
            if (spaces == null) return null;
            int i;
            for (i = 0; i < spaces.Length; i++) if (spaces[i] != null && object.ReferenceEquals(spaces[i].GetParkedVehicle(), car)) return spaces[i];
            ParkingSpace best = null;
            // Nearest space within squared distance 5. Because the comparison is <=, an exact tie
            // goes to the later space in the array.
            float bestDistanceSquared = 5f;
            for (int n = 0; n < spaces.Length; n++)
            {
                ParkingSpace candidate = spaces[n];
                if (candidate == null) continue;
                Vector3 carPosition = car.Position;
                Vector3 candidatePosition = candidate.Position;
                float dx = carPosition.x - candidatePosition.x;
                float dz = carPosition.z - candidatePosition.z;
                float distanceSquared = dx * dx + dz * dz;
                if (distanceSquared <= bestDistanceSquared)
                {
                    best = candidate;
                    bestDistanceSquared = distanceSquared;
                }
            }
            return best;
        }

        private static bool VerifyAutoCenterCarOnSpace(CarOwnable car, ParkingSpace space)
        {
            // Confirms after a park attempt that the car is on the space's lot, has no driver, and
            // has not been flagged as removed from inventory.
            if (car == null || car.HasBeenDestroyed || space == null || !object.ReferenceEquals(car.LotCurrent, space.LotCurrent) || car.Driver != null) return false;
            bool removed;
            if (TryGetInventoryFlag(car, out removed) && removed) return false;
            // The space must now report this exact car as its parked vehicle.
            if (!object.ReferenceEquals(space.GetParkedVehicle(), car)) return false;
            CarOwnable[] cars = PerformanceWorldObjects<CarOwnable>();
            if (cars == null) return false;
            // Finally, the car must still be among the world's CarOwnable objects, so that a car
            // lost during parking is reported as a failure.
            for (int i = 0; i < cars.Length; i++) if (object.ReferenceEquals(cars[i], car)) return true;
            return false;
        }

        public static bool TransferAutoCenterParking(Sim actor, CarOwnable car, int role)
        {
            // Checks run in this order: eligibility, role range, vehicle state, pending payment,
            // active service, source space, destination space, a fresh check of the destination's
            // role and lot, same-space, and occupancy. Each failure notifies the player and
            // returns false before the car is touched.
            if (!CanTransferAutoCenterParking(actor, car)) return false;
            if (role < 1 || role > 3) return false;
            VehicleState state = GetOrCreateState(car);
            if (state == null) return false;
            if (IsAutoCenterServicePaymentPending(car))
            {
                Notify(DriveText.L("Drive Life: перепарковаться можно только после завершения или отмены оплаты.", "Drive Life: finish or cancel the payment before moving the car."), true);
                Log("SERVICE REPARK BLOCKED pending_payment car=" + car.ObjectId);
                return false;
            }
            // A car in paid service cannot be moved. The name shown covers role 4, painting, which
            // has no parking role of its own.
            if (state.PaidServiceRole != 0)
            {
                string serviceName = DriveText.L("текущего обслуживания", "the current service");
                if (state.PaidServiceRole == 1) serviceName = DriveText.L("заправки", "refueling");
                else if (state.PaidServiceRole == 2) serviceName = DriveText.L("автомойки", "the car wash");
                else if (state.PaidServiceRole == 3) serviceName = DriveText.L("ремонта", "repairs");
                else if (state.PaidServiceRole == 4) serviceName = DriveText.L("покраски", "painting");
                Notify(DriveText.L("Drive Life: перепарковаться можно только после окончания ", "Drive Life: the car can only be moved after completion of ") + serviceName + ".", true);
                return false;
            }

            ParkingSpace source = FindAutoCenterCarSourceParking(car);
            ParkingSpace dest = FindAutoCenterServiceParking(role);
            if (source == null) { Notify(DriveText.L("Drive Life: машина должна находиться на парковочном месте автомастерской.", "Drive Life: the car must be in an auto center parking space."), true); return false; }
            if (dest == null) { Notify(DriveText.L("Drive Life: парковка для услуги «", "Drive Life: the parking space for «") + AutoCenterServiceParkingRoleName(role) + DriveText.L("» не назначена.", "» has not been assigned."), true); return false; }
            // Re-reads the destination's role and lot so that the move is refused if the marker or
            // the auto center lot no longer agrees with the lookup just made.
            if (GetAutoCenterServiceParkingRole(dest) != role || !object.ReferenceEquals(dest.LotCurrent, AutoCenterLot()))
            {
                Notify(DriveText.L("Drive Life: назначение парковки изменилось. Проверь метки мест.", "Drive Life: the parking assignment has changed. Check the space labels."), true);
                return false;
            }
            if (object.ReferenceEquals(source, dest) || object.ReferenceEquals(dest.GetParkedVehicle(), car)) { Notify(DriveText.L("Drive Life: автомобиль уже находится на выбранной парковке.", "Drive Life: the car is already in the selected parking space."), false); return false; }
            if (IsAutoCenterServiceParkingOccupied(dest, car)) { Notify(DriveText.L("Drive Life: выбранное парковочное место занято.", "Drive Life: the selected parking space is occupied."), true); return false; }

            try
            {
                Vehicle nativeCar = car;
                if (nativeCar == null) { Notify(DriveText.L("Drive Life: не удалось определить автомобиль для перепарковки.", "Drive Life: the car to move could not be identified."), true); return false; }
                RideLog("SERVICE REPARK TARGET role=" + role + " car=" + car.ObjectId + " source=" + source.ObjectId + " dest=" + dest.ObjectId + " destRole=" + GetAutoCenterServiceParkingRole(dest) + " destPos=" + dest.Position);
                // TryParkVehicle's return value is only logged. Success is decided by
                // VerifyAutoCenterCarOnSpace, which inspects the actual resulting state.
                bool accepted = dest.TryParkVehicle(nativeCar);
                bool verified = VerifyAutoCenterCarOnSpace(car, dest);
                RideLog("SERVICE REPARK EXACT RESULT role=" + role + " car=" + car.ObjectId + " accepted=" + accepted + " physical=" + verified + " dest=" + dest.ObjectId);
                // On a failed move the car is parked back on its source space, unless it was
                // destroyed. The player is warned not to save when the car could not be restored
                // either.
                if (!verified)
                {
                    bool restored = false;
                    if (!car.HasBeenDestroyed)
                    {
                        source.TryParkVehicle(nativeCar);
                        restored = VerifyAutoCenterCarOnSpace(car, source);
                    }
                    RideLog("SERVICE REPARK EXACT RESTORE car=" + car.ObjectId + " restored=" + restored);
                    Notify(restored ? DriveText.L("Drive Life: перестановка не удалась. Машина осталась на прежнем месте.", "Drive Life: moving failed. The car remains in its original space.") : DriveText.L("Drive Life: перестановка не удалась! Проверь машину и не сохраняй игру.", "Drive Life: moving failed! Check the car and do not save the game."), true);
                    return false;
                }
                // Identity and tooltip are refreshed only after the car is verified on the new
                // space.
                UpdateStateIdentity(car, state, true);
                ApplyNativeTooltipName(car);
                RideLog("SERVICE REPARK EXACT SUCCESS role=" + role + " car=" + car.ObjectId);
                return true;
            }
            catch (ResetException) { throw; }
            catch (Exception ex)
            {
                RideLog("SERVICE REPARK EXACT ERROR role=" + role + " error=" + ex.ToString());
                Notify(DriveText.L("Drive Life: ошибка перестановки автомобиля. Не сохраняй игру, если машина исчезла.", "Drive Life: an error occurred while moving the car. Do not save if the car has disappeared."), true);
                return false;
            }
        }

        private static string AutoCenterServiceParkingRoleName(int role)
        {
            if (role == 1) return DriveText.L("Заправка", "Refueling");
            if (role == 2) return DriveText.L("Автомойка", "Car wash");
            if (role == 3) return DriveText.L("Ремонт", "Repairs");
            // Any role outside 1 to 3, including 0, reads as unassigned.
            return DriveText.L("Не назначено", "Unassigned");
        }

        private static bool AutoCenterServiceParkingMatches(AutoCenterServiceParkingMarker marker, ParkingSpace parking)
        {
            // A marker matches only a space on the lot whose id it stores. Its saved position must
            // lie within 0.5 units, since 0.25 is the squared limit.
            if (marker == null || parking == null || parking.LotCurrent == null || marker.LotId != parking.LotCurrent.LotId) return false;
            Vector3 pos = parking.Position;
            float dx = marker.X - pos.x;
            float dy = marker.Y - pos.y;
            float dz = marker.Z - pos.z;
            if (dx * dx + dy * dy + dz * dz > 0.25f) return false;
            float markerLength = (float)Math.Sqrt(marker.ForwardX * marker.ForwardX + marker.ForwardZ * marker.ForwardZ);
            // A marker saved with no horizontal facing matches on position alone. A space with no
            // horizontal facing never matches a marker that has one.
            if (markerLength <= 0.0001f) return true;
            Vector3 forward = parking.ForwardVector;
            float currentLength = (float)Math.Sqrt(forward.x * forward.x + forward.z * forward.z);
            if (currentLength <= 0.0001f) return false;
            float ddx = marker.ForwardX / markerLength - forward.x / currentLength;
            float ddz = marker.ForwardZ / markerLength - forward.z / currentLength;
            // Both facings are reduced to unit vectors in the XZ plane. For unit vectors the
            // squared difference is 2 - 2cos θ, so the limit of 0.04 gives cos θ ≥ 0.98, which
            // lets the facing differ by about 11.5 degrees.
            return ddx * ddx + ddz * ddz <= 0.04f;
        }

        public static bool CanConfigureAutoCenterParking(Sim actor, ParkingSpace parking)
        {
            if (actor == null || !actor.IsInActiveHousehold || actor.IsPet || parking == null || parking.LotCurrent == null) return false;
            EnsureStateStore();
            // Configuration is allowed only on the lot saved as AutoCenterLotId, and never while
            // that id is 0.
            return sPersistedData.AutoCenterLotId != 0UL && parking.LotCurrent.LotId == sPersistedData.AutoCenterLotId;
        }

        public static int GetAutoCenterServiceParkingRole(ParkingSpace parking)
        {
            if (parking == null) return 0;
            EnsureStateStore();
            List<AutoCenterServiceParkingMarker> markers = sSavedAutoCenterServiceParkingMarkers;
            // The first matching marker wins; 0 means the space is unmarked, which is a visitor
            // space.
            for (int i = 0; i < markers.Count; i++) if (AutoCenterServiceParkingMatches(markers[i], parking)) return markers[i].Role;
            return 0;
        }

        public static bool AssignAutoCenterServiceParkingRole(Sim actor, ParkingSpace parking, int role)
        {
            // Role 0 is valid here and clears the space's marker; roles 1 to 3 assign one.
            if (!CanConfigureAutoCenterParking(actor, parking) || role < 0 || role > 3) return false;
            try
            {
                List<AutoCenterServiceParkingMarker> markers = sSavedAutoCenterServiceParkingMarkers;
                Vector3 pos = parking.Position;
                for (int i = markers.Count - 1; i >= 0; i--)
                {
                    AutoCenterServiceParkingMarker marker = markers[i];
                    // Scanning backwards keeps the indexes valid while removing. Markers are
                    // dropped if they are null, belong to another lot, already hold this role, or
                    // match this space. So each role has at most one marker, and each space at
                    // most one, with markers for other lots purged.
                    if (marker == null || marker.LotId != sPersistedData.AutoCenterLotId || (role != 0 && marker.Role == role) || AutoCenterServiceParkingMatches(marker, parking))
                    {
                        markers.RemoveAt(i);
                    }
                }
                if (role != 0)
                {
                    AutoCenterServiceParkingMarker marker = new AutoCenterServiceParkingMarker();
                    marker.LotId = sPersistedData.AutoCenterLotId;
                    marker.X = pos.x;
                    marker.Y = pos.y;
                    marker.Z = pos.z;
                    marker.Role = role;
                    // The facing is stored with the marker so that AutoCenterServiceParkingMatches
                    // can tell this space apart from a nearby space that faces another way.
                    marker.ForwardX = parking.ForwardVector.x;
                    marker.ForwardZ = parking.ForwardVector.z;
                    markers.Add(marker);
                }
                // The persisted data and the cached list point to the same list, so the saved
                // state and later lookups see this change at once.
                sPersistedData.AutoCenterServiceParkingMarkers = markers;
                sSavedAutoCenterServiceParkingMarkers = markers;
                // The lot's blueprint is written only after the marker list is updated, so it
                // includes the new assignment.
                WritePortableAutoCenterBlueprint(parking.LotCurrent);
                Log("AUTOCENTER PARKING ROLE role=" + AutoCenterServiceParkingRoleName(role) + " lot=" + sPersistedData.AutoCenterLotId + " x=" + pos.x.ToString("0.00") + " z=" + pos.z.ToString("0.00"));
                StyledNotification.Show(new StyledNotification.Format(DriveText.L("Drive Life — парковка: ", "Drive Life — parking: ") + AutoCenterServiceParkingRoleName(role) + DriveText.L(". Метка сохранена.", ". Assignment saved."), StyledNotification.NotificationStyle.kGameMessagePositive));
                return true;
            }
            catch (ResetException) { throw; }
            catch (Exception ex) { ReportErrorOnce("AUTOCENTER_PARKING_MARK", ex); return false; }
        }

        private static string AutoCenterParkingRoleSummary()
        {
            EnsureStateStore();
            string[] names = new string[] { DriveText.L("Заправка", "Refueling"), DriveText.L("Автомойка", "Car wash"), DriveText.L("Ремонт", "Repairs") };
            string summary = "";
            for (int role = 1; role <= 3; role++)
            {
                bool assigned = false;
                List<AutoCenterServiceParkingMarker> markers = sSavedAutoCenterServiceParkingMarkers;
                for (int i = 0; i < markers.Count; i++)
                {
                    AutoCenterServiceParkingMarker marker = markers[i];
                    // A role counts as assigned if any marker on the current auto center lot
                    // carries it. Whether a space still matches that marker is not checked.
                    if (marker != null && marker.LotId == sPersistedData.AutoCenterLotId && marker.Role == role)
                    {
                        assigned = true;
                        break;
                    }
                }
                if (role > 1) summary += "; ";
                // Builds, for example, "Refueling: assigned; Car wash: unassigned; Repairs:
                // assigned", with the separator placed before roles 2 and 3 only.
                summary += names[role - 1] + ": " + (assigned ? DriveText.L("назначена", "assigned") : DriveText.L("не назначена", "unassigned"));
            }
            return summary;
        }

        private static string AutoCenterEquipmentName(GameObject obj)
        {
            if (obj == null) return "";
            // Zero-argument methods are tried first, in this order. The first non-empty string
            // result is returned in lower case.
            string[] names = new string[] { "GetCatalogName", "GetLocalizedName", "GetName" };
            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    MethodInfo method = CachedZeroArgumentMethod(obj.GetType(), names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (method == null || method.ReturnType != typeof(string)) continue;
                    object value = method.Invoke(obj, null);
                    // An exception from any single method is swallowed, and the next name is
                    // tried.
                    if (value is string && !string.IsNullOrEmpty((string)value)) return ((string)value).ToLowerInvariant();
                }
                catch { }
            }
            try
            {
                // String properties are the fallback. All of them share one try block, so an
                // exception on one property ends the property search.
                string[] propertyNames = new string[] { "CatalogName", "DisplayName", "Name" };
                for (int i = 0; i < propertyNames.Length; i++)
                {
                    PropertyInfo prop = CachedProperty(obj.GetType(), propertyNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (prop == null || prop.PropertyType != typeof(string)) continue;
                    object value = prop.GetValue(obj, null);
                    if (value is string && !string.IsNullOrEmpty((string)value)) return ((string)value).ToLowerInvariant();
                }
            }
            catch { }
            // An empty string means no name could be read, including when obj is null.
            return "";
        }
    }
}
