// Stand-in for The Sims 3 script API: plain code written from the mod's callers, not the game's.
// Routing as plain data, with jigs and animation state machines that do nothing: a route is a straight line cut into
// short segments, following it moves the sim (or the car it drives) to each segment end in turn.
using System;
using System.Collections.Generic;
using Sims3.SimIFace;
using Sims3.SimIFace.RouteDestinations;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.ObjectComponents;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.Gameplay.Routing;

namespace Sims3.SimIFace
{
    public partial struct Quaternion { public float x, y, z, w; }
    public enum Slot : uint { None = 0, RoutingSlot_0 = 1, RoutingSlot_1 = 2, RoutingSlot_2 = 3 }
    public enum PathType : uint { Walk = 0, Vehicle = 1 }
    public enum StopMode { Cancel }
    public enum RouteCallbackType { EnteringSegment }
    public enum FindPlaceOnRoadOption { None, Sides }

    public delegate bool RouteCallbackCondition(Route route, RouteEvent routeEvent);
    public delegate void RouteCallback(Route route, RouteEvent routeEvent);

    /// <summary>What happened on a route when a callback runs: the kind of event and the segment.</summary>
    public partial class RouteEvent
    {
        public readonly RouteCallbackType EventType;
        public readonly uint Segment;
        public RouteEvent(RouteCallbackType eventType, uint segment) { EventType = eventType; Segment = segment; }
    }

    public static partial class RouteCallbackConditions
    {
        public static RouteCallbackCondition EnteringSegment(uint segment)
        {
            return delegate(Route route, RouteEvent routeEvent)
            {
                return routeEvent != null && routeEvent.EventType == RouteCallbackType.EnteringSegment && routeEvent.Segment == segment;
            };
        }
    }

    public partial struct RoutePlanResult
    {
        public Vector3 mDestination;
        public bool mSucceeded;
        public bool Succeeded() { return mSucceeded; }
    }

    public partial struct PathData
    {
        public PathType PathType;
    }

    /// <summary>A place a route may end at. The route ends at the point nearest to its start.</summary>
    public partial class RouteDestination
    {
        internal virtual bool TryGetPoint(Vector3 start, out Vector3 point) { point = start; return false; }
    }

    public partial class Route
    {
        /// <summary>Length of the pieces a straight path is cut into.</summary>
        public const float kSegmentLength = 2f;
        /// <summary>A sim with a reserved car drives it when the path is at least this long.</summary>
        public const float kMinDriveDistance = 20f;
        public const float kSlotDistance = 1f;
        /// <summary>How far outside a lot's edge a driven route to the lot stops, on the road.</summary>
        public const float kCurbDistance = 3f;

        private static readonly Dictionary<ObjectGuid, float> sCarSpeeds = new Dictionary<ObjectGuid, float>();
        private static readonly Dictionary<ObjectGuid, float> sCarAccelerations = new Dictionary<ObjectGuid, float>();

        private struct Registration { public RouteCallback Callback; public RouteCallbackType Type; public RouteCallbackCondition Condition; }

        private readonly GameObject mOwner;
        private readonly List<RouteDestination> mDestinations = new List<RouteDestination>();
        private readonly List<ObjectGuid> mObjectsToIgnore = new List<ObjectGuid>();
        private readonly List<Registration> mCallbacks = new List<Registration>();
        /// <summary>Segment i runs from mPoints[i] to mPoints[i + 1].</summary>
        private readonly List<Vector3> mPoints = new List<Vector3>();
        private PathType mPathType;
        private RoutePlanResult mPlanResult;
        private uint mCurrentSegment;
        internal bool mFollowing;
        internal bool mStopRequested;
        internal int mChosenSlotIndex = -1;
        /// <summary>False for short walks to an object or a slot, which never use a car.</summary>
        internal bool mAllowVehicle = true;

        /// <summary>The sim's exit reasons that stop the route where the mover is: a cancel, unless the caller clears them.</summary>
        public int ExitReasonsInterrupt = (int)Sims3.Gameplay.Interactions.ExitReason.Canceled;
        public bool DoRouteFail = true;

