// Stand-in for The Sims 3 script API: plain code written from the mod's callers, not the game's.
// The core of the plain world: objects, sims, households, lots, inventories, the clock and its alarms, events.
using System;
using System.Collections.Generic;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.ObjectComponents;
using Sims3.Gameplay.Utilities;
using Sims3.Gameplay.ThoughtBalloons;
using Sims3.Gameplay.Skills;

namespace Sims3.Gameplay.Abstracts
{
    public partial class ScriptObject
    {
        private static ulong sNextId = 1;
        public ScriptObject() { ObjectId = new ObjectGuid(sNextId++); }
    }

    public partial class GameObject
    {
        /// <summary>Every live object of the world, in creation order.</summary>
        public static readonly List<GameObject> sAllObjects = new List<GameObject>();

        private Vector3 mPosition;
        private Vector3 mForward = new Vector3(0f, 0f, 1f);
        public int Level;
        public bool HasBeenDestroyed;
        public Inventory mParentInventory;
        public GameObject Parent { get; set; }
        public string CatalogName;
        public ResourceKey mResourceKey;
        public readonly List<Sim> ActorsUsingMe = new List<Sim>();
        public ItemComponent ItemComp;
        public NameComponent NameComponent;
        private RoutingComponent mRoutingComponent;

        public RoutingComponent RoutingComponent
        {
            get
            {
                if (mRoutingComponent == null)
                {
                    mRoutingComponent = this is Sim ? new SimRoutingComponent() : new RoutingComponent();
                    mRoutingComponent.Owner = this;
                }
                return mRoutingComponent;
            }
        }

        public GameObject() { sAllObjects.Add(this); CatalogName = GetType().Name; }

        public Vector3 Position { get { return Parent != null && Parent != this ? Parent.Position : mPosition; } }
        public Vector3 ForwardVector { get { return mForward; } }
        public virtual void SetPosition(Vector3 position) { mPosition = position; }
        public virtual void SetForward(Vector3 forward) { mForward = forward; }
        public Lot LotCurrent { get { return InInventory ? null : LotManager.GetLotAtPoint(Position); } }
        public bool InInventory { get { return mParentInventory != null; } }
        public bool InUse { get { return ActorsUsingMe.Count > 0; } }
        public ResourceKey GetResourceKey() { return mResourceKey; }

        public virtual void Destroy()
        {
            if (HasBeenDestroyed) return;
            HasBeenDestroyed = true;
            if (mParentInventory != null) mParentInventory.TryToRemove(this, false);
            sAllObjects.Remove(this);
        }

        public static T GetObject<T>(ObjectGuid id) where T : class { return GetObject(id) as T; }

        public static GameObject GetObject(ObjectGuid id)
        {
            foreach (GameObject obj in sAllObjects) if (obj.ObjectId == id) return obj;
            return null;
        }

        public T AddComponent<T>(params object[] args) where T : ObjectComponent
        {
            return AddComponentInternal(typeof(T), true, args) as T;
        }

        public ObjectComponent AddComponentInternal(Type type, bool initialise, object[] args)
        {
            ObjectComponent component = (ObjectComponent)Activator.CreateInstance(type);
            component.Owner = this;
            if (component is ItemComponent) { ItemComp = (ItemComponent)component; ItemComp.ValidateComponent(new List<object>(args ?? new object[0])); }
            if (component is NameComponent) NameComponent = (NameComponent)component;
            return component;
        }
    }

    /// <summary>An inventory of a sim or of a household: stacks of objects of the same kind.</summary>
    public partial class Inventory
    {
        public readonly GameObject Owner;
        private readonly List<List<GameObject>> mStacks = new List<List<GameObject>>();
        public Inventory(GameObject owner) { Owner = owner; }

        public static Inventory ParentInventory(IGameObject obj)
        {
            GameObject gameObject = obj as GameObject;
            return gameObject == null ? null : gameObject.mParentInventory;
        }

