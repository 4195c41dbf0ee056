// Stand-in for The Sims 3 script API: plain code written from the mod's callers, not the game's.
// The auto center's customer services: the sim's posture (the mod reads it by name to tell a driver still seated)
// and the car wash's water jets (the mod switches them by name).
using Sims3.Gameplay.Objects.Vehicles;

namespace Sims3.Gameplay.Objects.Decorations
{
    /// <summary>Water jets, such as a car wash's: on or off.</summary>
    public partial class Fountain : Sims3.Gameplay.Abstracts.GameObject
    {
        public bool IsOn;

        public void TurnOn() { IsOn = true; }
        public void TurnOff() { IsOn = false; }
    }
}

namespace Sims3.Gameplay.Actors
{
    /// <summary>How the sim holds its body: standing, or seated in a vehicle.</summary>
    public abstract class Posture { }

    public sealed class StandingPosture : Posture { }

    public sealed class SittingInVehiclePosture : Posture
    {
        public readonly Vehicle Vehicle;
        public SittingInVehiclePosture(Vehicle vehicle) { Vehicle = vehicle; }
    }

    public partial class Sim
    {
        /// <summary>Seated while the sim is parented to the vehicle it drives, else standing.</summary>
        public Posture Posture
        {
            get
            {
                Vehicle vehicle = Parent as Vehicle;
                return vehicle != null && ReferenceEquals(vehicle.Driver, this) ? (Posture)new SittingInVehiclePosture(vehicle) : new StandingPosture();
            }
        }
    }
}
