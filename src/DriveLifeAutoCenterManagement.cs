/*
 * Five player-only interactions let sims manage the auto center: three on a computer (save the
 * lot's settings for transfer, found an auto center on the lot, show status) and two on another
 * sim (assign or remove a mechanic). Each private Definition gives the shared menu icon, places
 * the entry under a localized "Auto Center..." submenu and supplies a localized name and
 * availability test. Each Run hands off to a static DriveLifeController method and returns its
 * result, except the status entry, which shows a dialog. The two sim-targeted entries sit one
 * level deeper, under "Founder...", and their tests require the actor to be the founder.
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
    /// <summary>
    /// Offered only on a computer that stands on the current auto center lot; whether the save
    /// succeeds is decided entirely by SavePortableAutoCenterSettings.
    /// </summary>
    public sealed class DriveLifeSavePortableLot : ImmediateInteraction<Sim, Computer>
    {
        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Computer, DriveLifeSavePortableLot>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            /// <summary>
            /// AutonomyCritical visual type, returned identically by every definition in these
            /// files.
            /// </summary>
            public InteractionVisualTypes GetVisualType { get { return InteractionVisualTypes.AutonomyCritical; } }

            public override string[] GetPath(bool isFemale)
            {
                // The first two path segments are fixed strings and only the last is localized, so
                // all Drive Life entries share the same top-level menus in either language.
                return new string[] { "Belrotix SimsLab...", "Drive Life...", DriveText.L("Автомастерская...", "Auto Center...") };
            }

            public override string GetInteractionName(Sim actor, Computer target, InteractionObjectPair pair)
            {
                return DriveText.L("Сохранить настройки участка для переноса", "Save Lot Settings for Transfer");
            }

            public override bool Test(Sim actor, Computer target, bool autonomous, ref GreyedOutTooltipCallback callback)
            {
                // Beyond player-issued, the actor must be a non-pet member of the active
                // household, and the computer's current lot must equal what AutoCenterLot()
                // returns, so the entry disappears on any other lot.
                return !autonomous && actor != null && actor.IsInActiveHousehold && !actor.IsPet && target != null && target.LotCurrent == DriveLifeController.AutoCenterLot();
            }
        }

        /// <summary>
        /// Single shared definition instance; since Definition is private, this field is the only
        /// way to reach it.
        /// </summary>
        public static readonly InteractionDefinition Singleton = new Definition();

        public override bool Run()
        {
            return DriveLifeController.SavePortableAutoCenterSettings(Actor, Target);
        }
    }

    /// <summary>
    /// Founding is offered on any computer on a lot; which lot is accepted and what is recorded is
    /// decided by EstablishAutoCenterOnComputer.
    /// </summary>
    public class EstablishDriveLifeAutoCenter : ImmediateInteraction<Sim, Computer>
    {
        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Computer, EstablishDriveLifeAutoCenter>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            public InteractionVisualTypes GetVisualType { get { return InteractionVisualTypes.AutonomyCritical; } }

            public override string[] GetPath(bool isFemale)
            {
                return new string[] { "Belrotix SimsLab...", "Drive Life...", DriveText.L("Автомастерская...", "Auto Center...") };
            }

            public override string GetInteractionName(Sim actor, Computer target, InteractionObjectPair interaction)
            {
                return DriveText.L("Учредить автоцентр на этом участке", "Found an Auto Center on This Lot");
            }

            public override bool Test(Sim actor, Computer target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                // Looser than the save test: the actor need not be in the active household, and no
                // particular lot is required, only that the computer is on one.
                return !isAutonomous && actor != null && actor.SimDescription != null && !actor.IsPet && target != null && target.LotCurrent != null;
            }
        }

        public static readonly InteractionDefinition Singleton = new Definition();

        public override bool Run()
        {
            return DriveLifeController.EstablishAutoCenterOnComputer(Actor, Target);
        }
    }

    public class DriveLifeAutoCenterStatus : ImmediateInteraction<Sim, Computer>
    {
        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Computer, DriveLifeAutoCenterStatus>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            public InteractionVisualTypes GetVisualType { get { return InteractionVisualTypes.AutonomyCritical; } }

            public override string[] GetPath(bool isFemale)
            {
                return new string[] { "Belrotix SimsLab...", "Drive Life...", DriveText.L("Автомастерская...", "Auto Center...") };
            }

            public override string GetInteractionName(Sim actor, Computer target, InteractionObjectPair interaction)
            {
                return DriveText.L("Статус автоцентра", "Auto Center Status");
            }

            public override bool Test(Sim actor, Computer target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                // No household, pet or lot condition, so status can be checked from any computer
                // by a player-issued action.
                return !isAutonomous && actor != null && target != null;
            }
        }

        public static readonly InteractionDefinition Singleton = new Definition();

        public override bool Run()
        {
            // The text is built when Run executes, so it reflects the state at that moment;
            // PauseGame keeps the simulation stopped while the dialog is open.
            SimpleMessageDialog.Show(DriveText.L("Drive Life — Автоцентр", "Drive Life — Auto Center"), DriveLifeController.AutoCenterStatusText(), ModalDialog.PauseMode.PauseGame);
            // Showing the dialog counts as success whatever the status text says.
            return true;
        }
    }

    /// <summary>
    /// Player-issued interaction on another sim that lets the auto center founder make that sim a
    /// mechanic.
    /// </summary>
    public class AssignDriveLifeAutoCenterMaster : ImmediateInteraction<Sim, Sim>
    {
        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, AssignDriveLifeAutoCenterMaster>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            public InteractionVisualTypes GetVisualType { get { return InteractionVisualTypes.AutonomyCritical; } }

            public override string[] GetPath(bool isFemale)
            {
                // A fourth path segment groups the founder-only actions on sims in their own
                // submenu.
                return new string[] { "Belrotix SimsLab...", "Drive Life...", DriveText.L("Автомастерская...", "Auto Center..."), DriveText.L("Учредитель...", "Founder...") };
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return DriveText.L("Назначить мастером", "Assign as Mechanic");
            }

            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                // The actor must be the founder and the target a different non-pet sim with a
                // description who is not yet a mechanic; because the dismiss test requires
                // IsAutoCenterMaster(target) to be true, assign and remove never appear together
                // for the same target.
                return !isAutonomous && DriveLifeController.IsAutoCenterFounder(actor) && target != null && target.SimDescription != null && actor != target && !target.IsPet && !DriveLifeController.IsAutoCenterMaster(target);
            }
        }

        public static readonly InteractionDefinition Singleton = new Definition();

        public override bool Run()
        {
            return DriveLifeController.AssignAutoCenterMasterRole(Actor, Target);
        }
    }

    public class DismissDriveLifeAutoCenterMaster : ImmediateInteraction<Sim, Sim>
    {
        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, DismissDriveLifeAutoCenterMaster>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            public InteractionVisualTypes GetVisualType { get { return InteractionVisualTypes.AutonomyCritical; } }

            public override string[] GetPath(bool isFemale)
            {
                return new string[] { "Belrotix SimsLab...", "Drive Life...", DriveText.L("Автомастерская...", "Auto Center..."), DriveText.L("Учредитель...", "Founder...") };
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return DriveText.L("Снять мастера", "Remove Mechanic");
            }

            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                // Only founder status and current mechanic status are checked; self, pet and null
                // screening are left to the two controller predicates.
                return !isAutonomous && DriveLifeController.IsAutoCenterFounder(actor) && DriveLifeController.IsAutoCenterMaster(target);
            }
        }

        public static readonly InteractionDefinition Singleton = new Definition();

        public override bool Run()
        {
            // The success result comes from DismissAutoCenterMasterRole, as for assignment.
            return DriveLifeController.DismissAutoCenterMasterRole(Actor, Target);
        }
    }
}
