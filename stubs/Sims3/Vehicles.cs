// Stand-in for The Sims 3 script API: plain code written from the mod's callers, not the game's.
using System;
using System.Collections.Generic;
using Sims3.SimIFace;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Core;

namespace Sims3.Gameplay.Objects.Vehicles
{
    /// <summary>A vehicle carries its driver: the seated sim is parented to it and moves with it.</summary>
    public partial class Vehicle : GameObject
    {
        public Sim Driver;
        public bool PendingUse;
        internal ParkingSpace mParkingSpace;

        /// <summary>Seats the sim as driver; a parked vehicle leaves its space.</summary>
        internal void TakeDriver(Sim sim)
        {
            Driver = sim;
            sim.Parent = this;
            if (mParkingSpace != null) mParkingSpace.ReleaseParkedVehicle(this);
        }
    }

    public partial class Car : Vehicle
    {
        public const float kExitDistance = 1.5f;

        /// <summary>Units a game second; a ride is slowed to a share of it.</summary>
        public float CarSpeed = 2f;
        public float CarAcceleration = 5f;

        /// <summary>The driver leaves the seat and stands beside the car.</summary>
        public bool GetOut(Sim sim, bool immediate)
        {
            if (sim == null || !ReferenceEquals(Driver, sim)) return false;
            Driver = null;
            if (ReferenceEquals(sim.Parent, this)) sim.Parent = null;
            Vector3 forward = Route.FlatDirection(ForwardVector, new Vector3(0f, 0f, 1f));
            sim.SetPosition(Position + new Vector3(-forward.z, 0f, forward.x) * kExitDistance);
            return true;
        }

        /// <summary>Parks this car in the space (the mod finds this method by name).</summary>
        public bool TryParkCarInSpace(ParkingSpace parkingSpace)
        {
            return parkingSpace != null && Driver == null && parkingSpace.TryParkVehicle(this);
        }
    }

    public partial class CarOwnable : Car, IUsesParkingSpace, Sims3.Gameplay.Interfaces.IOwnableVehicle
    {
        /// <summary>The lot the car belongs to.</summary>
        public Lot LotHome;

        /// <summary>The home lot of the sim who last reserved this car, else the car's own home lot.</summary>
        public Lot GetOwnerLot()
        {
            foreach (Sim sim in Queries.GetObjects<Sim>())
                if (ReferenceEquals(sim.GetPreferredVehicle(), this) && sim.LotHome != null) return sim.LotHome;
            return LotHome;
        }

        public bool CanBeUsedBy(Sim sim, bool autonomous)
        {
            return sim != null && !HasBeenDestroyed && !InInventory && !PendingUse && (Driver == null || ReferenceEquals(Driver, sim));
        }
    }

    /// <summary>A space holds at most one parked vehicle and may be reserved for one.</summary>
    public partial class ParkingSpace : GameObject
    {
        private IUsesParkingSpace mReservedVehicle;
        private IUsesParkingSpace mParkedVehicle;

        public IUsesParkingSpace ReservedVehicle { get { return mReservedVehicle; } }

        public IUsesParkingSpace GetParkedVehicle() { return mParkedVehicle; }

        public void UnReserveSpot(IUsesParkingSpace vehicle)
        {
            if (ReferenceEquals(mReservedVehicle, vehicle)) mReservedVehicle = null;
        }

        /// <summary>Puts the vehicle on the space unless another vehicle holds or reserved it.</summary>
        public bool TryParkVehicle(Vehicle vehicle)
        {
            IUsesParkingSpace user = vehicle as IUsesParkingSpace;
            if (user == null || vehicle.HasBeenDestroyed || vehicle.Driver != null) return false;
            if (mParkedVehicle != null && !ReferenceEquals(mParkedVehicle, user)) return false;
            if (mReservedVehicle != null && !ReferenceEquals(mReservedVehicle, user)) return false;
            if (vehicle.mParkingSpace != null && vehicle.mParkingSpace != this) vehicle.mParkingSpace.ReleaseParkedVehicle(vehicle);
            mParkedVehicle = user;
            vehicle.mParkingSpace = this;
            vehicle.SetPosition(Position);
            vehicle.SetForward(ForwardVector);
            return true;
        }

        internal void ReleaseParkedVehicle(Vehicle vehicle)
        {
            if (ReferenceEquals(mParkedVehicle, vehicle)) mParkedVehicle = null;
            if (ReferenceEquals(vehicle.mParkingSpace, this)) vehicle.mParkingSpace = null;
        }
    }
}
namespace Sims3.Gameplay.Objects.Vehicles
{
    public partial class Taxi : Car { }
    public interface IUsesParkingSpace { }
}
