// Stand-in for The Sims 3 script API: plain code written from the mod's callers, not the game's.
using System;
using System.Collections.Generic;
using Sims3.SimIFace;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.ObjectComponents;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Actors;

namespace Sims3.Gameplay.Interfaces
{
    public interface IGameObject { ObjectGuid ObjectId { get; } }
    public interface IActor : IGameObject { }
}

namespace Sims3.Gameplay.Abstracts
{
    public partial class ScriptObject : IGameObject
    {
        public ObjectGuid ObjectId { get; set; }
    }

    public partial class GameObject : ScriptObject
    {
        public virtual void OnStartup() { }
        public virtual void OnLoad() { }
        public virtual string GetLocalizedName() { return GetType().Name; }
        public virtual string ToTooltipString() { return GetLocalizedName(); }
        public virtual string GetLocalizedNameForInventoryStack() { return GetLocalizedName(); }
        public virtual bool StacksWith(IGameObject other) { return other != null && other.GetType() == GetType(); }
        public virtual int GetStackCapacity() { return 1; }
        public virtual bool HandToolAllowUserPickupOnCommunityLot() { return false; }
    }
}
