/*
 * Defines five Drive Life debug menu entries for cars and the portable fuel canister object. The
 * five immediate interactions on CarOwnable all have the same shape. Each has a static Singleton
 * definition, uses the mod's menu icon, shows as a menu item, sits on a path under a shared mod
 * menu, and has a Test and a Run that both return false. The canister keeps its fuel level in a
 * public field and reads it back clamped through DriveLifeController. After startup, load and each
 * inventory move, it asks the controller to refresh the owning inventory and, when lying in the
 * world, rewrites its own name.
 */
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.Gameplay.Objects.Decorations.Mimics;
using Sims3.Gameplay.ObjectComponents;
using Sims3.SimIFace;
using VelvaLia.DriveLife;

namespace VelvaLia.DriveLife
{
    /// <summary>
    /// Diagnostics entry on a car; Actor is the sim and Target the CarOwnable the menu was opened
    /// on.
    /// </summary>
    public class DriveLifeDiagnostics : ImmediateInteraction<Sim, CarOwnable>
    {
        /// <summary>
        /// The one shared definition instance that other code attaches to cars to show this entry.
        /// </summary>
        public static readonly InteractionDefinition Singleton = new Definition();

        /// <summary>
        /// Returns false without reading or changing Actor or Target.
        /// </summary>
        public override bool Run()
        {
            return false;
        }

        /// <summary>
        /// DoesntRequireTuning lets this definition be used without an interaction tuning entry.
        /// </summary>
        [DoesntRequireTuning]
        private sealed class Definition :
            ImmediateInteractionDefinition<Sim, CarOwnable, DriveLifeDiagnostics>,
            IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            /// <summary>
            /// Both icon interfaces return the same DriveLifeMenuIcon.Key, so the entry and its
            /// menu path share one icon whatever the actor or target.
            /// </summary>
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.MenuItem; } }

            /// <summary>
            /// Three levels: the mod's top menu, the Drive Life submenu, then a car label; each of
            /// the four test entries below adds a fourth Test level under that car label.
            /// </summary>
            public override string[] GetPath(bool isFemale)
            {
                return new string[] { "Belrotix SimsLab...", "Drive Life...", DriveText.L("Автомобиль", "Car") };
            }

            public override string GetInteractionName(Sim actor, CarOwnable target, InteractionObjectPair interaction)
            {
                return DriveText.L("Диагностика", "Diagnostics");
            }

            /// <summary>
            /// Clearing the callback supplies no greyed-out tooltip, and returning false reports
            /// the entry as not available, whether autonomous or not.
            /// </summary>
            public override bool Test(Sim actor, CarOwnable target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                greyedOutTooltipCallback = null;
                return false;
            }
        }
    }

    /// <summary>
    /// Same members as the diagnostics entry; only the path depth and the label differ.
    /// </summary>
    public class DriveLifeTestValues : ImmediateInteraction<Sim, CarOwnable>
    {
        public static readonly InteractionDefinition Singleton = new Definition();

        public override bool Run()
        {
            return false;
        }

        [DoesntRequireTuning]
        private sealed class Definition :
            ImmediateInteractionDefinition<Sim, CarOwnable, DriveLifeTestValues>,
            IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.MenuItem; } }

            public override string[] GetPath(bool isFemale)
            {
                // The same four-level path is used by all four test entries, so they sit together
                // in one Test submenu.
                return new string[] { "Belrotix SimsLab...", "Drive Life...", DriveText.L("Автомобиль", "Car"), DriveText.L("Тест", "Test") };
            }

            public override string GetInteractionName(Sim actor, CarOwnable target, InteractionObjectPair interaction)
            {
                return DriveText.L("Установить 63 / 78 / 41", "Set 63 / 78 / 41");
            }

            public override bool Test(Sim actor, CarOwnable target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                greyedOutTooltipCallback = null;
                return false;
            }
        }
    }

    /// <summary>
    /// Test entry with the same members as the others; its label names a 2.10% fuel level.
    /// </summary>
    public class DriveLifeTestFuelReserve : ImmediateInteraction<Sim, CarOwnable>
    {
        public static readonly InteractionDefinition Singleton = new Definition();

        public override bool Run()
        {
            return false;
        }

        [DoesntRequireTuning]
        private sealed class Definition :
            ImmediateInteractionDefinition<Sim, CarOwnable, DriveLifeTestFuelReserve>,
            IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.MenuItem; } }

            public override string[] GetPath(bool isFemale)
            {
                return new string[] { "Belrotix SimsLab...", "Drive Life...", DriveText.L("Автомобиль", "Car"), DriveText.L("Тест", "Test") };
            }

            public override string GetInteractionName(Sim actor, CarOwnable target, InteractionObjectPair interaction)
            {
                return DriveText.L("Топливо 2.10% — тест автовозврата", "Fuel 2.10% — return-home test");
            }

            public override bool Test(Sim actor, CarOwnable target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                greyedOutTooltipCallback = null;
                return false;
            }
        }
    }

    /// <summary>
    /// Test entry with the same members as the others; its label names a 2.03% condition level.
    /// </summary>
    public class DriveLifeTestConditionReserve : ImmediateInteraction<Sim, CarOwnable>
    {
        public static readonly InteractionDefinition Singleton = new Definition();

        public override bool Run()
        {
            return false;
        }

        [DoesntRequireTuning]
        private sealed class Definition :
            ImmediateInteractionDefinition<Sim, CarOwnable, DriveLifeTestConditionReserve>,
            IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.MenuItem; } }

            public override string[] GetPath(bool isFemale)
            {
                return new string[] { "Belrotix SimsLab...", "Drive Life...", DriveText.L("Автомобиль", "Car"), DriveText.L("Тест", "Test") };
            }

            public override string GetInteractionName(Sim actor, CarOwnable target, InteractionObjectPair interaction)
            {
                return DriveText.L("Состояние 2.03% — тест автовозврата", "Condition 2.03% — return-home test");
            }

            public override bool Test(Sim actor, CarOwnable target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                greyedOutTooltipCallback = null;
                return false;
            }
        }
    }

    /// <summary>
    /// Last test entry; its label names 100 for all three values.
    /// </summary>
    public class DriveLifeResetValues : ImmediateInteraction<Sim, CarOwnable>
    {
        public static readonly InteractionDefinition Singleton = new Definition();

        public override bool Run()
        {
            return false;
        }

        [DoesntRequireTuning]
        private sealed class Definition :
            ImmediateInteractionDefinition<Sim, CarOwnable, DriveLifeResetValues>,
            IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.MenuItem; } }

            public override string[] GetPath(bool isFemale)
            {
                return new string[] { "Belrotix SimsLab...", "Drive Life...", DriveText.L("Автомобиль", "Car"), DriveText.L("Тест", "Test") };
            }

            public override string GetInteractionName(Sim actor, CarOwnable target, InteractionObjectPair interaction)
            {
                return DriveText.L("Сбросить 100 / 100 / 100", "Reset 100 / 100 / 100");
            }

            public override bool Test(Sim actor, CarOwnable target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                greyedOutTooltipCallback = null;
                return false;
            }
        }
    }
}

