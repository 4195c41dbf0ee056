// Stand-in for The Sims 3 script API: plain code written from the mod's callers, not the game's.
using System;
using System.Collections.Generic;
using Sims3.SimIFace;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Interfaces;

namespace Sims3.Gameplay.Actors
{
    public partial class Sim : GameObject, IActor
    {
        public interface ISelectVehicleInteraction { Sims3.Gameplay.Objects.Vehicles.Vehicle SelectedVehicle { get; } }
    }
}

namespace Sims3.Gameplay.Core
{
    public partial class Lot : Sims3.Gameplay.Abstracts.GameObject
    {
    }
}
namespace Sims3.Gameplay.Objects.Electronics
{
    public partial class Computer : Sims3.Gameplay.Abstracts.GameObject { }
}
namespace Sims3.Gameplay.Objects.Decorations.Mimics
{
    public partial class SculpturePlantIvyBallTopiarySmall : Sims3.Gameplay.Abstracts.GameObject { }
}
namespace Sims3.Gameplay.Interfaces
{
    public interface IOwnableVehicle : IGameObject { }
}
