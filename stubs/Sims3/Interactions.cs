// Stand-in for The Sims 3 script API: plain code written from the mod's callers, not the game's.
// Interactions: definitions (the pie menu), object/definition pairs, running instances, the sim's queue.
using System;
using System.Collections.Generic;
using Sims3.SimIFace;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Interactions;

namespace Sims3.Gameplay.Interactions
{
    public delegate string GreyedOutTooltipCallback();
    public enum InteractionVisualTypes { RadialUse, Trait, Programmed, AutonomyCritical, Icon, MenuItem, NeitherSubmenuNorString, Special }
    public interface IHasTraitIcon { ResourceKey GetTraitIcon(Sim actor, GameObject target); }
    public interface IHasMenuPathIcon { ResourceKey GetPathIcon(Sim actor, GameObject target); }
    public interface IOverridesVisualType { InteractionVisualTypes GetVisualType { get; } }

    /// <summary>What a pie-menu entry knows about its interaction, and the factory of its instances.</summary>
    public abstract partial class InteractionDefinition
    {
        public abstract InteractionInstance CreateInstance(IGameObject target, IActor actor, InteractionPriority priority, bool isAutonomous, bool cancellableByPlayer);
        public abstract bool Test(InteractionInstanceParameters parameters, ref GreyedOutTooltipCallback greyedOutTooltipCallback);
        public abstract string GetInteractionName(ref InteractionInstanceParameters parameters);
        /// <summary>The submenus above the entry; empty means the top level of the pie menu.</summary>
        public virtual string[] GetPath(bool isFemale) { return new string[0]; }
    }