        public bool Contains(IGameObject obj) { return GetStackNumber(obj) != kNoStack; }
        public bool CanAdd(IGameObject obj) { GameObject g = obj as GameObject; return g != null && !g.HasBeenDestroyed; }
        public int Count { get { int n = 0; foreach (List<GameObject> s in mStacks) n += s.Count; return n; } }

        public bool TryToAdd(IGameObject obj) { return AddInternal(obj, 0u, true); }

        public bool AddInternal(IGameObject obj, uint flags, bool stack)
        {
            GameObject g = obj as GameObject;
            if (!CanAdd(g) || Contains(g)) return false;
            if (g.mParentInventory != null) g.mParentInventory.TryToRemove(g, false);
            List<GameObject> target = null;
            // A stack takes what stacks with its first object, up to that object's capacity (0 or less: no limit).
            if (stack)
                foreach (List<GameObject> s in mStacks)
                    if (s.Count > 0 && s[0].StacksWith(g) && (s[0].GetStackCapacity() <= 0 || s.Count < s[0].GetStackCapacity())) { target = s; break; }
            if (target == null) { target = new List<GameObject>(); mStacks.Add(target); }
            target.Add(g);
            g.mParentInventory = this;
            if (g.ItemComp != null) g.ItemComp.RaiseAdded(this);
            EventTracker.SendEvent(EventTypeId.kInventoryObjectAdded, Owner as IActor, g);
            return true;
        }

        public bool TryToAddToStack(IGameObject obj, uint stackNumber)
        {
            GameObject g = obj as GameObject;
            if (g == null || stackNumber >= mStacks.Count) return false;
            if (g.mParentInventory != null && !g.mParentInventory.TryToRemove(g, false)) return false;
            mStacks[(int)stackNumber].Add(g);
            g.mParentInventory = this;
            if (g.ItemComp != null) g.ItemComp.RaiseAdded(this);
            return true;
        }

        public bool TryToRemove(IGameObject obj, bool placeInWorld)
        {
            GameObject g = obj as GameObject;
            uint stack = GetStackNumber(g);
            if (stack == kNoStack) return false;
            mStacks[(int)stack].Remove(g);
            if (mStacks[(int)stack].Count == 0) mStacks.RemoveAt((int)stack);
            g.mParentInventory = null;
            if (placeInWorld && Owner != null) g.SetPosition(Owner.Position);
            if (g.ItemComp != null) g.ItemComp.RaiseRemoved(this);
            return true;
        }
        public bool TryToRemove(IGameObject obj) { return TryToRemove(obj, true); }

        public const uint kNoStack = uint.MaxValue;

        public uint GetStackNumber(IGameObject obj)
        {
            for (int i = 0; i < mStacks.Count; i++) if (mStacks[i].Contains(obj as GameObject)) return (uint)i;
            return kNoStack;
        }

        /// <summary>A stack is in use while any of its objects is used by a sim.</summary>
        public bool GetStackInUse(uint stackNumber)
        {
            if (stackNumber >= mStacks.Count) return false;
            foreach (GameObject g in mStacks[(int)stackNumber]) if (g.InUse) return true;
            return false;
        }

        public List<T> FindAll<T>(bool checkForStacks) where T : class
        {
            List<T> found = new List<T>();
            foreach (List<GameObject> s in mStacks) foreach (GameObject g in s) { T t = g as T; if (t != null) found.Add(t); }
            return found;
        }

        public List<GameObject> AllObjects() { List<GameObject> all = new List<GameObject>(); foreach (List<GameObject> s in mStacks) all.AddRange(s); return all; }
    }
}

namespace Sims3.Gameplay.ObjectComponents
{
    public partial class ObjectComponent { public GameObject Owner; }

    public delegate void InventoryEventHandler(IGameObject item, Inventory inventory);