namespace Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife
{
    /// <summary>
    /// Persistable marks the class for save-game persistence, so FuelRemainingPercent is stored
    /// with the object.
    /// </summary>
    [Persistable]
    public sealed class DriveLifeFuelCanister : SculpturePlantIvyBallTopiarySmall
    {
        /// <summary>
        /// Raw stored level, starting full at 100; it is not clamped on write, so readers go
        /// through RemainingPercent.
        /// </summary>
        public float FuelRemainingPercent = 100f;

        public float RemainingPercent
        {
            // Every read passes through the controller's clamp, so the names built in this class
            // use the clamped value rather than the raw field.
            get { return DriveLifeController.ClampFuelCanisterPercent(FuelRemainingPercent); }
        }

        /// <summary>
        /// Makes the canister a sim-inventory item and hooks its inventory events; OnStartup and
        /// OnLoad both call it.
        /// </summary>
        public void EnsurePortable()
        {
            // A canister without an item component gets one typed as a sim inventory item; one
            // that already has a component is validated against that same type.
            if (ItemComp == null)
            {
                AddComponent<ItemComponent>(ItemComponent.SimInventoryItem);
            }
            else
            {
                ItemComp.ValidateComponent(new System.Collections.Generic.List<object> { ItemComponent.SimInventoryItem });
            }

            // ItemComp is checked again rather than assumed to be set by AddComponent.
            if (ItemComp != null)
            {
                // Removing before adding leaves exactly one subscription per event, even though
                // this runs on both startup and load, so each move triggers one refresh.
                ItemComp.OnAddToInventoryEvent -= OnCanisterInventoryChanged;
                ItemComp.OnAddToInventoryEvent += OnCanisterInventoryChanged;
                ItemComp.OnRemoveFromInventoryEvent -= OnCanisterInventoryChanged;
                ItemComp.OnRemoveFromInventoryEvent += OnCanisterInventoryChanged;
            }
        }

