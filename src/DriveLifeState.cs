/*
 * Defines the persistable records that hold the mod's saved state: per-vehicle condition and
 * service data, auto-center repair bays, service parking markers and per-household fine totals.
 * DriveLifePersistedData is the root that gathers them into lists with the auto-center's lot and
 * staff identifiers. Objects, lots, Sims and households are referenced by numeric ids, and moments
 * in time by tick counts, rather than by live object references.
 */
using System.Collections.Generic;
using Sims3.SimIFace;

namespace VelvaLia.DriveLife
{
    /// <summary>
    /// Per-vehicle record keyed by VehicleId, holding resources, ownership, last known location,
    /// ride speed, paid-service timing and auto-center paint and repair settings.
    /// </summary>
    [Persistable]
    public sealed class VehicleState : IPersistPreSave
    {
        public ObjectGuid VehicleId;
        public float Fuel;
        public float Condition;
        public float Cleanliness;
        public bool DirtyFineIssued;
        public long LastDirtyFineTick;
        public ulong PreferredOwnerSimDescriptionId;
        public string CatalogIdentity;
        public string TypeIdentity;
        public ulong LastLotId;
        public float LastPositionX;
        public float LastPositionY;
        public float LastPositionZ;
        public long LastTouchSerial;
        public int RideSpeedLevel;
        public int PaidServiceRole;
        public long PaidServiceStartTick;
        public long PaidServiceEndTick;
        public float PaidServiceStartPercent;
        public int AutoCenterGarageRequest;
        public int AutoCenterPaintColor;
        public bool AutoCenterPaintColorConfirmed;
        public bool AutoCenterPaidPaintAfterRepair;
        public string AutoCenterPaintDesignPreset;
        public string AutoCenterPaintOriginalPreset;
        public ulong AutoCenterPaintPayerId;
        public ulong AutoCenterPaintPayeeId;
        public int AutoCenterPaintAmountPaid;

        /// <summary>
        /// New vehicles start with fuel, condition and cleanliness at 100. The design preset starts
        /// as an empty string rather than null, while the other string fields stay null.
        /// </summary>
        public VehicleState()
        {
            Fuel = 100f;
            Condition = 100f;
            Cleanliness = 100f;
            RideSpeedLevel = 2;
            AutoCenterGarageRequest = 3;
            AutoCenterPaintColor = 0;
            AutoCenterPaintColorConfirmed = false;
            AutoCenterPaintDesignPreset = "";
        }

        /// <summary>
        /// Chains to the parameterless constructor so every default is applied before the id is
        /// assigned.
        /// </summary>
        public VehicleState(ObjectGuid id)
            : this()
        {
            VehicleId = id;
        }

        /// <summary>
        /// The pre-save hook hands off to the controller's shared save preparation and does not use
        /// any of this instance's fields.
        /// </summary>
        public void PersistPreSave()
        {
            DriveLifeController.PrepareForSave();
        }
    }

    /// <summary>
    /// One repair bay on a lot: its position and forward direction, the car currently in it, and
    /// the sale cycle with its buyer, funds before and after, and due ticks.
    /// </summary>
    [Persistable]
    public sealed class AutoCenterRepairBay
    {
        public ulong LotId;
        public float X;
        public float Y;
        public float Z;
        public float ForwardX;
        public float ForwardY;
        public float ForwardZ;
        public int Level;
        public string BrokenCarResourceKey;
        public ulong CurrentCarObjectId;
        public ulong SaleReadyObjectId;
        public long SaleDueTick;
        public ulong SaleBuyerId;
        public long SaleBuyerQueuedTick;
        public ulong LastSoldObjectId;
        public long SaleBuyerReachedCarTick;
        public ulong LastSaleFounderId;
        public int LastSaleFundsBefore;
        public int LastSaleFundsAfter;
        public long LastSaleTick;
        public long RefillDueTick;
        public AutoCenterRepairBay()
        {
            // Starts empty rather than null, so the key string can be read without a null check on
            // new bays.
            BrokenCarResourceKey = "";
        }
    }

    /// <summary>
    /// Unlike a repair bay, a marker stores only the X and Z parts of its forward direction, plus a
    /// role value.
    /// </summary>
    [Persistable]
    public sealed class AutoCenterServiceParkingMarker
    {
        public ulong LotId;
        public float X;
        public float Y;
        public float Z;
        public float ForwardX;
        public float ForwardZ;
        public int Role;
    }

    /// <summary>
    /// Running total of unpaid dirty-car fines for one household, held as a long.
    /// </summary>
    [Persistable]
    public sealed class DirtyFineHouseholdAccount
    {
        public ulong HouseholdId;
        public long UnpaidDirtyCarFines;
    }

    [Persistable]
    public sealed class DriveLifePersistedData
    {
        public int SchemaVersion;
        public long NextTouchSerial;
        public List<VehicleState> VehicleStates;
        public List<DirtyFineHouseholdAccount> DirtyFineAccounts;
        public ulong AutoCenterLotId;
        public ulong AutoCenterFounderId;
        public int AutoCenterFounderAge;
        public ulong AutoCenterMasterId;
        public int AutoCenterMasterAge;
        public ulong AutoCenterPlayerMechanicId;
        public List<AutoCenterRepairBay> AutoCenterRepairBays;
        public List<AutoCenterServiceParkingMarker> AutoCenterServiceParkingMarkers;

        public DriveLifePersistedData()
        {
            // Freshly created data starts at schema version 5, and every list starts empty rather
            // than null.
            SchemaVersion = 5;
            NextTouchSerial = 0;
            VehicleStates = new List<VehicleState>();
            DirtyFineAccounts = new List<DirtyFineHouseholdAccount>();
            AutoCenterLotId = 0;
            AutoCenterFounderId = 0;
            AutoCenterFounderAge = 0;
            AutoCenterMasterId = 0;
            AutoCenterMasterAge = 0;
            AutoCenterPlayerMechanicId = 0;
            AutoCenterRepairBays = new List<AutoCenterRepairBay>();
            AutoCenterServiceParkingMarkers = new List<AutoCenterServiceParkingMarker>();
        }
    }
}