    public partial class ItemComponent
    {
        public readonly List<object> Flags = new List<object>();
        public readonly List<Sims3.Gameplay.Interactions.InteractionObjectPair> InteractionsInventory = new List<Sims3.Gameplay.Interactions.InteractionObjectPair>();
        public event InventoryEventHandler OnAddToInventoryEvent;
        public event InventoryEventHandler OnRemoveFromInventoryEvent;
        public void ValidateComponent(List<object> flags) { foreach (object f in flags) if (!Flags.Contains(f)) Flags.Add(f); }
        internal void RaiseAdded(Inventory inventory) { if (OnAddToInventoryEvent != null) OnAddToInventoryEvent(Owner, inventory); }
        internal void RaiseRemoved(Inventory inventory) { if (OnRemoveFromInventoryEvent != null) OnRemoveFromInventoryEvent(Owner, inventory); }
    }

    public partial class NameComponent
    {
        public string Name;
        public void SetName(string name) { Name = name; }
    }
}

namespace Sims3.Gameplay.Actors
{
    public partial class Sim
    {
        public SimDescription SimDescription;
        public Inventory Inventory;
        public Motives Motives = new Motives();
        public SkillManager SkillManager = new SkillManager();
        public ThoughtBalloonManager ThoughtBalloonManager;

        public Sim()
        {
            Inventory = new Inventory(this);
            ThoughtBalloonManager = new ThoughtBalloonManager(this);
            ScriptRuntime.StartTask("Sim " + ObjectId, this, RunInteractions);
        }

        /// <summary>The sim's script task: runs the interactions of its queue in order, and idles while it is empty.</summary>
        private void RunInteractions()
        {
            while (!HasBeenDestroyed)
            {
                Sims3.Gameplay.Interactions.InteractionInstance next = null;
                foreach (Sims3.Gameplay.Interactions.InteractionInstance queued in InteractionQueue.InteractionList)
                    if (!ReferenceEquals(queued, InteractionQueue.RunningInteraction)) { next = queued; break; }
                if (next == null) { Simulator.Sleep(uint.MaxValue / 2); continue; }
                try { InteractionQueue.RunInteraction(next); }
                catch (Exception e) { ScriptRuntime.ReportError(next.GetType().Name, e); }
            }
        }

        public string FullName { get { return SimDescription == null ? "" : SimDescription.FullName; } }
        public Household Household { get { return SimDescription == null ? null : SimDescription.Household; } }
        public Lot LotHome { get { return Household == null ? null : Household.LotHome; } }
        public bool IsInActiveHousehold { get { return Household != null && Household == Household.ActiveHousehold; } }
        public bool IsSelectable { get { return IsInActiveHousehold; } }
        public bool IsPet { get { return SimDescription != null && !SimDescription.IsHuman; } }

        /// <summary>A notice about a sim of the player's household shows; others show nothing.</summary>
        public void ShowTNSIfSelectable(string text, Sims3.UI.StyledNotification.NotificationStyle style)
        {
            if (IsSelectable) Sims3.UI.StyledNotification.Show(new Sims3.UI.StyledNotification.Format(text, style));
        }
        /// <summary>
        /// The speaker and target are ignored here, so this notice is the same as the two-argument
        /// one; in the game the notice also shows pictures of the given speaker and target.
        /// </summary>
        public void ShowTNSIfSelectable(string text, Sims3.UI.StyledNotification.NotificationStyle style, ObjectGuid speaker, ObjectGuid target)
        {
            ShowTNSIfSelectable(text, style);
        }
    }