        internal Route(GameObject owner) { mOwner = owner; }

        public RoutePlanResult PlanResult { get { return mPlanResult; } }

        public void AddDestination(RouteDestination destination) { mDestinations.Add(destination); }
        public void ClearDestinationList() { mDestinations.Clear(); }
        public void AddObjectToIgnoreForRoute(ObjectGuid id) { if (!mObjectsToIgnore.Contains(id)) mObjectsToIgnore.Add(id); }

        public RoutePlanResult Plan() { return ReplanFromPoint(mOwner == null ? Vector3.Zero : mOwner.Position); }

        /// <summary>
        /// Plans a straight path from the start to the nearest point of the destinations. A driven route to a lot
        /// ends on the road at the lot's curb; its plan result still names the point on the lot.
        /// </summary>
        public RoutePlanResult ReplanFromPoint(Vector3 start)
        {
            bool found = false;
            Vector3 best = start;
            RouteDestination bestDestination = null;
            foreach (RouteDestination destination in mDestinations)
            {
                Vector3 point;
                if (destination == null || !destination.TryGetPoint(start, out point)) continue;
                if (!found || Vector3.DistanceSqr(start, point) < Vector3.DistanceSqr(start, best)) { best = point; bestDestination = destination; }
                found = true;
            }
            if (!found)
            {
                mPoints.Clear();
                mPlanResult = new RoutePlanResult();
                return mPlanResult;
            }
            Vector3 curb;
            LotDestination lotDestination = bestDestination as LotDestination;
            Sim driver = mOwner as Sim;
            if (lotDestination != null && lotDestination.TryGetCurb(start, out curb) && mAllowVehicle && driver != null
                && driver.GetReservedVehicle() is Car && Vector3.Distance(start, curb) >= kMinDriveDistance)
                return PlanStraight(start, curb, best);
            return PlanStraight(start, best);
        }

        /// <summary>Plans to the nearest of the target's routing slots.</summary>
        public RoutePlanResult PlanToSlot(IGameObject target, Slot[] slots)
        {
            GameObject targetObject = target as GameObject;
            mChosenSlotIndex = -1;
            mAllowVehicle = false;
            if (targetObject == null || slots == null || slots.Length == 0)
            {
                mPoints.Clear();
                mPlanResult = new RoutePlanResult();
                return mPlanResult;
            }
            Vector3 start = mOwner == null ? Vector3.Zero : mOwner.Position;
            Vector3 best = start;
            for (int i = 0; i < slots.Length; i++)
            {
                Vector3 point = GetSlotPosition(targetObject, slots[i]);
                if (mChosenSlotIndex < 0 || Vector3.DistanceSqr(start, point) < Vector3.DistanceSqr(start, best))
                {
                    best = point;
                    mChosenSlotIndex = i;
                }
            }
            return PlanStraight(start, best);
        }

        /// <summary>Slot 0 is in front of the object, slots 1 and 2 on its two sides.</summary>
        internal static Vector3 GetSlotPosition(GameObject target, Slot slot)
        {
            Vector3 forward = FlatDirection(target.ForwardVector, new Vector3(0f, 0f, 1f));
            Vector3 side = new Vector3(-forward.z, 0f, forward.x);
            switch (slot)
            {
                case Slot.RoutingSlot_0: return target.Position + forward * kSlotDistance;
                case Slot.RoutingSlot_1: return target.Position + side * kSlotDistance;
                case Slot.RoutingSlot_2: return target.Position - side * kSlotDistance;
                default: return target.Position;
            }
        }

        internal static Vector3 FlatDirection(Vector3 vector, Vector3 fallback)
        {
            Vector3 flat = new Vector3(vector.x, 0f, vector.z);
            float length = flat.Length();
            return length > 0f ? flat * (1f / length) : fallback;
        }

        private RoutePlanResult PlanStraight(Vector3 start, Vector3 end) { return PlanStraight(start, end, end); }

