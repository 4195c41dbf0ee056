/*
 * Three player-only car interactions let the driver choose a speed level of 1, 2 or 3 during an
 * active ride-around. Each Run stores the level, applies it to the moving car at once and shows a
 * positive notification; the three classes differ only in that number and their text. The menu
 * name marks the currently selected level with a check mark, read from GetRideSpeedLevel each time
 * the menu is built.
 */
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
    public class DriveLifeRideSpeed1 : ImmediateInteraction<Sim, CarOwnable>
    {
        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, CarOwnable, DriveLifeRideSpeed1>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            public InteractionVisualTypes GetVisualType { get { return InteractionVisualTypes.AutonomyCritical; } }

            public override string GetInteractionName(Sim actor, CarOwnable target, InteractionObjectPair interaction)
            {
                // Example: if GetRideSpeedLevel(target) returns 1, this entry reads "✓ Switch to
                // Speed 1 (10%)" while levels 2 and 3 show no mark; any value other than 1 leaves
                // it unmarked.
                return (DriveLifeController.GetRideSpeedLevel(target) == 1 ? "✓ " : "") + DriveText.L("Переключиться на 1 скорость (10%)", "Switch to Speed 1 (10%)");
            }

            public override bool Test(Sim actor, CarOwnable target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                // All four conditions must hold: a player-issued action by an active household
                // sim, a car belonging to the active household, the actor being that car's driver
                // by reference rather than a passenger, and an ongoing ride-around for this pair.
                return !isAutonomous &&
                       actor != null && actor.IsInActiveHousehold &&
                       target != null && DriveLifeController.IsActiveHouseholdCar(target) &&
                       object.ReferenceEquals(target.Driver, actor) &&
                       DriveLifeRideAround.IsActiveRide(actor, target);
            }
        }

        public override bool Run()
        {
            // The level is stored first; the following apply call receives no level argument, so
            // it must come after this line to use the new value.
            DriveLifeController.SetRideSpeedLevel(Target, 1);
            DriveLifeController.ApplySelectedRideSpeedNow(Target);
            // The notification is shown and true returned regardless of what the two calls above
            // did.
            StyledNotification.Show(new StyledNotification.Format(DriveText.L("DriveLife: скорость «Покататься» — 1 (10%).", "DriveLife: drive speed — 1 (10%)."), StyledNotification.NotificationStyle.kGameMessagePositive));
            return true;
        }
    }

    public class DriveLifeRideSpeed2 : ImmediateInteraction<Sim, CarOwnable>
    {
        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, CarOwnable, DriveLifeRideSpeed2>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            public InteractionVisualTypes GetVisualType { get { return InteractionVisualTypes.AutonomyCritical; } }

            public override string GetInteractionName(Sim actor, CarOwnable target, InteractionObjectPair interaction)
            {
                // Same check-mark rule as for speed 1, matching on level 2.
                return (DriveLifeController.GetRideSpeedLevel(target) == 2 ? "✓ " : "") + DriveText.L("Переключиться на 2 скорость (25%)", "Switch to Speed 2 (25%)");
            }

            public override bool Test(Sim actor, CarOwnable target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                return !isAutonomous &&
                       actor != null && actor.IsInActiveHousehold &&
                       target != null && DriveLifeController.IsActiveHouseholdCar(target) &&
                       object.ReferenceEquals(target.Driver, actor) &&
                       DriveLifeRideAround.IsActiveRide(actor, target);
            }
        }

        public override bool Run()
        {
            // Store-then-apply order as in DriveLifeRideSpeed1, with level 2.
            DriveLifeController.SetRideSpeedLevel(Target, 2);
            DriveLifeController.ApplySelectedRideSpeedNow(Target);
            StyledNotification.Show(new StyledNotification.Format(DriveText.L("DriveLife: скорость «Покататься» — 2 (25%).", "DriveLife: drive speed — 2 (25%)."), StyledNotification.NotificationStyle.kGameMessagePositive));
            return true;
        }
    }

    public class DriveLifeRideSpeed3 : ImmediateInteraction<Sim, CarOwnable>
    {
        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, CarOwnable, DriveLifeRideSpeed3>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            public InteractionVisualTypes GetVisualType { get { return InteractionVisualTypes.AutonomyCritical; } }

            public override string GetInteractionName(Sim actor, CarOwnable target, InteractionObjectPair interaction)
            {
                // Same check-mark rule, matching on level 3.
                return (DriveLifeController.GetRideSpeedLevel(target) == 3 ? "✓ " : "") + DriveText.L("Переключиться на 3 скорость (50%)", "Switch to Speed 3 (50%)");
            }

            public override bool Test(Sim actor, CarOwnable target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                return !isAutonomous &&
                       actor != null && actor.IsInActiveHousehold &&
                       target != null && DriveLifeController.IsActiveHouseholdCar(target) &&
                       object.ReferenceEquals(target.Driver, actor) &&
                       DriveLifeRideAround.IsActiveRide(actor, target);
            }
        }

        public override bool Run()
        {
            // Store-then-apply order as in DriveLifeRideSpeed1, with level 3.
            DriveLifeController.SetRideSpeedLevel(Target, 3);
            DriveLifeController.ApplySelectedRideSpeedNow(Target);
            StyledNotification.Show(new StyledNotification.Format(DriveText.L("DriveLife: скорость «Покататься» — 3 (50%).", "DriveLife: drive speed — 3 (50%)."), StyledNotification.NotificationStyle.kGameMessagePositive));
            return true;
        }
    }
}