    /// <summary>
    /// Motives as plain values from -100 to 100. The six needs fall kNeedDecayPerHour a game hour from
    /// when they were last set; GoHome (the pull of home that sends a sim home) is there from the start.
    /// </summary>
    public partial class Motives
    {
        public const float kNeedDecayPerHour = 10f;
        private static readonly CommodityKind[] sNeeds = { CommodityKind.Hunger, CommodityKind.Fun, CommodityKind.Energy, CommodityKind.Hygiene, CommodityKind.Social, CommodityKind.Bladder };
        private readonly Dictionary<CommodityKind, float> mValues = new Dictionary<CommodityKind, float>();
        private readonly Dictionary<CommodityKind, long> mSetAt = new Dictionary<CommodityKind, long>();
        public Motives() { foreach (CommodityKind k in sNeeds) SetValue(k, 50f); mValues[CommodityKind.GoHome] = 0f; }
        public bool HasMotive(CommodityKind kind) { return mValues.ContainsKey(kind); }
        public void CreateMotive(CommodityKind kind) { if (!mValues.ContainsKey(kind)) SetValue(kind, 0f); }
        public void RemoveMotive(CommodityKind kind) { mValues.Remove(kind); }
        public void SetValue(CommodityKind kind, float value) { mValues[kind] = Math.Max(-100f, Math.Min(100f, value)); mSetAt[kind] = SimClock.CurrentTicks; }
        public float GetValue(CommodityKind kind)
        {
            float v;
            if (!mValues.TryGetValue(kind, out v)) return 0f;
            if (Array.IndexOf(sNeeds, kind) < 0) return v;
            // Each of the six needs loses the same kNeedDecayPerHour points per game hour, counted
            // on read from when it was last set, and stops at -100: hunger set to 50 reads 50 - 10
            // × 7200 / 3600 = 30 two game hours later. In the game each motive decays at its own
            // rate.
            return Math.Max(-100f, v - kNeedDecayPerHour * (SimClock.CurrentTicks - mSetAt[kind]) / SimClock.ConvertToTicks(1f, TimeUnit.Hours));
        }
    }

    public partial class SkillManager
    {
        public readonly List<SkillNames> Elements = new List<SkillNames>();
        public void AddElement(SkillNames skill) { if (!Elements.Contains(skill)) Elements.Add(skill); }
    }
}

namespace Sims3.Gameplay.Skills
{
    public enum SkillNames { None, Mechanic }
}

namespace Sims3.Gameplay.CAS
{
    public partial class SimDescription : IGameObject
    {
        public enum Repository { Living, Dynasty }
        private static ulong sNextDescriptionId = 1;
        public static readonly List<SimDescription> sAll = new List<SimDescription>();

        public ObjectGuid ObjectId { get { return new ObjectGuid(SimDescriptionId); } }
        public ulong SimDescriptionId;
        public string FirstName = "", LastName = "";
        public CASAgeGenderFlags Age = CASAgeGenderFlags.YoungAdult;
        public CASAgeGenderFlags Gender = CASAgeGenderFlags.Female;
        public bool IsHuman = true;
        public bool IsDead;
        public Household Household;
        public Sim CreatedSim;

        public SimDescription() { SimDescriptionId = sNextDescriptionId++; sAll.Add(this); }

        public string FullName { get { return (FirstName + " " + LastName).Trim(); } }
        public bool TeenOrAbove { get { return Age == CASAgeGenderFlags.Teen || Age == CASAgeGenderFlags.YoungAdult || Age == CASAgeGenderFlags.Adult || Age == CASAgeGenderFlags.Elder; } }

        public static List<SimDescription> GetAll(Repository repository)
        {
            List<SimDescription> all = new List<SimDescription>();
            foreach (SimDescription d in sAll) if (repository == Repository.Dynasty || !d.IsDead) all.Add(d);
            return all;
        }
    }
}

namespace Sims3.Gameplay.Core
{
    public delegate void FamilyFundsChangedHandler(int oldFunds, int newFunds);

    public partial class Household
    {
        public static Household ActiveHousehold;
        private static ulong sNextHouseholdId = 1;

        public ulong HouseholdId;
        public string Name = "";
        public Lot LotHome;
        public int UnpaidBills;
        public readonly List<SimDescription> AllSimDescriptions = new List<SimDescription>();
        public readonly SharedFamilyInventory SharedFamilyInventory;
        private int mFunds;
        public event FamilyFundsChangedHandler FamilyFundsChanged;

        public Household() { HouseholdId = sNextHouseholdId++; SharedFamilyInventory = new SharedFamilyInventory(); }