        private RoutePlanResult PlanStraight(Vector3 start, Vector3 end, Vector3 destination)
        {
            mPoints.Clear();
            mPoints.Add(start);
            AppendStraight(start, end);
            mCurrentSegment = 0;
            Sim sim = mOwner as Sim;
            mPathType = mAllowVehicle && sim != null && sim.GetReservedVehicle() is Car && GetRouteLength() >= kMinDriveDistance
                ? PathType.Vehicle : PathType.Walk;
            mPlanResult = new RoutePlanResult();
            mPlanResult.mDestination = destination;
            mPlanResult.mSucceeded = true;
            return mPlanResult;
        }

        private void AppendStraight(Vector3 start, Vector3 end)
        {
            float length = Vector3.Distance(start, end);
            int pieces = Math.Max(1, (int)Math.Ceiling(length / kSegmentLength));
            for (int i = 1; i <= pieces; i++) mPoints.Add(start + (end - start) * ((float)i / pieces));
        }

        public void MergeInPlanResult(RoutePlanResult result) { mPlanResult = result; }

        /// <summary>Drops the segments from firstSegment on and puts the other route's segments in their place.</summary>
        public void Replace(uint firstSegment, Route other)
        {
            int keep = (int)Math.Min(firstSegment, (uint)Math.Max(0, mPoints.Count - 1));
            if (mPoints.Count > keep + 1) mPoints.RemoveRange(keep + 1, mPoints.Count - keep - 1);
            if (other == null) return;
            for (int i = 0; i < other.mPoints.Count; i++)
                if (i > 0 || mPoints.Count == 0 || mPoints[mPoints.Count - 1] != other.mPoints[i])
                    mPoints.Add(other.mPoints[i]);
        }

        public uint GetNumPaths() { return mPoints.Count > 1 ? 1u : 0u; }

        public PathData GetPathData(uint path)
        {
            PathData data = new PathData();
            data.PathType = mPathType;
            return data;
        }

        public bool GetPathEndPoint(uint path, ref Vector3 end)
        {
            if (path >= GetNumPaths()) return false;
            end = mPoints[mPoints.Count - 1];
            return true;
        }

        public float GetRouteLength()
        {
            float length = 0f;
            for (int i = 1; i < mPoints.Count; i++) length += Vector3.Distance(mPoints[i - 1], mPoints[i]);
            return length;
        }

        public uint GetCurrentSegment() { return mCurrentSegment; }
        internal uint SegmentCount { get { return mPoints.Count > 1 ? (uint)(mPoints.Count - 1) : 0u; } }

        public bool GetSegmentEndPoint(uint segment, out Vector3 end)
        {
            if (segment + 1 < mPoints.Count) { end = mPoints[(int)segment + 1]; return true; }
            end = Vector3.Zero;
            return false;
        }

        /// <summary>
        /// The segment on which the point lying distance before the route's end falls, or
        /// uint.MaxValue when the route is shorter than that. Without inclusive, the segment after it.
        /// </summary>
        public uint GetSegmentAtDistanceBeforeEnd(float distance, bool inclusive)
        {
            float walked = 0f;
            for (int i = mPoints.Count - 1; i > 0; i--)
            {
                walked += Vector3.Distance(mPoints[i - 1], mPoints[i]);
                if (walked >= distance)
                {
                    uint segment = (uint)(i - 1);
                    return inclusive ? segment : (segment + 1 < SegmentCount ? segment + 1 : uint.MaxValue);
                }
            }
            return uint.MaxValue;
        }

        public void RegisterCallback(RouteCallback callback, RouteCallbackType type, RouteCallbackCondition condition)
        {
            Registration registration = new Registration();
            registration.Callback = callback;
            registration.Type = type;
            registration.Condition = condition;
            mCallbacks.Add(registration);
        }

        public void UnregisterCallback(RouteCallback callback)
        {
            mCallbacks.RemoveAll(delegate(Registration r) { return r.Callback == callback; });
        }

        /// <summary>Makes segment the current one and runs the callbacks whose condition holds.</summary>
        internal void EnterSegment(uint segment)
        {
            mCurrentSegment = segment;
            RouteEvent routeEvent = new RouteEvent(RouteCallbackType.EnteringSegment, segment);
            foreach (Registration registration in mCallbacks.ToArray())
            {
                if (registration.Type != RouteCallbackType.EnteringSegment) continue;
                if (registration.Condition != null && !registration.Condition(this, routeEvent)) continue;
                registration.Callback(this, routeEvent);
            }
        }

