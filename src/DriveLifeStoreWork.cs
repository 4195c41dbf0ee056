/*
 * Defines two kinds of car repair work for a store. The first kind is player-only menu
 * interactions that hand an engine or body job to DriveLifeController. The second kind is
 * cooperative interactions that wrap the game's native car-fixing interaction by binding its loop,
 * stage, progress and animation-lock members through reflection. One engine worker and one body
 * worker can then work on the same car at once, but two workers on the same kind of job cannot.
 * The flow runs from Create or ConfigureInteraction (bind and build stages) to Run (wait, route,
 * enter, loop). StopWork and ReplaceCompletedCarIfIdle then undo and finish the work from Run's
 * finally block and from Cleanup.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.Gameplay.Services;
using Sims3.Gameplay.Skills;
using Sims3.SimIFace;

namespace VelvaLia.DriveLife
{
    /// <summary>
    /// Doing nothing itself, this menu interaction makes DriveLifeController queue the store job
    /// named by JobName for the actor and car.
    /// </summary>
    public abstract class DriveLifeStoreEmployeeWork : ImmediateInteraction<Sim, GameObject>
    {
        protected abstract string JobName { get; }

        public override bool Run()
        {
            return DriveLifeController.QueuePlayerAutoCenterStoreWork(Actor, Target, JobName);
        }

        protected static bool Can(
            Sim actor,
            GameObject target,
            bool autonomous,
            string job,
            ref GreyedOutTooltipCallback callback)
        {
            // Autonomous requests always fail, so only a player choice can offer the job. The
            // controller check may also fill in the greyed-out tooltip.
            return !autonomous &&
                   DriveLifeController.CanPlayerChooseAutoCenterStoreJob(actor, target, job, ref callback);
        }
    }

    public sealed class DriveLifeStoreEmployeeEngineWork : DriveLifeStoreEmployeeWork
    {
        /// <summary>
        /// Must equal the literal that Create compares against, because any other job string
        /// produces body work.
        /// </summary>
        protected override string JobName { get { return "WorkOnEngine"; } }

        [DoesntRequireTuning]
        private sealed class Definition
            : ImmediateInteractionDefinition<Sim, GameObject, DriveLifeStoreEmployeeEngineWork>,
              IHasTraitIcon,
              IHasMenuPathIcon,
              IOverridesVisualType
        {
            /// <summary>
            /// Both the trait icon and the menu path icon use the shared DriveLife menu icon.
            /// </summary>
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Icon; } }

            public override string GetInteractionName(
                Sim actor,
                GameObject target,
                InteractionObjectPair pair)
            {
                return DriveText.L(
                    "Поработать над двигателем машины",
                    "Work on Car Engine");
            }

            public override bool Test(
                Sim actor,
                GameObject target,
                bool autonomous,
                ref GreyedOutTooltipCallback callback)
            {
                return DriveLifeStoreEmployeeWork.Can(
                    actor, target, autonomous, "WorkOnEngine", ref callback);
            }
        }

        /// <summary>
        /// Shared definition instance through which this interaction is registered.
        /// </summary>
        public static readonly InteractionDefinition Singleton = new Definition();
    }

    public sealed class DriveLifeStoreEmployeeBodyWork : DriveLifeStoreEmployeeWork
    {
        protected override string JobName { get { return "WorkOnBody"; } }

        [DoesntRequireTuning]
        private sealed class Definition
            : ImmediateInteractionDefinition<Sim, GameObject, DriveLifeStoreEmployeeBodyWork>,
              IHasTraitIcon,
              IHasMenuPathIcon,
              IOverridesVisualType
        {
            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.Icon; } }

            public override string GetInteractionName(
                Sim actor,
                GameObject target,
                InteractionObjectPair pair)
            {
                return DriveText.L(
                    "Поработать над кузовом машины",
                    "Work on Car Body");
            }

            public override bool Test(
                Sim actor,
                GameObject target,
                bool autonomous,
                ref GreyedOutTooltipCallback callback)
            {
                return DriveLifeStoreEmployeeWork.Can(
                    actor, target, autonomous, "WorkOnBody", ref callback);
            }
        }

        public static readonly InteractionDefinition Singleton = new Definition();
    }

    /// <summary>
    /// The reflection members are not persisted, so BindNativeWork has to set them again when they
    /// are missing. mEntered, mCommodities and mOwnsAnimationLock record which exit steps are still
    /// owed. Each is cleared before its step runs, so that step runs at most once.
    /// </summary>
    public abstract class DriveLifeStoreCooperativeWork : Interaction<Sim, GameObject>
    {
        [Persistable(false)] private InteractionInstance mNativeWork;
        [Persistable(false)] private InteractionInstance.InsideLoopFunction mNativeLoop;
        [Persistable(false)] private MethodInfo mCreateStages;
        [Persistable(false)] private MethodInfo mReplaceCar;
        [Persistable(false)] private FieldInfo mProgress;
        [Persistable(false)] private FieldInfo mAnimationLock;
        private bool mEntered;
        private bool mCommodities;
        private bool mOwnsAnimationLock;

        protected abstract bool EngineWork { get; }
        protected string JobName { get { return EngineWork ? "WorkOnEngine" : "WorkOnBody"; } }
        /// <summary>
        /// Copies the native instance's parameters, MustRun and CancellableByPlayer, then calls
        /// ConfigureInteraction, which binds the reflection members and sets the stages. Only
        /// "WorkOnEngine" gives engine work; every other string gives body work.
        /// </summary>
        internal static InteractionInstance Create(InteractionInstance native, string job)
        {
            DriveLifeStoreCooperativeWork interaction = job == "WorkOnEngine"
                ? (DriveLifeStoreCooperativeWork)new DriveLifeStoreWorkOnEngine()
                : new DriveLifeStoreWorkOnBody();
            interaction.mNativeWork = native;
            InteractionInstanceParameters parameters = native.GetInteractionParameters();
            interaction.Init(ref parameters);
            interaction.MustRun = native.MustRun;
            interaction.CancellableByPlayer = native.CancellableByPlayer;
            interaction.ConfigureInteraction();
            return interaction;
        }

        private void BindNativeWork()
        {
            // Once bound, a call only refreshes the ownership flags. This keeps the frequent calls
            // from the loop callbacks cheap.
            if (mNativeLoop != null)
            {
                RestoreActiveWorkState();
                return;
            }
            if (Target == null || Target.HasBeenDestroyed) throw new InvalidOperationException("Store repair target is unavailable");
            if (mNativeWork == null)
            {
                // When the instance was not built through Create, a native instance comes from
                // this interaction's own definition, with the same target, actor, priority and
                // flags.
                mNativeWork = base.InteractionDefinition.CreateInstance(
                    Target, Actor, base.GetPriority(), Autonomous, CancellableByPlayer);
            }
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            Type carType = Target.GetType();
            MethodInfo loop = mNativeWork.GetType().GetMethod("WorkOnCarLoop", flags, null,
                new Type[] { typeof(StateMachineClient), typeof(InteractionInstance.LoopData) }, null);
            mCreateStages = carType.GetMethod("CreateStages", flags, null,
                new Type[] { typeof(InteractionInstance) }, null);
            mReplaceCar = carType.GetMethod("ReplaceBadCarWithFixedCarIfComplete", flags, null,
                new Type[] { typeof(InteractionInstance) }, null);
            mProgress = carType.GetField("mPercentComplete", flags);
            mAnimationLock = carType.GetField("mIsCarAnimationPlaying", flags);
            // All five members must exist with the expected types. Later code calls Invoke and
            // SetValue on them without null checks, and Run catches and logs this exception.
            if (loop == null || loop.ReturnType != typeof(void) ||
                mCreateStages == null || mReplaceCar == null || mProgress == null ||
                mProgress.FieldType != typeof(float) || mAnimationLock == null ||
                mAnimationLock.FieldType != typeof(bool))
            {
                throw new InvalidOperationException("Unsupported Store FixerCar repair contract");
            }
            // Binds the native WorkOnCarLoop to mNativeWork, so calling mNativeLoop runs the
            // native per-tick repair step.
            mNativeLoop = (InteractionInstance.InsideLoopFunction)Delegate.CreateDelegate(
                typeof(InteractionInstance.InsideLoopFunction), mNativeWork, loop);
            RestoreActiveWorkState();
        }

        private void RestoreActiveWorkState()
        {
            // If the standard entry (and therefore the car lock) is active, this instance owns it.
            if (!base.StandardEntryCalled || base.StandardExitCalled) return;
            // An open standard entry means both the exit and the commodity end are still owed by
            // this instance.
            mEntered = true;
            mCommodities = true;
            // Only engine work takes the animation lock, and only while the actor is still listed
            // among the car's users.
            if (EngineWork && Target != null && !Target.HasBeenDestroyed &&
                Target.ActorsUsingMe != null && Target.ActorsUsingMe.Contains(Actor))
            {
                mOwnsAnimationLock = true;
            }
        }

        public override void ConfigureInteraction()
        {
            BindNativeWork();
            // The car builds the stage list with this interaction as owner, so stage progress
            // shows on this instance.
            SetStages((System.Collections.Generic.ICollection<Stage>)
                mCreateStages.Invoke(Target, new object[] { this }));
            base.ConfigureInteraction();
        }

        private bool Complete()
        {
            // A missing or destroyed car counts as complete, so the loops stop. For example,
            // mPercentComplete = 1.0 ends the work.
            return Target == null || Target.HasBeenDestroyed ||
                   (mProgress != null && (float)mProgress.GetValue(Target) >= 1f);
        }

        private bool CanShareWithCurrentUsers()
        {
            if (Target == null || Target.HasBeenDestroyed) return false;
            List<Sim> users = Target.ActorsUsingMe;
            // With no user list, sharing is allowed only when the car is not in use at all.
            if (users == null) return !Target.InUse;
            // Every other user must be running a cooperative repair on this car that has entered
            // and not exited. It must also be the other kind of job. For example, engine work
            // beside a running body worker is allowed. Two engine workers, or a user doing
            // something else, are refused.
            foreach (Sim user in users)
            {
                if (user == null || ReferenceEquals(user, Actor)) continue;
                bool runsCompatibleJob = false;
                List<InteractionInstance> actions =
                    DriveLifeController.AutoCenterRunningInteractions(user);
                for (int i = 0; i < actions.Count; i++)
                {
                    DriveLifeStoreCooperativeWork running =
                        actions[i] as DriveLifeStoreCooperativeWork;
                    if (running == null || !ReferenceEquals(running.Actor, user) ||
                        !ReferenceEquals(running.Target, Target) ||
                        !running.StandardEntryCalled || running.StandardExitCalled)
                    {
                        continue;
                    }
                    // A running job of the same kind blocks at once, since two workers cannot
                    // share one job slot.
                    if (running.EngineWork == EngineWork) return false;
                    runsCompatibleJob = true;
                }
                if (!runsCompatibleJob) return false;
            }
            return true;
        }

        private void WaitForPreviousUser(StateMachineClient machine, InteractionInstance.LoopData data)
        {
            if (Target != null && !Target.HasBeenDestroyed) BindNativeWork();
            // The wait ends early once the car is done or sharing becomes possible. After 60 units
            // of loop lifetime it gives up with Finished, which Run may then treat as an
            // interrupted wait.
            if (Complete() || CanShareWithCurrentUsers())
            {
                Actor.AddExitReason(ExitReason.CustomObjectInteractionCompleted);
                return;
            }
            if (data.mLifeTime >= 60f)
                Actor.AddExitReason(ExitReason.Finished);
        }

        private void WorkOnCar(StateMachineClient machine, InteractionInstance.LoopData data)
        {
            if (Target != null && !Target.HasBeenDestroyed) BindNativeWork();
            if (Complete())
            {
                Actor.AddExitReason((ExitReason)64);
                return;
            }
            // Completion is checked first so the native step never runs on a finished or missing
            // car.
            mNativeLoop(machine, data);
        }

        private void StopWork(bool succeeded)
        {
            // Nested finally blocks make each cleanup step run even if an earlier one throws. The
            // order is commodities first, then the standard exit, then the animation lock.
            RestoreActiveWorkState();
            try
            {
                if (mCommodities)
                {
                    mCommodities = false;
                    base.EndCommodityUpdates(succeeded);
                }
            }
            finally
            {
                try
                {
                    if (mEntered)
                    {
                        mEntered = false;
                        base.StandardExit();
                    }
                }
                finally
                {
                    if (mOwnsAnimationLock)
                    {
                        mOwnsAnimationLock = false;
                        // The lock stays set while another incompatible worker is still using the
                        // car. It is cleared only when the remaining users could share with this
                        // job.
                        if (Target != null && !Target.HasBeenDestroyed && CanShareWithCurrentUsers())
                        {
                            // The field may still be null if binding never succeeded, so it is
                            // looked up again here.
                            if (mAnimationLock == null)
                                mAnimationLock = Target.GetType().GetField("mIsCarAnimationPlaying",
                                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            if (mAnimationLock != null) mAnimationLock.SetValue(Target, false);
                        }
                    }
                }
            }
        }

        private void ReplaceCompletedCarIfIdle()
        {
            // The car is swapped for the fixed car only when nobody is using it, so a partner's
            // running work is not pulled away.
            if (Target == null || Target.HasBeenDestroyed || Target.InUse) return;
            if (mProgress == null || mReplaceCar == null) BindNativeWork();
            if (Complete()) mReplaceCar.Invoke(Target, new object[] { this });
        }

        /// <summary>
        /// Returns false so callers can log and bail out with a single return statement.
        /// </summary>
        private bool RefuseWork(string reason)
        {
            DriveLifeController.LogAutoCenterStoreWork(
                "SHARED REFUSED job=" + JobName + " reason=" + reason +
                " worker=" + (Actor == null ? "none" : Actor.ObjectId.ToString()) +
                " car=" + (Target == null ? "none" : Target.ObjectId.ToString()));
            return false;
        }

        public override bool Run()
        {
            bool completed = false;
            try
            {
                BindNativeWork();
                // The controller check runs both before and after routing, because staff or parts
                // can change while the sim waits or walks.
                if (!DriveLifeController.CanRunAutoCenterSharedStoreWork(Actor, Target, JobName))
                    return RefuseWork("staff_or_part_conflict_before_route");
                // The wait loop starts only when sharing is not possible right now. An interrupted
                // wait refuses the job.
                if (!CanShareWithCurrentUsers() &&
                    !DoLoop(unchecked((ExitReason)(-5652481)),
                        new InteractionInstance.InsideLoopFunction(WaitForPreviousUser), null))
                {
                    return RefuseWork("previous_user_wait_interrupted");
                }
                // Another worker may have finished the car during the wait, which counts as
                // success.
                if (Complete()) return true;

                bool routeOk;
                // Engine work uses slot 0 and body work uses slot 1 or 2, so the two workers stand
                // in different places.
                if (EngineWork)
                {
                    routeOk = Actor.RouteToSlot(Target, Slot.RoutingSlot_0);
                }
                else
                {
                    int routeSlots;
                    routeOk = Actor.RouteToSlot(Target, new Slot[] { Slot.RoutingSlot_1, Slot.RoutingSlot_2 },
                        out routeSlots);
                }
                if (!routeOk) return RefuseWork("route_failed_or_cancelled");
                if (Complete()) return true;
                if (!CanShareWithCurrentUsers()) return RefuseWork("incompatible_running_user_after_route");
                if (!DriveLifeController.CanRunAutoCenterSharedStoreWork(Actor, Target, JobName))
                    return RefuseWork("staff_or_part_conflict_after_route");

                // Makes sure the actor has the Mechanic skill before the stages and loop start.
                Actor.SkillManager.AddElement(SkillNames.Mechanic);
                base.StandardEntry();
                // Each flag is set right after the step it records, so StopWork undoes exactly
                // what has started.
                mEntered = true;
                mCommodities = true;
                base.BeginCommodityUpdates();
                base.StartStages();
                if (EngineWork)
                {
                    // Engine work raises the car's animation lock and takes ownership of it for
                    // release in StopWork.
                    mAnimationLock.SetValue(Target, true);
                    mOwnsAnimationLock = true;
                }
                base.EnterStateMachine("fixercar_store", "EnterSim", "x");
                if (EngineWork)
                {
                    // Only the engine animation binds the car as an actor and forces hasHood to
                    // false.
                    base.SetActor("car", Target);
                    base.SetParameter("hasHood", false);
                }
                base.AnimateSim(JobName);
                DriveLifeController.LogAutoCenterStoreWork(
                    "SHARED START job=" + JobName +
                    " worker=" + Actor.ObjectId.ToString() +
                    " car=" + Target.ObjectId.ToString());
                // completed stays false if anything before this point returns or throws. It is
                // passed to StopWork as the success flag for the commodity updates.
                completed = DoLoop(unchecked((ExitReason)(-5652481)),
                    new InteractionInstance.InsideLoopFunction(WorkOnCar), mCurrentStateMachine);
                base.AnimateSim("ExitSim");
                return completed;
            }
            catch (ResetException) { throw; }
            catch (TargetInvocationException exception)
            {
                // Reflection calls wrap a ResetException in TargetInvocationException, so it is
                // unwrapped and rethrown to let the reset through.
                if (exception.InnerException is ResetException) throw exception.InnerException;
                DriveLifeController.LogAutoCenterStoreWork(
                    "SHARED ERROR job=" + JobName + " " + exception);
                return false;
            }
            catch (Exception exception)
            {
                DriveLifeController.LogAutoCenterStoreWork("SHARED ERROR job=" + JobName + " " + exception);
                return false;
            }
            finally
            {
                // Runs on every exit path, including refusals before entry. Those leave no flags
                // set, so only the idle-car replacement check does any work.
                StopWork(completed);
                ReplaceCompletedCarIfIdle();
            }
        }

        public override void Cleanup()
        {
            // The cleared flags stop StopWork from repeating steps that Run's finally block
            // already undid, unless the standard entry is still open.
            try { StopWork(false); }
            finally
            {
                base.Cleanup();
                ReplaceCompletedCarIfIdle();
            }
        }
    }

    public sealed class DriveLifeStoreWorkOnEngine : DriveLifeStoreCooperativeWork
    {
        /// <summary>
        /// Each subclass only picks the job kind, which sets JobName, the routing slot and whether
        /// the animation lock is used.
        /// </summary>
        protected override bool EngineWork { get { return true; } }
    }

    public sealed class DriveLifeStoreWorkOnBody : DriveLifeStoreCooperativeWork
    {
        protected override bool EngineWork { get { return false; } }
    }
}