        public static Lot ActiveHouseholdLot { get { return ActiveHousehold == null ? null : ActiveHousehold.LotHome; } }

        public int FamilyFunds
        {
            get { return mFunds; }
            set { int old = mFunds; mFunds = value; if (old != value && FamilyFundsChanged != null) FamilyFundsChanged(old, value); }
        }
        public void ModifyFamilyFunds(int delta) { FamilyFunds = mFunds + delta; }

        public List<Sim> Sims
        {
            get { List<Sim> sims = new List<Sim>(); foreach (SimDescription d in AllSimDescriptions) if (d.CreatedSim != null) sims.Add(d.CreatedSim); return sims; }
        }

        public void Add(SimDescription description) { if (!AllSimDescriptions.Contains(description)) AllSimDescriptions.Add(description); description.Household = this; }
    }

    public partial class SharedFamilyInventory : GameObject
    {
        public readonly Inventory Inventory;
        public SharedFamilyInventory() { Inventory = new Inventory(this); sAllObjects.Remove(this); }
    }

    public enum LotType { Residential, Commercial }

    public partial class Lot
    {
        public static readonly List<Lot> sLots = new List<Lot>();
        private static ulong sNextLotId = 1;

        public ulong LotId;
        public string Name = "";
        public LotType LotType = LotType.Residential;
        public Vector3 Corner;
        public float Width = 30f, Depth = 30f;
        public Household Household;
        /// <summary>The lot's description, as the player writes it in the game.</summary>
        public string Description = "";

        public Lot() { LotId = sNextLotId++; sLots.Add(this); sAllObjects.Remove(this); }

        public bool IsCommunityLot { get { return LotType == LotType.Commercial; } }

        public bool Contains(Vector3 point)
        {
            return point.x >= Corner.x && point.x <= Corner.x + Width && point.z >= Corner.z && point.z <= Corner.z + Depth;
        }

        public Vector3 Center { get { return new Vector3(Corner.x + Width / 2f, Corner.y, Corner.z + Depth / 2f); } }

        public Vector3 GetClosestPointOnLotBoundary(Vector3 point)
        {
            float x = Math.Max(Corner.x, Math.Min(Corner.x + Width, point.x));
            float z = Math.Max(Corner.z, Math.Min(Corner.z + Depth, point.z));
            float toLeft = x - Corner.x, toRight = Corner.x + Width - x, toNear = z - Corner.z, toFar = Corner.z + Depth - z;
            float min = Math.Min(Math.Min(toLeft, toRight), Math.Min(toNear, toFar));
            if (min == toLeft) x = Corner.x; else if (min == toRight) x = Corner.x + Width; else if (min == toNear) z = Corner.z; else z = Corner.z + Depth;
            return new Vector3(x, point.y, z);
        }

