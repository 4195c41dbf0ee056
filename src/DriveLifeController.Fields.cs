/*
 * Holds the controller's shared static state (saved data, tunable wear and price values,
 * per-session caches) and a set of memoizing helpers that use it. Reflection lookups are cached by
 * type, name, flags and kind. World and lot object queries are reused only inside a snapshot scope
 * opened with BeginPerformanceSnapshot and closed with EndPerformanceSnapshot, and that scope is
 * emptied whenever the sim clock tick changes. Vehicle state lookups go through an index that
 * rebuilds when the saved list is replaced, resized or found stale. ConsumeVehicleByDistance
 * groups fuel, condition and cleanliness wear so that the tooltip and travel restriction refresh
 * once per outer call.
 */
using System;
using System.Reflection;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using Sims3.UI;
using Sims3.SimIFace;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Utilities;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.ObjectComponents;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.Gameplay.Objects.Electronics;

using Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife;

namespace VelvaLia.DriveLife
{
    public partial class DriveLifeController
    {
        /// <summary>
        /// DirtyCarFineAmount also sets the default of kTaxiFareFlat, so changing it changes the
        /// taxi fare unless tuning overrides that field.
        /// </summary>
        public const string Version = "0.1.4ay"; public const int DirtyCarFineAmount = 250; public const float DirtyCarFineThreshold = 30f; public const ulong FuelCanisterObjdInstance = 4781284743035923439uL; private const int kAutoCenterFinishedCarSalePrice = 35000; private const int kAutoCenterWagePerTwoHours = 200;
        private const int kRoutineLogBufferLimit = 32768, kProgressLogBufferLimit = 16384;
        private const string kAutoCenterEngineJob = "WorkOnEngine"; private const string kAutoCenterBodyJob = "WorkOnBody"; private const string kAutoCenterWaxJob = "WaxCar"; private const string kAutoCenterRevJob = "RevEngine"; private const string kAutoCenterRepairOutfit = "BelrotixDriveLifeRepairmanUniformV3"; private const string kAutoCenterOverlayOutfit = "BelrotixDriveLifeRepairmanUniformV2"; private const string kAutoCenterLegacyRepairOutfit = "BelrotixDriveLifeRepairman"; private const string kAutoCenterRepairServiceName = "Repairman"; private const string kPortableAutoCenterPrefix = "[DLAC1:"; private const string kPortableAutoCenterSuffix = "]"; private const string kPortableBase64Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/"; private const ulong kAutoCenterPetrolOBJD = 437813624771992977uL; private const ulong kAutoCenterWashOBJD = 2579302559760612693uL;
        /// <summary>
        /// The null check comes first because Dictionary.ContainsKey throws on a null key. A null
        /// car therefore reads as "no payment pending" instead of raising an exception. Entries are
        /// matched by object reference to the car instance.
        /// </summary>
        public static bool IsAutoCenterServicePaymentPending(CarOwnable car) { return car != null && sPendingAutoCenterPayments.ContainsKey(car); }
        [Tunable] private static bool kInstantiator;
        [Tunable]
        public static int kFuelCanisterPrice = 150;
        [Tunable]
        public static float kEmergencyFuelReserve = 2f;
        [Tunable]
        public static float kEmergencyConditionReserve = 2f;
        [Tunable]
        public static float kFuelPercentPerWorldUnit = 0.043913641f;
        /// <summary>
        /// Speed 2 is the baseline at 1.0. Speed 1 costs 1.35 times as much and speed 3 costs 1.75
        /// times as much. The condition and cleanliness multipliers below repeat the same three
        /// values.
        /// </summary>
        [Tunable]
        public static float kFuelMultiplierSpeed1 = 1.35f;
        [Tunable]
        public static float kFuelMultiplierSpeed2 = 1f;
        [Tunable]
        public static float kFuelMultiplierSpeed3 = 1.75f;
        /// <summary>
        /// This rate is half the fuel rate (0.043913641 / 2 ≈ 0.021956821), and the cleanliness
        /// rate is a tenth of it (0.0021956821). If one rate is retuned, the others keep their old
        /// ratio unless they are changed as well.
        /// </summary>
        [Tunable]
        public static float kConditionPercentPerWorldUnit = 0.021956821f;
        [Tunable]
        public static float kConditionMultiplierSpeed1 = 1.35f;
        [Tunable]
        public static float kConditionMultiplierSpeed2 = 1f;
        [Tunable]
        public static float kConditionMultiplierSpeed3 = 1.75f;
        [Tunable]
        public static float kCleanlinessPercentPerWorldUnit = 0.0021956821f;
        [Tunable]
        public static float kCleanlinessMultiplierSpeed1 = 1.35f;
        [Tunable]
        public static float kCleanlinessMultiplierSpeed2 = 1f;
        [Tunable]
        public static float kCleanlinessMultiplierSpeed3 = 1.75f;
        /// <summary>
        /// Weather factors relative to dry weather: rain gives 1.75, light snow 1.25, medium snow
        /// 1.5 and heavy snow 2, so heavy snow doubles the dry value.
        /// </summary>
        [Tunable]
        public static float kCleanlinessWeatherDry = 1f;
        [Tunable]
        public static float kCleanlinessWeatherRain = 1.75f;
        [Tunable]
        public static float kCleanlinessWeatherSnowLight = 1.25f;
        [Tunable]
        public static float kCleanlinessWeatherSnowMedium = 1.5f;
        [Tunable]
        public static float kCleanlinessWeatherSnowHeavy = 2f;
        /// <summary>
        /// PersistableStatic fields are written into the save and restored on load. The instance
        /// can therefore be replaced by a loaded one, so code should not hold on to an old
        /// reference across a load.
        /// </summary>
        [PersistableStatic]
        public static DriveLifePersistedData sPersistedData = new DriveLifePersistedData();
        /// <summary>
        /// PerformanceVehicleState compares this list by reference and by count. Assigning a new
        /// list, for example when a save is loaded, is enough to force the lookup index to rebuild.
        /// </summary>
        [PersistableStatic]
        public static List<VehicleState> sVehicleStates = new List<VehicleState>();
        /// <summary>
        /// The ids and ages are saved with the game. sAutoCenterPersistenceHydrated is not marked
        /// persistent, so it starts false in each new session even when the saved values are
        /// present.
        /// </summary>
        [PersistableStatic] private static ulong sSavedAutoCenterLotId, sSavedAutoCenterFounderId, sSavedAutoCenterMasterId, sSavedAutoCenterPlayerMechanicId; [PersistableStatic] private static int sSavedAutoCenterFounderAge, sSavedAutoCenterMasterAge; private static bool sAutoCenterPersistenceHydrated;
        private static SceneMgrWindow sSceneWindow;
        private static CarOwnable sHoveredCar;
        private static string sHoveredOriginalName = "";
        private static bool sHoverNameApplied;
        private static bool sTooltipReapplyScheduled;
        private static bool sErrorLogged;
        private static string sCleanTooltipText = "";
        private static CarOwnable sTooltipCleanupCar;
        private static Dictionary<string, string> sOriginalCarNames = new Dictionary<string, string>();
        private static Dictionary<Inventory, bool> sFuelCanisterInventoryBusy = new Dictionary<Inventory, bool>();
        private static Dictionary<Inventory, bool> sFuelCanisterInventoryQueued = new Dictionary<Inventory, bool>();
        /// <summary>
        /// Keyed by the car's ObjectGuid, so samples survive a change of object reference but not a
        /// change of guid.
        /// </summary>
        private static Dictionary<ObjectGuid, DirtyCarTravelSample> sDirtyCarTravelSamples = new Dictionary<ObjectGuid, DirtyCarTravelSample>();
        private static AlarmHandle sDirtyCarFineAlarm = AlarmHandle.kInvalidHandle;
        private static Household sDirtyFineFundsHousehold;
        private static bool sDirtyFineCollecting;
        private static bool sDirtyFineCollectionQueued;
        private static long sDirtyFineRuntimeEpoch;
        private static List<string> sDirtyFineNotices = new List<string>();
        private static ulong sDirtyFineNoticeHouseholdId;
        private static bool sDirtyFineNoticeQueued;
        private static Dictionary<string, string> sCleanlinessMaterialStates = new Dictionary<string, string>();
        private static Dictionary<string, bool> sCleanlinessMaterialUnsupported = new Dictionary<string, bool>();
        private static Dictionary<string, List<InteractionObjectPair>> sBlockedStockTravel = new Dictionary<string, List<InteractionObjectPair>>();
        /// <summary>
        /// These collections are readonly, so the dictionary instances are never replaced; only
        /// their contents change. Cars and sims are keyed by object reference, so a recreated
        /// object does not match its older entry.
        /// </summary>
        private static readonly Dictionary<CarOwnable, int> sPendingAutoCenterPayments = new Dictionary<CarOwnable, int>(); private static readonly Dictionary<Sim, List<InteractionObjectPair>> sAutoCenterCustomerTravelHidden = new Dictionary<Sim, List<InteractionObjectPair>>(); private static readonly Dictionary<Sim, AutoCenterCustomerQueueGuard> sAutoCenterCustomerQueueGuards = new Dictionary<Sim, AutoCenterCustomerQueueGuard>(); private static readonly Dictionary<string, bool> sAutoCenterWashJetRunning = new Dictionary<string, bool>();
        [Tunable] public static float kAutoCenterWashJetRadius = 1.35f;
        [Tunable] public static float kAutoCenterPersonalRepairMinutes = 240f; [Tunable] public static int kAutoCenterPersonalRepairPricePerPercent = 35; [Tunable] public static int kAutoCenterPaintPrice = 3500; [Tunable] public static float kAutoCenterPaintMinutes = 180f;
        private static long sAutoCenterPaintPushAt;
        private static long sAutoCenterPersonalRepairPushAt; private static ulong sAutoCenterPersonalRepairLastStageCarId; private static int sAutoCenterPersonalRepairLastStage;
        private static long sAutoCenterWashParkingWarningAt;
        /// <summary>
        /// The default is the dirty-car fine amount of 250. As a Tunable it can be set separately
        /// in tuning.
        /// </summary>
        [Tunable] public static int kTaxiFareFlat = DirtyCarFineAmount;
        /// <summary>
        /// Maps a vehicle id to a tick value. Like the other ulong-keyed tables, it holds no
        /// reference to the object itself.
        /// </summary>
        private static EventListener sTaxiUsedVehicleListener; private static readonly Dictionary<ulong, long> sTaxiFareRecentByVehicle = new Dictionary<ulong, long>();
        private static EventListener sBoughtObjectListener, sInventoryObjectAddedListener;
        private static EventListener sAutoCenterMasterDeathListener, sAutoCenterMasterAgeListener, sAutoCenterMasterInstantiatedListener;
        private static AlarmHandle sAutoCenterStaffProtectionAlarm = AlarmHandle.kInvalidHandle, sAutoCenterWorkAlarm = AlarmHandle.kInvalidHandle, sAutoCenterAccessAlarm = AlarmHandle.kInvalidHandle;
        private static Dictionary<ulong, long> sAutoCenterAccessEjectUntil = new Dictionary<ulong, long>();
        private static Dictionary<Sim, long> sAutoCenterCustomerArrivalUntil = new Dictionary<Sim, long>();
        private static Dictionary<ulong, long> sAutoCenterGhostPresenceLogUntil = new Dictionary<ulong, long>();
        private static long sAutoCenterInboundAccessNextCheckAt;
        private static long sAutoCenterParkingSweepNextAt; private static readonly Dictionary<ObjectGuid, long> sAutoCenterForeignCarRetryAt = new Dictionary<ObjectGuid, long>();
        /// <summary>
        /// One declaration creates three separate dictionary instances, all keyed by ulong id and
        /// holding tick values.
        /// </summary>
        private static Dictionary<ulong, long> sAutoCenterBuyerLeavingUntil = new Dictionary<ulong, long>(), sAutoCenterBuyerDepartureAt = new Dictionary<ulong, long>(), sAutoCenterBuyerRetryAfter = new Dictionary<ulong, long>();
        private static Dictionary<int, long> sAutoCenterSaleDiagnosticAfter = new Dictionary<int, long>();
        private static bool sAutoCenterSaleRebindOnWorldLoad;
        private static Dictionary<string, InteractionDefinition> sAutoCenterEaDefinitionCache = new Dictionary<string, InteractionDefinition>();
        private static long sAutoCenterFounderDeskPushAt;
        private static long sAutoCenterMasterFixerCarPushAt;
        private static int sAutoCenterMasterFixerCarNextJob;
        /// <summary>
        /// The payroll fields are saved with the game, so worked ticks and amounts owed carry over
        /// between sessions. There is one set of fields for the master and one for the player
        /// mechanic, to be read against kAutoCenterWagePerTwoHours of 200.
        /// </summary>
        [PersistableStatic] private static bool sAutoCenterRepairPayrollMigrated;
        [PersistableStatic] private static ulong sAutoCenterPayrollMasterId;
        [PersistableStatic] private static long sAutoCenterPayrollMasterLastTick;
        [PersistableStatic] private static long sAutoCenterPayrollMasterWorkedTicks;
        [PersistableStatic] private static int sAutoCenterPayrollMasterOwed;
        [PersistableStatic] private static ulong sAutoCenterPayrollPlayerId;
        [PersistableStatic] private static long sAutoCenterPayrollPlayerLastTick;
        [PersistableStatic] private static long sAutoCenterPayrollPlayerWorkedTicks;
        [PersistableStatic] private static int sAutoCenterPayrollPlayerOwed;
        private static long sAutoCenterMasterDutyNextLogAt;
        [PersistableStatic] private static List<AutoCenterServiceParkingMarker> sSavedAutoCenterServiceParkingMarkers = new List<AutoCenterServiceParkingMarker>();
        [PersistableStatic] private static List<AutoCenterRepairBay> sSavedAutoCenterRepairBays = new List<AutoCenterRepairBay>();
        private static long sAutoCenterRepairBaysNextCheckAt;
        private static Dictionary<int, long> sAutoCenterRepairBayEmptySince = new Dictionary<int, long>();
        private static Dictionary<int, long> sAutoCenterRepairBayRetryAt = new Dictionary<int, long>();
        private static Dictionary<ulong, int> sAutoCenterStaffAutonomyLock = new Dictionary<ulong, int>();
        private static bool sWeatherReflectionInitialized;
        private static Type sWeatherManagerType;
        private static Type sSeasonsManagerType;
        [Tunable] public static bool kVerboseTravelTelemetry = false;
        private static long sPerformanceWorldEpoch;
        /// <summary>
        /// Usage counters. CachedMetadataMember and CachedMethods increment the metadata-search
        /// count, PerformanceWorldObjects the world-query count, PerformanceLotObjects the
        /// lot-query count, and both of those the snapshot-hit count when a cached array is
        /// returned.
        /// </summary>
        private static long sPerformanceMetadataSearches, sPerformanceWorldQueries, sPerformanceLotQueries, sPerformanceSnapshotHits, sPerformanceHoverSkips, sPerformanceSavePasses;
        private static bool sPreparingForSave;
        private static bool sAutoCenterWorkRunning, sAutoCenterAccessRunning;
        private static bool sHoverRefreshValid;
        private static Household sHoverRefreshHousehold;
        private static CarOwnable sHoverRefreshCar;
        private static long sHoverRefreshTick;
        /// <summary>
        /// Failed lookups are stored as null, so a missing member is searched for only once per
        /// key. Nothing in these helpers clears these three tables.
        /// </summary>
        private static Dictionary<MetadataKey, MemberInfo> sPerformanceMembers = new Dictionary<MetadataKey, MemberInfo>();
        private static Dictionary<MetadataKey, MethodInfo[]> sPerformanceMethodLists = new Dictionary<MetadataKey, MethodInfo[]>();
        private static Dictionary<MethodBase, ParameterInfo[]> sPerformanceParameters = new Dictionary<MethodBase, ParameterInfo[]>();
        private static int sPerformanceSnapshotDepth;
        private static long sPerformanceSnapshotTick;
        /// <summary>
        /// These arrays are valid only within one snapshot scope and one clock tick;
        /// ClearPerformanceSnapshot empties them.
        /// </summary>
        private static Dictionary<Type, Array> sPerformanceWorldObjects = new Dictionary<Type, Array>();
        private static Dictionary<Lot, Dictionary<Type, Array>> sPerformanceLotObjects = new Dictionary<Lot, Dictionary<Type, Array>>();
        /// <summary>
        /// Built lazily by PerformanceDescription and set to null by ClearPerformanceSnapshot, so
        /// it is rebuilt after every snapshot clear.
        /// </summary>
        private static Dictionary<ulong, SimDescription> sPerformanceDescriptions;
        private static Dictionary<ObjectGuid, VehicleState> sPerformanceStateIndex = new Dictionary<ObjectGuid, VehicleState>();
        private static List<VehicleState> sPerformanceStateList;
        /// <summary>
        /// The value -1 never equals a real list count, so it forces the next lookup to rebuild the
        /// index.
        /// </summary>
        private static int sPerformanceStateCount = -1;
        private static long sPerformanceStateIndexTick;
        private static Dictionary<ObjectGuid, PerformanceIdentityMemo> sPerformanceIdentity = new Dictionary<ObjectGuid, PerformanceIdentityMemo>();
        /// <summary>
        /// A cached array of every CarOwnable in the world, reused for two game hours per active
        /// household; see DirtyFineCarCandidates.
        /// </summary>
        private static CarOwnable[] sDirtyFineCarCandidates;
        private static Household sDirtyFineCandidatesHousehold;
        private static long sDirtyFineCandidatesAt, sDirtyFineCandidatesUntil;
        private static Dictionary<ObjectGuid, DirtyCarTravelSample> sDirtyCarTravelSpare = new Dictionary<ObjectGuid, DirtyCarTravelSample>();
        /// <summary>
        /// Tracks the single car currently being worn down by ConsumeVehicleByDistance, its nesting
        /// depth, and whether any wear step asked for a visual refresh.
        /// </summary>
        private static CarOwnable sDistanceBatchCar; private static int sDistanceBatchDepth; private static bool sDistanceBatchChanged;
        /// <summary>
        /// Read-only view of the world epoch counter, for other classes.
        /// </summary>
        internal static long RuntimeWorldEpoch { get { return sPerformanceWorldEpoch; } }

