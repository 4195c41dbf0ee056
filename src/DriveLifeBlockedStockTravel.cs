using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects.Electronics;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.UI;

namespace VelvaLia.DriveLife
{
    public class DriveLifeBlockedStockTravel : ImmediateInteraction<Sim, CarOwnable>
    {
        [DoesntRequireTuning]
        public sealed class Definition : ImmediateInteractionDefinition<Sim, CarOwnable, DriveLifeBlockedStockTravel>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            private readonly string mName;
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.AutonomyCritical; } }

            public Definition(string name)
            {
                // A null or empty name falls back to the localized default, so the menu never
                // shows a blank entry.
                mName = string.IsNullOrEmpty(name) ? DriveText.L("Поездка недоступна", "Trip unavailable") : name;
            }

            public override string GetInteractionName(Sim actor, CarOwnable target, InteractionObjectPair interaction)
            {
                return mName;
            }

            public override bool Test(Sim actor, CarOwnable target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                if (isAutonomous || actor == null || target == null) return false;
                // The delegate defers GetCriticalTravelBlockReason until the tooltip is requested,
                // so it reports the block reason for the car at that time; autonomous or null
                // cases return before any tooltip is set.
                greyedOutTooltipCallback = delegate { return DriveLifeController.GetCriticalTravelBlockReason(target); };
                return false;
            }
        }

        public override bool Run()
        {
            // Nothing to do, since the test above never returns true.
            return false;
        }
    }
}