        public T[] GetObjects<T>() where T : class
        {
            List<T> found = new List<T>();
            foreach (GameObject obj in GameObject.sAllObjects)
            {
                T t = obj as T;
                if (t != null && !obj.HasBeenDestroyed && obj.LotCurrent == this) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public static partial class LotManager
    {
        public static Lot GetLot(ulong lotId)
        {
            foreach (Lot lot in Lot.sLots) if (lot.LotId == lotId) return lot;
            return null;
        }
        public static Lot GetLotAtPoint(Vector3 point)
        {
            foreach (Lot lot in Lot.sLots) if (lot.Contains(point)) return lot;
            return null;
        }
    }

    /// <summary>Creates the objects that the host registered by class name or by resource key.</summary>
    public static partial class GlobalFunctions
    {
        public static readonly Dictionary<string, Type> sClassesByName = new Dictionary<string, Type>();
        public static readonly Dictionary<ulong, Type> sClassesByInstance = new Dictionary<ulong, Type>();

        public static IGameObject CreateObjectOutOfWorld(string name)
        {
            Type type;
            if (!sClassesByName.TryGetValue(name, out type)) type = FindType(name);
            return Make(type, KeyOf(type));
        }

        /// <summary>The catalogue key registered for the class, if any.</summary>
        private static ResourceKey KeyOf(Type type)
        {
            foreach (KeyValuePair<ulong, Type> entry in sClassesByInstance) if (entry.Value == type) return new ResourceKey(entry.Key, 0x319e4f1dU, 0u);
            return ResourceKey.kInvalidResourceKey;
        }

        /// <summary>The key's instance names a registered class, else the class name given does.</summary>
        public static IGameObject CreateObjectOutOfWorld(ResourceKey key, string className, Simulator.ObjectInitParameters init)
        {
            Type type;
            if (!sClassesByInstance.TryGetValue(key.InstanceId, out type) && className != null) type = FindType(className);
            return Make(type, key);
        }

        public static IGameObject CreateObject(ResourceKey key, Vector3 position, int level, Vector3 forward, string className, Simulator.ObjectInitParameters init)
        {
            return Place(CreateObjectOutOfWorld(key, className, init) as GameObject, position, level, forward);
        }

        public static IGameObject CreateObject(string name, ProductVersion version, Vector3 position, int level, Vector3 forward, string className, Simulator.ObjectInitParameters init)
        {
            Type type;
            if (!sClassesByName.TryGetValue(name, out type) && className != null) type = FindType(className);
            return Place(Make(type, KeyOf(type)) as GameObject, position, level, forward);
        }

        private static IGameObject Make(Type type, ResourceKey key)
        {
            if (type == null) return null;
            GameObject obj = Activator.CreateInstance(type) as GameObject;
            if (obj == null) return null;
            obj.mResourceKey = key;
            obj.OnStartup();
            return obj;
        }

        private static GameObject Place(GameObject obj, Vector3 position, int level, Vector3 forward)
        {
            if (obj == null) return null;
            obj.Level = level; obj.SetPosition(position); obj.SetForward(forward);
            return obj;
        }

        private static Type FindType(string name)
        {
            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(name, false);
                if (type != null) return type;
            }
            return null;
        }
    }
}

namespace Sims3.Gameplay
{
    /// <summary>Finds the live objects of a type anywhere in the world.</summary>
    public static partial class Queries
    {
        public static T[] GetObjects<T>() where T : class
        {
            List<T> found = new List<T>();
            foreach (GameObject obj in GameObject.sAllObjects) { T t = obj as T; if (t != null && !obj.HasBeenDestroyed) found.Add(t); }
            return found.ToArray();
        }
    }

}

namespace Sims3.Gameplay.Core
{
    public static partial class RandomUtil
    {
        /// <summary>
        /// The fixed seed makes every run draw the same sequence of numbers, unlike the game, whose
        /// random results differ from one play to the next.
        /// </summary>
        public static Random sRandom = new Random(3);
        public static int GetInt(int min, int max) { return sRandom.Next(min, max + 1); }
        public static float GetFloat(float min, float max) { return min + (float)sRandom.NextDouble() * (max - min); }
    }
}

namespace Sims3.Gameplay.Utilities
{
    public partial struct AlarmHandle
    {
        public static bool operator ==(AlarmHandle a, AlarmHandle b) { return a.Id == b.Id; }
        public static bool operator !=(AlarmHandle a, AlarmHandle b) { return a.Id != b.Id; }
        public override bool Equals(object o) { return o is AlarmHandle && ((AlarmHandle)o).Id == Id; }
        public override int GetHashCode() { return Id.GetHashCode(); }
    }

    public static partial class SimClock
    {
        /// <summary>One tick is one game second.</summary>
        public const long kTicksPerMinute = 60;
        public static long CurrentTicks;

        public static long ConvertToTicks(float amount, TimeUnit unit)
        {
            switch (unit)
            {
                case TimeUnit.Seconds: return (long)(amount * kTicksPerMinute / 60f);
                case TimeUnit.Hours: return (long)(amount * 60f * kTicksPerMinute);
                case TimeUnit.Days: return (long)(amount * 1440f * kTicksPerMinute);
                case TimeUnit.Weeks: return (long)(amount * 10080f * kTicksPerMinute);
                default: return (long)(amount * kTicksPerMinute);
            }
        }
    }