        /// <summary>
        /// Returns a cached property, field or method, with kind 1 to 4 choosing which. A null type
        /// or an empty name returns null without being cached. Any exception from reflection
        /// becomes a cached null, so for example kind 3 on a name with several overloads fails once
        /// and is not retried.
        /// </summary>
        private static MemberInfo CachedMetadataMember(Type type, string name, BindingFlags flags, int kind)
        {
            if (type == null || string.IsNullOrEmpty(name)) return null;
            MetadataKey key = new MetadataKey(); key.Type = type; key.Name = name; key.Flags = flags; key.Kind = kind;
            MemberInfo member;
            if (sPerformanceMembers.TryGetValue(key, out member)) return member;
            sPerformanceMetadataSearches++;
            try
            {
                // Kind 1 looks up a property and kind 2 a field. Kind 3 looks up a method by name
                // only, and reflection throws AmbiguousMatchException when more than one overload
                // matches. Any other kind picks the overload with no parameters.
                if (kind == 1) member = type.GetProperty(name, flags);
                else if (kind == 2) member = type.GetField(name, flags);
                else if (kind == 3) member = type.GetMethod(name, flags);
                else member = type.GetMethod(name, flags, null, Type.EmptyTypes, null);
            }
            catch { member = null; }
            // The result is stored even when it is null, so repeated misses skip reflection.
            sPerformanceMembers[key] = member;
            return member;
        }
        internal static PropertyInfo CachedProperty(Type type, string name, BindingFlags flags) { return CachedMetadataMember(type, name, flags, 1) as PropertyInfo; }
        internal static FieldInfo CachedField(Type type, string name, BindingFlags flags) { return CachedMetadataMember(type, name, flags, 2) as FieldInfo; }
        internal static MethodInfo CachedNamedMethod(Type type, string name, BindingFlags flags) { return CachedMetadataMember(type, name, flags, 3) as MethodInfo; }
        internal static MethodInfo CachedZeroArgumentMethod(Type type, string name, BindingFlags flags) { return CachedMetadataMember(type, name, flags, 4) as MethodInfo; }
        /// <summary>
        /// Uses kind 5 with an empty name in its own dictionary, so its keys never collide with
        /// single-member lookups. There is no null guard here, so callers must pass a non-null
        /// type.
        /// </summary>
        internal static MethodInfo[] CachedMethods(Type type, BindingFlags flags)
        {
            MetadataKey key = new MetadataKey(); key.Type = type; key.Name = ""; key.Flags = flags; key.Kind = 5;
            MethodInfo[] methods;
            if (sPerformanceMethodLists.TryGetValue(key, out methods)) return methods;
            sPerformanceMetadataSearches++; methods = type.GetMethods(flags); sPerformanceMethodLists[key] = methods; return methods;
        }
        /// <summary>
        /// The method is used as a dictionary key, so it must not be null. The same array instance
        /// is returned to every caller, so callers must not modify it.
        /// </summary>
        internal static ParameterInfo[] CachedParameters(MethodBase method)
        {
            ParameterInfo[] parameters;
            if (sPerformanceParameters.TryGetValue(method, out parameters)) return parameters;
            parameters = method.GetParameters(); sPerformanceParameters[method] = parameters; return parameters;
        }
        /// <summary>
        /// Records the tick at which the cache was emptied. PerformanceSnapshotIsCurrent compares
        /// against this tick to drop cached data once the clock moves on.
        /// </summary>
        private static void ClearPerformanceSnapshot()
        {
            sPerformanceWorldObjects.Clear(); sPerformanceLotObjects.Clear(); sPerformanceDescriptions = null;
            sPerformanceSnapshotTick = SimClock.CurrentTicks;
        }
        /// <summary>
        /// Scopes can nest, and only the outermost Begin clears the cache. For example, Begin,
        /// Begin, End leaves the depth at 1 with the cache kept, and the final End brings it to 0
        /// and clears it.
        /// </summary>
        private static void BeginPerformanceSnapshot()
        {
            if (sPerformanceSnapshotDepth == 0) ClearPerformanceSnapshot();
            sPerformanceSnapshotDepth++;
        }
        private static void EndPerformanceSnapshot()
        {
            // The depth is never allowed below zero. An End without a matching Begin still clears
            // the cache.
            if (sPerformanceSnapshotDepth > 0) sPerformanceSnapshotDepth--;
            if (sPerformanceSnapshotDepth == 0) ClearPerformanceSnapshot();
        }
        /// <summary>
        /// Returns false outside a scope, so callers query directly. Inside a scope, a tick change
        /// empties the cache but the method still returns true, so the caller refills the cache
        /// with fresh results.
        /// </summary>
        private static bool PerformanceSnapshotIsCurrent()
        {
            if (sPerformanceSnapshotDepth <= 0) return false;
            if (sPerformanceSnapshotTick != SimClock.CurrentTicks) ClearPerformanceSnapshot();
            return true;
        }
        /// <summary>
        /// Outside a snapshot, every call queries the world. Inside one, the first query for each
        /// type is stored and later calls in the same tick return the same array, so callers must
        /// not modify it.
        /// </summary>
        internal static T[] PerformanceWorldObjects<T>() where T : GameObject
        {
            if (!PerformanceSnapshotIsCurrent()) { sPerformanceWorldQueries++; return Queries.GetObjects<T>(); }
            Array cached;
            if (sPerformanceWorldObjects.TryGetValue(typeof(T), out cached)) { sPerformanceSnapshotHits++; return cached as T[]; }
            sPerformanceWorldQueries++; T[] values = Queries.GetObjects<T>(); sPerformanceWorldObjects[typeof(T)] = values; return values;
        }
        /// <summary>
        /// Works like PerformanceWorldObjects, but with a separate per-type table for each lot,
        /// keyed by the lot reference.
        /// </summary>
        internal static T[] PerformanceLotObjects<T>(Lot lot) where T : GameObject
        {
            if (!PerformanceSnapshotIsCurrent()) { sPerformanceLotQueries++; return lot.GetObjects<T>(); }
            Dictionary<Type, Array> byType;
            if (!sPerformanceLotObjects.TryGetValue(lot, out byType)) { byType = new Dictionary<Type, Array>(); sPerformanceLotObjects[lot] = byType; }
            Array cached;
            if (byType.TryGetValue(typeof(T), out cached)) { sPerformanceSnapshotHits++; return cached as T[]; }
            sPerformanceLotQueries++; T[] values = lot.GetObjects<T>(); byType[typeof(T)] = values; return values;
        }
        /// <summary>
        /// Builds an id-to-description table from the Dynasty repository on first use. It skips
        /// null entries and keeps the first description when ids repeat. The table stays until the
        /// next snapshot clear, even outside a scope. An unknown id returns null.
        /// </summary>
        private static SimDescription PerformanceDescription(ulong id)
        {
            if (sPerformanceDescriptions == null)
            {
                Dictionary<ulong, SimDescription> table = new Dictionary<ulong, SimDescription>();
                foreach (SimDescription description in SimDescription.GetAll(SimDescription.Repository.Dynasty)) if (description != null && !table.ContainsKey(description.SimDescriptionId)) table.Add(description.SimDescriptionId, description);
                sPerformanceDescriptions = table;
            }
            SimDescription found; return sPerformanceDescriptions.TryGetValue(id, out found) ? found : null;
        }
        /// <summary>
        /// Setting the list to null and the count to -1 makes the next PerformanceVehicleState call
        /// rebuild the index.
        /// </summary>
        private static void InvalidatePerformanceStateIndex()
        { sPerformanceStateList = null; sPerformanceStateCount = -1; }
        private static void BuildPerformanceStateIndex()
        {
            sPerformanceStateIndex.Clear();
            // Null states are skipped, and when VehicleId repeats, the earliest entry in the list
            // wins.
            for (int i = 0; i < sVehicleStates.Count; i++) { VehicleState state = sVehicleStates[i]; if (state != null && !sPerformanceStateIndex.ContainsKey(state.VehicleId)) sPerformanceStateIndex.Add(state.VehicleId, state); }
            sPerformanceStateList = sVehicleStates; sPerformanceStateCount = sVehicleStates.Count; sPerformanceStateIndexTick = SimClock.CurrentTicks;
        }
        /// <summary>
        /// The index is rebuilt when the list was replaced or resized, or when a hit's VehicleId no
        /// longer matches the key (the entry was changed in place). A miss also rebuilds, but only
        /// once per clock tick, so repeated misses in one tick cost a single dictionary lookup. A
        /// state added while another is removed in the same tick can therefore stay unfound until
        /// the tick advances.
        /// </summary>
        private static VehicleState PerformanceVehicleState(ObjectGuid id)
        {
            EnsureStateStore();
            if (!ReferenceEquals(sPerformanceStateList, sVehicleStates) || sPerformanceStateCount != sVehicleStates.Count) BuildPerformanceStateIndex();
            VehicleState found;
            if (sPerformanceStateIndex.TryGetValue(id, out found))
            {
                if (found != null && found.VehicleId.Equals(id)) return found;
                // Never preserve a stale hit.
                BuildPerformanceStateIndex();
            }
            else if (sPerformanceStateIndexTick != SimClock.CurrentTicks)
                BuildPerformanceStateIndex();
            return sPerformanceStateIndex.TryGetValue(id, out found) ? found : null;
        }
        /// <summary>
        /// Passing true also drops the dirty-fine car list. The snapshot, the hover refresh flag
        /// and the identity memo are cleared in every case.
        /// </summary>
        private static void InvalidatePerformanceObjectCaches(bool vehicles)
        { ClearPerformanceSnapshot(); if (vehicles) sDirtyFineCarCandidates = null; sHoverRefreshValid = false; sPerformanceIdentity.Clear(); }
        private static CarOwnable[] DirtyFineCarCandidates()
        {
            long now = SimClock.CurrentTicks; Household active = Household.ActiveHousehold;
            // The list is re-queried when none is cached, when the active household reference
            // changed, when the clock is earlier than the caching time, or when the window has
            // ended. For example, cached at tick T, it is reused until T plus two game hours in
            // ticks. Inside a snapshot, the query itself may return the snapshot's array.
            if (sDirtyFineCarCandidates == null || !ReferenceEquals(active, sDirtyFineCandidatesHousehold) || now < sDirtyFineCandidatesAt || now >= sDirtyFineCandidatesUntil)
            { sDirtyFineCarCandidates = PerformanceWorldObjects<CarOwnable>(); sDirtyFineCandidatesHousehold = active; sDirtyFineCandidatesAt = now; sDirtyFineCandidatesUntil = now + SimClock.ConvertToTicks(2f, TimeUnit.Hours); }
            return sDirtyFineCarCandidates;
        }
        /// <summary>
        /// The state identity is updated at once. If this car is being batched, the visual refresh
        /// is only flagged for later, and the batch end then always refreshes the travel
        /// restriction whatever the critical value was. Outside a batch, the tooltip is refreshed
        /// now and the restriction only when critical is true.
        /// </summary>
        private static void FinishDistanceStateChange(CarOwnable car, VehicleState state, bool critical)
        {
            UpdateStateIdentity(car, state, true);
            if (ReferenceEquals(sDistanceBatchCar, car)) { sDistanceBatchChanged = true; return; }
            ApplyNativeTooltipName(car); if (critical) RefreshCriticalTravelRestriction(car);
        }
        /// <summary>
        /// A call is outer when no batch is running or the batch belongs to the same car; each
        /// outer call raises the depth. A different car arriving during a batch is not outer, so
        /// its own wear steps refresh it right away. When the last outer call unwinds, the deferred
        /// refresh runs once if any step flagged a change and the car still exists. This happens
        /// even when a wear step throws.
        /// </summary>
        public static void ConsumeVehicleByDistance(CarOwnable car, float distance)
        {
            if (car == null) return;
            bool outer = sDistanceBatchCar == null || ReferenceEquals(sDistanceBatchCar, car);
            if (outer) { sDistanceBatchCar = car; sDistanceBatchDepth++; }
            try { ConsumeFuelByDistance(car, distance); ConsumeConditionByDistance(car, distance); ConsumeCleanlinessByDistance(car, distance); }
            finally { if (outer && --sDistanceBatchDepth == 0) { bool changed = sDistanceBatchChanged; sDistanceBatchChanged = false; sDistanceBatchCar = null; if (changed && !car.HasBeenDestroyed) { ApplyNativeTooltipName(car); RefreshCriticalTravelRestriction(car); } } }
        }
        private static char[] NativeDiagnosticCharacters(string text)
        {
            if (text == null) text = ""; bool unsupported = false;
            for (int i = 0; i < text.Length; i++) if (text[i] == '\0' || text[i] > '\x7f') { unsupported = true; break; }
            if (!unsupported) { char[] asciiOutput = new char[text.Length + 1]; text.CopyTo(0, asciiOutput, 0, text.Length); return asciiOutput; }
            StringBuilder normalised = new StringBuilder(text.Length + 1);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\0' || c > '\x7f') normalised.Append("\\u").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
                else normalised.Append(c);
            }
            char[] output = new char[normalised.Length + 1]; normalised.CopyTo(0, output, 0, normalised.Length); return output;
        }
        /// <summary>
        /// A false result from the native append is counted in sDiagnosticNativeFalseReturns and is
        /// otherwise passed back to the caller.
        /// </summary>
        private static bool AppendNativeDiagnostic(uint handle, string text)
        {
            bool success = Simulator.AppendToScriptErrorFile(handle, NativeDiagnosticCharacters(text));
            if (!success) sDiagnosticNativeFalseReturns++; return success;
        }
        /// <summary>
        /// The buffer starts with room for 4096 characters. The flush alarm starts as an invalid
        /// handle, meaning no flush is scheduled.
        /// </summary>
        private static System.Text.StringBuilder sRoutineLogBuffer = new StringBuilder(4096); private static AlarmHandle sRoutineLogFlushAlarm = AlarmHandle.kInvalidHandle; private static bool sRoutineLogFlushing;
        private static Dictionary<string, StringBuilder> sDiagnosticLogBuffers = new Dictionary<string, StringBuilder>(); private static List<string> sDiagnosticPendingPrefixes = new List<string>();
        private static long sDiagnosticNativeFalseReturns, sRelevantVehicleEvents, sIgnoredForeignVehicleEvents, sScopedObjectEvents;
        private static Dictionary<string, PerformanceSliceCost> sPerformanceSliceCosts = new Dictionary<string, PerformanceSliceCost>();
        private static Sim[] sAutoCenterInboundScan;
        private static Lot sAutoCenterInboundScanLot;
        private static int sAutoCenterInboundScanCursor;
        private static int sAutoCenterInboundScanBudget;
        private static long sAutoCenterInboundScanLastTick;
        /// <summary>
        /// Each definition cache is paired with a list of types already found to lack a definition,
        /// so lookups that failed are kept apart from cached results.
        /// </summary>
        private static readonly Dictionary<Type, InteractionDefinition> sAutoCenterRevDefinitions = new Dictionary<Type, InteractionDefinition>(); private static readonly List<Type> sAutoCenterRevMissingTypes = new List<Type>();
        private static readonly List<string> sAutoCenterMissingFixerJobs = new List<string>();
        private static readonly Dictionary<Type, Dictionary<string, InteractionDefinition>> sAutoCenterStoreDefinitions = new Dictionary<Type, Dictionary<string, InteractionDefinition>>(); private static readonly List<Type> sAutoCenterStoreRuntimeReported = new List<Type>();
        private static readonly Dictionary<Type, InteractionDefinition> sAutoCenterWaxDefinitions = new Dictionary<Type, InteractionDefinition>(); private static readonly List<Type> sAutoCenterWaxMissingTypes = new List<Type>();
        /// <summary>
        /// The uniform memo, visit flags, retry ticks and log ticks are keyed by ulong id or by
        /// string, so they hold no object references.
        /// </summary>
        private static readonly Dictionary<ulong, AutoCenterUniformMemo> sAutoCenterUniformMemo = new Dictionary<ulong, AutoCenterUniformMemo>(); private static readonly Dictionary<ulong, bool> sAutoCenterUniformVisit = new Dictionary<ulong, bool>();
        private static readonly Dictionary<ulong, long> sAutoCenterUniformRetryAt = new Dictionary<ulong, long>(); private static readonly Dictionary<string, long> sAutoCenterUniformLogAt = new Dictionary<string, long>();
        private static long sAutoCenterUniformSweepAt;
        private static long sPortableAutoCenterRestoreNextAt;
        private static Lot sEquipmentMenuLot;
        private static long sEquipmentMenuNextTick, sEquipmentMenuLastTick, sEquipmentMenuPasses, sEquipmentMenuSkips;
        /// <summary>
        /// State for the paint editor: the car being edited, its two buttons, and whether the edit
        /// was confirmed.
        /// </summary>
        private static CarOwnable sPaintEditorCar;
        private static Button sPaintEditorConfirm, sPaintEditorCancel;
        private static bool sPaintEditorAccepted;
    }
}
