/*
 * Defines the Sims 3 interactions for a driving feature's auto center. They cover paying for a
 * service, moving a fuel canister into a Sim's inventory, buying a canister from a Sim and topping
 * up a car from canisters. Each interaction class pairs a Run method with a nested Definition. The
 * Definition gives the menu icon, the radial-use visual type, a name built from a Russian and an
 * English text through DriveText.L and, for the service and fuel-purchase items, an "Auto
 * Center..." submenu path. Test decides whether the menu item is offered, and Run does the work,
 * mostly by calling static DriveLifeController methods. The paid services are chosen by an integer
 * role. Each class returns its role from a Role override, and its Definition's Test passes the
 * same number as a literal, so the two must always be changed together.
 */
namespace VelvaLia.DriveLife
{
    using Sims3.Gameplay.Abstracts;
    using Sims3.Gameplay.Actors;
    using Sims3.Gameplay.Interactions;
    using Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife;
    using Sims3.Gameplay.Objects.Vehicles;
    using Sims3.SimIFace;

    /// <summary>
    /// Pays for a service on an equipment target through the DriveLifePayServiceOnEquipment base,
    /// using role 2, the same number the founder-based wash interaction uses.
    /// </summary>
    public sealed class DriveLifePayWashOnEquipment : DriveLifePayServiceOnEquipment
    {
        /// <summary>
        /// Must stay equal to the literal 2 that Definition.Test passes to Can; otherwise the menu
        /// would check one service while the run uses another.
        /// </summary>
        protected override int Role
        {
            get
            {
                return 2;
            }
        }
        /// <summary>
        /// The single shared Definition for this interaction. Because it is static readonly, it is
        /// built once when the class is first used.
        /// </summary>
        public static readonly InteractionDefinition Singleton = new Definition();

        /// <summary>
        /// The attribute marks this definition as needing no tuning data. The three interfaces let
        /// it supply its own icons and visual type.
        /// </summary>
        [DoesntRequireTuning]
        private sealed class Definition : InteractionDefinition<Sim, GameObject, DriveLifePayWashOnEquipment>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            /// <summary>
            /// The trait icon and the menu-path icon both return DriveLifeMenuIcon.Key, so the item
            /// and its submenu show the same image.
            /// </summary>
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get
                {
                    return InteractionVisualTypes.RadialUse;
                }
            }

            /// <summary>
            /// Ignores isFemale and returns a one-element path, which places the item under a
            /// single "Auto Center..." submenu.
            /// </summary>
            public override string[] GetPath(bool isFemale)
            {
                return new string[]
                {
                    DriveText.L("Автомастерская...", "Auto Center...")
                };
            }

            public override string GetInteractionName(Sim actor, GameObject target, InteractionObjectPair pair)
            {
                return DriveText.L("Оплатить мойку", "Pay for Car Wash");
            }