        /// <summary>
        /// Handles both add and remove events, passing the inventory on to the controller's queue.
        /// </summary>
        private void OnCanisterInventoryChanged(IGameObject item, Inventory inventory)
        {
            DriveLifeController.QueueFuelCanisterInventoryUpdate(inventory);
            // Only a canister outside any inventory renames itself here. The count is 1 while any
            // fuel remains and 0 at empty, so 0.0 percent gives 0.
            if (!InInventory && !HasBeenDestroyed)
            {
                ApplyNativeFuelName(DriveLifeController.BuildFuelCanisterDisplayName(RemainingPercent, RemainingPercent > 0f ? 1 : 0));
            }
        }

        /// <summary>
        /// Writes the given text into the object's NameComponent, creating that component when it
        /// is absent.
        /// </summary>
        public void ApplyNativeFuelName(string name)
        {
            // A destroyed object is left alone, so no component is added to it.
            if (HasBeenDestroyed)
            {
                return;
            }

            if (NameComponent == null)
            {
                AddComponentInternal(typeof(NameComponent), true, new object[0]);
            }

            // SetName is skipped when the name already matches, so repeated refreshes at an
            // unchanged percentage change nothing.
            if (NameComponent != null && NameComponent.Name != name)
            {
                NameComponent.SetName(name);
            }
        }

        /// <summary>
        /// Startup also attaches the put-in-bag interaction, which OnLoad does not add.
        /// </summary>
        public override void OnStartup()
        {
            base.OnStartup();
            EnsurePortable();
            base.AddInteraction(DriveLifePutCanisterInBag.Singleton);
            // ParentInventory is null for a canister in the world, and only then is the name set
            // directly. The controller is queued either way, with null when there is no inventory.
            Inventory inventory = Inventory.ParentInventory(this);
            if (inventory == null)
            {
                ApplyNativeFuelName(DriveLifeController.BuildFuelCanisterDisplayName(RemainingPercent, RemainingPercent > 0f ? 1 : 0));
            }
            DriveLifeController.QueueFuelCanisterInventoryUpdate(inventory);
        }

        /// <summary>
        /// Repeats OnStartup's component setup and naming for a loaded object, without adding the
        /// interaction.
        /// </summary>
        public override void OnLoad()
        {
            base.OnLoad();
            EnsurePortable();
            Inventory inventory = Inventory.ParentInventory(this);
            if (inventory == null)
            {
                ApplyNativeFuelName(DriveLifeController.BuildFuelCanisterDisplayName(RemainingPercent, RemainingPercent > 0f ? 1 : 0));
            }
            DriveLifeController.QueueFuelCanisterInventoryUpdate(inventory);
        }

        /// <summary>
        /// The name and the tooltip both come from the same controller call, so they show the same
        /// text.
        /// </summary>
        public override string GetLocalizedName()
        {
            return DriveLifeController.GetFuelCanisterDisplayName(this);
        }

        public override string ToTooltipString()
        {
            return DriveLifeController.GetFuelCanisterDisplayName(this);
        }

        /// <summary>
        /// The inventory stack label reuses the single-item name.
        /// </summary>
        public override string GetLocalizedNameForInventoryStack()
        {
            return GetLocalizedName();
        }

        /// <summary>
        /// Any other canister that is not destroyed stacks with this one regardless of fuel level,
        /// so a full one and a nearly empty one share a stack.
        /// </summary>
        public override bool StacksWith(IGameObject other)
        {
            DriveLifeFuelCanister canister = other as DriveLifeFuelCanister;
            return canister != null && !canister.HasBeenDestroyed;
        }

        public override int GetStackCapacity()
        {
            return 0;
        }

        /// <summary>
        /// Lets the player pick the canister up with the hand tool on community lots.
        /// </summary>
        public override bool HandToolAllowUserPickupOnCommunityLot()
        {
            return true;
        }
    }
}
