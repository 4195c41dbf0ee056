// Stand-in for The Sims 3 script API: plain code written from the mod's callers, not the game's.
using System;
using System.Collections.Generic;
using Sims3.SimIFace;

namespace Sims3.Gameplay.Utilities
{
    public partial struct AlarmHandle
    {
        public static readonly AlarmHandle kInvalidHandle = new AlarmHandle();
        public ulong Id;
    }
    public enum TimeUnit { Seconds, Minutes, Hours, Days, Weeks }
    public enum AlarmType { NeverPersisted, AlwaysPersisted, DeleteOnReset }
    public partial class AlarmManager { public static AlarmManager Global = new AlarmManager(); }
}
namespace Sims3.Gameplay.EventSystem
{
    public enum ListenerAction { Keep, Remove }
}
namespace Sims3.Gameplay.Utilities
{
    public delegate void AlarmTimerCallback();
}
namespace Sims3.Gameplay.EventSystem
{
    public enum EventTypeId { kBoughtObject, kInventoryObjectAdded, kSimDied, kSimAgeTransition, kSimInstantiated }
    public delegate ListenerAction ProcessEventDelegate(Event e);
}
namespace Sims3.Gameplay
{
    public enum CommodityKind { None, Hunger, Fun, Energy, Hygiene, Social, Bladder, GoHome }
    public static partial class GameUtils { }
}