        internal Vector3 GetPoint(uint index) { return mPoints[(int)index]; }

        /// <summary>Stops a route that is being followed; it ends where the mover is.</summary>
        public bool Stop(StopMode mode)
        {
            if (!mFollowing) return false;
            mStopRequested = true;
            return true;
        }

        public static void SetCarSpeed(ObjectGuid car, float speed) { sCarSpeeds[car] = speed; }
        /// <summary>The speed the car drives its routes at: the one last set for it, else its own CarSpeed.</summary>
        internal static float GetCarSpeed(Car car) { float speed; return sCarSpeeds.TryGetValue(car.ObjectId, out speed) ? speed : car.CarSpeed; }
        public static void SetCarAcceleration(ObjectGuid car, float acceleration) { sCarAccelerations[car] = acceleration; }
    }

    /// <summary>An animation state machine: its name and owner; its calls do nothing.</summary>
    public partial class StateMachineClient
    {
        public string Name;
        public IGameObject Owner;

        public StateMachineClient() { }

        public static StateMachineClient Acquire(IGameObject owner, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            StateMachineClient client = new StateMachineClient();
            client.Owner = owner;
            client.Name = name;
            return client;
        }

        public void SetActor(string actorName, IGameObject actor) { }
        public void EnterState(string actorName, string state) { }
        public void RequestState(bool waitForState, string actorName, string state) { }
        public void SetParameter(string name, bool value) { }

        public void Dispose()
        {
        }
    }

    public static partial class World
    {
        /// <summary>
        /// Road places about minDistance away from the start, in a random direction (and, with
        /// Sides, the opposite one too), each facing away from the start.
        /// </summary>
        public static bool FindPlaceOnRoadOffScreen(IGameObject objectToIgnore, Vector3 start, FindPlaceOnRoadOption option,
            float minDistance, out Vector3[] points, out Quaternion[] rotations)
        {
            float angle = RandomUtil.GetFloat(0f, (float)(2.0 * Math.PI));
            Vector3 direction = new Vector3((float)Math.Cos(angle), 0f, (float)Math.Sin(angle));
            int count = option == FindPlaceOnRoadOption.Sides ? 2 : 1;
            points = new Vector3[count];
            rotations = new Quaternion[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 way = i == 0 ? direction : direction * -1f;
                points[i] = start + way * minDistance;
                float yaw = (float)Math.Atan2(way.x, way.z);
                rotations[i].y = (float)Math.Sin(yaw / 2f);
                rotations[i].w = (float)Math.Cos(yaw / 2f);
            }
            return true;
        }
    }
}

namespace Sims3.SimIFace.RouteDestinations
{
    /// <summary>Ends the route on a lot: where the route starts when it starts on it, else its centre.</summary>
    public partial class LotDestination : Sims3.SimIFace.RouteDestination
    {
        public ulong mLotId;

        internal override bool TryGetPoint(Vector3 start, out Vector3 point)
        {
            Lot lot = LotManager.GetLot(mLotId);
            point = lot == null ? start : (lot.Contains(start) ? start : lot.Center);
            return lot != null;
        }

        /// <summary>The road point kCurbDistance outside the lot's edge nearest the start, when the start is off the lot.</summary>
        internal bool TryGetCurb(Vector3 start, out Vector3 curb)
        {
            Lot lot = LotManager.GetLot(mLotId);
            curb = start;
            if (lot == null || lot.Contains(start)) return false;
            Vector3 edge = lot.GetClosestPointOnLotBoundary(start);
            curb = edge + Sims3.SimIFace.Route.FlatDirection(start - edge, new Vector3(0f, 0f, -1f)) * Sims3.SimIFace.Route.kCurbDistance;
            return true;
        }
    }

    /// <summary>Ends the route between mfMinRadius and mfMaxRadius of mCenterPoint, on the side of the start.</summary>
    public partial class RadialRangeDestination : Sims3.SimIFace.RouteDestination
    {
        public Vector3 mCenterPoint;
        public float mfMinRadius;
        public float mfMaxRadius;

