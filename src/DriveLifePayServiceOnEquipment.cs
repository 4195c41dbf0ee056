/*
 * Offers a player-only menu interaction on auto-center equipment that pays for a service. The
 * abstract base ties both the availability test and the run to a single role number, and each
 * subclass supplies that number and its menu entry. Test asks the controller whether the actor can
 * pay and whether the target is equipment for the role. Run checks the equipment again and then
 * hands the payment to the controller.
 */
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Interactions;
using Sims3.SimIFace;

namespace VelvaLia.DriveLife
{
    /// <summary>
    /// Subclasses set Role and build a Definition whose Test calls Can with the same role number.
    /// </summary>
    public abstract class DriveLifePayServiceOnEquipment : Interaction<Sim, GameObject>
    {
        protected abstract int Role { get; }

        public override bool Run()
        {
            // Run repeats the equipment check but not the payment check, leaving any refusal at
            // that point to RunAutoCenterServicePayment.
            if (!DriveLifeController.IsAutoCenterServiceEquipment(Target, Role)) return false;
            return DriveLifeController.RunAutoCenterServicePayment(Actor, Role);
        }

        protected static bool Can(Sim actor, GameObject target, bool autonomous, int role)
        {
            // Any autonomous request fails first, so sims never choose this on their own.
            return !autonomous && DriveLifeController.CanPayAutoCenterService(actor, role) && DriveLifeController.IsAutoCenterServiceEquipment(target, role);
        }
    }

    public sealed class DriveLifePayFuelOnEquipment : DriveLifePayServiceOnEquipment
    {
        [DoesntRequireTuning]
        private sealed class Definition : InteractionDefinition<Sim, GameObject, DriveLifePayFuelOnEquipment>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            public InteractionVisualTypes GetVisualType { get { return InteractionVisualTypes.Programmed; } }
            public override string[] GetPath(bool isFemale) { return new string[]{DriveText.L("Автомастерская...", "Auto Center...")}; }
            public override string GetInteractionName(Sim actor, GameObject target, InteractionObjectPair pair) { return DriveText.L("Оплатить заправку", "Pay for Refueling"); }
            /// <summary>
            /// The literal 1 passed here must match the Role override below, or the menu test and
            /// the run would check different roles.
            /// </summary>
            public override bool Test(Sim actor, GameObject target, bool autonomous, ref GreyedOutTooltipCallback callback) { return Can(actor, target, autonomous, 1); }
        }

        public static readonly InteractionDefinition Singleton = new Definition();
        protected override int Role { get { return 1; } }
    }
}
