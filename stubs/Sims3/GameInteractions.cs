// Stand-in for The Sims 3 script API: plain code written from the mod's callers, not the game's.
// The game's own interactions that the mod pushes or finds by name. Each Run is the plain data
// version: the sim is moved straight to where it goes and uses what it uses.
using System;
using System.Collections.Generic;
using Sims3.SimIFace;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects.Electronics;

namespace Sims3.Gameplay.Core
{
    /// <summary>The sim goes to its home lot (target), in its vehicle when it has one.</summary>
    public partial class GoHome : InteractionInstance
    {
        public static readonly InteractionDefinition Singleton = new Definition();
        public IOwnableVehicle Vehicle;

        private sealed class Definition : InteractionDefinition<Sim, Lot, GoHome> { }

        public override bool Run()
        {
            Sim actor = InstanceActor as Sim;
            Lot home = Target as Lot;
            if (actor == null || home == null) return false;
            return Travel(actor, home, Vehicle as Sims3.Gameplay.Objects.Vehicles.Vehicle);
        }

        /// <summary>
        /// A trip to the lot: driven in the given car, or the one the sim has reserved or last used when it stands
        /// near, else walked. At the end the driver gets out and the car stays where it stopped.
        /// </summary>
        internal static bool Travel(Sim actor, Lot lot, Sims3.Gameplay.Objects.Vehicles.Vehicle vehicle)
        {
            if (vehicle == null) vehicle = actor.GetReservedVehicle() ?? actor.GetPreferredVehicle();
            if (vehicle != null && (vehicle.HasBeenDestroyed || vehicle.InInventory || Sims3.SimIFace.Vector3.Distance(vehicle.Position, actor.Position) > 30f)) vehicle = null;
            actor.SetReservedVehicle(vehicle);
            Sims3.SimIFace.Route route = actor.CreateRoute();
            Sims3.SimIFace.RouteDestinations.LotDestination destination = new Sims3.SimIFace.RouteDestinations.LotDestination();
            destination.mLotId = lot.LotId;
            route.AddDestination(destination);
            bool arrived = actor.DoRoute(route);
            Sims3.Gameplay.Objects.Vehicles.Car car = actor.Parent as Sims3.Gameplay.Objects.Vehicles.Car;
            if (car != null && ReferenceEquals(car.Driver, actor)) car.GetOut(actor, false);
            // A drive ends on the road at the lot's curb; the sim walks the rest of the way onto the lot.
            if (arrived && !lot.Contains(actor.Position))
            {
                Sims3.SimIFace.Route walk = actor.CreateRoute();
                walk.mAllowVehicle = false;
                walk.AddDestination(destination);
                arrived = actor.DoRoute(walk);
            }
            actor.SetReservedVehicle(null);
            return arrived;
        }
    }

    /// <summary>The sim goes to a community lot (target).</summary>
    public partial class VisitCommunityLot : InteractionInstance
    {
        public static readonly InteractionDefinition Singleton = new Definition();

        private sealed class Definition : InteractionDefinition<Sim, Lot, VisitCommunityLot> { }

        public void SetTakingSimToWork() { }

        public override bool Run()
        {
            Sim actor = InstanceActor as Sim;
            Lot lot = Target as Lot;
            if (actor == null || lot == null) return false;
            return GoHome.Travel(actor, lot, null);
        }
    }
}

namespace Sims3.Gameplay.Objects.Electronics
{
    public partial class Computer
    {
        /// <summary>The sim sits at the computer and browses the web.</summary>
        public class BrowseWeb : Interaction<Sim, Computer>
        {
            public static readonly InteractionDefinition Singleton = new Definition();

            private sealed class Definition : InteractionDefinition<Sim, Computer, BrowseWeb> { }

            public override bool Run() { return Target != null && Target.UseComputerFor(this); }
        }

        /// <summary>The sim sits at the computer and uses it.</summary>
        public class UseComputer : Interaction<Sim, Computer>
        {
            public static readonly InteractionDefinition Singleton = new Definition();

            private sealed class Definition : InteractionDefinition<Sim, Computer, UseComputer> { }

            public override bool Run() { return Target != null && Target.UseComputerFor(this); }
        }

        /// <summary>
        /// Moves the sim to the computer and takes it for the interaction; the sim keeps at the activity
        /// until it is cancelled or something user-directed is queued after it, then leaves.
        /// </summary>
        private bool UseComputerFor(Interaction<Sim, Computer> interaction)
        {
            Sim actor = interaction.Actor;
            if (actor == null || HasBeenDestroyed) return false;
            actor.SetPosition(Position);
            interaction.StandardEntry();
            interaction.BeginCommodityUpdates();
            bool succeeded = interaction.DoLoop(ExitReason.Canceled | ExitReason.UserDirectedNext, null, interaction.mCurrentStateMachine);
            interaction.EndCommodityUpdates(succeeded);
            interaction.StandardExit();
            return succeeded;
        }
    }
}

