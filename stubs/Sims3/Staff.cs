// Stand-in for The Sims 3 script API: plain code written from the mod's callers, not the game's.
// A sim's free will (autonomy): it can be switched off, and when it acts it may send the sim home.
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;

namespace Sims3.Gameplay.Actors
{
    public partial class Sim
    {
        private int mAutonomyDisabledCount;

        /// <summary>The sim's free will is off while any disable is not yet matched by an enable.</summary>
        public bool AutonomyDisabled { get { return mAutonomyDisabledCount > 0; } }

        public void DisableAutonomousInteractions() { mAutonomyDisabledCount++; }

        public void EnableAutonomousInteractions() { if (mAutonomyDisabledCount > 0) mAutonomyDisabledCount--; }

        /// <summary>
        /// The sim's free will acts once. An idle sim whose free will is on, away from its home lot and
        /// with the GoHome motive, goes home on its own (an autonomous GoHome). Returns what it queued, or null.
        /// </summary>
        public InteractionInstance ActAutonomously()
        {
            if (HasBeenDestroyed || AutonomyDisabled || InteractionQueue.InteractionList.Count > 0) return null;
            if (LotHome == null || LotCurrent == LotHome || !Motives.HasMotive(CommodityKind.GoHome)) return null;
            InteractionInstance goHome = GoHome.Singleton.CreateInstance(LotHome, this, new InteractionPriority(InteractionPriorityLevel.Autonomous), true, true);
            return InteractionQueue.Add(goHome) ? goHome : null;
        }
    }
}
