/*
 * Defines the auto-center interactions for sims and cars. Five service interactions (visit, fuel,
 * wash, repair, paint) are targeted at a CarOwnable and differ only in the name, the parking role
 * number and the definition they hand to DriveLifeAutoCenterBase. Their menu path and availability
 * test come from that base's static helpers. A worker interaction keeps an auto-center master
 * animating beside a car while DriveLifeController reports the car's personal paint job as active.
 * A buyer interaction walks a sim to a car on the same lot and tells the controller whether the
 * sim arrived or why it failed. Every definition shows DriveLifeMenuIcon.Key with the trait visual
 * type, and each menu name is given to DriveText.L as a Russian and English pair.
 */
using System;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.SimIFace;

namespace VelvaLia.DriveLife
{
    /// <summary>
    /// Visit service: it supplies only a name and parking role 0, and all run behaviour comes from
    /// DriveLifeAutoCenterBase.
    /// </summary>
    public class DriveLifeAutoCenterVisit : DriveLifeAutoCenterBase
    {
        /// <summary>
        /// Shared definition instance, built once when the static fields of this class are first
        /// initialized; the other classes here follow the same pattern.
        /// </summary>
        public static readonly InteractionDefinition Singleton =
            new Definition();

        protected override string ServiceName
        {
            get { return DriveText.L("Автомастерская", "Auto Center"); }
        }

        /// <summary>
        /// The base reads this value. Visit uses 0, fuel 1, wash 2, and repair and paint both use
        /// 3.
        /// </summary>
        protected override int ServiceParkingRole
        {
            get { return 0; }
        }

        /// <summary>
        /// The five service definitions match except for the menu name and the interaction type
        /// they construct; icon, visual type, path and test come from the same sources in each.
        /// </summary>
        [DoesntRequireTuning]
        private sealed class Definition :
            InteractionDefinition<Sim, CarOwnable, DriveLifeAutoCenterVisit>,
            IHasTraitIcon,
            IHasMenuPathIcon,
            IOverridesVisualType
        {
            /// <summary>
            /// Both icon members return the same key, so the menu entry and its path folder show
            /// the same icon.
            /// </summary>
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor,
                GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor,
                GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            /// <summary>
            /// Marks the entry with the trait visual type, which goes with the custom icons above.
            /// </summary>
            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get { return InteractionVisualTypes.Trait; }
            }

            /// <summary>
            /// Every service returns the path from the same base helper, so all five sit under one
            /// menu path; isFemale is not used.
            /// </summary>
            public override string[] GetPath(bool isFemale)
            {
                return DriveLifeAutoCenterBase.ServicePath();
            }

            public override string GetInteractionName(Sim actor,
                CarOwnable target, InteractionObjectPair pair)
            {
                return DriveText.L(
                    "Поехать в автомастерскую",
                    "Drive to Auto Center");
            }