    /// <summary>One-shot and repeating alarms that fire in time order as the clock moves.</summary>
    public partial class AlarmManager
    {
        private sealed class Alarm { public ulong Id; public long Due; public long Repeat; public AlarmTimerCallback Callback; public string Name; }
        private readonly List<Alarm> mAlarms = new List<Alarm>();
        private ulong mNextId = 1;

        /// <summary>
        /// The alarm type and owner are ignored here, and alarms live only in this in-memory list.
        /// In the game, the type decides whether an alarm is kept in a save.
        /// </summary>
        public AlarmHandle AddAlarm(float time, TimeUnit unit, AlarmTimerCallback callback, string name, AlarmType type, IGameObject owner)
        {
            return Add(SimClock.ConvertToTicks(time, unit), 0, callback, name);
        }

        public AlarmHandle AddAlarmRepeating(float time, TimeUnit unit, AlarmTimerCallback callback, float repeat, TimeUnit repeatUnit, string name, AlarmType type, IGameObject owner)
        {
            return Add(SimClock.ConvertToTicks(time, unit), Math.Max(1, SimClock.ConvertToTicks(repeat, repeatUnit)), callback, name);
        }

        private AlarmHandle Add(long delay, long repeat, AlarmTimerCallback callback, string name)
        {
            Alarm alarm = new Alarm { Id = mNextId++, Due = SimClock.CurrentTicks + Math.Max(0, delay), Repeat = repeat, Callback = callback, Name = name };
            mAlarms.Add(alarm);
            AlarmHandle handle = new AlarmHandle();
            handle.Id = alarm.Id;
            return handle;
        }

        public void RemoveAlarm(AlarmHandle handle) { mAlarms.RemoveAll(a => a.Id == handle.Id); }

        /// <summary>The tick of the next alarm due, or long.MaxValue when none waits.</summary>
        public long NextDue()
        {
            long next = long.MaxValue;
            foreach (Alarm a in mAlarms) if (a.Due < next) next = a.Due;
            return next;
        }

        /// <summary>Fires the earliest alarm that is due at the current tick; false when none is.</summary>
        public bool FireOneDue()
        {
            Alarm due = null;
            foreach (Alarm a in mAlarms) if (a.Due <= SimClock.CurrentTicks && (due == null || a.Due < due.Due)) due = a;
            if (due == null) return false;
            if (due.Repeat > 0) due.Due += due.Repeat; else mAlarms.Remove(due);
            due.Callback();
            return true;
        }
    }
}

namespace Sims3.Gameplay.EventSystem
{
    public partial class Event
    {
        public EventTypeId Id;
        public IActor Actor;
        public IGameObject TargetObject;
        public Event(EventTypeId id, IActor actor, IGameObject target) { Id = id; Actor = actor; TargetObject = target; }
    }

    public partial class EventListener
    {
        public EventTypeId Id;
        public ProcessEventDelegate Callback;
    }

    /// <summary>Calls the listeners of each event that the world raises.</summary>
    public static partial class EventTracker
    {
        private static readonly List<EventListener> sListeners = new List<EventListener>();

        public static EventListener AddListener(EventTypeId id, ProcessEventDelegate callback)
        {
            EventListener listener = new EventListener { Id = id, Callback = callback };
            sListeners.Add(listener);
            return listener;
        }

        public static void RemoveListener(EventListener listener) { sListeners.Remove(listener); }

        public static void SendEvent(EventTypeId id, IActor actor, IGameObject target)
        {
            Event e = new Event(id, actor, target);
            foreach (EventListener listener in sListeners.ToArray())
                if (listener.Id == id && sListeners.Contains(listener) && listener.Callback(e) == ListenerAction.Remove)
                    sListeners.Remove(listener);
        }
    }
}
