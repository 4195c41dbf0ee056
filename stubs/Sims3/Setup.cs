// Stand-in for The Sims 3 script API: plain code written from the mod's callers, not the game's.
namespace Sims3.Gameplay.CAS
{
    public partial class SimDescription
    {
        /// <summary>Whether the sim ages; the mod turns it off for the auto center's staff, by name.</summary>
        public bool AgingEnabled = true;
    }
}
