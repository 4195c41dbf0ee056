// Stand-in for The Sims 3 script API: plain code written from the mod's callers, not the game's.
using System;
using System.Collections.Generic;
using Sims3.SimIFace;

namespace Sims3.Gameplay.ObjectComponents
{
    public partial class ObjectComponent { }
    public partial class ItemComponent : ObjectComponent { public const int SimInventoryItem = 1; }
    public partial class NameComponent : ObjectComponent { }
}