            /// <summary>
            /// Passes autonomous through to the base Can with role 2. Callback is never set, so a
            /// failed test gives no greyed-out tooltip.
            /// </summary>
            public override bool Test(Sim actor, GameObject target, bool autonomous, ref GreyedOutTooltipCallback callback)
            {
                return DriveLifePayServiceOnEquipment.Can(actor, target, autonomous, 2);
            }
        }
    }

    /// <summary>
    /// Picks up a loose DriveLifeFuelCanister and adds it to the acting Sim's inventory. Only a
    /// player can start it.
    /// </summary>
    public sealed class DriveLifePutCanisterInBag : Interaction<Sim, DriveLifeFuelCanister>
    {
        public static readonly InteractionDefinition Singleton = new Definition();

        public override bool Run()
        {
            // Repeats the Test conditions at run time, because the canister can be destroyed or
            // picked up between menu choice and execution. Any of these cases ends the interaction
            // with false before any routing.
            if (this.Actor == null || this.Target == null || this.Actor.Inventory == null || this.Target.HasBeenDestroyed || this.Target.InInventory)
            {
                return false;
            }
            // Routes so that the Sim stands between 0.5 and 1.5 units from the canister. If
            // routing fails, the canister is left untouched.
            if (!this.Actor.RouteToObjectRadialRange(this.Target, 0.5f, 1.5f))
            {
                return false;
            }
            // EnsurePortable is called before the add. Run returns whatever TryToAdd reports, so a
            // refused add makes the interaction end with false even though the canister has
            // already been prepared.
            this.Target.EnsurePortable();
            return this.Actor.Inventory.TryToAdd(this.Target);
        }

        [DoesntRequireTuning]
        private sealed class Definition : InteractionDefinition<Sim, DriveLifeFuelCanister, DriveLifePutCanisterInBag>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get
                {
                    return InteractionVisualTypes.RadialUse;
                }
            }

            /// <summary>
            /// Unlike the Auto Center items, this Definition has no GetPath override, so the item
            /// is not placed under that submenu.
            /// </summary>
            public override string GetInteractionName(Sim actor, DriveLifeFuelCanister target, InteractionObjectPair pair)
            {
                return DriveText.L("Положить в багаж", "Put in Inventory");
            }

            /// <summary>
            /// Offers the item only when all of these hold: a player directed it, the actor is a
            /// non-pet in the active household and has an inventory, and the canister exists, lies
            /// outside any inventory and is on the actor's current lot. For example, an autonomous
            /// request returns false at once.
            /// </summary>
            public override bool Test(Sim actor, DriveLifeFuelCanister target, bool autonomous, ref GreyedOutTooltipCallback callback)
            {
                return !autonomous && actor != null && !actor.IsPet && actor.IsInActiveHousehold
                    && actor.Inventory != null && target != null && !target.HasBeenDestroyed
                    && !target.InInventory && target.LotCurrent == actor.LotCurrent;
            }
        }
    }

    /// <summary>
    /// Buys a fuel canister, with another Sim as the target. Both the availability check and the
    /// purchase are left entirely to DriveLifeController.
    /// </summary>
    public sealed class DriveLifeBuyFuelCanister : Interaction<Sim, Sim>
    {
        public static readonly InteractionDefinition Singleton = new Definition();

        /// <summary>
        /// Run does no checks of its own. Its result is exactly what BuyFuelCanister returns for
        /// this actor and target.
        /// </summary>
        public override bool Run()
        {
            return DriveLifeController.BuyFuelCanister(this.Actor, this.Target);
        }

        [DoesntRequireTuning]
        private sealed class Definition : InteractionDefinition<Sim, Sim, DriveLifeBuyFuelCanister>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get
                {
                    return InteractionVisualTypes.RadialUse;
                }
            }

            public override string[] GetPath(bool isFemale)
            {
                return new string[]
                {
                    DriveText.L("Автомастерская...", "Auto Center...")
                };
            }

            /// <summary>
            /// Appends the current canister price, never less than zero. A kFuelCanisterPrice of
            /// 200 gives "Buy Fuel (§200)", and a negative value such as -50 gives "(§0)". The name
            /// is rebuilt each time it is asked for, so changes to the price show up in the menu.
            /// </summary>
            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair pair)
            {
                return DriveText.L("Купить топливо (§", "Buy Fuel (§")
                    + System.Math.Max(0, DriveLifeController.kFuelCanisterPrice) + ")";
            }

            /// <summary>
            /// The check is left to CanBuyFuelCanister, with the autonomous flag passed through
            /// unchanged.
            /// </summary>
            public override bool Test(Sim actor, Sim target, bool autonomous, ref GreyedOutTooltipCallback callback)
            {
                return DriveLifeController.CanBuyFuelCanister(actor, target, autonomous);
            }
        }
    }

    /// <summary>
    /// Refuels a CarOwnable from the fuel canisters the actor carries. Both the check and the
    /// transfer are left to DriveLifeController.
    /// </summary>
    public sealed class DriveLifeTopUpFuelFromCanister : Interaction<Sim, CarOwnable>
    {
        public static readonly InteractionDefinition Singleton = new Definition();

        /// <summary>
        /// Returns the result of TopUpFromFuelCanisters. This class makes no inventory or routing
        /// checks itself.
        /// </summary>
        public override bool Run()
        {
            return DriveLifeController.TopUpFromFuelCanisters(this.Actor, this.Target);
        }

        [DoesntRequireTuning]
        private sealed class Definition : InteractionDefinition<Sim, CarOwnable, DriveLifeTopUpFuelFromCanister>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get
                {
                    return InteractionVisualTypes.RadialUse;
                }
            }

            public override string GetInteractionName(Sim actor, CarOwnable target, InteractionObjectPair pair)
            {
                return DriveText.L("Долить топливо", "Top Up Fuel");
            }

            /// <summary>
            /// Whether the item appears, including under autonomy, depends only on
            /// CanTopUpFromFuelCanister.
            /// </summary>
            public override bool Test(Sim actor, CarOwnable target, bool autonomous, ref GreyedOutTooltipCallback callback)
            {
                return DriveLifeController.CanTopUpFromFuelCanister(actor, target, autonomous);
            }
        }
    }

    /// <summary>
    /// Base class for paying a founder Sim for an auto-center service. Each subclass picks the
    /// service only through its Role value.
    /// </summary>
    public abstract class DriveLifePayServiceAtFounder : Interaction<Sim, Sim>
    {
        /// <summary>
        /// Role numbers 1 to 5 are used by the subclasses below. Each value is handed unchanged to
        /// the controller's payment methods.
        /// </summary>
        protected abstract int Role
        {
            get;
        }

        /// <summary>
        /// Run returns false if the target is not a founder; otherwise it returns the result of the
        /// payment for Actor and Role.
        /// </summary>
        public override bool Run()
        {
            // Checks the founder status again at run time, because Test may have passed earlier.
            // The payment call itself takes only the actor and role, not the target.
            if (!DriveLifeController.IsAutoCenterFounder(this.Target))
            {
                return false;
            }
            return DriveLifeController.RunAutoCenterServicePayment(this.Actor, this.Role);
        }

        /// <summary>
        /// Static because Definitions have no interaction instance whose Role they could read, so
        /// each passes its role as an argument. An autonomous request always returns false before
        /// the controller is asked.
        /// </summary>
        protected static bool Can(Sim actor, Sim target, bool autonomous, int role)
        {
            return !autonomous && DriveLifeController.IsAutoCenterFounder(target)
                && DriveLifeController.CanPayAutoCenterService(actor, role);
        }
    }

    /// <summary>
    /// Founder payment with role 1; Test passes the matching literal 1.
    /// </summary>
    public sealed class DriveLifePayFuelAtFounder : DriveLifePayServiceAtFounder
    {
        protected override int Role
        {
            get
            {
                return 1;
            }
        }
        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuning]
        private sealed class Definition : InteractionDefinition<Sim, Sim, DriveLifePayFuelAtFounder>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get
                {
                    return InteractionVisualTypes.RadialUse;
                }
            }

            public override string[] GetPath(bool isFemale)
            {
                return new string[]
                {
                    DriveText.L("Автомастерская...", "Auto Center...")
                };
            }

            /// <summary>
            /// Unlike the fuel canister item, this name shows no price.
            /// </summary>
            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair pair)
            {
                return DriveText.L("Оплатить заправку", "Pay for Refueling");
            }

            public override bool Test(Sim actor, Sim target, bool autonomous, ref GreyedOutTooltipCallback callback)
            {
                return DriveLifePayServiceAtFounder.Can(actor, target, autonomous, 1);
            }
        }
    }

    /// <summary>
    /// Founder payment with role 2, the same role as the equipment-based wash interaction above.
    /// </summary>
    public sealed class DriveLifePayWashAtFounder : DriveLifePayServiceAtFounder
    {
        protected override int Role
        {
            get
            {
                return 2;
            }
        }
        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuning]
        private sealed class Definition : InteractionDefinition<Sim, Sim, DriveLifePayWashAtFounder>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get
                {
                    return InteractionVisualTypes.RadialUse;
                }
            }

            public override string[] GetPath(bool isFemale)
            {
                return new string[]
                {
                    DriveText.L("Автомастерская...", "Auto Center...")
                };
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair pair)
            {
                return DriveText.L("Оплатить мойку", "Pay for Car Wash");
            }

            public override bool Test(Sim actor, Sim target, bool autonomous, ref GreyedOutTooltipCallback callback)
            {
                return DriveLifePayServiceAtFounder.Can(actor, target, autonomous, 2);
            }
        }
    }

    /// <summary>
    /// Founder payment with role 3; Test passes the matching literal 3.
    /// </summary>
    public sealed class DriveLifePayRepairAtFounder : DriveLifePayServiceAtFounder
    {
        protected override int Role
        {
            get
            {
                return 3;
            }
        }
        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuning]
        private sealed class Definition : InteractionDefinition<Sim, Sim, DriveLifePayRepairAtFounder>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get
                {
                    return InteractionVisualTypes.RadialUse;
                }
            }

            public override string[] GetPath(bool isFemale)
            {
                return new string[]
                {
                    DriveText.L("Автомастерская...", "Auto Center...")
                };
            }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair pair)
            {
                return DriveText.L("Оплатить ремонт", "Pay for Repairs");
            }

            public override bool Test(Sim actor, Sim target, bool autonomous, ref GreyedOutTooltipCallback callback)
            {
                return DriveLifePayServiceAtFounder.Can(actor, target, autonomous, 3);
            }
        }
    }

    /// <summary>
    /// Founder payment with role 4; Test passes the matching literal 4.
    /// </summary>
    public sealed class DriveLifePayPaintAtFounder : DriveLifePayServiceAtFounder
    {
        protected override int Role
        {
            get
            {
                return 4;
            }
        }
        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuning]
        private sealed class Definition : InteractionDefinition<Sim, Sim, DriveLifePayPaintAtFounder>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get
                {
                    return InteractionVisualTypes.RadialUse;
                }
            }

            public override string[] GetPath(bool isFemale)
            {
                return new string[]
                {
                    DriveText.L("Автомастерская...", "Auto Center...")
                };
            }

            /// <summary>
            /// The "§3500" in both texts is fixed wording. It reads no price value, so it does not
            /// follow any change to the amount the controller charges.
            /// </summary>
            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair pair)
            {
                return DriveText.L("Оплатить покраску машины (§3500)", "Pay for Car Painting (§3500)");
            }

            /// <summary>
            /// Uses role 4, which must match the Role override above.
            /// </summary>
            public override bool Test(Sim actor, Sim target, bool autonomous, ref GreyedOutTooltipCallback callback)
            {
                return DriveLifePayServiceAtFounder.Can(actor, target, autonomous, 4);
            }
        }
    }

    /// <summary>
    /// Founder payment with role 5, a separate role from plain painting even though its name shows
    /// the same fixed amount.
    /// </summary>
    public sealed class DriveLifePayPaintAfterRepairAtFounder : DriveLifePayServiceAtFounder
    {
        protected override int Role
        {
            get
            {
                return 5;
            }
        }
        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuning]
        private sealed class Definition : InteractionDefinition<Sim, Sim, DriveLifePayPaintAfterRepairAtFounder>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get
                {
                    return InteractionVisualTypes.RadialUse;
                }
            }

            public override string[] GetPath(bool isFemale)
            {
                return new string[]
                {
                    DriveText.L("Автомастерская...", "Auto Center...")
                };
            }

            /// <summary>
            /// Like the plain painting item, "§3500" is part of the fixed text and is not computed.
            /// </summary>
            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair pair)
            {
                return DriveText.L("Оплатить покраску после ремонта (§3500)", "Pay for Painting After Repairs (§3500)");
            }

            /// <summary>
            /// Uses role 5, which must match the Role override above. This class is the last in the
            /// file that gets a Singleton and a Definition.
            /// </summary>
            public override bool Test(Sim actor, Sim target, bool autonomous, ref GreyedOutTooltipCallback callback)
            {
                return DriveLifePayServiceAtFounder.Can(actor, target, autonomous, 5);
            }
        }
    }
}