        internal override bool TryGetPoint(Vector3 start, out Vector3 point)
        {
            Vector3 offset = start - mCenterPoint;
            float distance = offset.Length();
            if (distance >= mfMinRadius && distance <= mfMaxRadius) { point = start; return true; }
            if (distance <= 0f) { offset = new Vector3(1f, 0f, 0f); distance = 1f; }
            float radius = distance < mfMinRadius ? mfMinRadius : mfMaxRadius;
            point = mCenterPoint + offset * (radius / distance);
            return true;
        }
    }
}

namespace Sims3.Gameplay.Routing
{
    /// <summary>What a routing object is doing right now; a plain walk uses this base kind.</summary>
    public partial class RouteAction
    {
        public RouteAction() { }
    }

    public partial class VehicleFollowSubPathRouteAction : RouteAction
    {
        public Route RouteToBeFollowed;
        public VehicleFollowSubPathRouteAction(Route route) { RouteToBeFollowed = route; }
    }
}

namespace Sims3.Gameplay.ObjectComponents
{
    public partial class RoutingComponent : ObjectComponent
    {
        private RouteAction mCurrentRouteAction;
        public RouteAction GetCurrentRouteAction() { return mCurrentRouteAction; }
        internal void SetCurrentRouteAction(RouteAction action) { mCurrentRouteAction = action; }
    }
}

namespace Sims3.Gameplay.Actors
{
    public partial class SimRoutingComponent : Sims3.Gameplay.ObjectComponents.RoutingComponent
    {
        /// <summary>Raised when the sim, seated as driver, starts to follow a vehicle path.</summary>
        public event Action<Sim> OnPreCarFollowRoute;
        internal void RaisePreCarFollowRoute(Sim sim) { if (OnPreCarFollowRoute != null) OnPreCarFollowRoute(sim); }
    }

    public partial class Sim
    {
        /// <summary>How far a walking sim gets in one game second.</summary>
        public const float kWalkSpeed = 0.25f;
        /// <summary>Game seconds that getting into a car and starting it takes.</summary>
        public const uint kBoardingSeconds = 45;
        private Vehicle mReservedVehicle;
        private Vehicle mPreferredVehicle;

        public SimRoutingComponent SimRoutingComponent { get { return RoutingComponent as SimRoutingComponent; } }

        public Vehicle GetReservedVehicle() { return mReservedVehicle; }
        public Vehicle GetPreferredVehicle() { return mPreferredVehicle; }

        /// <summary>Reserves a vehicle for the next drive; the last reserved one becomes the preferred one.</summary>
        public void SetReservedVehicle(Vehicle vehicle)
        {
            mReservedVehicle = vehicle;
            if (vehicle != null) mPreferredVehicle = vehicle;
        }

        public void PlaySoloAnimation(string clip, bool yieldUntilDone) { }

        public Route CreateRoute() { return new Route(this); }

        public bool DoRoute(Route route)
        {
            if (route == null) return false;
            if (!route.PlanResult.Succeeded() && !route.Plan().Succeeded()) return false;
            return FollowRoute(route);
        }

        /// <summary>Followers that walk on their own are put at the route's end with the sim.</summary>
        public bool DoRouteWithFollowers(Route route, List<Sim> followers)
        {
            bool routed = DoRoute(route);
            if (routed && followers != null)
                foreach (Sim follower in followers)
                    if (follower != null && follower != this && follower.Parent == null) follower.SetPosition(Position);
            return routed;
        }

        public bool RouteToObjectRadialRange(GameObject target, float minRadius, float maxRadius)
        {
            if (target == null) return false;
            Route route = CreateRoute();
            route.mAllowVehicle = false;
            RadialRangeDestination destination = new RadialRangeDestination();
            destination.mCenterPoint = target.Position;
            destination.mfMinRadius = minRadius;
            destination.mfMaxRadius = maxRadius;
            route.AddDestination(destination);
            return DoRoute(route);
        }