            /// <summary>
            /// Availability is left wholly to ServiceTest with the autonomy flag. The greyed-out
            /// tooltip callback is never assigned, so a failed test carries no tooltip from here.
            /// </summary>
            public override bool Test(Sim actor, CarOwnable target,
                bool autonomous,
                ref GreyedOutTooltipCallback callback)
            {
                return DriveLifeAutoCenterBase.ServiceTest(actor,
                    target, autonomous);
            }
        }
    }

    /// <summary>
    /// Fuel service: parking role 1, and otherwise the same base behaviour as the visit service.
    /// </summary>
    public class DriveLifeAutoCenterFuel : DriveLifeAutoCenterBase
    {
        public static readonly InteractionDefinition Singleton =
            new Definition();

        protected override string ServiceName
        {
            get { return DriveText.L("Заправка", "Refueling"); }
        }

        protected override int ServiceParkingRole
        {
            get { return 1; }
        }

        [DoesntRequireTuningAttribute]
        private sealed class Definition :
            InteractionDefinition<Sim, CarOwnable, DriveLifeAutoCenterFuel>,
            IHasTraitIcon,
            IHasMenuPathIcon,
            IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor,
                GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor,
                GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get { return InteractionVisualTypes.Trait; }
            }

            public override string[] GetPath(bool isFemale)
            {
                return DriveLifeAutoCenterBase.ServicePath();
            }

            public override string GetInteractionName(Sim actor,
                CarOwnable target,
                InteractionObjectPair interaction)
            {
                return DriveText.L(
                    "Заправить машину", "Refuel Car");
            }

            /// <summary>
            /// Identical delegation to ServiceTest as in the other services; only the parameter
            /// names differ.
            /// </summary>
            public override bool Test(Sim actor,
                CarOwnable target, bool isAutonomous,
                ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                return DriveLifeAutoCenterBase.ServiceTest(actor, target,
                    isAutonomous);
            }
        }
    }

    /// <summary>
    /// Wash service: parking role 2.
    /// </summary>
    public class DriveLifeAutoCenterWash : DriveLifeAutoCenterBase
    {
        public static readonly InteractionDefinition Singleton =
            new Definition();

        protected override string ServiceName
        {
            get { return DriveText.L(
                "Автомойка", "Car wash"); }
        }

        protected override int ServiceParkingRole
        {
            get { return 2; }
        }

        [DoesntRequireTuningAttribute]
        private sealed class Definition : InteractionDefinition
            <Sim, CarOwnable, DriveLifeAutoCenterWash>,
            IHasTraitIcon,
            IHasMenuPathIcon,
            IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor,
                GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor,
                GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get { return InteractionVisualTypes.Trait; }
            }

            public override string[] GetPath(bool isFemale)
            {
                return DriveLifeAutoCenterBase.ServicePath();
            }

            public override string GetInteractionName(Sim actor,
                CarOwnable target,
                InteractionObjectPair interaction)
            {
                return DriveText.L(
                    "Помыть машину",
                    "Wash Car");
            }

            public override bool Test(Sim actor,
                CarOwnable target, bool isAutonomous,
                ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                return DriveLifeAutoCenterBase.ServiceTest(actor, target,
                    isAutonomous);
            }
        }
    }

    /// <summary>
    /// Repair service: parking role 3.
    /// </summary>
    public class DriveLifeAutoCenterRepair : DriveLifeAutoCenterBase
    {
        public static readonly InteractionDefinition Singleton =
            new Definition();

        protected override string ServiceName
        {
            get { return DriveText.L(
                "Ремонт", "Repairs"); }
        }

        protected override int ServiceParkingRole
        {
            get { return 3; }
        }

        [DoesntRequireTuningAttribute]
        private sealed class Definition : InteractionDefinition
            <Sim, CarOwnable, DriveLifeAutoCenterRepair>,
            IHasTraitIcon,
            IHasMenuPathIcon,
            IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor,
                GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor,
                GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get { return InteractionVisualTypes.Trait; }
            }

            public override string[] GetPath(bool isFemale)
            {
                return DriveLifeAutoCenterBase.ServicePath();
            }

            public override string GetInteractionName(Sim actor,
                CarOwnable target,
                InteractionObjectPair interaction)
            {
                return DriveText.L(
                    "Отремонтировать машину",
                    "Repair Car");
            }

            public override bool Test(Sim actor,
                CarOwnable target, bool isAutonomous,
                ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                return DriveLifeAutoCenterBase.ServiceTest(actor, target,
                    isAutonomous);
            }
        }
    }

    /// <summary>
    /// Paint service: it returns parking role 3, the same value as repair, so the base cannot tell
    /// the two apart by role.
    /// </summary>
    public class DriveLifeAutoCenterPaint : DriveLifeAutoCenterBase
    {
        public static readonly InteractionDefinition Singleton =
            new Definition();

        protected override string ServiceName
        {
            get { return DriveText.L(
                "Покраска", "Painting"); }
        }

        protected override int ServiceParkingRole
        {
            get { return 3; }
        }

        [DoesntRequireTuningAttribute]
        private sealed class Definition : InteractionDefinition
            <Sim, CarOwnable, DriveLifeAutoCenterPaint>,
            IHasTraitIcon,
            IHasMenuPathIcon,
            IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor,
                GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor,
                GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get { return InteractionVisualTypes.Trait; }
            }

            public override string[] GetPath(bool isFemale)
            {
                return DriveLifeAutoCenterBase.ServicePath();
            }

            public override string GetInteractionName(Sim actor,
                CarOwnable target,
                InteractionObjectPair pair)
            {
                return DriveText.L(
                    "Покрасить машину",
                    "Paint Car");
            }

            public override bool Test(Sim actor,
                CarOwnable target, bool autonomous,
                ref GreyedOutTooltipCallback callback)
            {
                return DriveLifeAutoCenterBase.ServiceTest(actor, target,
                    autonomous);
            }
        }
    }

    /// <summary>
    /// Lets an auto-center master stand at a customer's car and animate painting for as long as the
    /// controller keeps the car's personal paint job active.
    /// </summary>
    public sealed class DriveLifePersonalPaintWorker :
        Interaction<Sim, CarOwnable>
    {
        public static readonly InteractionDefinition Singleton =
            new Definition();

        public override bool Run()
        {
            // Both conditions are checked again at run time, because they may have changed between
            // the menu test and the moment the queued interaction actually starts.
            if (!DriveLifeController.IsAutoCenterMaster(Actor)
                || !DriveLifeController.IsAutoCenterPersonalPaintActive(
                    Target))
            {
                return false;
            }

            // Both variables are declared outside the try so the finally block knows which
            // animation path was taken and can undo that one.
            StateMachineClient stateMachine = null;
            bool activeAnimation = false;

            try
            {
                DriveLifeController.LogAutoCenterPersonalPaint("WORKER_BEGIN car="
                    + Target.ObjectId);

                // Routing tries five radial bands, from nearest to farthest. The &&
                // short-circuits, so a wider band is tried only when every nearer one failed. If
                // the 0.65–1.05 band is blocked, 0.95–1.25 is tried next, and so on. When all five
                // fail, the method returns false before any paint work is registered.
                if (!Actor.RouteToObjectRadialRange(Target, 0.65f, 1.05f)
                    && !Actor.RouteToObjectRadialRange(Target, 0.95f, 1.25f)
                    && !Actor.RouteToObjectRadialRange(Target, 1.15f, 1.55f)
                    && !Actor.RouteToObjectRadialRange(Target, 1.55f, 2.05f)
                    && !Actor.RouteToObjectRadialRange(Target, 1.7f, 3.2f))
                {
                    DriveLifeController.LogAutoCenterPersonalPaint("WORKER_ROUTE_FAILED car=" + Target.ObjectId);
                return false;
                }

                DriveLifeController.LogAutoCenterPersonalPaint(
                    "WORKER_ROUTE_OK car=" + Target.ObjectId);

                // The controller is told work has begun only after the sim has reached the car; if
                // it refuses, the method ends before any animation starts.
                if (!DriveLifeController
                    .BeginAutoCenterPersonalPaintWork(Target))
                {
                    return false;
                }

                // Sets up the "fixercar_store" state machine with the sim as actor "x": EnterSim
                // first, then a request for WorkOnBody.
                try
                {
                    stateMachine = StateMachineClient.Acquire(Actor,
                        "fixercar_store");

                    if (stateMachine != null)
                    {
                        stateMachine.SetActor("x", Actor);
                        stateMachine.EnterState("x", "EnterSim");
                        stateMachine.RequestState(false, "x", "WorkOnBody");
                    }
                }
                catch (ResetException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    DriveLifeController.LogAutoCenterPersonalPaint(
                        "JAZZ_ERROR " + exception);

                    if (stateMachine != null)
                    {
                        try { stateMachine.Dispose(); } catch { }
                    }

                    stateMachine = null;
                }

                // Fallback when Acquire returned null or setup threw: it plays the start clip and
                // sets activeAnimation, so the loop replays the loop clip and finally plays the
                // stop clip.
                if (stateMachine == null)
                {
                    activeAnimation = true;
                    Actor.PlaySoloAnimation("a2o_fixerUpCar_sprayCar_start_x", true);
                }

                // The worker stays on the car for as long as the paint job is active. The loop
                // ends when the job ends, when the interaction is cancelled or when either sim or
                // car is destroyed; those checks are made again on every pass.
                while (!Cancelled
                    && Actor != null
                    && !Actor.HasBeenDestroyed
                    && Target != null
                    && !Target.HasBeenDestroyed
                    && DriveLifeController.IsAutoCenterPersonalPaintActive(Target))
                {
                    // Only the fallback path replays a clip on each pass; on the state-machine
                    // path the sim stays in WorkOnBody with nothing to do per pass.
                    if (activeAnimation)
                    {
                        Actor.PlaySoloAnimation("a2o_fixerUpCar_sprayCar_loop01_x", true);
                    }

                    // Yields to the simulator for 30 ticks between checks, so the wait doesn't
                    // block other simulation work.
                    Simulator.Sleep(30);
                }

                // The loop returns true even when it ended because the interaction was cancelled or
                // the actor or car was destroyed, not only when the paint job finished.
                return true;
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception exception)
            {
                DriveLifeController.LogAutoCenterPersonalPaint("WORKER_ERROR "
                    + exception);
                return false;
            }
            finally
            {
                // Requests ExitSim before Dispose so the sim leaves the animation state. Dispose
                // is still attempted if the exit request fails with anything other than a reset,
                // and those errors are swallowed.
                if (stateMachine != null)
                {
                    try { stateMachine.RequestState(true, "x", "ExitSim"); }
                    catch (ResetException)
                    {
                        throw;
                    }
                    catch { }
                    try { stateMachine.Dispose(); } catch { }
                }

                // The stop clip pairs with the start clip of the fallback path; any error while
                // playing it is ignored so cleanup never throws.
                if (activeAnimation)
                {
                    try { Actor.PlaySoloAnimation("a2o_fixerUpCar_sprayCar_stop_x", true); } catch { }
                }
            }
        }

        [DoesntRequireTuning]
        private sealed class Definition :
            InteractionDefinition
                <Sim, CarOwnable, DriveLifePersonalPaintWorker>,
            IHasTraitIcon,
            IHasMenuPathIcon,
            IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor,
                GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor,
                GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get { return InteractionVisualTypes.Trait; }
            }

            public override string GetInteractionName(Sim actor,
                CarOwnable target, InteractionObjectPair pair)
            {
                return DriveText.L(
                    "Покраска машины клиента",
                    "Paint Customer's Car");
            }

            /// <summary>
            /// Mirrors the first check in Run: only a master is offered this, and only while the
            /// car's personal paint job is active.
            /// </summary>
            public override bool Test(Sim actor, CarOwnable target,
                bool autonomous,
                ref GreyedOutTooltipCallback callback)
            {
                return DriveLifeController.IsAutoCenterMaster(actor)
                    && DriveLifeController.IsAutoCenterPersonalPaintActive(
                        target);
            }
        }
    }

    /// <summary>
    /// Sends a buyer sim to a car or other object so the controller can record that the buyer is
    /// standing at it; the purchase itself is not performed here.
    /// </summary>
    public class DriveLifeAutoCenterBuyerPurchase :
        Interaction<Sim, GameObject>
    {
        public static readonly InteractionDefinition Singleton =
            new Definition();

        public override bool Run()
        {
            try
            {
                // One guard covers a missing actor or target, a destroyed target, a forbidden
                // buyer and a sim on a different lot. All of these are reported under the single
                // reason "buyer_not_on_same_lot", and Actor or Target may be null when the report
                // is made.
                if (Actor == null
                    || Target == null
                    || Target.HasBeenDestroyed
                    || DriveLifeController.IsAutoCenterForbiddenBuyer(Actor)
                    || Actor.LotCurrent != Target.LotCurrent)
                {
                    DriveLifeController.ReportAutoCenterBuyerFailure(Actor,
                        Target, "buyer_not_on_same_lot");
                    return false;
                }

                // Unlike the paint worker, the buyer tries only a single 1.5–3.0 band, and a route
                // failure is reported at once.
                if (!Actor.RouteToObjectRadialRange(Target, 1.5f, 3.0f))
                {
                    DriveLifeController.ReportAutoCenterBuyerFailure(Actor,
                        Target, "buyer_route_failed");
                    return false;
                }

                // Arrival is handed to the controller, which decides what follows; the interaction
                // then finishes successfully.
                DriveLifeController.MarkAutoCenterBuyerAtCar(Actor, Target);
                return true;
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception)
            {
                DriveLifeController.ReportAutoCenterBuyerFailure(Actor,
                    Target, "purchase_interaction_exception");
                return false;
            }
        }

        [DoesntRequireTuning]
        private sealed class Definition :
            InteractionDefinition
                <Sim, GameObject, DriveLifeAutoCenterBuyerPurchase>,
            IHasTraitIcon,
            IHasMenuPathIcon,
            IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor,
                GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor,
                GameObject target)
            {
                return DriveLifeMenuIcon.Key;
            }

            InteractionVisualTypes IOverridesVisualType.GetVisualType
            {
                get { return InteractionVisualTypes.Trait; }
            }

            public override string GetInteractionName(Sim actor,
                GameObject target, InteractionObjectPair interaction)
            {
                return DriveText.L(
                    "Осмотреть и купить восстановленный автомобиль",
                    "Inspect and Buy Restored Car");
            }

            /// <summary>
            /// The menu test checks only for nulls. Lot, destruction and forbidden-buyer rules are
            /// checked in Run, so the entry can appear and then fail when it runs.
            /// </summary>
            public override bool Test(Sim actor, GameObject target,
                bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                return actor != null && target != null;
            }
        }
    }

}
