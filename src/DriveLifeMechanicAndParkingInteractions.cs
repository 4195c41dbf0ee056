/*
 * Menu interactions for a Drive Life auto center fall into three groups. A sim can ask the
 * center's founder for a mechanic job or quit it, the player can tag a parking space with a
 * service role, and the player can move an owned car onto a space of a given role. Each class
 * pairs a private Definition with a Run: the Definition supplies the menu path, name, icon and an
 * availability Test, and Run hands the actual work to DriveLifeController. Every Test rejects
 * autonomous use, so these items only come from a player's click. The parking and transfer
 * subclasses differ only in an integer role code (0 none, 1 refueling, 2 car wash, 3 repairs), and
 * both groups pass those same codes to the controller.
 */
using System;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.SimIFace;
using Sims3.UI;

namespace VelvaLia.DriveLife
{
    /// <summary>
    /// Sim-on-Sim item: the actor applies to the target founder, sees an approval dialog and is
    /// then hired through the controller.
    /// </summary>
    public class AskDriveLifeMechanicJob : ImmediateInteraction<Sim, Sim>
    {
        /// <summary>
        /// Definition is private, so this instance is the only way other code can reach this
        /// interaction's definition.
        /// </summary>
        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, AskDriveLifeMechanicJob>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            /// <summary>
            /// Both the trait-style icon and the menu-path icon use the shared Drive Life key, and
            /// the visual type is fixed to Special; every Definition in this file repeats these
            /// three members.
            /// </summary>
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Special; } }
            /// <summary>
            /// Same Auto Center path as Quit Job, so both job items sit in one submenu on the
            /// founder.
            /// </summary>
            public override string[] GetPath(bool isFemale) { return new string[] { DriveText.L("Автомастерская...", "Auto Center...") }; }
            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction) { return DriveText.L("Попроситься работать мастером", "Apply for a Mechanic Job"); }
            /// <summary>
            /// The greyed-out tooltip callback is never set, so a refused applicant simply does not
            /// see a reason.
            /// </summary>
            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                // The controller alone decides whether this actor may apply to this target;
                // autonomous sims never get the item.
                return !isAutonomous && DriveLifeController.CanApplyForAutoCenterMechanic(actor, target);
            }
        }

        public override bool Run()
        {
            Sim applicant = base.Actor;
            Sim founder = base.Target;
            // Repeats the Test check because the sims' state can change between the menu being
            // built and Run executing; on failure no dialog is shown and no hire happens.
            if (!DriveLifeController.CanApplyForAutoCenterMechanic(applicant, founder)) return false;

            // A ResetException is rethrown so a script reset can still unwind the interaction; any
            // other exception while showing the dialog returns false before HirePlayerMechanic is
            // reached.
            try
            {
                // The dialog pauses the simulator, and the hire below runs only after Show
                // returns.
                SimpleMessageDialog.Show(
                    DriveText.L("Drive Life — Автоцентр", "Drive Life — Auto Center"),
                    DriveText.L("Учредитель ", "Founder ") +
                    founder.FullName + DriveText.L(" одобрил вашу заявку!\n\n", " has approved your application!\n\n") +
                    applicant.FullName + DriveText.L(", вы приняты на работу мастером автоцентра.\n\n", ", you have been hired as an auto center mechanic.\n\n") +
                    DriveText.L("Задания вы выбираете самостоятельно. Постоянный мастер продолжает работать.\n\n", "You choose your own jobs. The permanent mechanic will continue working.\n\n") +
                    DriveText.L("Нажмите ОК, чтобы приступить к работе.", "Click OK to start work."),
                    ModalDialog.PauseMode.PauseSimulator);
            }
            catch (global::Sims3.SimIFace.ResetException) { throw; }
            catch (Exception) { return false; }

            // The interaction's success is exactly the controller's hire result.
            return DriveLifeController.HirePlayerMechanic(applicant, founder);
        }
    }

    /// <summary>
    /// Lets a sim who already holds the player mechanic job leave it by choosing Quit Job on the
    /// founder.
    /// </summary>
    public class QuitDriveLifeMechanicJob : ImmediateInteraction<Sim, Sim>
    {
        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuning]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, QuitDriveLifeMechanicJob>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Special; } }
            public override string[] GetPath(bool isFemale) { return new string[] { DriveText.L("Автомастерская...", "Auto Center...") }; }
            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction) { return DriveText.L("Уволиться", "Quit Job"); }
            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                // Requires the target to be the founder and the actor to already be the player
                // mechanic; the actor null check runs before either controller call.
                return !isAutonomous && actor != null && DriveLifeController.IsAutoCenterFounder(target)
                       && DriveLifeController.IsAutoCenterPlayerMechanic(actor);
            }
        }

        public override bool Run()
        {
            // Unlike Apply, there is no recheck and no dialog: the controller's quit result is
            // returned as is.
            return DriveLifeController.QuitPlayerMechanic(base.Actor, base.Target);
        }
    }

    /// <summary>
    /// Base for the parking-space items. A subclass supplies only its Role code and its own
    /// Definition, and Run sends that code with the clicked space to the controller.
    /// </summary>
    public abstract class DriveLifeParkingRoleInteraction : ImmediateInteraction<Sim, ParkingSpace>
    {
        /// <summary>
        /// Codes used by the subclasses: 0 no role, 1 refueling, 2 car wash, 3 repairs.
        /// </summary>
        protected abstract int Role { get; }

        public override bool Run()
        {
            // The result of the role assignment becomes the interaction's result.
            return DriveLifeController.AssignAutoCenterServiceParkingRole(base.Actor, base.Target, Role);
        }

        /// <summary>
        /// Four-level path shared by all four space items so they group under Parking Assignment;
        /// it starts with two fixed English labels, and only the last two levels go through
        /// DriveText.L.
        /// </summary>
        public static string[] ParkingPath()
        {
            return new string[] { "Belrotix SimsLab...", "Drive Life...", DriveText.L("Автомастерская...", "Auto Center..."), DriveText.L("Назначение парковки...", "Parking Assignment...") };
        }

        /// <summary>
        /// Shared Test for the space items; permission to configure this space rests with the
        /// controller.
        /// </summary>
        public static bool ParkingTest(Sim actor, ParkingSpace target, bool isAutonomous)
        {
            return !isAutonomous && DriveLifeController.CanConfigureAutoCenterParking(actor, target);
        }
    }

    /// <summary>
    /// Menu item that tags the clicked space with the refueling role.
    /// </summary>
    public sealed class DriveLifeParkingAssignFuel : DriveLifeParkingRoleInteraction
    {
        /// <summary>
        /// Refueling role, matched by DriveLifeTransferParkingFuel's value.
        /// </summary>
        protected override int Role { get { return 1; } }

        /// <summary>
        /// Public handle to this item's private Definition, as with the other Singleton fields.
        /// </summary>
        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuningAttribute]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, ParkingSpace, DriveLifeParkingAssignFuel>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Special; } }
            public override string[] GetPath(bool isFemale) { return ParkingPath(); }
            /// <summary>
            /// The visible name is the only text that differs between the three assign items.
            /// </summary>
            public override string GetInteractionName(Sim actor, ParkingSpace target, InteractionObjectPair interaction) { return DriveText.L("Назначить: Заправка", "Assign: Refueling"); }
            public override bool Test(Sim actor, ParkingSpace target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback) { return ParkingTest(actor, target, isAutonomous); }
        }
    }

    public sealed class DriveLifeParkingAssignWash : DriveLifeParkingRoleInteraction
    {
        /// <summary>
        /// Car wash role; DriveLifeTransferParkingWash moves cars using this same value, 2.
        /// </summary>
        protected override int Role { get { return 2; } }

        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuningAttribute]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, ParkingSpace, DriveLifeParkingAssignWash>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Special; } }
            public override string[] GetPath(bool isFemale) { return ParkingPath(); }
            /// <summary>
            /// Uses the plain ParkingTest, so the item is offered whatever role the space holds
            /// now, including wash.
            /// </summary>
            public override string GetInteractionName(Sim actor, ParkingSpace target, InteractionObjectPair interaction) { return DriveText.L("Назначить: Автомойка", "Assign: Car Wash"); }
            public override bool Test(Sim actor, ParkingSpace target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback) { return ParkingTest(actor, target, isAutonomous); }
        }
    }

    public sealed class DriveLifeParkingAssignRepair : DriveLifeParkingRoleInteraction
    {
        /// <summary>
        /// Repair role; DriveLifeTransferParkingRepair passes the same value, 3.
        /// </summary>
        protected override int Role { get { return 3; } }

        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuningAttribute]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, ParkingSpace, DriveLifeParkingAssignRepair>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Special; } }
            public override string[] GetPath(bool isFemale) { return ParkingPath(); }
            public override string GetInteractionName(Sim actor, ParkingSpace target, InteractionObjectPair interaction) { return DriveText.L("Назначить: Ремонт", "Assign: Repairs"); }
            public override bool Test(Sim actor, ParkingSpace target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback) { return ParkingTest(actor, target, isAutonomous); }
        }
    }

    /// <summary>
    /// Menu item that clears a space's service tag by assigning the no-role code.
    /// </summary>
    public sealed class DriveLifeParkingUnassign : DriveLifeParkingRoleInteraction
    {
        /// <summary>
        /// Zero is the no-role value; the Test below treats a space whose current role reads 0 as
        /// untagged.
        /// </summary>
        protected override int Role { get { return 0; } }

        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuningAttribute]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, ParkingSpace, DriveLifeParkingUnassign>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Special; } }
            public override string[] GetPath(bool isFemale) { return ParkingPath(); }
            public override string GetInteractionName(Sim actor, ParkingSpace target, InteractionObjectPair interaction) { return DriveText.L("Снять метку", "Remove Assignment"); }
            public override bool Test(Sim actor, ParkingSpace target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                // Adds one condition to ParkingTest: the space's current role must be non-zero, so
                // Remove Assignment never appears on an untagged space.
                return ParkingTest(actor, target, isAutonomous) && DriveLifeController.GetAutoCenterServiceParkingRole(target) != 0;
            }
        }
    }

    /// <summary>
    /// Base for car menu items that move an owned car to a service space. Run passes the actor, the
    /// car and the subclass's role to the controller.
    /// </summary>
    public abstract class DriveLifeTransferParkingBase : ImmediateInteraction<Sim, CarOwnable>
    {
        /// <summary>
        /// Same codes as the parking-space roles; the three subclasses use 1, 2 and 3, and none
        /// passes 0.
        /// </summary>
        protected abstract int ParkingRole { get; }

        public override bool Run()
        {
            return DriveLifeController.TransferAutoCenterParking(base.Actor, base.Target, ParkingRole);
        }

        public static bool MenuTest(Sim actor, CarOwnable target, bool autonomous)
        {
            // Besides the controller's permission check, a car with a service payment pending or a
            // service in progress gets none of the three items. This keeps a car from being sent
            // to a new service while the last one is still open.
            return !autonomous && DriveLifeController.CanTransferAutoCenterParking(actor, target) &&
                   !DriveLifeController.IsAutoCenterServicePaymentPending(target) && !DriveLifeController.IsAutoCenterServiceInProgress(target);
        }

        /// <summary>
        /// Single-level path, so these items sit under Auto Center on the car instead of the deeper
        /// path used on parking spaces.
        /// </summary>
        public static string[] MenuPath()
        {
            return new string[] { DriveText.L("Автомастерская...", "Auto Center...") };
        }
    }

    /// <summary>
    /// Car item that sends the car to a space tagged for car wash.
    /// </summary>
    public sealed class DriveLifeTransferParkingWash : DriveLifeTransferParkingBase
    {
        /// <summary>
        /// Matches DriveLifeParkingAssignWash's role value, 2.
        /// </summary>
        protected override int ParkingRole { get { return 2; } }

        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuningAttribute]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, CarOwnable, DriveLifeTransferParkingWash>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Special; } }
            public override string[] GetPath(bool isFemale) { return MenuPath(); }
            /// <summary>
            /// All three transfer items share MenuTest, so they are offered or withheld together
            /// for a given car.
            /// </summary>
            public override string GetInteractionName(Sim actor, CarOwnable target, InteractionObjectPair pair) { return DriveText.L("Парковка на автомойку", "Park at Car Wash"); }
            public override bool Test(Sim actor, CarOwnable target, bool autonomous, ref GreyedOutTooltipCallback callback) { return MenuTest(actor, target, autonomous); }
        }
    }
    /// <summary>
    /// Car item that sends the car to a space tagged for repairs.
    /// </summary>
    public sealed class DriveLifeTransferParkingRepair : DriveLifeTransferParkingBase
    {
        /// <summary>
        /// Matches DriveLifeParkingAssignRepair's role value, 3.
        /// </summary>
        protected override int ParkingRole { get { return 3; } }

        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuningAttribute]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, CarOwnable, DriveLifeTransferParkingRepair>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Special; } }
            public override string[] GetPath(bool isFemale) { return MenuPath(); }
            public override string GetInteractionName(Sim actor, CarOwnable target, InteractionObjectPair pair) { return DriveText.L("Парковка в гараж на ремонт", "Park in Repair Garage"); }
            public override bool Test(Sim actor, CarOwnable target, bool autonomous, ref GreyedOutTooltipCallback callback) { return MenuTest(actor, target, autonomous); }
        }
    }
    /// <summary>
    /// Car item that sends the car to a space tagged for refueling.
    /// </summary>
    public sealed class DriveLifeTransferParkingFuel : DriveLifeTransferParkingBase
    {
        /// <summary>
        /// Matches DriveLifeParkingAssignFuel's role value, 1.
        /// </summary>
        protected override int ParkingRole { get { return 1; } }

        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuningAttribute]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, CarOwnable, DriveLifeTransferParkingFuel>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Special; } }
            public override string[] GetPath(bool isFemale) { return MenuPath(); }
            public override string GetInteractionName(Sim actor, CarOwnable target, InteractionObjectPair pair) { return DriveText.L("Парковка на бензоколонку", "Park at Fuel Pump"); }
            public override bool Test(Sim actor, CarOwnable target, bool autonomous, ref GreyedOutTooltipCallback callback) { return MenuTest(actor, target, autonomous); }
        }
    }
}