        public bool RouteToSlot(GameObject target, Slot slot)
        {
            int slotIndex;
            return RouteToSlot(target, new Slot[] { slot }, out slotIndex);
        }

        public bool RouteToSlot(GameObject target, Slot[] slots, out int slotIndex)
        {
            Route route = CreateRoute();
            slotIndex = -1;
            if (!route.PlanToSlot(target, slots).Succeeded()) return false;
            slotIndex = route.mChosenSlotIndex;
            return DoRoute(route);
        }

        /// <summary>
        /// Walks (leaving the car it drives first), or drives the reserved car on a vehicle path, from segment end to segment end,
        /// running the route's callbacks as each segment is entered. True when the end is reached.
        /// </summary>
        private bool FollowRoute(Route route)
        {
            Car car = route.GetNumPaths() > 0 && route.GetPathData(0u).PathType == PathType.Vehicle ? mReservedVehicle as Car : null;
            if (car != null && car.Driver != null && car.Driver != this) return false;
            RouteAction action = car != null ? new VehicleFollowSubPathRouteAction(route) : new RouteAction();
            GameObject mover = this;
            Car seatedIn = Parent as Car;
            if (car == null && seatedIn != null && ReferenceEquals(seatedIn.Driver, this)) seatedIn.GetOut(this, false);
            if (car != null)
            {
                bool boarding = !ReferenceEquals(car.Driver, this);
                car.TakeDriver(this);
                mover = car;
                if (SimRoutingComponent != null) SimRoutingComponent.RaisePreCarFollowRoute(this);
                // Getting in and starting the car takes the sim a while.
                if (boarding) Simulator.Sleep(kBoardingSeconds);
            }
            if (RoutingComponent != null) RoutingComponent.SetCurrentRouteAction(action);
            if (car != null && car.RoutingComponent != null) car.RoutingComponent.SetCurrentRouteAction(action);
            route.mFollowing = true;
            route.mStopRequested = false;
            bool completed = true;
            // Game seconds owed for the distance moved; the task sleeps whole seconds as they add up.
            float owedSeconds = 0f;
            try
            {
                for (uint segment = route.GetCurrentSegment(); segment < route.SegmentCount; segment++)
                {
                    route.EnterSegment(segment);
                    if (route.mStopRequested || HasBeenDestroyed || HasExitReason((Sims3.Gameplay.Interactions.ExitReason)route.ExitReasonsInterrupt)) { completed = false; break; }
                    Vector3 from = mover.Position;
                    Vector3 to = route.GetPoint(segment + 1);
                    mover.SetForward(Route.FlatDirection(to - from, mover.ForwardVector));
                    mover.SetPosition(to);
                    float speed = car != null ? Math.Max(0.01f, Route.GetCarSpeed(car)) : kWalkSpeed;
                    owedSeconds += Vector3.Distance(from, to) / speed;
                    if (owedSeconds >= 1f)
                    {
                        uint seconds = (uint)owedSeconds;
                        owedSeconds -= seconds;
                        Simulator.Sleep(seconds);
                    }
                }
            }
            finally
            {
                // At the end of a drive, stopped or not, the driver gets out beside the car.
                if (car != null && ReferenceEquals(car.Driver, this)) car.GetOut(this, false);
                route.mFollowing = false;
                if (RoutingComponent != null && RoutingComponent.GetCurrentRouteAction() == action) RoutingComponent.SetCurrentRouteAction(null);
                if (car != null && car.RoutingComponent != null && car.RoutingComponent.GetCurrentRouteAction() == action) car.RoutingComponent.SetCurrentRouteAction(null);
            }
            return completed;
        }
    }
}

namespace Sims3.Gameplay.Core
{
    /// <summary>A one-person jig: a spot with footprints that one sim routes to and uses.</summary>
    public partial class SocialJigOnePerson : Sims3.Gameplay.Abstracts.GameObject
    {
        public void EnableFootprint(string footprint) { }
        public void DisableFootprint(string footprint) { }

        public void RegisterParticipants(Sim first, Sim second)
        {
        }

        public void AddToWorld() { }
        public Slot[] GetRoutingSlots() { return new Slot[] { Slot.RoutingSlot_0 }; }
    }
}
