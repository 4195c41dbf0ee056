/*
 * Runs a player-started, open-ended drive in a household car. Run plans a first leg to random
 * off-screen road points, hands the route to the sim and blocks until it ends. Meanwhile a
 * one-minute repeating alarm (MonitorRide) samples fuel, applies the chosen speed once the car is
 * seen moving, checks reserves and arms an entering-segment callback near the route's end that
 * splices on another random leg or the home-lot leg. Static parallel lists and a per-car token map
 * record which sim, car and instance own each ride. When the route ends, a home-arrival alarm
 * parks or stores the car, or a one-shot task and up to three retry alarms queue the game's native
 * go-home, all ignored once the world epoch changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.ObjectComponents;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.SimIFace;
using Sims3.UI;
using AlarmHandle = Sims3.Gameplay.Utilities.AlarmHandle;
using UtilityAlarmManager = Sims3.Gameplay.Utilities.AlarmManager;
using UtilityAlarmType = Sims3.Gameplay.Utilities.AlarmType;
using UtilityTimeUnit = Sims3.Gameplay.Utilities.TimeUnit;
using RouteDestinations = Sims3.SimIFace.RouteDestinations;

namespace VelvaLia.DriveLife
{
  /// <summary>
  /// Implements Sim.ISelectVehicleInteraction, so routing code can ask this interaction for its car
  /// through SelectedVehicle, which always returns the target.
  /// </summary>
  public class DriveLifeRideAround : Interaction<Sim, CarOwnable>, Sim.ISelectVehicleInteraction
  {
    /// <summary>
    /// Menu definition: both icon hooks return DriveLifeMenuIcon.Key, the visual type is fixed to
    /// NeitherSubmenuNorString, and Test decides whether a sim may start the ride on a given car.
    /// </summary>
    [DoesntRequireTuning]
    private sealed class Definition : InteractionDefinition<Sim, CarOwnable, DriveLifeRideAround>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
    {
      ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target)
      {
        return DriveLifeMenuIcon.Key;
      }

      ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target)
      {
        return DriveLifeMenuIcon.Key;
      }

      InteractionVisualTypes IOverridesVisualType.GetVisualType
      {
        get { return InteractionVisualTypes.NeitherSubmenuNorString; }
      }

      public override string GetInteractionName(Sim actor, CarOwnable target, InteractionObjectPair interaction)
      {
        return DriveText.L("Покататься", "Go for a Drive");
      }

      /// <summary>
      /// Only direct player picks pass: autonomous requests, null arguments, pets and sims outside
      /// the active household are rejected first. Next come the ownership and auto-center service
      /// checks, then the two emergency-reserve checks, then CanStartNormalTrip, and last the car's
      /// own CanBeUsedBy.
      /// </summary>
      public override bool Test(Sim actor, CarOwnable target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
      {
        if (isAutonomous || actor == null || target == null)
          return false;

        if (!actor.IsInActiveHousehold || actor.IsPet)
          return false;

        if (!DriveLifeController.IsActiveHouseholdCar(target) ||
            DriveLifeController.IsAutoCenterServiceInProgress(target) ||
            DriveLifeController.IsAutoCenterServicePaymentPending(target))
          return false;
        // The fuel and condition reserve checks are the only failures that set
        // greyedOutTooltipCallback, so these two are the only ones that give the player a reason;
        // every other false return gives none.
        if (DriveLifeController.IsFuelAtEmergencyReserve(target))
        {
          greyedOutTooltipCallback = delegate { return DriveText.L("Осталось только 2% аварийного топлива. Сначала заправьте машину.", "Only 2% emergency fuel remains. Refuel the car first."); };
          return false;
        }
        if (DriveLifeController.IsConditionAtEmergencyReserve(target))
        {
          greyedOutTooltipCallback = delegate { return DriveText.L("Состояние машины 2%. Сначала отремонтируйте машину.", "Car condition is 2%. Repair the car first."); };
          return false;
        }
        if (!DriveLifeController.CanStartNormalTrip(target))
          return false;

        // CanBeUsedBy is wrapped so that any exception it throws makes the test fail instead of
        // leaving the menu test.
        try
        {
          if (!target.CanBeUsedBy(actor, false))
            return false;
        }
        catch
        {
          return false;
        }

        return true;
      }
    }

    public static readonly InteractionDefinition Singleton = new Definition();
    /// <summary>
    /// Each random leg draws a search distance between these two bounds, for example 362.5, and
    /// passes it to the off-screen road search.
    /// </summary>
    private const float kMinRideLegDistance = 250f;
    private const float kMaxRideLegDistance = 500f;
    /// <summary>
    /// Used twice: the continuation callback is armed on the segment this far before the route's
    /// end, and it is also the outer radius of every random road destination.
    /// </summary>
    private const float kContinueBeforeEndDistance = 10f;

    /// <summary>
    /// Handle of the per-minute ride monitor; kInvalidHandle means no monitor is running, and
    /// StartMonitor and StopMonitor test it so that a second call does nothing.
    /// </summary>
    private AlarmHandle mMonitorAlarm = AlarmHandle.kInvalidHandle;
    /// <summary>
    /// Car position at the last fuel sample; Vector3.Empty means no sample yet, so the next sample
    /// only records the position and charges nothing.
    /// </summary>
    private Vector3 mLastFuelPosition = Vector3.Empty;
    /// <summary>
    /// These three lists run in parallel: index i pairs a car, its driver and the ride instance.
    /// RegisterActiveRide adds to all three, and UnregisterActiveRide removes from them at the same
    /// index.
    /// </summary>
    private static readonly List<CarOwnable> sActiveRideCars = new List<CarOwnable>();
    private static readonly List<Sim> sActiveRideDrivers = new List<Sim>();
    private static readonly List<DriveLifeRideAround> sActiveRideInstances = new List<DriveLifeRideAround>();
    /// <summary>
    /// Maps a car's object id to the token of the newest ride registered for it.
    /// UnregisterActiveRide never removes entries, so a finished ride's background home recovery
    /// keeps ownership until another ride registers the same car or the runtime is cleared.
    /// </summary>
    private static readonly Dictionary<ulong, long> sRideTokens = new Dictionary<ulong, long>();
    /// <summary>
    /// Pre-incremented, so the first token handed out is 1 and a mRideToken of 0 means this
    /// instance never registered.
    /// </summary>
    private static long sNextRideToken;
    private long mRideToken;
    /// <summary>
    /// Set when recovery finds another interaction running or queued; from then on
    /// TryDirectHomeRecovery and ScheduleHomeRecoveryRetry do nothing for this ride.
    /// </summary>
    private bool mHomeRecoveryAbandoned;
    /// <summary>
    /// Car position at the previous movement check; HasRideSteeringStartedMoving moves it forward
    /// on every call.
    /// </summary>
    private Vector3 mLastSteeringStartPosition = Vector3.Empty;
    private AlarmHandle mHomeRecoveryRetryAlarm = AlarmHandle.kInvalidHandle;
    /// <summary>
    /// End point of the first path of the spliced home leg; the curb-exit callback measures the
    /// car's distance to it for its log line.
    /// </summary>
    private Vector3 mHomeRoadEnd = Vector3.Empty;
    /// <summary>
    /// Car position recorded when the curb exit stopped the route; HasReachedHomeCurb accepts
    /// positions within 12 of it.
    /// </summary>
    private Vector3 mHomeRoadArrivalPosition = Vector3.Empty;

    private Route mRideRoute;
    private Car mRideCar;
    /// <summary>
    /// True once the route call in Run has returned; the monitor, the road-entry hook, the route
    /// callbacks and TryDirectHomeRecovery check it so that they stop acting on the live ride.
    /// </summary>
    private bool mRideFinished;
    private bool mReturnHomeRequested;
    private bool mHomeTailPlanned;
    /// <summary>
    /// True while a native GoHome aimed at the home lot is known to be current or queued for the
    /// sim; while it is set, ScheduleHomeRecoveryRetry adds no retry.
    /// </summary>
    private bool mHouseIconQueued;
    /// <summary>
    /// Set together with a home request, and also when a random leg can't be planned; on its own it
    /// stops EnsureRideContinuation from arming, so the route runs out at its current end.
    /// </summary>
    private bool mStopAtSafePointRequested;
    private bool mDeferredHomeScheduled;
    /// <summary>
    /// Set just before custom speed values are written, so RestoreRouteSpeed resets the car only
    /// when something was written, even if only the first write went through.
    /// </summary>
    private bool mRouteSpeedApplied;
    /// <summary>
    /// Set once the first leg is planned; the monitor applies speed and clears this only after
    /// movement has been confirmed.
    /// </summary>
    private bool mInitialRouteSpeedPending;
    private bool mSteeringMovementConfirmed;
    /// <summary>
    /// Zero until speed is first applied; after that it counts monitor ticks, and the follow-up
    /// diagnostic is logged when it reaches 8.
    /// </summary>
    private int mSteeringDiagTicks;
    private bool mSteeringDiagFollowupLogged;
    /// <summary>
    /// Actor, car and priority handed to the one-shot task and the retry alarm, whose callbacks
    /// take no arguments.
    /// </summary>
    private Sim mDeferredHomeActor;
    private CarOwnable mDeferredHomeCar;
    private InteractionPriority mDeferredHomePriority;
    /// <summary>
    /// Home lot snapshot taken at ride start; ResolveRideHomeLot falls back to it and to its id
    /// when the sim's own home lot can't be read.
    /// </summary>
    private Lot mRideHomeLot;
    private ulong mRideHomeLotId;
    /// <summary>
    /// Counts retry alarms scheduled; ScheduleHomeRecoveryRetry stops at three.
    /// </summary>
    private int mHomeRecoveryRetryCount;
    /// <summary>
    /// Native go-home enqueues tried by TryDirectHomeRecovery; it stops trying after three.
    /// </summary>
    private int mNativeHomeQueueAttempts;
    /// <summary>
    /// RuntimeWorldEpoch captured in Run; every callback and background step compares it with the
    /// current value and does nothing when they differ.
    /// </summary>
    private long mRideWorldEpoch;
    /// <summary>
    /// True once the sim is seated as driver, either at start or when the road-entry hook fires;
    /// fuel sampling and GetLivingRideVehicleRoute both need it.
    /// </summary>
    private bool mRideDriverEntered;
    private SimRoutingComponent mNativeRideRouting;
    private Route mContinuationRoute;
    private bool mContinuationCallbackRegistered;
    private bool mContinuationRegistrationLogged;
    private bool mContinuationStartedLogged;
    private bool mContinuationLateLogged;
    private Route mHomeExitRoute;
    private bool mHomeExitCallbackRegistered;
    private RouteCallbackCondition mHomeExitCondition;
    private ulong mHomeRoadLotId;
    private bool mHomeRoadArrivalConfirmed;
    private AlarmHandle mHomeArrivalAlarm = AlarmHandle.kInvalidHandle;
    private Sim mHomeArrivalActor;
    private CarOwnable mHomeArrivalCar;
    private int mHomeArrivalChecks;

    /// <summary>
    /// Scans the parallel lists for an entry that pairs this exact car and sim by reference; the
    /// index check on the drivers list keeps a shorter list from throwing.
    /// </summary>
    public static bool IsActiveRide(Sim actor, CarOwnable car)
    {
      if (actor == null || car == null)
        return false;
      for (int i = 0; i < sActiveRideCars.Count; i++)
        if (ReferenceEquals(sActiveRideCars[i], car) && i < sActiveRideDrivers.Count && ReferenceEquals(sActiveRideDrivers[i], actor))
          return true;
      return false;
    }

    /// <summary>
    /// Drops all ride bookkeeping, tokens included, so afterwards AnotherRideOwnsCar returns false
    /// for every car and no active ride is found.
    /// </summary>
    internal static void ClearActiveRideRuntime()
    {
      sActiveRideCars.Clear();
      sActiveRideDrivers.Clear();
      sActiveRideInstances.Clear();
      sRideTokens.Clear();
    }

    /// <summary>
    /// A pair that is already registered is ignored, so it keeps its first instance and token.
    /// Otherwise the new token overwrites the car's entry, which makes AnotherRideOwnsCar true for
    /// any older instance on the same car and stops that instance's background home work.
    /// </summary>
    private static void RegisterActiveRide(Sim actor, CarOwnable car, DriveLifeRideAround ride)
    {
      if (actor == null || car == null || ride == null || IsActiveRide(actor, car))
        return;
      sActiveRideCars.Add(car);
      sActiveRideDrivers.Add(actor);
      sActiveRideInstances.Add(ride);
      ride.mRideToken = ++sNextRideToken;
      sRideTokens[car.ObjectId.Value] = ride.mRideToken;
    }

    /// <summary>
    /// Re-applies the car's chosen speed level to the first ride entry for the car. Before movement
    /// is confirmed it only logs; because mInitialRouteSpeedPending is still set, the monitor later
    /// applies whatever level is current at that time.
    /// </summary>
    public static void ApplySelectedSpeed(CarOwnable car)
    {
      if (car == null)
        return;
      for (int i = 0; i < sActiveRideCars.Count; i++)
        if (ReferenceEquals(sActiveRideCars[i], car) && i < sActiveRideInstances.Count)
        {
          DriveLifeRideAround ride = sActiveRideInstances[i];
          if (ride == null || ride.mRideFinished)
            return;
          if (!ride.mSteeringMovementConfirmed)
          {
            DriveLifeController.RideLog("EA SPEED selection deferred until vehicle movement");
            return;
          }
          ride.ApplyRouteSpeed();
          return;
        }
    }

    /// <summary>
    /// Walks backward so that RemoveAt doesn't shift entries not yet checked, and removes every
    /// entry for the pair. sRideTokens is left untouched.
    /// </summary>
    private static void UnregisterActiveRide(Sim actor, CarOwnable car)
    {
      if (actor == null || car == null)
        return;
      for (int i = sActiveRideCars.Count - 1; i >= 0; i--)
      {
        if (ReferenceEquals(sActiveRideCars[i], car) && i < sActiveRideDrivers.Count && ReferenceEquals(sActiveRideDrivers[i], actor))
        {
          sActiveRideCars.RemoveAt(i);
          sActiveRideDrivers.RemoveAt(i);
          if (i < sActiveRideInstances.Count)
            sActiveRideInstances.RemoveAt(i);
        }
      }
    }

    /// <summary>
    /// Run stays inside DoRouteWithFollowers for the whole drive. All changes to the drive happen
    /// in the monitor alarm and the route callbacks, which read the fields reset below, and the
    /// code after the route decides between home parking and deferred recovery.
    /// </summary>
    public override bool Run()
    {
      Sim actor = Actor;
      CarOwnable car = Target;
      if (car == null || actor == null)
        return false;
      if (car.Driver != null && !ReferenceEquals(car.Driver, actor))
        return false;
      if (!DriveLifeController.CanStartNormalTrip(car))
        return false;
      // Every ride starts at speed level 2, whatever level the car had; ApplySelectedSpeed can
      // change it once the car moves.
      if (DriveLifeController.GetRideSpeedLevel(car) != 2)
        DriveLifeController.SetRideSpeedLevel(car, 2);

      bool driver = false;
      try
      {
        // Every field that the callbacks read is reset here, before the road-entry hook or the
        // monitor is attached, so no flag left from earlier use of this instance affects the new
        // ride.
        CancellableByPlayer = true;
        mRideWorldEpoch = DriveLifeController.RuntimeWorldEpoch;
        mRideCar = car;
        mRideFinished = false;
        mReturnHomeRequested = false;
        mHomeTailPlanned = false;
        mHouseIconQueued = false;
        mHomeRecoveryAbandoned = false;
        mStopAtSafePointRequested = false;
        mDeferredHomeScheduled = false;
        mInitialRouteSpeedPending = false;
        mRouteSpeedApplied = false;
        mSteeringMovementConfirmed = false;
        mLastSteeringStartPosition = Vector3.Empty;
        mSteeringDiagTicks = 0;
        mSteeringDiagFollowupLogged = false;
        mDeferredHomeActor = null;
        mDeferredHomeCar = null;
        mHomeArrivalAlarm = AlarmHandle.kInvalidHandle;
        mHomeArrivalActor = null;
        mHomeArrivalCar = null;
        mHomeArrivalChecks = 0;
        mHomeRecoveryRetryCount = 0;
        mNativeHomeQueueAttempts = 0;
        mHomeRecoveryRetryAlarm = AlarmHandle.kInvalidHandle;
        mRideRoute = null;
        mHomeExitRoute = null;
        mHomeExitCallbackRegistered = false;
        mHomeExitCondition = null;
        mHomeRoadEnd = Vector3.Empty;
        mHomeRoadLotId = 0UL;
        mHomeRoadArrivalConfirmed = false;
        mHomeRoadArrivalPosition = Vector3.Empty;
        // Home lot snapshot taken up front; later lookups fall back to it when actor.LotHome can't
        // be read.
        mRideHomeLot = ResolveRideHomeLot(actor);
        mRideHomeLotId = mRideHomeLot == null ? 0UL : mRideHomeLot.LotId;
        DriveLifeController.RideLog("EA HOME snapshot lotId=" + mRideHomeLotId);

        actor.SetReservedVehicle(car);
        // True only if the sim is already seated; otherwise OnNativeRideRoadStart sets
        // mRideDriverEntered when the car starts following the road.
        driver = ReferenceEquals(car.Driver, actor);
        mRideDriverEntered = driver;
        mContinuationCallbackRegistered = false;
        mContinuationRoute = null;
        mContinuationRegistrationLogged = false;
        mContinuationStartedLogged = false;
        mContinuationLateLogged = false;
        // Without this hook a sim who wasn't already seated never gets mRideDriverEntered, which
        // would leave fuel sampling and continuation switched off, so the ride is aborted instead.
        if (!AttachNativeRideEntry(actor))
          return false;
        DriveLifeController.WheelLog("RIDE armed car=" + car.ObjectId
          + " sim=" + actor.ObjectId
          + " seated=" + driver
          + " simParentIsCar=" + ReferenceEquals(actor.Parent, car)
          + " parented=" + (car.Parent != null));
        RegisterActiveRide(actor, car, this);
        mLastFuelPosition = Vector3.Empty;
        // Movement baseline for HasRideSteeringStartedMoving; the fuel baseline stays empty until
        // the road-entry hook or the first sample sets it.
        mLastSteeringStartPosition = car.Position;
        // The monitor starts before the route does, so its first tick, one minute later, can
        // already sample the live route.
        StartMonitor();

        mRideRoute = actor.CreateRoute();
        if (mRideRoute == null)
        {
          DriveLifeController.RideLog("EA no route");
          return false;
        }
        // With ExitReasonsInterrupt at 0 the route isn't interrupted by exit reasons; the monitor
        // reads Cancelled and DestinationMoved itself and turns either one into a return home on
        // this same route.
        mRideRoute.ExitReasonsInterrupt = 0;

        // The first leg is planned in place to random road points, and a plan that contains no
        // vehicle path is rejected.
        if (!PlanRideTail(mRideRoute, false, false) || !HasNativeVehiclePath(mRideRoute))
        {
          DriveLifeController.RideLog("EA initial plan failed");
          return false;
        }

        DriveLifeController.RideLog("EA DIAG initial " + DescribePaths(mRideRoute));
        // Speed is not applied yet: ApplyRouteSpeed refuses until the monitor has seen the car
        // move, so this flag only asks for it.
        mInitialRouteSpeedPending = true;
        DriveLifeController.RideLog("EA SPEED armed for vehicle movement");

        List<Sim> followers = new List<Sim>();
        // Blocks until the route ends: it runs out of spliced legs, the curb-exit callback cancels
        // it, or it fails.
        bool routed = actor.DoRouteWithFollowers(mRideRoute, followers);
        driver = driver || mRideDriverEntered || ReferenceEquals(car.Driver, actor);
        // Set right after the route returns, so a callback firing later finds the ride finished
        // and does nothing.
        mRideFinished = true;
        // A last sample charges the distance driven since the previous monitor tick.
        ConsumeFuelSinceLastSample();
        DriveLifeController.RideLog("EA ROUTE END"
          + " car=" + car.ObjectId
          + " sim=" + actor.ObjectId
          + " parentIsRideCar=" + ReferenceEquals(actor.Parent, car)
          + " routed=" + routed
          + " cancelled=" + Cancelled
          + " homeRequested=" + mReturnHomeRequested
          + " safeStop=" + mStopAtSafePointRequested
          + " fuel=" + DriveLifeController.GetFuel(car).ToString("0.00")
          + " driver=" + ReferenceEquals(car.Driver, actor));

        // Home counts as reached when the sim is on the home lot, within 6 of its boundary, or
        // within 12 of the confirmed curb stop; only then does the parking monitor start, and
        // otherwise native go-home is deferred to a later tick.
        if (mReturnHomeRequested)
        {
          Lot homeLot = ResolveRideHomeLot(actor);
          bool actorHome = homeLot != null && ReferenceEquals(actor.LotCurrent, homeLot);
          bool carHome = homeLot != null && ReferenceEquals(car.LotCurrent, homeLot);
          DriveLifeController.RideLog("EA HOME ROUTE completed driver="
            + ReferenceEquals(car.Driver, actor)
            + " actorLotHome=" + actorHome
            + " carLotHome=" + carHome);
          if (HasReachedRideHome(actor, homeLot))
          {
            StartHomeArrivalMonitor(actor, car);
            return true;
          }
          DriveLifeController.RideLog("EA HOME ROUTE ended away from home (tailInstalled="
            + mHomeTailPlanned + ") -> deferred native recovery");
          ScheduleDeferredHome(actor, car, GetPriority());
          return true;
        }

        // The route ended without a home request: if the car still has fuel and the sim drove, a
        // deferred go-home is queued; with no fuel nothing is scheduled.
        if (!mReturnHomeRequested && DriveLifeController.HasFuel(car) &&
            (driver || mRideDriverEntered || ReferenceEquals(car.Driver, actor)))
        {
          DriveLifeController.RideLog(Cancelled
            ? "EA route cancellation before home callback -> deferred stock home"
            : "EA unexpected route end -> deferred stock home");
          ScheduleDeferredHome(actor, car, GetPriority());
        }
        return true;
      }
      catch (ResetException ex)
      {
        DriveLifeController.WheelLog("RIDE reset " + ex);
        DriveLifeController.RideLog("EA RESET " + ex.Message);
        // On a reset, a sim that already got home and out of the driver seat only gets the parking
        // cleanup. A sim still driving with fuel gets a deferred go-home. Either way the reset
        // continues.
        if (driver || mRideDriverEntered || ReferenceEquals(car.Driver, actor))
        {
          if (mReturnHomeRequested && !ReferenceEquals(car.Driver, actor) && HasReachedRideHome(actor, ResolveRideHomeLot(actor)))
          {
            DriveLifeController.RideLog("EA RESET actual home arrival -> parking cleanup only");
            // Each background step here is wrapped, so its own failure can't replace the
            // ResetException being rethrown.
            try { StartHomeArrivalMonitor(actor, car); } catch { }
            throw;
          }
        }
        if (driver || mRideDriverEntered || ReferenceEquals(car.Driver, actor))
        {
          if (DriveLifeController.HasFuel(car))
            try { ScheduleDeferredHome(actor, car, GetPriority()); } catch { }
        }
        throw;
      }
      catch (Exception ex)
      {
        // Other failures make the same choice as the reset path, between parking cleanup and
        // deferred recovery, but only when fuel remains, and then return false.
        DriveLifeController.RideLog("EA ERROR " + ex.GetType().Name + ": " + ex.Message);
        if (driver || mRideDriverEntered || ReferenceEquals(car.Driver, actor))
        {
          if (DriveLifeController.HasFuel(car))
          {
            try
            {
              if (mReturnHomeRequested && !ReferenceEquals(car.Driver, actor)
                  && HasReachedRideHome(actor, ResolveRideHomeLot(actor)))
              {
                DriveLifeController.RideLog("EA ERROR home requested + driver released -> arrival cleanup, no recovery route");
                StartHomeArrivalMonitor(actor, car);
              }
              else
                ScheduleDeferredHome(actor, car, GetPriority());
            }
            catch { }
          }
        }
        return false;
      }
      finally
      {
        // Teardown order: the finished flag is set first so any later callback bails out, then the
        // route callbacks and road-entry hook come off, the registry entry is removed, the monitor
        // stops, and speed is restored while mRideCar is still set, because RestoreRouteSpeed
        // reads it.
        mRideFinished = true;
        ClearRideContinuation();
        ClearHomeExitCallback();
        DetachNativeRideEntry();
        // The token in sRideTokens stays, so a parking monitor or deferred recovery started above
        // still counts as the car's owner after Run returns.
        UnregisterActiveRide(actor, car);
        StopMonitor();
        RestoreRouteSpeed();
        mRideRoute = null;
        mRideCar = null;
      }
    }

    /// <summary>
    /// Repeats every game minute, first firing after one minute, owned by Actor and removed on
    /// reset. If adding it throws, only a log line is written, and EnsureRideContinuation is then
    /// never called, so no leg is spliced onto the route.
    /// </summary>
    private void StartMonitor()
    {
      if (mMonitorAlarm != AlarmHandle.kInvalidHandle)
        return;
      try
      {
        mMonitorAlarm = UtilityAlarmManager.Global.AddAlarmRepeating(1f, UtilityTimeUnit.Minutes,
          MonitorRide, 1f, UtilityTimeUnit.Minutes, "DriveLife EA ride monitor",
          UtilityAlarmType.DeleteOnReset, Actor);
      }
      catch (ResetException) { throw; }
      catch (Exception ex)
      {
        DriveLifeController.RideLog("EA monitor start exception " + ex.GetType().Name + ": " + ex.Message);
      }
    }

    private void StopMonitor()
    {
      if (mMonitorAlarm == AlarmHandle.kInvalidHandle)
        return;
      try { UtilityAlarmManager.Global.RemoveAlarm(mMonitorAlarm); }
      catch { }
      mMonitorAlarm = AlarmHandle.kInvalidHandle;
    }

    /// <summary>
    /// Per-minute tick. The order is UpdateLoop, fuel sample, arming the continuation, speed and
    /// diagnostics, then the end-of-ride triggers; each trigger returns at once, so at most one
    /// fires per tick.
    /// </summary>
    private void MonitorRide()
    {
      long perfMonitorRide = Talsavel.Performance.ProfileClient.Begin("DriveLife", "MonitorRide");
      try
      {
      if (mRideFinished)
        return;
      int perfStart = Environment.TickCount;
      try
      {
        base.UpdateLoop();
        ConsumeFuelSinceLastSample();
        EnsureRideContinuation();

        // Speed is applied on the first tick with confirmed movement. After that,
        // mSteeringDiagTicks counts up from 1, and the follow-up diagnostic is logged when it
        // reaches 8, seven ticks later.
        if (mInitialRouteSpeedPending && HasRideSteeringStartedMoving())
        {
          if (ApplyRouteSpeed())
          {
            mInitialRouteSpeedPending = false;
            DriveLifeController.RideLog("EA SPEED applied after confirmed vehicle movement");
            mSteeringDiagTicks = 1;
            DriveLifeController.RideLog("EA DIAG action t0 car=" + DescribeAction(mRideCar) + " sim=" + DescribeAction(Actor));
          }
        }
        else if (mSteeringDiagTicks > 0 && !mSteeringDiagFollowupLogged)
        {
          mSteeringDiagTicks++;
          if (mSteeringDiagTicks >= 8)
          {
            mSteeringDiagFollowupLogged = true;
            DriveLifeController.RideLog("EA DIAG action t+7 car=" + DescribeAction(mRideCar)
              + " sim=" + DescribeAction(Actor));
          }
        }

        // A DestinationMoved exit reason on the actor is treated as a cancellation; if reading it
        // throws, only Cancelled is used.
        bool cancelled = Cancelled;
        try
        {
          if (Actor != null && Actor.HasExitReason(ExitReason.DestinationMoved))
            cancelled = true;
        }
        catch { }
        // Cancellation doesn't stop the car; it becomes a home request that the next continuation
        // callback acts on.
        if (cancelled && !mReturnHomeRequested)
        {
          BeginReturnHomeFromLivingRoute();
          return;
        }
        // Reserve checks come after the cancellation check, so a player cancel wins and the
        // reserve message is not shown.
        if (DriveLifeController.IsFuelAtEmergencyReserve(Target) && !mReturnHomeRequested)
        {
          BeginLowFuelReturn();
          return;
        }
        if (DriveLifeController.IsConditionAtEmergencyReserve(Target) && !mReturnHomeRequested)
        {
          BeginLowConditionReturn();
          return;
        }
      }
      catch (ResetException) { throw; }
      catch (Exception ex)
      {
        DriveLifeController.RideLog("EA monitor exception " + ex.GetType().Name + ": " + ex.Message);
      }
      finally
      {
        DriveLifeController.RecordPerformanceSlice("ride-monitor", perfStart);
      }
      }
      finally
      {
        Talsavel.Performance.ProfileClient.End(perfMonitorRide);
      }
    }

    /// <summary>
    /// Shows a notice and then takes the same return-home path as a cancellation; the early check
    /// keeps the notice from showing twice.
    /// </summary>
    private void BeginLowFuelReturn()
    {
      if (mReturnHomeRequested)
        return;
      DriveLifeController.RideLog("EA LOW FUEL reserve reached fuel="
        + DriveLifeController.GetFuel(Target).ToString("0.00"));
      DriveLifeController.RideMessage(
        DriveText.L("DriveLife: осталось 2% топлива. Машина возвращается домой.", "DriveLife: only 2% fuel remains. The car is returning home."),
        true);
      BeginReturnHomeFromLivingRoute();
    }

    private void BeginLowConditionReturn()
    {
      if (mReturnHomeRequested)
        return;
      DriveLifeController.RideLog("EA LOW CONDITION reserve reached condition="
        + DriveLifeController.GetCondition(Target).ToString("0.00"));
      DriveLifeController.RideMessage(
        DriveText.L("DriveLife: состояние машины 2%. Машина возвращается домой. Нужен ремонт.", "DriveLife: car condition is 2%. The car is returning home and needs repairs."),
        true);
      BeginReturnHomeFromLivingRoute();
    }

    /// <summary>
    /// Only flags the change, and the home leg is spliced on later by RouteCallbackContinue at the
    /// next armed segment. Unregistering removes the pair from the active lists at once, so
    /// IsActiveRide is false and ApplySelectedSpeed no longer reaches this ride. The Hidden setter
    /// is wrapped so that a failure there doesn't stop the switch.
    /// </summary>
    private void BeginReturnHomeFromLivingRoute()
    {
      if (mReturnHomeRequested)
        return;
      mReturnHomeRequested = true;
      mStopAtSafePointRequested = true;
      Sim actor = Actor;
      CarOwnable car = Target;
      bool driver = actor != null && car != null && ReferenceEquals(car.Driver, actor);
      DriveLifeController.RideLog("EA CANCEL LIVE car=" + (car == null ? "null" : car.ObjectId.ToString())
        + " sim=" + (actor == null ? "null" : actor.ObjectId.ToString())
        + " driver=" + driver
        + " simParentIsCar=" + (actor != null && ReferenceEquals(actor.Parent, car))
        + " routeNull=" + (mRideRoute == null));
      UnregisterActiveRide(actor, car);
      try { Hidden = true; } catch { }
      mHouseIconQueued = false;
      DriveLifeController.RideLog("EA HOME same-route requested driver=" + driver);
    }

    public Vehicle SelectedVehicle
    {
      get { return Target; }
    }

    /// <summary>
    /// Restores the car's own speed on every route end; with a home request it only logs where the
    /// sim and car ended up and takes no recovery action.
    /// </summary>
    public void OnRouteFinished(Route route, bool success, bool atDestination)
    {
      RestoreRouteSpeed();
      if (!mReturnHomeRequested)
        return;
      Lot home = ResolveRideHomeLot(Actor);
      DriveLifeController.RideLog("EA HOME native-finish car="
        + (Target == null ? "null" : Target.ObjectId.ToString())
        + " sim=" + (Actor == null ? "null" : Actor.ObjectId.ToString())
        + " simParentIsRideCar=" + (Actor != null && ReferenceEquals(Actor.Parent, Target))
        + " success=" + success + " atDestination=" + atDestination
        + " actualHome=" + HasReachedRideHome(Actor, home)
        + " actorPos=" + Actor.Position.ToString()
        + " carPos=" + Target.Position.ToString()
        + " plannedLot=" + RideDestinationLotId(route));
    }

    /// <summary>
    /// Detaches any earlier hook first so the handler is never subscribed twice; returns false when
    /// the actor has no SimRoutingComponent, which aborts Run.
    /// </summary>
    private bool AttachNativeRideEntry(Sim actor)
    {
      DetachNativeRideEntry();
      if (actor == null || actor.SimRoutingComponent == null)
        return false;
      mNativeRideRouting = actor.SimRoutingComponent;
      mNativeRideRouting.OnPreCarFollowRoute += OnNativeRideRoadStart;
      return true;
    }

    /// <summary>
    /// The field is cleared before unsubscribing, so a second call finds nothing to detach.
    /// </summary>
    private void DetachNativeRideEntry()
    {
      SimRoutingComponent routing = mNativeRideRouting;
      mNativeRideRouting = null;
      if (routing != null)
        routing.OnPreCarFollowRoute -= OnNativeRideRoadStart;
    }

    /// <summary>
    /// Fires before the car follows a route, and accepts only this ride's live actor, seated as
    /// driver, in the current world epoch. The first accepted call marks the driver as entered and
    /// sets the fuel and movement baselines to the car's current position, so no distance from
    /// before road entry is charged. A ride whose driver was seated at start still has an empty
    /// fuel baseline, so its first road entry also sets it.
    /// </summary>
    private void OnNativeRideRoadStart(Sim actor)
    {
      Car car = mRideCar;
      if (mRideFinished || actor == null || !ReferenceEquals(actor, Actor)
          || car == null || car.HasBeenDestroyed || actor.HasBeenDestroyed
          || mRideWorldEpoch != DriveLifeController.RuntimeWorldEpoch
          || !ReferenceEquals(car.Driver, actor))
        return;
      // Repeated native entries are no-ops.
      if (mRideDriverEntered && mLastFuelPosition != Vector3.Empty)
        return;
      mRideDriverEntered = true;
      mLastFuelPosition = car.Position;
      mLastSteeringStartPosition = car.Position;
      DriveLifeController.WheelLog("RIDE road-entry car=" + car.ObjectId
        + " parented=" + (car.Parent != null)
        + " position=" + car.Position.ToString() + " forward=" + car.ForwardVector.ToString());
    }

    /// <summary>
    /// True if any path of the route has PathType.Vehicle; a null route or a route with no paths
    /// gives false.
    /// </summary>
    private static bool HasNativeVehiclePath(Route route)
    {
      if (route == null)
        return false;
      uint count = route.GetNumPaths();
      for (uint i = 0; i < count; i++)
        if (route.GetPathData(i).PathType == PathType.Vehicle)
          return true;
      return false;
    }

    /// <summary>
    /// Returns mRideRoute only while it is the route that the current
    /// VehicleFollowSubPathRouteAction follows, looked up on the actor's routing component first
    /// and then on the car's, and only if its first path is a vehicle path. Every callback uses
    /// this as its test that the ride is still live on its own route.
    /// </summary>
    private Route GetLivingRideVehicleRoute()
    {
      Sim actor = Actor;
      Car car = mRideCar;
      if (mRideFinished || !mRideDriverEntered || actor == null || actor.HasBeenDestroyed
          || car == null || car.HasBeenDestroyed || mRideWorldEpoch != DriveLifeController.RuntimeWorldEpoch
          || !ReferenceEquals(car.Driver, actor) || !ReferenceEquals(actor.Parent, car))
        return null;
      Sims3.Gameplay.Routing.VehicleFollowSubPathRouteAction vehicleAction = null;
      if (actor.RoutingComponent != null)
        vehicleAction = actor.RoutingComponent.GetCurrentRouteAction()
          as Sims3.Gameplay.Routing.VehicleFollowSubPathRouteAction;
      if (vehicleAction == null && car.RoutingComponent != null)
        vehicleAction = car.RoutingComponent.GetCurrentRouteAction()
          as Sims3.Gameplay.Routing.VehicleFollowSubPathRouteAction;
      Route route = vehicleAction == null ? null : vehicleAction.RouteToBeFollowed;
      if (!ReferenceEquals(route, mRideRoute) || route == null || route.GetNumPaths() == 0
          || route.GetPathData(0u).PathType != PathType.Vehicle)
        return null;
      return route;
    }

    /// <summary>
    /// Arms one entering-segment callback on the segment that lies kContinueBeforeEndDistance
    /// before the route's end. It is skipped while a callback is armed, once the home tail is
    /// installed, or when a stop was asked without a home request. If that segment is unknown
    /// (uint.MaxValue) or not ahead of the car, it waits for a later tick; for example, current
    /// segment 12 with target 12 is deferred.
    /// </summary>
    private void EnsureRideContinuation()
    {
      if (mContinuationCallbackRegistered || mHomeTailPlanned
          || (mStopAtSafePointRequested && !mReturnHomeRequested))
        return;
      Route route = GetLivingRideVehicleRoute();
      if (route == null)
        return;
      uint target = route.GetSegmentAtDistanceBeforeEnd(kContinueBeforeEndDistance, true);
      uint current = route.GetCurrentSegment();
      if (target == uint.MaxValue || target <= current)
      {
        if (!mContinuationLateLogged)
        {
          mContinuationLateLogged = true;
          DriveLifeController.WheelLog("RIDE continuation deferred current=" + current + " segment=" + target);
        }
        return;
      }
      // Fields are set before registering and rolled back if RegisterCallback throws, so they only
      // describe a callback that was registered; the exception still reaches the monitor's
      // handler.
      mContinuationRoute = route;
      mContinuationCallbackRegistered = true;
      try
      {
        route.RegisterCallback(RouteCallbackContinue, RouteCallbackType.EnteringSegment,
          RouteCallbackConditions.EnteringSegment(target));
      }
      catch
      {
        mContinuationCallbackRegistered = false;
        mContinuationRoute = null;
        throw;
      }
      if (!mContinuationRegistrationLogged)
      {
        mContinuationRegistrationLogged = true;
        DriveLifeController.WheelLog("RIDE continuation armed on vehicle path current=" + current
          + " segment=" + target + " " + DescribePaths(route));
      }
    }

    /// <summary>
    /// Clears the fields before unregistering, so a second call finds the route null and returns;
    /// unregister errors are ignored.
    /// </summary>
    private void ClearRideContinuation()
    {
      Route route = mContinuationRoute;
      bool registered = mContinuationCallbackRegistered;
      mContinuationRoute = null;
      mContinuationCallbackRegistered = false;
      if (route == null || !registered)
        return;
      try { route.UnregisterCallback(RouteCallbackContinue); }
      catch { }
    }

    private void ClearHomeExitCallback()
    {
      Route route = mHomeExitRoute;
      bool registered = mHomeExitCallbackRegistered;
      mHomeExitRoute = null;
      mHomeExitCallbackRegistered = false;
      mHomeExitCondition = null;
      if (route == null || !registered)
        return;
      try { route.UnregisterCallback(RouteHomeExitCallback); }
      catch { }
    }

    /// <summary>
    /// Puts the curb-exit callback on the segment 1 before the merged route's end; fails when that
    /// segment is unknown or not ahead of the current one. It also stores the first path's road end
    /// and the home lot id for the callback's checks.
    /// </summary>
    private bool ArmHomeExitCallback(Route route, Vector3 roadEnd, ulong homeLotId)
    {
      ClearHomeExitCallback();
      uint exitSegment = route.GetSegmentAtDistanceBeforeEnd(1f, true);
      if (exitSegment == uint.MaxValue || exitSegment <= route.GetCurrentSegment())
      {
        DriveLifeController.RideLog("EA HOME curb exit could not be armed");
        return false;
      }
      mHomeExitRoute = route;
      mHomeRoadEnd = roadEnd;
      mHomeRoadLotId = homeLotId;
      mHomeExitCondition = RouteCallbackConditions.EnteringSegment(exitSegment);
      mHomeExitCallbackRegistered = true;
      try
      {
        route.RegisterCallback(RouteHomeExitCallback, RouteCallbackType.EnteringSegment,
          mHomeExitCondition);
      }
      catch
      {
        mHomeExitCallbackRegistered = false;
        mHomeExitRoute = null;
        mHomeExitCondition = null;
        throw;
      }
      DriveLifeController.RideLog("EA HOME curb exit armed end=" + roadEnd.ToString());
      return true;
    }

    /// <summary>
    /// Acts only for this ride's armed home route while it is still live, when the stored condition
    /// matches the event and the route still ends on the recorded home lot. It records the car's
    /// position as the confirmed curb arrival and cancels the route; if Stop reports failure, the
    /// arrival is marked unconfirmed again. A NaN or infinite distance returns before clearing, so
    /// the callback stays armed.
    /// </summary>
    private void RouteHomeExitCallback(Route route, RouteEvent routeEvent)
    {
      if (!mHomeExitCallbackRegistered || !mReturnHomeRequested || !mHomeTailPlanned
          || !ReferenceEquals(route, mHomeExitRoute) || !ReferenceEquals(route, GetLivingRideVehicleRoute()))
        return;
      RouteCallbackCondition condition = mHomeExitCondition;
      if (condition == null || routeEvent == null || !condition.Invoke(route, routeEvent)
          || RideDestinationLotId(route) != mHomeRoadLotId)
        return;
      Car car = mRideCar;
      Vector3 delta = car.Position - mHomeRoadEnd;
      float distance = delta.Length();
      if (float.IsNaN(distance) || float.IsInfinity(distance))
      {
        DriveLifeController.RideLog("EA HOME curb exit invalid position distance=" + distance);
        return;
      }
      ClearHomeExitCallback();
      ConsumeFuelSinceLastSample();
      mHomeRoadArrivalPosition = car.Position;
      mHomeRoadArrivalConfirmed = true;
      bool stopped = route.Stop(StopMode.Cancel);
      if (!stopped)
        mHomeRoadArrivalConfirmed = false;
      DriveLifeController.RideLog("EA HOME curb exit stopped=" + stopped
        + " car=" + car.ObjectId + " distance=" + distance.ToString("0.00") + " nativeEndEvent=True");
    }

    /// <summary>
    /// Compares the car's position with the previous call and moves the baseline every time, so it
    /// measures movement between two monitor ticks. A step above 0.05 and up to 500 confirms
    /// movement; a step of 0.05 or less, NaN or infinity, or more than 500 does not. Once
    /// confirmed, later calls return true as long as the living route check still passes.
    /// </summary>
    private bool HasRideSteeringStartedMoving()
    {
      Car car = mRideCar;
      if (car == null || car.HasBeenDestroyed || Actor == null || !ReferenceEquals(car.Driver, Actor))
        return false;
      if (GetLivingRideVehicleRoute() == null)
        return false;
      if (mSteeringMovementConfirmed)
        return true;
      Vector3 position = car.Position;
      float distance = (position - mLastSteeringStartPosition).Length();
      mLastSteeringStartPosition = position;
      if (float.IsNaN(distance) || float.IsInfinity(distance) || distance <= 0.05f)
        return false;
      if (distance > 500f)
        return false;
      mSteeringMovementConfirmed = true;
      DriveLifeController.RideLog("EA STEERING vehicle movement confirmed distance="
        + distance.ToString("0.000") + " action=VehicleFollowSubPathRouteAction");
      return true;
    }

    /// <summary>
    /// Writes speed as the car's base CarSpeed times the chosen level's factor, and the level's
    /// acceleration, into the route system for this car id. For example, base speed 10 with factor
    /// 1.5 gives 15. Values of 0 or below are raised to 0.01, so the car is never given zero or
    /// negative speed.
    /// </summary>
    private bool ApplyRouteSpeed()
    {
      Car car = mRideCar;
      if (car == null || car.HasBeenDestroyed || Actor == null
          || !ReferenceEquals(car.Driver, Actor) || !mSteeringMovementConfirmed)
        return false;
      try
      {
        int level = DriveLifeController.GetRideSpeedLevel(Target);
        float factor = DriveLifeController.GetRideSpeedFactor(Target);
        float routeSpeed = car.CarSpeed * factor;
        float routeAccel = DriveLifeController.GetRideAccelerationValue(Target);
        if (routeSpeed <= 0f)
          routeSpeed = 0.01f;
        if (routeAccel <= 0f)
          routeAccel = 0.01f;
        mRouteSpeedApplied = true;
        Route.SetCarAcceleration(car.ObjectId, routeAccel);
        Route.SetCarSpeed(car.ObjectId, routeSpeed);
        DriveLifeController.RideLog("EA TUNING level=" + level
          + " baseSpeed=" + car.CarSpeed.ToString("0.000")
          + " baseAccel=" + car.CarAcceleration.ToString("0.000")
          + " factor=" + factor.ToString("0.000")
          + " routeSpeed=" + routeSpeed.ToString("0.000")
          + " routeAccel=" + routeAccel.ToString("0.000"));
        return true;
      }
      catch (ResetException)
      {
        throw;
      }
      catch (Exception ex)
      {
        DriveLifeController.RideLog("EA TUNING failed " + ex.GetType().Name + ": " + ex.Message);
        return false;
      }
    }

    /// <summary>
    /// Writes the car's own CarAcceleration and CarSpeed back; the flag is cleared in finally, so a
    /// failed restore is not retried.
    /// </summary>
    private void RestoreRouteSpeed()
    {
      Car car = mRideCar;
      if (car == null)
        return;
      if (!mRouteSpeedApplied)
        return;
      try
      {
        Route.SetCarAcceleration(car.ObjectId, car.CarAcceleration);
        Route.SetCarSpeed(car.ObjectId, car.CarSpeed);
        DriveLifeController.RideLog("EA TUNING restored speed="
          + car.CarSpeed.ToString("0.000") + " accel="
          + car.CarAcceleration.ToString("0.000"));
      }
      catch { }
      finally
      {
        mRouteSpeedApplied = false;
      }
    }

    /// <summary>
    /// Charges the straight-line distance between samples, not the road length driven; for example,
    /// samples at (0,0,0) and (30,0,40) charge 50. Steps of 0.05 or less are not charged, but the
    /// baseline still moves on, and nothing is charged while the sim isn't the driver.
    /// </summary>
    private void ConsumeFuelSinceLastSample()
    {
      Car car = mRideCar;
      CarOwnable vehicle = Target;
      if (car == null || vehicle == null)
        return;
      if (!mRideDriverEntered)
        return;
      Vector3 position = car.Position;
      if (mLastFuelPosition != Vector3.Empty && ReferenceEquals(vehicle.Driver, Actor))
      {
        float distance = (position - mLastFuelPosition).Length();
        if (distance > 0.05f)
          DriveLifeController.ConsumeVehicleByDistance(vehicle, distance);
      }
      mLastFuelPosition = position;
    }

    /// <summary>
    /// Fires when the car enters the armed segment. It disarms first, because each arming fires
    /// once, then takes a fuel sample and checks the reserves. With a home request it tries to
    /// splice the home leg; a failed attempt leaves mHomeTailPlanned false, so the monitor may arm
    /// again while a qualifying segment is still ahead. Without a home request it splices another
    /// random leg, and a planning failure or exception sets mStopAtSafePointRequested, so no more
    /// legs are added.
    /// </summary>
    private void RouteCallbackContinue(Route route, RouteEvent routeEvent)
    {
      long perfRouteCallback = Talsavel.Performance.ProfileClient.Begin("DriveLife", "RouteCallbackContinue");
      try
      {
      int perfStart = Environment.TickCount;
      try
      {
        if (!mContinuationCallbackRegistered || !ReferenceEquals(route, mContinuationRoute)
            || !ReferenceEquals(route, GetLivingRideVehicleRoute()))
          return;
        ClearRideContinuation();
        if (!mContinuationStartedLogged)
        {
          mContinuationStartedLogged = true;
          DriveLifeController.WheelLog("RIDE continuation executing on vehicle path");
        }
        ConsumeFuelSinceLastSample();
        if (!mReturnHomeRequested && DriveLifeController.IsFuelAtEmergencyReserve(Target))
          BeginLowFuelReturn();
        if (!mReturnHomeRequested && DriveLifeController.IsConditionAtEmergencyReserve(Target))
          BeginLowConditionReturn();
        if (mReturnHomeRequested)
        {
          if (!mHomeTailPlanned)
          {
            if (PlanRideTail(route, true, true))
            {
              mHomeTailPlanned = true;
              DriveLifeController.RideLog("EA HOME LOT tail installed; car=" + Target.ObjectId
                + " driver=" + ReferenceEquals(Target.Driver, Actor) + " plannedLot="
                + RideDestinationLotId(route));
            }
            else
              DriveLifeController.RideLog("EA HOME LOT tail failed; recovery only after route end");
          }
          return;
        }
        // No extension here: the route simply runs to its current end, and Run then decides what
        // happens next.
        if (mStopAtSafePointRequested || !DriveLifeController.HasFuel(Target))
        {
          DriveLifeController.RideLog("EA SAFE STOP for fuel");
          return;
        }
        if (DriveLifeController.kVerboseTravelTelemetry)
          DriveLifeController.RideLog("EA TAIL extend");
        if (!PlanRideTail(route, true, false))
        {
          DriveLifeController.RideLog("EA TAIL replan failed");
          mStopAtSafePointRequested = true;
        }
      }
      catch (ResetException)
      {
        throw;
      }
      catch (Exception ex)
      {
        DriveLifeController.RideLog("EA TAIL exception " + ex.GetType().Name + ": " + ex.Message);
        mStopAtSafePointRequested = true;
      }
      finally
      {
        DriveLifeController.RecordPerformanceSlice("ride-tail", perfStart);
      }
      }
      finally
      {
        Talsavel.Performance.ProfileClient.End(perfRouteCallback);
      }
    }

    /// <summary>
    /// Builds a log string with the path count and then each path's index and its PathType as eight
    /// hex digits; any error other than a reset gives "paths-err:" plus the exception type name.
    /// </summary>
    internal static string DescribePaths(Route route)
    {
      try
      {
        if (route == null)
          return "route=null";
        StringBuilder builder = new StringBuilder();
        uint count = route.GetNumPaths();
        builder.Append("paths=").Append(count);
        for (uint i = 0; i < count; i++)
          builder.Append(" [").Append(i).Append(":")
                 .Append(((uint)route.GetPathData(i).PathType).ToString("X8")).Append("]");
        return builder.ToString();
      }
      catch (ResetException)
      {
        throw;
      }
      catch (Exception ex)
      {
        return "paths-err:" + ex.GetType().Name;
      }
    }

    /// <summary>
    /// Names the type of the object's current route action, "none" without a routing component and
    /// "null" when there is no action.
    /// </summary>
    private static string DescribeAction(GameObject obj)
    {
      try
      {
        if (obj == null || obj.RoutingComponent == null)
          return "none";
        object action = obj.RoutingComponent.GetCurrentRouteAction();
        return action == null ? "null" : action.GetType().Name;
      }
      catch (ResetException)
      {
        throw;
      }
      catch (Exception ex)
      {
        return "err:" + ex.GetType().Name;
      }
    }

    /// <summary>
    /// Plans the next leg. Without replan, the given route is planned in place from its start,
    /// which is the first leg. With replan, a fresh route is planned from the end point of the live
    /// route's current segment, checked, and then spliced into the live route after its current
    /// segment, so the car keeps driving on the same route object. goHome picks the home-lot
    /// destination instead of random road points and adds checks that the plan ends on the home
    /// lot.
    /// </summary>
    private bool PlanRideTail(Route route, bool replan, bool goHome)
    {
      if (route == null || Actor == null)
        return false;
      Route existingRoute = route;
      if (replan)
      {
        route = Actor.CreateRoute();
        if (route == null)
          return false;
        route.ExitReasonsInterrupt = 0;
      }

      // With replan, this clears the fresh route, so the live route keeps its destinations until
      // every check on the new plan has passed.
      route.ClearDestinationList();
      List<RouteDestination> destinations = new List<RouteDestination>();
      if (goHome ? !AddHomeLotDestination(route, destinations) : !AddRandomRoadDestinations(route, destinations))
        return false;

      RoutePlanResult result;
      Vector3 planStart = Vector3.Empty;
      if (replan)
      {
        if (!existingRoute.GetSegmentEndPoint(existingRoute.GetCurrentSegment(), out planStart))
        {
          DriveLifeController.RideLog("EA tail endpoint failed; live destinations retained");
          return false;
        }
        result = route.ReplanFromPoint(planStart);
      }
      else
      {
        result = route.Plan();
      }
      if (!result.Succeeded())
      {
        DriveLifeController.RideLog("EA tail plan failed; live destinations retained home=" + goHome);
        return false;
      }

      // A home plan is rejected when RideDestinationLotId differs from the home LotId, which
      // includes 0 when no lot lies at the planned destination.
      Lot homeLot = goHome ? ResolveRideHomeLot(Actor) : null;
      if (goHome)
      {
        if (homeLot == null || RideDestinationLotId(route) != homeLot.LotId)
        {
          DriveLifeController.RideLog("EA HOME rejected foreign endpoint lot=" + RideDestinationLotId(route));
          return false;
        }
      }
      Vector3 homeRoadEnd = Vector3.Empty;
      if (goHome)
      {
        if (replan)
        {
          // The replacement must begin with a vehicle path, because the end of its first path
          // becomes the curb target read just below.
          if (route.GetNumPaths() == 0 || route.GetPathData(0u).PathType != PathType.Vehicle)
          {
            DriveLifeController.RideLog("EA HOME replacement has no vehicle endpoint");
            return false;
          }
        }
      }
      if (goHome && replan)
        route.GetPathEndPoint(0u, ref homeRoadEnd);
      if (replan)
      {
        // The live route's destinations are replaced only now, after the fresh plan passed its
        // checks, so they match the spliced leg.
        existingRoute.ClearDestinationList();
        for (int i = 0; i < destinations.Count; i++)
          existingRoute.AddDestination(destinations[i]);
        // Replacement starts at the segment after the current one, so the segment being driven is
        // kept.
        existingRoute.Replace(existingRoute.GetCurrentSegment() + 1u, route);
        existingRoute.MergeInPlanResult(result);
        // These home checks run after the live route has been changed, so on a false return here
        // the spliced leg stays on the route.
        if (goHome)
        {
          if (!existingRoute.PlanResult.Succeeded())
          {
            DriveLifeController.RideLog("EA HOME native replacement failed; failure retained");
            return false;
          }
          ulong mergedHomeLotId = RideDestinationLotId(existingRoute);
          if (mergedHomeLotId != homeLot.LotId)
          {
            DriveLifeController.RideLog("EA HOME merged destination mismatch lot=" + mergedHomeLotId);
            return false;
          }
          DriveLifeController.RideLog("EA HOME managed destination merged lotId="
            + mergedHomeLotId + " destination=" + existingRoute.PlanResult.mDestination.ToString());
          if (!ArmHomeExitCallback(existingRoute, homeRoadEnd, homeLot.LotId))
            return false;
        }
        route = existingRoute;
      }
      // After a replan this is the live route again; on the first leg it is the route that was
      // planned in place.
      mRideRoute = route;
      if (DriveLifeController.kVerboseTravelTelemetry || !replan || goHome)
        DriveLifeController.RideLog("EA DIAG tail replan=" + replan + " home=" + goHome + " "
          + DescribePaths(route));
      if (goHome)
        DriveLifeController.RideLog("EA HOME LOT tail len=" + route.GetRouteLength().ToString("0.0")
          + " lotId=" + homeLot.LotId + " plannedLot=" + RideDestinationLotId(route));
      return true;
    }

    /// <summary>
    /// Gives the id of the lot at the planned destination, or 0 when the plan didn't succeed or no
    /// lot lies there; every home-lot comparison uses this.
    /// </summary>
    private static ulong RideDestinationLotId(Route route)
    {
      if (route == null || !route.PlanResult.Succeeded())
        return 0UL;
      Lot lot = LotManager.GetLotAtPoint(route.PlanResult.mDestination);
      return lot == null ? 0UL : lot.LotId;
    }

    /// <summary>
    /// Three tests in order: the sim's current lot, then within 6 of the home lot's boundary, then
    /// within 12 of the confirmed curb stop. For example, a sim 4 from the boundary on the street
    /// counts; at 8 it counts only near the curb stop.
    /// </summary>
    private bool HasReachedRideHome(Sim actor, Lot home)
    {
      if (actor == null || home == null || actor.HasBeenDestroyed)
        return false;
      if (ReferenceEquals(actor.LotCurrent, home))
        return true;
      Vector3 position = actor.Position;
      Vector3 boundary = home.GetClosestPointOnLotBoundary(position);
      float distance = (position - boundary).Length();
      if (!float.IsNaN(distance) && !float.IsInfinity(distance) && distance <= 6f)
        return true;
      return HasReachedHomeCurb(position, home);
    }

    /// <summary>
    /// Needs a curb arrival that was confirmed for this same home lot; an arrival recorded for
    /// another lot never matches.
    /// </summary>
    private bool HasReachedHomeCurb(Vector3 position, Lot home)
    {
      if (!mHomeRoadArrivalConfirmed || home == null || mHomeRoadLotId != home.LotId)
        return false;
      float distance = (position - mHomeRoadArrivalPosition).Length();
      return !float.IsNaN(distance) && !float.IsInfinity(distance) && distance <= 12f;
    }

    /// <summary>
    /// Looks only at the sim's current interaction, not the queue, for another vehicle-selecting
    /// interaction that holds this car.
    /// </summary>
    private bool OtherInteractionUsesCar(Sim actor, CarOwnable car)
    {
      Sim.ISelectVehicleInteraction selector = actor.CurrentInteraction as Sim.ISelectVehicleInteraction;
      return selector != null && !ReferenceEquals(selector, this)
        && ReferenceEquals(selector.SelectedVehicle, car);
    }

    /// <summary>
    /// The destination goes into both the route and the list, so that after a replan the same
    /// destinations can be copied onto the live route.
    /// </summary>
    private bool AddHomeLotDestination(Route route, List<RouteDestination> destinations)
    {
      Lot home = ResolveRideHomeLot(Actor);
      if (home == null)
        return false;
      RouteDestinations.LotDestination destination = new RouteDestinations.LotDestination();
      destination.mLotId = home.LotId;
      route.AddDestination(destination);
      destinations.Add(destination);
      return true;
    }

    /// <summary>
    /// Asks the world for off-screen road spots on the sides, using a random search distance. Each
    /// spot becomes a radial destination with radius 0 to 10 around it, and all of them are added,
    /// leaving the choice among them to the planner. Fails when no spot is found.
    /// </summary>
    private bool AddRandomRoadDestinations(Route newRoute, List<RouteDestination> destinations)
    {
      Vector3[] points = null;
      Quaternion[] rotations = null;
      float minRoadDistance = RandomUtil.GetFloat(kMinRideLegDistance, kMaxRideLegDistance);
      bool found = World.FindPlaceOnRoadOffScreen(null, Actor.Position,
        FindPlaceOnRoadOption.Sides, minRoadDistance, out points, out rotations);
      if (!found || points == null || points.Length == 0)
      {
        DriveLifeController.RideLog("EA ROAD no points");
        return false;
      }
      int added = 0;
      for (int i = 0; i < points.Length; i++)
      {
        RouteDestinations.RadialRangeDestination destination = new RouteDestinations.RadialRangeDestination();
        destination.mCenterPoint = points[i];
        destination.mfMinRadius = 0f;
        destination.mfMaxRadius = kContinueBeforeEndDistance;
        newRoute.AddDestination(destination);
        destinations.Add(destination);
        added++;
      }
      if (DriveLifeController.kVerboseTravelTelemetry)
        DriveLifeController.RideLog("EA ROAD points=" + added + " requestedDistance="
          + minRoadDistance.ToString("0.0"));
      return added > 0;
    }

    /// <summary>
    /// Returns true when the sim is home or a GoHome aimed at the home lot is current or queued. It
    /// enqueues only after Run has finished and when nothing but this interaction is current or
    /// queued; any other interaction abandons recovery for good. At most three enqueues are tried
    /// per ride.
    /// </summary>
    private bool TryDirectHomeRecovery(Sim actor, CarOwnable car)
    {
      if (!BackgroundHomeIsCurrent(actor, car) || AnotherRideOwnsCar(actor, car) || mHomeRecoveryAbandoned)
        return false;
      Lot home = ResolveRideHomeLot(actor);
      if (home == null)
        return false;
      if (HasReachedRideHome(actor, home))
        return true;
      InteractionInstance current = actor.CurrentInteraction;
      if (current is GoHome && ReferenceEquals(current.Target, home))
      {
        mHouseIconQueued = true;
        return true;
      }
      if (ReferenceEquals(current, this) || !mRideFinished)
        return false;
      if (current != null && !ReferenceEquals(current, this))
      {
        mHomeRecoveryAbandoned = true;
        DriveLifeController.RideLog("EA HOME recovery yielded to newer interaction");
        return false;
      }
      if (actor.InteractionQueue == null || car.PendingUse || (car.Driver != null && !ReferenceEquals(car.Driver, actor)))
        return false;
      foreach (InteractionInstance queued in actor.InteractionQueue.InteractionList)
      {
        if (queued is GoHome && ReferenceEquals(queued.Target, home))
        {
          mHouseIconQueued = true;
          return true;
        }
      }
      mHouseIconQueued = false;
      foreach (InteractionInstance queued in actor.InteractionQueue.InteractionList)
      {
        if (queued != null && !ReferenceEquals(queued, this))
        {
          mHomeRecoveryAbandoned = true;
          DriveLifeController.RideLog("EA HOME recovery yielded to newer queued interaction");
          return false;
        }
      }
      if (mNativeHomeQueueAttempts >= 3)
        return false;
      mNativeHomeQueueAttempts++;
      bool atHome = ReferenceEquals(car.LotCurrent, home);
      DriveLifeController.RideLog("EA HOME native enqueue car=" + car.ObjectId
        + " sim=" + actor.ObjectId + " alreadyHome=" + atHome
        + " simParentIsCar=" + ReferenceEquals(actor.Parent, car)
        + " carPos=" + car.Position.ToString());
      // A car still away from home is reserved so that the native go-home uses it; if the car is
      // already on the home lot, the sim goes home without it and its reservation of this car is
      // dropped.
      if (!atHome)
        actor.SetReservedVehicle(car);
      else if (ReferenceEquals(actor.GetReservedVehicle(), car))
        actor.SetReservedVehicle(null);
      mHouseIconQueued = true;
      bool accepted;
      try
      {
        accepted = Sim.MakeSimGoHomeInCarOrBoat(actor, atHome ? null : car,
          false, GetPriority());
      }
      catch
      {
        mHouseIconQueued = false;
        throw;
      }
      // mHouseIconQueued ends up true only if a GoHome for the home lot is actually current or
      // queued after the call, whatever accepted says.
      mHouseIconQueued = false;
      current = actor.CurrentInteraction;
      if (current is GoHome && ReferenceEquals(current.Target, home))
        mHouseIconQueued = true;
      foreach (InteractionInstance queued in actor.InteractionQueue.InteractionList)
      {
        if (queued is GoHome && ReferenceEquals(queued.Target, home))
          mHouseIconQueued = true;
      }
      DriveLifeController.RideLog("EA HOME fresh native command car=" + car.ObjectId
        + " sim=" + actor.ObjectId + " accepted=" + accepted + " presentInQueue=" + mHouseIconQueued
        + " actualHome=False carAlreadyHome=" + atHome);
      return mHouseIconQueued;
    }

    /// <summary>
    /// Lookup order: the sim's LotHome, which also refreshes the snapshot, then the cached lot,
    /// then a lookup by cached id, then the household's LotHome. Each step swallows ordinary
    /// exceptions and rethrows ResetException.
    /// </summary>
    private Lot ResolveRideHomeLot(Sim actor)
    {
      try
      {
        if (actor != null && actor.LotHome != null)
        {
          mRideHomeLot = actor.LotHome;
          mRideHomeLotId = mRideHomeLot.LotId;
          return mRideHomeLot;
        }
      }
      catch (ResetException)
      {
        throw;
      }
      catch { }

      if (mRideHomeLot != null)
        return mRideHomeLot;
      if (mRideHomeLotId != 0UL)
      {
        try
        {
          Lot lot = LotManager.GetLot(mRideHomeLotId);
          if (lot != null)
          {
            mRideHomeLot = lot;
            return lot;
          }
        }
        catch (ResetException)
        {
          throw;
        }
        catch { }
      }

      try
      {
        Household household = actor == null ? null : actor.Household;
        if (household != null && household.LotHome != null)
        {
          mRideHomeLot = household.LotHome;
          mRideHomeLotId = mRideHomeLot.LotId;
          return mRideHomeLot;
        }
      }
      catch (ResetException)
      {
        throw;
      }
      catch { }
      return null;
    }

    private void StopHomeRecoveryRetry()
    {
      if (mHomeRecoveryRetryAlarm == AlarmHandle.kInvalidHandle)
        return;
      try { UtilityAlarmManager.Global.RemoveAlarm(mHomeRecoveryRetryAlarm); }
      catch { }
      mHomeRecoveryRetryAlarm = AlarmHandle.kInvalidHandle;
    }

    /// <summary>
    /// Background work goes ahead only in the same world epoch as the ride, with both sim and car
    /// alive.
    /// </summary>
    private bool BackgroundHomeIsCurrent(Sim actor, CarOwnable car)
    {
      return mRideWorldEpoch == DriveLifeController.RuntimeWorldEpoch
        && actor != null && car != null && !actor.HasBeenDestroyed && !car.HasBeenDestroyed;
    }

    /// <summary>
    /// True only when the car's recorded token belongs to a different ride; with no entry, for
    /// example after ClearActiveRideRuntime, it is false.
    /// </summary>
    private bool AnotherRideOwnsCar(Sim actor, CarOwnable car)
    {
      if (car != null)
      {
        long owner;
        if (sRideTokens.TryGetValue(car.ObjectId.Value, out owner))
          return owner != mRideToken;
      }
      return false;
    }

    /// <summary>
    /// Attempts 1 to 3 wait 1 minute, 4 to 10 wait 5, and later ones 15. Because
    /// ScheduleHomeRecoveryRetry stops at three, the attempt passed here is at most 3, so every
    /// retry waits one minute.
    /// </summary>
    private static float HomeRecoveryRetryMinutes(int attempt)
    {
      if (attempt <= 3)
        return 1f;
      if (attempt <= 10)
        return 5f;
      return 15f;
    }

    /// <summary>
    /// Adds one retry alarm at a time, and none once a GoHome is queued, recovery was abandoned or
    /// three retries were used. The count rises before the delay is chosen, so the first retry
    /// passes attempt 1.
    /// </summary>
    private void ScheduleHomeRecoveryRetry(Sim actor, CarOwnable car, InteractionPriority priority)
    {
      if (!BackgroundHomeIsCurrent(actor, car) || AnotherRideOwnsCar(actor, car))
        return;
      if (mHomeRecoveryRetryAlarm != AlarmHandle.kInvalidHandle || mHouseIconQueued
          || mHomeRecoveryAbandoned || mHomeRecoveryRetryCount >= 3)
        return;
      mDeferredHomeActor = actor;
      mDeferredHomeCar = car;
      mDeferredHomePriority = priority;
      mHomeRecoveryRetryCount++;
      try
      {
        mHomeRecoveryRetryAlarm = UtilityAlarmManager.Global.AddAlarm(
          HomeRecoveryRetryMinutes(mHomeRecoveryRetryCount),
          UtilityTimeUnit.Minutes,
          HomeRecoveryRetryTick,
          "DriveLife home recovery retry",
          UtilityAlarmType.DeleteOnReset,
          actor);
        DriveLifeController.RideLog("EA HOME retry scheduled count=" + mHomeRecoveryRetryCount
          + " homeLotId=" + mRideHomeLotId);
      }
      catch (ResetException)
      {
        throw;
      }
      catch (Exception ex)
      {
        mHomeRecoveryRetryAlarm = AlarmHandle.kInvalidHandle;
        DriveLifeController.RideLog("EA HOME retry schedule exception "
          + ex.GetType().Name + ": " + ex.Message);
      }
    }

    /// <summary>
    /// The handle is cleared first, because ScheduleHomeRecoveryRetry refuses while a handle is
    /// set, and this tick may schedule the next retry.
    /// </summary>
    private void HomeRecoveryRetryTick()
    {
      long perfHomeRetry = Talsavel.Performance.ProfileClient.Begin("DriveLife", "HomeRecoveryRetryTick");
      try
      {
      if (mHomeRecoveryRetryAlarm == AlarmHandle.kInvalidHandle)
        return;
      mHomeRecoveryRetryAlarm = AlarmHandle.kInvalidHandle;
      Sim actor = mDeferredHomeActor;
      CarOwnable car = mDeferredHomeCar;
      InteractionPriority priority = mDeferredHomePriority;
      // Once the ride no longer owns the car or the world changed, the stored arguments and the
      // retry count are dropped and nothing is rescheduled.
      if (!BackgroundHomeIsCurrent(actor, car) || AnotherRideOwnsCar(actor, car))
      {
        mDeferredHomeActor = null;
        mDeferredHomeCar = null;
        mHomeRecoveryRetryCount = 0;
        return;
      }
      try
      {
        bool queued = TryDirectHomeRecovery(actor, car);
        DriveLifeController.RideLog("EA HOME retry result=" + queued + " count="
          + mHomeRecoveryRetryCount);
        if (queued)
          StartHomeArrivalMonitor(actor, car);
        else
          ScheduleHomeRecoveryRetry(actor, car, priority);
      }
      catch (ResetException)
      {
        ScheduleHomeRecoveryRetry(actor, car, priority);
        throw;
      }
      catch (Exception ex)
      {
        DriveLifeController.RideLog("EA HOME retry exception " + ex.GetType().Name + ": " + ex.Message);
        ScheduleHomeRecoveryRetry(actor, car, priority);
      }
      }
      finally
      {
        Talsavel.Performance.ProfileClient.End(perfHomeRetry);
      }
    }

    /// <summary>
    /// Cancels any pending retry, then queues DeferredReturnHome as a one-shot simulator task, so
    /// recovery runs after Run has returned and its finally block has run. Only one deferral is
    /// pending at a time; if adding the task throws, the retry alarm is used instead.
    /// </summary>
    private void ScheduleDeferredHome(Sim actor, CarOwnable car, InteractionPriority priority)
    {
      StopHomeRecoveryRetry();
      if (mDeferredHomeScheduled || actor == null || car == null)
        return;
      mDeferredHomeScheduled = true;
      mDeferredHomeActor = actor;
      mDeferredHomeCar = car;
      mDeferredHomePriority = priority;
      try
      {
        Simulator.AddObject(new OneShotFunctionTask(DeferredReturnHome));
        DriveLifeController.RideLog("EA HOME deferred");
      }
      catch (Exception ex)
      {
        DriveLifeController.RideLog("EA HOME defer exception " + ex.GetType().Name + ": " + ex.Message);
        mDeferredHomeScheduled = false;
        ScheduleHomeRecoveryRetry(actor, car, priority);
      }
    }

    /// <summary>
    /// The stored arguments and the flag are consumed first, so a new deferral can be scheduled
    /// from inside this run; an unqueued result falls back to the retry alarm.
    /// </summary>
    private void DeferredReturnHome()
    {
      Sim actor = mDeferredHomeActor;
      CarOwnable car = mDeferredHomeCar;
      InteractionPriority priority = mDeferredHomePriority;
      mDeferredHomeScheduled = false;
      mDeferredHomeActor = null;
      mDeferredHomeCar = null;
      if (!BackgroundHomeIsCurrent(actor, car) || AnotherRideOwnsCar(actor, car))
        return;
      try
      {
        bool queued = TryDirectHomeRecovery(actor, car);
        DriveLifeController.RideLog("EA HOME recovery next tick=" + queued);
        if (queued)
          StartHomeArrivalMonitor(actor, car);
        else
        {
          DriveLifeController.RideLog("EA HOME recovery failed -> delayed retry, car stays in world");
          ScheduleHomeRecoveryRetry(actor, car, priority);
        }
      }
      catch (ResetException)
      {
        throw;
      }
      catch (Exception ex)
      {
        DriveLifeController.RideLog("EA HOME next-tick exception " + ex.GetType().Name + ": " + ex.Message);
      }
    }

    /// <summary>
    /// Once the curb stop was confirmed, the car has no driver and the sim is home, the sim's
    /// reservation of the car is dropped. Any retry alarm and any earlier monitor are then replaced
    /// by a one-minute repeating alarm owned by the car.
    /// </summary>
    private void StartHomeArrivalMonitor(Sim actor, CarOwnable car)
    {
      if (!BackgroundHomeIsCurrent(actor, car) || AnotherRideOwnsCar(actor, car))
        return;
      if (mHomeRoadArrivalConfirmed && car.Driver == null
          && HasReachedRideHome(actor, ResolveRideHomeLot(actor))
          && ReferenceEquals(actor.GetReservedVehicle(), car))
        actor.SetReservedVehicle(null);
      StopHomeRecoveryRetry();
      StopHomeArrivalMonitor();
      mHomeArrivalActor = actor;
      mHomeArrivalCar = car;
      mHomeArrivalChecks = 0;
      try
      {
        mHomeArrivalAlarm = UtilityAlarmManager.Global.AddAlarmRepeating(1f, UtilityTimeUnit.Minutes,
          MonitorHomeArrival, 1f, UtilityTimeUnit.Minutes, "DriveLife home parking monitor",
          UtilityAlarmType.DeleteOnReset, car);
        DriveLifeController.RideLog("HOME PLACE monitor started car=" + car.ObjectId + " sim=" + actor.ObjectId);
      }
      catch (ResetException)
      {
        throw;
      }
      catch (Exception ex)
      {
        DriveLifeController.RideLog("HOME PLACE monitor exception " + ex.GetType().Name + ": " + ex.Message);
      }
    }

    /// <summary>
    /// Clears the actor, car and check count as well as the alarm, so a monitor tick that still
    /// arrives fails BackgroundHomeIsCurrent on the null references and stops.
    /// </summary>
    private void StopHomeArrivalMonitor()
    {
      if (mHomeArrivalAlarm != AlarmHandle.kInvalidHandle)
      {
        try { UtilityAlarmManager.Global.RemoveAlarm(mHomeArrivalAlarm); }
        catch { }
        mHomeArrivalAlarm = AlarmHandle.kInvalidHandle;
      }
      mHomeArrivalActor = null;
      mHomeArrivalCar = null;
      mHomeArrivalChecks = 0;
    }

    /// <summary>
    /// Removes the car from inventories first, then tries each parking space in order through
    /// TryParkCarInSpace; the first success purges again and stops the search.
    /// </summary>
    private bool TryRecoverCarToHomeParking(Sim actor, CarOwnable car, Lot home,
      ParkingSpace[] parkingSpaces)
    {
      if (actor == null || car == null || home == null || parkingSpaces == null || parkingSpaces.Length == 0)
        return false;

      int purged = PurgeCarFromInventories(actor, car);
      DriveLifeController.RideLog("HOME PLACE inventory purge before parking count=" + purged);

      for (int i = 0; i < parkingSpaces.Length; i++)
      {
        ParkingSpace parkingSpace = parkingSpaces[i];
        if (parkingSpace == null)
          continue;
        bool success = TryInvokeNativeParkCarInSpace(actor, car, home, parkingSpace);
        DriveLifeController.RideLog("HOME PLACE native parking index=" + i + " result=" + success);
        if (success)
        {
          int cleaned = PurgeCarFromInventories(actor, car);
          DriveLifeController.RideLog("HOME PLACE inventory purge after parking count=" + cleaned);
          return true;
        }
      }
      return false;
    }

    internal static bool TryRemoveCarFromFamilyInventory(Sim actor, CarOwnable car)
    {
      if (actor == null || car == null)
        return false;
      Household household = actor.Household;
      if (household == null || household.SharedFamilyInventory == null || household.SharedFamilyInventory.Inventory == null)
        return false;
      return TryInvokeInventoryRemove(household.SharedFamilyInventory.Inventory, car);
    }

    /// <summary>
    /// The sim's Inventory is read by reflection through a cached property lookup; any failure
    /// returns false.
    /// </summary>
    internal static bool TryRemoveCarFromSimInventory(Sim actor, CarOwnable car)
    {
      if (actor == null || car == null)
        return false;
      try
      {
        PropertyInfo inventoryProp = DriveLifeController.CachedProperty(actor.GetType(), "Inventory", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
        if (inventoryProp == null)
          return false;
        object inventory = inventoryProp.GetValue(actor, null);
        if (inventory == null)
          return false;
        return TryInvokeInventoryRemove(inventory, car);
      }
      catch { }
      return false;
    }

    /// <summary>
    /// Repeats up to four passes while any removal in the pass succeeds, and returns the number of
    /// successful removals. For example, a car in both inventories gives 2 in the first pass, and
    /// the second pass finds nothing and stops.
    /// </summary>
    internal static int PurgeCarFromInventories(Sim actor, CarOwnable car)
    {
      if (actor == null || car == null)
        return 0;
      int purged = 0;
      for (int attempt = 0; attempt < 4; attempt++)
      {
        bool removedThisPass = false;
        if (TryRemoveCarFromSimInventory(actor, car))
        {
          purged++;
          removedThisPass = true;
        }
        if (TryRemoveCarFromFamilyInventory(actor, car))
        {
          purged++;
          removedThisPass = true;
        }
        if (!removedThisPass)
          break;
      }
      return purged;
    }

    /// <summary>
    /// Tries every instance method named TryToRemove that has one to three parameters. The first
    /// parameter that can take the object gets it, bools get true and ints and uints get 1, and any
    /// other parameter type skips that overload. A true result counts, and so does a call to a
    /// method that doesn't return bool and doesn't throw; an exception moves on to the next
    /// overload.
    /// </summary>
    internal static bool TryInvokeInventoryRemove(object inventory, GameObject obj)
    {
      if (inventory == null || obj == null)
        return false;
      string[] methodNames = new string[] { "TryToRemove" };
      MethodInfo[] methodCache = DriveLifeController.CachedMethods(inventory.GetType(),
        BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
      for (int n = 0; n < methodNames.Length; n++)
      {
        for (int m = 0; m < methodCache.Length; m++)
        {
          MethodInfo mi = methodCache[m];
          if (mi == null || mi.Name != methodNames[n])
            continue;
          ParameterInfo[] ps = DriveLifeController.CachedParameters(mi);
          if (ps.Length < 1 || ps.Length > 3)
            continue;
          object[] args = new object[ps.Length];
          bool ok = true;
          bool placedObj = false;
          for (int i = 0; i < ps.Length; i++)
          {
            Type pt = ps[i].ParameterType;
            if (pt.IsByRef)
              pt = pt.GetElementType();
            if (!placedObj && pt != null && pt.IsAssignableFrom(obj.GetType()))
            {
              args[i] = obj;
              placedObj = true;
            }
            else if (pt == typeof(bool))
              args[i] = true;
            else if (pt == typeof(int))
              args[i] = 1;
            else if (pt == typeof(uint))
              args[i] = (uint)1;
            else
            {
              ok = false;
              break;
            }
          }
          if (!ok || !placedObj)
            continue;
          try
          {
            object result = mi.Invoke(inventory, args);
            if (mi.ReturnType == typeof(bool))
            {
              if (result is bool && (bool)result)
                return true;
            }
            else
            {
              return true;
            }
          }
          catch { }
        }
      }
      return false;
    }

    /// <summary>
    /// Walks the car's type and its base types with DeclaredOnly, so each declaration is met once,
    /// and tries every method named TryParkCarInSpace, static or instance.
    /// </summary>
    internal static bool TryInvokeNativeParkCarInSpace(Sim actor, CarOwnable car, Lot home, ParkingSpace parking)
    {
      if (car == null || parking == null || home == null)
        return false;

      for (Type type = car.GetType(); type != null; type = type.BaseType)
      {
        MethodInfo[] methods = DriveLifeController.CachedMethods(type,
          BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static
          | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
        for (int i = 0; i < methods.Length; i++)
        {
          MethodInfo method = methods[i];
          if (method == null || method.Name != "TryParkCarInSpace")
            continue;
          if (TryInvokeParkingMethod(method, actor, car, home, parking))
            return true;
        }
      }
      DriveLifeController.RideLog("HOME PLACE TryParkCarInSpace method not accepted");
      return false;
    }

    /// <summary>
    /// Fills parameters by type in this order: car, parking space, lot, sim, then bool, numbers as
    /// zero, enums as their zero value, and other by-ref types as null. A parameter of type object
    /// or GameObject gets the car, because that test comes first. With up to three bools every
    /// true/false mix is tried, bit k of the variant giving the k-th bool; two bools try FF, TF,
    /// FT, TT. More than three bools gives one try with all false.
    /// </summary>
    internal static bool TryInvokeParkingMethod(MethodInfo method, Sim actor, CarOwnable car, Lot home, ParkingSpace parking)
    {
      ParameterInfo[] ps = DriveLifeController.CachedParameters(method);
      int boolCount = 0;
      for (int i = 0; i < ps.Length; i++)
      {
        Type pt = ps[i].ParameterType;
        if (pt.IsByRef)
          pt = pt.GetElementType();
        if (pt == typeof(bool))
          boolCount++;
      }
      int boolCombos = boolCount <= 3 ? (1 << boolCount) : 1;
      for (int boolVariant = 0; boolVariant < boolCombos; boolVariant++)
      {
        object[] args = new object[ps.Length];
        bool ok = true;
        int boolSeen = 0;
        for (int i = 0; i < ps.Length; i++)
        {
          Type pt = ps[i].ParameterType;
          bool byRef = pt.IsByRef;
          if (byRef)
            pt = pt.GetElementType();
          if (pt == null)
          {
            ok = false;
            break;
          }
          if (pt.IsAssignableFrom(car.GetType()))
            args[i] = car;
          else if (pt.IsAssignableFrom(parking.GetType()))
            args[i] = parking;
          else if (pt == typeof(Lot) || pt.IsAssignableFrom(home.GetType()))
            args[i] = home;
          else if (actor != null && pt.IsAssignableFrom(actor.GetType()))
            args[i] = actor;
          else if (pt == typeof(bool))
          {
            args[i] = (boolVariant & (1 << boolSeen)) != 0;
            boolSeen++;
          }
          else if (pt == typeof(int))
            args[i] = 0;
          else if (pt == typeof(uint))
            args[i] = 0u;
          else if (pt == typeof(float))
            args[i] = 0f;
          else if (pt == typeof(double))
            args[i] = 0.0;
          else if (pt.IsEnum)
            args[i] = Enum.ToObject(pt, 0);
          else if (byRef)
            args[i] = null;
          else
          {
            ok = false;
            break;
          }
        }
        if (!ok)
          continue;
        try
        {
          // Static methods are called without a target; a method that doesn't return bool counts
          // as accepted when it doesn't throw.
          object target = method.IsStatic ? null : car;
          object result = method.Invoke(target, args);
          bool accepted = method.ReturnType == typeof(bool)
            ? (result is bool && (bool)result)
            : true;
          DriveLifeController.RideLog("HOME PLACE native method=" + method.DeclaringType.FullName
            + "." + method.Name + " boolVariant=" + boolVariant + " success=" + accepted);
          if (accepted)
            return true;
        }
        catch (System.Reflection.TargetInvocationException ex)
        {
          Exception inner = ex.InnerException;
          DriveLifeController.RideLog("HOME PLACE native invoke " + method.DeclaringType.FullName + "."
            + method.Name + " exception=" + (inner == null ? ex.GetType().Name : inner.GetType().Name));
        }
        catch (Exception ex)
        {
          DriveLifeController.RideLog("HOME PLACE native invoke " + method.DeclaringType.FullName + "."
            + method.Name + " exception=" + ex.GetType().Name);
        }
      }
      return false;
    }

    /// <summary>
    /// Adds the car to the shared family inventory and only logs the result; any exception is
    /// logged, not thrown.
    /// </summary>
    private void EnsureCarInFamilyInventory(Sim actor, CarOwnable car)
    {
      if (actor == null || car == null)
        return;
      try
      {
        Household household = actor.Household;
        if (household == null || household.SharedFamilyInventory == null
            || household.SharedFamilyInventory.Inventory == null)
          return;
        bool added = household.SharedFamilyInventory.Inventory.TryToAdd(car);
        DriveLifeController.RideLog("HOME PLACE ensure inventory=" + added);
      }
      catch (Exception ex)
      {
        DriveLifeController.RideLog("HOME PLACE ensure inventory exception "
          + ex.GetType().Name + ": " + ex.Message);
      }
    }

    /// <summary>
    /// Runs each minute for at most 180 checks. While the sim isn't home it keeps trying native
    /// recovery and hands over to the retry alarm if that fails. Once the sim is home, a car
    /// already on the home lot just has to be out of use and purged from inventories. Otherwise, an
    /// idle car near the boundary or curb, or held in the sim's inventory, is parked in a home
    /// space or put into the family inventory.
    /// </summary>
    private void MonitorHomeArrival()
    {
      long perfMonitorHome = Talsavel.Performance.ProfileClient.Begin("DriveLife", "MonitorHomeArrival");
      try
      {
      Sim actor = mHomeArrivalActor;
      CarOwnable car = mHomeArrivalCar;
      if (!BackgroundHomeIsCurrent(actor, car) || AnotherRideOwnsCar(actor, car))
      {
        StopHomeArrivalMonitor();
        return;
      }
      mHomeArrivalChecks++;
      if (mHomeArrivalChecks > 180)
      {
        DriveLifeController.RideLog("HOME PLACE monitor timeout");
        StopHomeArrivalMonitor();
        return;
      }
      try
      {
        Lot home = ResolveRideHomeLot(actor);
        if (home == null)
        {
          DriveLifeController.RideLog("HOME PLACE no home lot");
          StopHomeArrivalMonitor();
          return;
        }

        bool actorHome = ReferenceEquals(actor.LotCurrent, home);
        bool carHome = ReferenceEquals(car.LotCurrent, home);
        bool reachedHome = HasReachedRideHome(actor, home);
        if (!reachedHome)
        {
          // A successful enqueue keeps this monitor running, so the arrival is checked again next
          // minute.
          if (!TryDirectHomeRecovery(actor, car))
          {
            StopHomeArrivalMonitor();
            ScheduleHomeRecoveryRetry(actor, car, GetPriority());
          }
          return;
        }

        if (carHome)
        {
          // While the car is driven, pending use or held by the sim's current interaction, the
          // tick returns without stopping and checks again next minute.
          if (car.Driver != null || car.PendingUse || OtherInteractionUsesCar(actor, car))
            return;
          int purged = PurgeCarFromInventories(actor, car);
          DriveLifeController.RideLog("HOME PLACE arrived car=" + car.ObjectId + " actorLotHome=" + actorHome
            + " inventoryPurged=" + purged + " -> complete, no reroute");
          StopHomeArrivalMonitor();
          return;
        }

        if (car.Driver != null || car.PendingUse || OtherInteractionUsesCar(actor, car))
          return;

        // A car held in the sim's inventory counts as home, as does one within 6 of the lot
        // boundary or near the confirmed curb stop.
        bool carInInventory = actor.Inventory != null && actor.Inventory.Contains(car);
        Vector3 closestBoundary = home.GetClosestPointOnLotBoundary(car.Position);
        float distance = (car.Position - closestBoundary).Length();
        bool carAtHomeRoad = (!float.IsNaN(distance) && !float.IsInfinity(distance) && distance <= 6f)
          || HasReachedHomeCurb(car.Position, home);
        if (!carInInventory && !carAtHomeRoad)
        {
          DriveLifeController.RideLog("HOME PLACE stopped: car belongs to another location; no transfer");
          StopHomeArrivalMonitor();
          return;
        }

        ParkingSpace[] parkingSpaces = DriveLifeController.PerformanceLotObjects<ParkingSpace>(home);
        int parkingCount = parkingSpaces == null ? 0 : parkingSpaces.Length;
        if (parkingCount > 0)
        {
          DriveLifeController.RideLog("HOME PLACE parking available count=" + parkingCount
            + " carLotHome=False");
          bool recovered = TryRecoverCarToHomeParking(actor, car, home, parkingSpaces);
          DriveLifeController.RideLog("HOME PLACE recovery parked=" + recovered);
          if (recovered)
          {
            StopHomeArrivalMonitor();
            return;
          }
          // When the home lot has spaces but every parking attempt failed, the car goes to the
          // family inventory and the monitor stops whatever TryToAdd returns.
          EnsureCarInFamilyInventory(actor, car);
          DriveLifeController.RideLog("HOME PLACE parking exists but unavailable -> keep inventory");
          StopHomeArrivalMonitor();
          return;
        }

        Household household = actor.Household;
        if (household == null || household.SharedFamilyInventory == null || household.SharedFamilyInventory.Inventory == null)
        {
          DriveLifeController.RideLog("HOME PLACE no family inventory");
          StopHomeArrivalMonitor();
          return;
        }
        bool stored = household.SharedFamilyInventory.Inventory.TryToAdd(car);
        DriveLifeController.RideLog("HOME PLACE no parking -> family inventory=" + stored);
        // With no parking spaces, a failed add keeps the monitor running, so it is tried each
        // minute until it succeeds or the 180-check limit is reached.
        if (stored)
          StopHomeArrivalMonitor();
        return;
      }
      catch (ResetException)
      {
        throw;
      }
      catch (Exception ex)
      {
        DriveLifeController.RideLog("HOME PLACE exception " + ex.GetType().Name + ": " + ex.Message);
        StopHomeArrivalMonitor();
      }
      }
      finally
      {
        Talsavel.Performance.ProfileClient.End(perfMonitorHome);
      }
    }
  }
}