    public abstract partial class InteractionDefinition<TActor, TTarget, TInteraction> : InteractionDefinition
        where TActor : class, IActor where TTarget : class, IGameObject where TInteraction : InteractionInstance, new()
    {
        /// <summary>Makes the instance and gives it the actor, the target, this definition and the priority.</summary>
        public override InteractionInstance CreateInstance(IGameObject target, IActor actor, InteractionPriority priority, bool isAutonomous, bool cancellableByPlayer)
        {
            InteractionInstanceParameters parameters = new InteractionInstanceParameters(new InteractionObjectPair(this, target), actor, priority, isAutonomous, cancellableByPlayer);
            TInteraction interaction = new TInteraction();
            interaction.Init(ref parameters);
            interaction.ConfigureInteraction();
            return interaction;
        }

        public override bool Test(InteractionInstanceParameters parameters, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
        {
            TActor actor = parameters.Actor as TActor;
            TTarget target = parameters.Target as TTarget;
            if (actor == null || target == null) return false;
            return Test(actor, target, parameters.Autonomous, ref greyedOutTooltipCallback);
        }

        public override string GetInteractionName(ref InteractionInstanceParameters parameters)
        {
            return GetInteractionName(parameters.Actor as TActor, parameters.Target as TTarget, parameters.InteractionObjectPair);
        }

        public virtual string GetInteractionName(TActor actor, TTarget target, InteractionObjectPair iop) { return typeof(TInteraction).Name; }
        public virtual bool Test(TActor actor, TTarget target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback) { return true; }
    }

    public abstract partial class ImmediateInteractionDefinition<TActor, TTarget, TInteraction> : InteractionDefinition<TActor, TTarget, TInteraction>
        where TActor : class, IActor where TTarget : class, IGameObject where TInteraction : InteractionInstance, new()
    {
    }

    public enum InteractionPriorityLevel { Zero, Autonomous, UserDirected, High, RequiredNPCBehavior, PullPush, Critical }

    public partial struct InteractionPriority
    {
        public InteractionPriorityLevel Level;
        public InteractionPriority(InteractionPriorityLevel level) { Level = level; }
        public override string ToString() { return Level.ToString(); }
    }

    /// <summary>Why a sim leaves what it is doing; one bit per reason, so reasons combine.</summary>
    [Flags]
    public enum ExitReason
    {
        None = 0,
        Finished = 0x1,
        UserCanceled = 0x2,
        CanceledByScript = 0x4,
        Canceled = UserCanceled | CanceledByScript,
        /// <summary>A user-directed interaction was queued while the sim was busy; what the sim does idly ends for it.</summary>
        UserDirectedNext = 0x8,
        DestinationMoved = 0x10,
        CustomObjectInteractionCompleted = 0x80,
    }

    /// <summary>Everything an instance is made from: the pair (definition and target), the actor and the flags.</summary>
    public partial struct InteractionInstanceParameters
    {
        public InteractionObjectPair InteractionObjectPair;
        public IActor Actor;
        public InteractionPriority Priority;
        public bool Autonomous;
        public bool CancellableByPlayer;

        public InteractionInstanceParameters(InteractionObjectPair pair, IActor actor, InteractionPriority priority, bool autonomous, bool cancellableByPlayer)
        {
            InteractionObjectPair = pair;
            Actor = actor;
            Priority = priority;
            Autonomous = autonomous;
            CancellableByPlayer = cancellableByPlayer;
        }

        public IGameObject Target { get { return InteractionObjectPair == null ? null : InteractionObjectPair.Target; } }
    }

    public partial class Stage { }

    /// <summary>One pie-menu entry of an object: a definition offered on a target.</summary>
    public partial class InteractionObjectPair
    {
        public readonly InteractionDefinition InteractionDefinition;
        public readonly IGameObject Target;

        public InteractionObjectPair(InteractionDefinition definition, IGameObject target)
        {
            InteractionDefinition = definition;
            Target = target;
        }

        public string GetInteractionName(IActor actor)
        {
            InteractionInstanceParameters parameters = new InteractionInstanceParameters(this, actor, new InteractionPriority(InteractionPriorityLevel.UserDirected), false, true);
            return InteractionDefinition.GetInteractionName(ref parameters);
        }

        public bool Test(IActor actor, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
        {
            InteractionInstanceParameters parameters = new InteractionInstanceParameters(this, actor, new InteractionPriority(InteractionPriorityLevel.UserDirected), isAutonomous, !isAutonomous);
            return InteractionDefinition.Test(parameters, ref greyedOutTooltipCallback);
        }
    }

    /// <summary>
    /// One thing a sim does. The plain engine parts (state machine, animation, stages) do nothing.
    /// </summary>
    public abstract partial class InteractionInstance
    {
        public partial class LoopData
        {
            /// <summary>Seconds the loop has run.</summary>
            public float mLifeTime;
        }
        public delegate void InsideLoopFunction(StateMachineClient smc, LoopData loopData);

        /// <summary>Loop time one pass of DoLoop stands for.</summary>
        public const float kLoopStepSeconds = 1f;
        private const ExitReason kCancelReasons = ExitReason.Canceled;

        private InteractionObjectPair mInteractionObjectPair;
        private IActor mInstanceActor;
        private InteractionPriority mPriority;
        public bool Autonomous;
        public bool CancellableByPlayer;
        public bool MustRun;
        public bool Hidden;
        public bool Cancelled { get; internal set; }

        public StateMachineClient mCurrentStateMachine;
        public bool mCommodityUpdatesBegun;

        public bool StandardEntryCalled { get; private set; }
        public bool StandardExitCalled { get; private set; }

        public InteractionObjectPair InteractionObjectPair { get { return mInteractionObjectPair; } }
        public InteractionDefinition InteractionDefinition { get { return mInteractionObjectPair == null ? null : mInteractionObjectPair.InteractionDefinition; } }
        public IGameObject Target { get { return mInteractionObjectPair == null ? null : mInteractionObjectPair.Target; } }
        public IActor InstanceActor { get { return mInstanceActor; } }

        public abstract bool Run();

        public virtual void Init(ref InteractionInstanceParameters parameters)
        {
            mInteractionObjectPair = parameters.InteractionObjectPair;
            mInstanceActor = parameters.Actor;
            mPriority = parameters.Priority;
            Autonomous = parameters.Autonomous;
            CancellableByPlayer = parameters.CancellableByPlayer;
        }

        public virtual void ConfigureInteraction() { }

        /// <summary>Ends what the interaction left open: commodity updates and the standard entry.</summary>
        public virtual void Cleanup()
        {
            if (mCommodityUpdatesBegun) EndCommodityUpdates(false);
            if (StandardEntryCalled && !StandardExitCalled) StandardExit();
            mCurrentStateMachine = null;
        }

        public InteractionPriority GetPriority() { return mPriority; }

        public InteractionInstanceParameters GetInteractionParameters()
        {
            return new InteractionInstanceParameters(mInteractionObjectPair, mInstanceActor, mPriority, Autonomous, CancellableByPlayer);
        }

        /// <summary>Asks the definition again whether this actor may still do this to the target.</summary>
        public bool Test()
        {
            if (InteractionDefinition == null) return false;
            GreyedOutTooltipCallback greyedOutTooltipCallback = null;
            return InteractionDefinition.Test(GetInteractionParameters(), ref greyedOutTooltipCallback);
        }

        /// <summary>The actor starts using the target.</summary>
        public void StandardEntry()
        {
            StandardEntryCalled = true;
            StandardExitCalled = false;
            GameObject target = Target as GameObject;
            Sim actor = mInstanceActor as Sim;
            if (target != null && actor != null && !target.ActorsUsingMe.Contains(actor)) target.ActorsUsingMe.Add(actor);
        }

        /// <summary>The actor stops using the target.</summary>
        public void StandardExit()
        {
            StandardExitCalled = true;
            GameObject target = Target as GameObject;
            Sim actor = mInstanceActor as Sim;
            if (target != null && actor != null) target.ActorsUsingMe.Remove(actor);
        }

        public void BeginCommodityUpdates() { mCommodityUpdatesBegun = true; }
        public void EndCommodityUpdates(bool succeeded) { mCommodityUpdatesBegun = false; }

        public void SetStages(ICollection<Stage> stages) { }
        public void StartStages() { }

        public void EnterStateMachine(string stateMachineName, string entryState, string actorName)
        {
            mCurrentStateMachine = new StateMachineClient();
        }
        public void SetActor(string name, IGameObject actor) { }
        public void SetParameter(string name, bool value) { }
        public void AnimateSim(string state) { }

        /// <summary>One update of a running interaction.</summary>
        public void UpdateLoop() { }

        /// <summary>
        /// Calls the loop function until the actor gets one of the given exit reasons or the
        /// interaction is cancelled. Fails when it ended by cancel or by Finished (time out). The
        /// reasons that ended it are used up, except cancels, which stay for the caller to see.
        /// </summary>
        public bool DoLoop(ExitReason exitReasons, InsideLoopFunction func, StateMachineClient smc)
        {
            Sim actor = mInstanceActor as Sim;
            if (actor == null) return false;
            LoopData loopData = new LoopData();
            while (!Cancelled && !actor.HasExitReason(exitReasons))
            {
                if (func != null) func(smc, loopData);
                Simulator.Sleep((uint)kLoopStepSeconds);
                loopData.mLifeTime += kLoopStepSeconds;
            }
            ExitReason stoppedBy = actor.ExitReasons & exitReasons;
            bool succeeded = !Cancelled && (stoppedBy & (ExitReason.Finished | kCancelReasons)) == 0;
            actor.ClearExitReasons(stoppedBy & ~kCancelReasons);
            return succeeded;
        }
    }

    public abstract partial class Interaction<TActor, TTarget> : InteractionInstance where TActor : class, IActor where TTarget : class, IGameObject
    {
        public TActor Actor { get { return InstanceActor as TActor; } }
        public new TTarget Target { get { return base.Target as TTarget; } }
    }
    public abstract partial class ImmediateInteraction<TActor, TTarget> : Interaction<TActor, TTarget> where TActor : class, IActor where TTarget : class, IGameObject
    {
    }

    /// <summary>
    /// A sim's interactions in order. The running one stays at the head of the list until its Run
    /// returns. Every change fires QueueChanged.
    /// </summary>
    public partial class InteractionQueue
    {
        public delegate void QueueChangedCallback();
        public QueueChangedCallback QueueChanged;

        private readonly Sim mSim;
        private readonly List<InteractionInstance> mInteractionList = new List<InteractionInstance>();
        private readonly List<InteractionInstance> mRunningInteractions = new List<InteractionInstance>();
        private InteractionInstance mTransitionInteraction;

        public InteractionQueue(Sim sim) { mSim = sim; }

        public List<InteractionInstance> InteractionList { get { return mInteractionList; } }
        public InteractionInstance RunningInteraction { get { return mRunningInteractions.Count == 0 ? null : mRunningInteractions[mRunningInteractions.Count - 1]; } }
        /// <summary>The interaction being handed from the queue to running.</summary>
        public InteractionInstance TransitionInteraction { get { return mTransitionInteraction; } }

        public bool Add(InteractionInstance interaction)
        {
            if (interaction == null || mInteractionList.Contains(interaction)) return false;
            mInteractionList.Add(interaction);
            TellRunningOfUserDirected(interaction);
            OnQueueChanged();
            return true;
        }

        /// <summary>A newly queued user-directed interaction (not autonomous) gives the busy sim UserDirectedNext, which ends what it does idly.</summary>
        private void TellRunningOfUserDirected(InteractionInstance interaction)
        {
            if (mSim != null && RunningInteraction != null && !interaction.Autonomous && interaction.GetPriority().Level >= InteractionPriorityLevel.UserDirected)
                mSim.AddExitReason(ExitReason.UserDirectedNext);
        }

        /// <summary>Puts the interaction right after the running one (first when nothing runs).</summary>
        public bool AddNext(InteractionInstance interaction)
        {
            if (interaction == null || mInteractionList.Contains(interaction)) return false;
            InteractionInstance running = RunningInteraction;
            int index = running == null ? 0 : mInteractionList.IndexOf(running) + 1;
            mInteractionList.Insert(index, interaction);
            TellRunningOfUserDirected(interaction);
            OnQueueChanged();
            return true;
        }

        /// <summary>
        /// A queued interaction leaves the queue; a running one is marked cancelled and its actor gets
        /// the exit reason, and it leaves when its Run returns.
        /// </summary>
        public bool CancelInteraction(InteractionInstance interaction, bool userCanceled)
        {
            if (interaction == null) return false;
            bool running = mRunningInteractions.Contains(interaction);
            if (!running && !mInteractionList.Contains(interaction)) return false;
            if (userCanceled && !interaction.CancellableByPlayer) return false;
            ExitReason reason = userCanceled ? ExitReason.UserCanceled : ExitReason.CanceledByScript;
            interaction.Cancelled = true;
            if (running) { if (mSim != null) mSim.AddExitReason(reason); }
            else mInteractionList.Remove(interaction);
            OnQueueChanged();
            return true;
        }

        public void CancelAllInteractions()
        {
            foreach (InteractionInstance interaction in new List<InteractionInstance>(mInteractionList)) CancelInteraction(interaction, false);
            foreach (InteractionInstance interaction in new List<InteractionInstance>(mRunningInteractions)) if (!interaction.Cancelled) CancelInteraction(interaction, false);
        }

        public void CancelAutonomousInteractions()
        {
            foreach (InteractionInstance interaction in new List<InteractionInstance>(mInteractionList)) if (interaction.Autonomous) CancelInteraction(interaction, false);
        }

        /// <summary>
        /// Runs the interaction now, synchronously (one not in the queue goes to its head first), then
        /// cleans it up and takes it out of the queue. Returns what its Run returned.
        /// </summary>
        public bool RunInteraction(InteractionInstance interaction)
        {
            if (interaction == null) return false;
            if (!mInteractionList.Contains(interaction)) mInteractionList.Insert(0, interaction);
            mTransitionInteraction = interaction;
            if (mSim != null) mSim.ClearExitReasons(mSim.ExitReasons);
            mTransitionInteraction = null;
            mRunningInteractions.Add(interaction);
            OnQueueChanged();
            bool succeeded = false;
            try
            {
                if (!interaction.Cancelled) succeeded = interaction.Run();
            }
            finally
            {
                interaction.Cleanup();
                mRunningInteractions.Remove(interaction);
                mInteractionList.Remove(interaction);
                if (mSim != null) mSim.ClearExitReasons(mSim.ExitReasons);
                OnQueueChanged();
            }
            return succeeded;
        }

        private void OnQueueChanged()
        {
            ScriptRuntime.Wake(mSim);
            if (QueueChanged != null) QueueChanged();
        }
    }
}

namespace Sims3.Gameplay.Actors
{
    public partial class Sim
    {
        private InteractionQueue mInteractionQueue;
        private ExitReason mExitReasons;

        public InteractionQueue InteractionQueue
        {
            get { if (mInteractionQueue == null) mInteractionQueue = new InteractionQueue(this); return mInteractionQueue; }
        }
        public InteractionInstance CurrentInteraction { get { return InteractionQueue.RunningInteraction; } }

        public ExitReason ExitReasons { get { return mExitReasons; } }
        public void AddExitReason(ExitReason reason) { mExitReasons |= reason; }
        public bool HasExitReason(ExitReason reason) { return (mExitReasons & reason) != 0; }
        public void ClearExitReasons(ExitReason reasons) { mExitReasons &= ~reasons; }

        /// <summary>Cancels the sim's go-home interactions; the running one only when asked.</summary>
        public static void RemoveGoHomeInteractions(Sim sim, bool includeRunning)
        {
            if (sim == null) return;
            InteractionQueue queue = sim.InteractionQueue;
            foreach (InteractionInstance interaction in new List<InteractionInstance>(queue.InteractionList))
            {
                if (!(interaction is Sims3.Gameplay.Core.GoHome)) continue;
                if (!includeRunning && ReferenceEquals(interaction, queue.RunningInteraction)) continue;
                queue.CancelInteraction(interaction, false);
            }
        }

        /// <summary>Queues a walk to the sim's home lot. False when the sim has no home.</summary>
        public static bool MakeSimGoHome(Sim sim, bool autonomous)
        {
            return MakeSimGoHomeInCarOrBoat(sim, null, autonomous, new InteractionPriority(InteractionPriorityLevel.High));
        }

        /// <summary>Queues a trip to the sim's home lot, in the vehicle when one is given.</summary>
        public static bool MakeSimGoHomeInCarOrBoat(Sim sim, IOwnableVehicle vehicle, bool autonomous, InteractionPriority priority)
        {
            if (sim == null || sim.LotHome == null) return false;
            Sims3.Gameplay.Core.GoHome goHome = Sims3.Gameplay.Core.GoHome.Singleton.CreateInstance(sim.LotHome, sim, priority, autonomous, true) as Sims3.Gameplay.Core.GoHome;
            if (goHome == null) return false;
            goHome.Vehicle = vehicle;
            return sim.InteractionQueue.Add(goHome);
        }
    }
}

namespace Sims3.Gameplay.Abstracts
{
    public partial class GameObject
    {
        /// <summary>The object's pie-menu entries.</summary>
        public List<InteractionObjectPair> Interactions = new List<InteractionObjectPair>();

        public void AddInteraction(InteractionObjectPair pair) { if (pair != null) Interactions.Add(pair); }
        public void AddInteraction(InteractionDefinition definition) { AddInteraction(new InteractionObjectPair(definition, this)); }
        public void RemoveInteractionByRef(InteractionObjectPair pair) { Interactions.Remove(pair); }

        /// <summary>An entry of the menu shown while the object sits in an inventory (kept by its item component).</summary>
        public void AddInventoryInteraction(InteractionDefinition definition)
        {
            if (ItemComp != null) ItemComp.InteractionsInventory.Add(new InteractionObjectPair(definition, this));
        }
    }
}