namespace Sims3.Store.Objects
{
    /// <summary>
    /// The Store's broken car: engine and body work raise mPercentComplete to 1, and the finished
    /// car is then swapped for a FixerCarFixed. The mod finds all of this by name.
    /// </summary>
    public partial class FixerCar : GameObject
    {
        /// <summary>Progress one pass of a work loop (a game second) adds: one sim alone repairs the car in 16384 game seconds
        /// (about four and a half hours); a power of two, so the sum reaches 1 exactly.</summary>
        public const float kProgressPerLoop = 1f / 16384f;
        /// <summary>Loop seconds of one work session (a game hour); then the sim stops until it takes the car up again.</summary>
        public const float kSessionSeconds = 60f * 60f;
        public float mPercentComplete;
        public bool mIsCarAnimationPlaying;

        public FixerCar()
        {
            AddInteraction(WorkOnEngine.Singleton);
            AddInteraction(WorkOnBody.Singleton);
            AddInteraction(RevEngine.Singleton);
        }

        public bool IsComplete { get { return mPercentComplete >= 1f; } }

        public ICollection<Stage> CreateStages(InteractionInstance interaction) { return new List<Stage> { new Stage() }; }

        public void ReplaceBadCarWithFixedCarIfComplete(InteractionInstance interaction)
        {
            if (!IsComplete || HasBeenDestroyed) return;
            FixerCarFixed fixedCar = new FixerCarFixed();
            fixedCar.CatalogName = CatalogName;
            fixedCar.Level = Level;
            fixedCar.SetPosition(Position);
            fixedCar.SetForward(ForwardVector);
            Destroy();
        }

        /// <summary>Engine or body work: the sim works on the car until it is complete or the work is cancelled.</summary>
        public abstract class WorkOnCar : Interaction<Sim, FixerCar>
        {
            public void WorkOnCarLoop(StateMachineClient smc, InteractionInstance.LoopData loopData)
            {
                Target.mPercentComplete = Math.Min(1f, Target.mPercentComplete + kProgressPerLoop);
                if (Target.IsComplete || loopData.mLifeTime + InteractionInstance.kLoopStepSeconds >= kSessionSeconds) Actor.AddExitReason(ExitReason.CustomObjectInteractionCompleted);
            }

            public override bool Run()
            {
                if (Actor == null || Target == null || Target.HasBeenDestroyed) return false;
                Actor.SetPosition(Target.Position);
                StandardEntry();
                BeginCommodityUpdates();
                EnterStateMachine("fixercar_store", "EnterSim", "x");
                Target.mIsCarAnimationPlaying = true;
                bool succeeded = DoLoop(ExitReason.Canceled | ExitReason.CustomObjectInteractionCompleted, WorkOnCarLoop, mCurrentStateMachine);
                Target.mIsCarAnimationPlaying = false;
                EndCommodityUpdates(succeeded);
                StandardExit();
                Target.ReplaceBadCarWithFixedCarIfComplete(this);
                return succeeded;
            }
        }

        public class WorkOnEngine : WorkOnCar
        {
            public static readonly InteractionDefinition Singleton = new Definition();

            private sealed class Definition : InteractionDefinition<Sim, FixerCar, WorkOnEngine>
            {
                public override bool Test(Sim actor, FixerCar target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback) { return !target.IsComplete; }
            }
        }

        public class WorkOnBody : WorkOnCar
        {
            public static readonly InteractionDefinition Singleton = new Definition();

            private sealed class Definition : InteractionDefinition<Sim, FixerCar, WorkOnBody>
            {
                public override bool Test(Sim actor, FixerCar target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback) { return !target.IsComplete; }
            }
        }

        /// <summary>The sim revs the engine of the unfinished car.</summary>
        public class RevEngine : Interaction<Sim, FixerCar>
        {
            public static readonly InteractionDefinition Singleton = new Definition();

            private sealed class Definition : InteractionDefinition<Sim, FixerCar, RevEngine>
            {
                public override bool Test(Sim actor, FixerCar target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback) { return !target.IsComplete; }
            }

            public override bool Run()
            {
                if (Actor == null || Target == null || Target.HasBeenDestroyed) return false;
                StandardEntry();
                StandardExit();
                return true;
            }
        }
    }

    /// <summary>The repaired car; it can be waxed.</summary>
    public partial class FixerCarFixed : GameObject
    {
        public bool mWaxed;

        public FixerCarFixed() { AddInteraction(WaxCar.Singleton); }

        public class WaxCar : Interaction<Sim, FixerCarFixed>
        {
            public static readonly InteractionDefinition Singleton = new Definition();

            private sealed class Definition : InteractionDefinition<Sim, FixerCarFixed, WaxCar>
            {
                public override bool Test(Sim actor, FixerCarFixed target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback) { return !target.mWaxed; }
            }

            public override bool Run()
            {
                if (Actor == null || Target == null || Target.HasBeenDestroyed) return false;
                Actor.SetPosition(Target.Position);
                StandardEntry();
                Target.mWaxed = true;
                StandardExit();
                return true;
            }
        }
    }
}
