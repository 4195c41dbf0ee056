/*
 * Three jobs are handled here: keeping the shop's head worker busy on the owned store car,
 * dressing the two named workers in the game's Repairman uniform while they are on the shop lot,
 * and starting the timed personal-repair service. Each tick, EnforceAutoCenterMasterOnDuty moves
 * the head worker through a fixed chain of duties and ends with
 * EnsureAutoCenterMasterFixerCarDuty. That step rotates through the allowed car jobs and uses
 * reflection to test and queue the game's special interactions. MaintainAutoCenterUniforms uses
 * four shared static dictionaries keyed by sim description id: the memo, visit, retry-time and
 * log-time tables. It releases uniforms from sims who are no longer workers, sweeps the world for
 * older outfit names, and then applies or removes the uniform depending on whether each worker is
 * on the lot.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Talsavel.Performance;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects.Electronics;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.Gameplay.ObjectComponents;
using Sims3.Gameplay.Services;
using Sims3.Gameplay.Utilities;
using Sims3.UI;
using Sims3.UI.CAS;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;

namespace VelvaLia.DriveLife
{
    public partial class DriveLifeController
    {
        #region Manual worker on the owned FixerCar

        /// <summary>
        /// Searches the definition's instance methods for one named Test that returns bool and
        /// takes four parameters: the worker, the car, a bool, and a by-ref last parameter. It
        /// invokes the first match with false and null for the last two. If no method matches, or
        /// the call throws, the result is false.
        /// </summary>
        static bool AutoCenterStoreActionAvailable(Sim worker, GameObject fixerCar, InteractionDefinition definition)
        {
            // Any null input means the action cannot be tested, so the action counts as
            // unavailable.
            if (worker == null || fixerCar == null || definition == null) { return false; }
            try
            {
                foreach (MethodInfo method in CachedMethods(definition.GetType(), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (method.Name != "Test" || method.ReturnType != typeof(bool)) { continue; }
                    ParameterInfo[] parameters = CachedParameters(method);
                    if (parameters.Length != 4 || parameters[2].ParameterType != typeof(bool) || !parameters[3].ParameterType.IsByRef) { continue; }
                    // The parameter types must accept the runtime types of the worker and the car;
                    // otherwise Invoke would throw an argument exception.
                    if (!parameters[0].ParameterType.IsAssignableFrom(worker.GetType())) { continue; }
                    if (!parameters[1].ParameterType.IsAssignableFrom(fixerCar.GetType())) { continue; }
                    object value = method.Invoke(definition, new object[] { worker, fixerCar, false, null });
                    // A non-bool or null return counts as false, so only a real true makes the
                    // action available.
                    return value is bool && (bool)value;
                }
            }
            catch (TargetInvocationException exception)
            {
                // Reflection wraps a game reset in TargetInvocationException, so the inner
                // ResetException is rethrown to let the reset propagate; any other error is
                // reported once and gives false.
                if (exception.InnerException is ResetException) { throw exception.InnerException; }
                ReportErrorOnce("AUTOCENTER_STORE_ACTION_TEST", exception);
            }
            catch (ResetException) { throw; }
            catch (Exception exception) { ReportErrorOnce("AUTOCENTER_STORE_ACTION_TEST", exception); }
            return false;
        }

        /// <summary>
        /// Queues the special interaction only after the reflective Test passes. The caller learns
        /// whether AddNext accepted the instance, which is how the duty loop decides whether to
        /// stop trying further jobs.
        /// </summary>
        static bool QueueAutoCenterSpecialJob(Sim worker, GameObject fixerCar, InteractionDefinition definition)
        {
            if (!AutoCenterStoreActionAvailable(worker, fixerCar, definition) || worker.InteractionQueue == null) { return false; }
            try
            {
                // The instance targets the car with the worker as actor, at user-directed
                // priority.
                InteractionInstance instance = definition.CreateInstance(fixerCar, worker, new InteractionPriority(InteractionPriorityLevel.UserDirected), false, true);
                if (instance == null) { return false; }
                // MustRun is cleared so the queue may drop the job instead of forcing it.
                instance.MustRun = false;
                return worker.InteractionQueue.AddNext(instance);
            }
            catch (ResetException) { throw; }
            catch (Exception exception) { ReportErrorOnce("AUTOCENTER_SPECIAL_JOB_QUEUE", exception); }
            return false;
        }

        /// <summary>
        /// Gives the head worker one job on the store car, choosing the car the player is working
        /// on first and otherwise the lot's fixer car. A car that is already fixed and waiting for
        /// a buyer is left alone.
        /// </summary>
        static void EnsureAutoCenterMasterFixerCarDuty(Sim master, Sim playerMechanic, Lot lot)
        {
            if (master == null || master.HasBeenDestroyed || lot == null || master.InteractionQueue == null || master.LotCurrent != lot || AutoCenterBuyerIsGhost(master)) { return; }
            GameObject target = AutoCenterPlayerStoreWorkTarget(playerMechanic, lot);
            if (target == null) { target = FindAutoCenterFixerCar(lot); }
            if (target != null && AutoCenterFixerCarIsFixed(target) && AutoCenterFinishedCarAwaitingBuyer(target)) { return; }
            if (target == null) { LogAutoCenterDutyBlocked(master, "no_store_car_found"); return; }
            long now = SimClock.CurrentTicks;
            // If the worker already holds a job on this car, the push time is refreshed so the
            // two-minute throttle below counts from now.
            if (AutoCenterWorkerFixerCarJob(master, target).Length > 0) { sAutoCenterMasterFixerCarPushAt = now; return; }
            if (AutoCenterMasterIsRepairing(master) || AutoCenterInteractionQueueBusy(master)) { LogAutoCenterDutyBlocked(master, "existing_interaction_or_queue"); return; }
            // Throttles pushes to one per two sim minutes; a push time of zero means no push has
            // happened yet.
            if (sAutoCenterMasterFixerCarPushAt != 0L && now - sAutoCenterMasterFixerCarPushAt < SimClock.ConvertToTicks(2f, TimeUnit.Minutes)) { return; }

            bool isFixed = AutoCenterFixerCarIsFixed(target);
            // A fixed car offers only wax and engine work; an unfinished car offers engine, body
            // and rev work.
            string[] jobs = isFixed ? new string[] { kAutoCenterWaxJob, kAutoCenterEngineJob } : new string[] { kAutoCenterEngineJob, kAutoCenterBodyJob, kAutoCenterRevJob };
            string playerJob = AutoCenterWorkerFixerCarJob(playerMechanic, target);
            // The rotation resumes where the last successful job left off. For example, with a
            // stored next value of 4 and three jobs, start = 4 % 3 = 1, so body is tried first,
            // then rev, then engine.
            int start = sAutoCenterMasterFixerCarNextJob % jobs.Length;
            bool queued = false;
            string queuedJob = string.Empty;
            for (int offset = 0; offset < jobs.Length; offset++)
            {
                int index = (start + offset) % jobs.Length;
                string job = jobs[index];
                // A job is skipped when it clashes with the player's current job on the car or is
                // already claimed by another sim.
                if (!AutoCenterStoreJobsCompatible(job, playerJob) || AutoCenterStoreJobBlockedByOther(master, target, job)) { continue; }
                if (job == kAutoCenterWaxJob) { queued = QueueAutoCenterSpecialJob(master, target, AutoCenterFindWaxDefinition(target)); }
                else if (job == kAutoCenterRevJob)
                {
                    // Rev is only attempted when the car allows revving in its unfinished state.
                    // Otherwise queued stays false and the loop moves to the next job.
                    if (AutoCenterCanRevUnfinishedCar(target)) { queued = QueueAutoCenterSpecialJob(master, target, AutoCenterFindRevDefinition(target)); }
                }
                else { queued = QueueAutoCenterFixerCarJob(master, target, job, true); }
                // The stored next index points past the job just queued. For example, queuing body
                // at index 1 of three jobs stores 2, so rev is tried first next time.
                if (queued) { queuedJob = job; sAutoCenterMasterFixerCarNextJob = (index + 1) % jobs.Length; break; }
            }
            // The push time is stamped even when nothing was queued, so a failed round also waits
            // out the two-minute throttle.
            sAutoCenterMasterFixerCarPushAt = now;
            if (!queued) { LogAutoCenterDutyBlocked(master, "no_store_job_accepted_" + target.GetType().FullName); }
            if (queued) { Log("AUTOCENTER MASTER FIXERCAR CYCLE PUSH sim=" + (master.SimDescription == null ? "0" : master.SimDescription.SimDescriptionId.ToString()) + " job=" + queuedJob + " playerManualJob=" + playerJob + " fixerCar=" + target.ObjectId.Value.ToString()); }
        }

        #endregion

        #region Worker repair uniform (EA native Repairman outfit)

        /// <summary>
        /// Empties all uniform bookkeeping and zeroes the sweep time, so the next maintenance pass
        /// sweeps immediately.
        /// </summary>
        static void ResetAutoCenterUniformRuntime()
        {
            sAutoCenterUniformMemo.Clear();
            sAutoCenterUniformVisit.Clear();
            sAutoCenterUniformRetryAt.Clear();
            sAutoCenterUniformLogAt.Clear();
            sAutoCenterUniformSweepAt = 0L;
        }

        /// <summary>
        /// Rate-limits log output per key to once every 60 sim minutes. A key seen for the first
        /// time always logs.
        /// </summary>
        static void LogAutoCenterUniform(string key, string text)
        {
            long now = SimClock.CurrentTicks;
            long last;
            if (sAutoCenterUniformLogAt.TryGetValue(key, out last) && now - last < SimClock.ConvertToTicks(60f, TimeUnit.Minutes)) { return; }
            sAutoCenterUniformLogAt[key] = now;
            Log(text);
        }

        /// <summary>
        /// Any error while checking the outfit is treated as not wearing the uniform; only a game
        /// reset is rethrown.
        /// </summary>
        static bool AutoCenterWearsUniform(Sim sim)
        {
            try { return sim != null && sim.IsWearingSpecialOutfit(kAutoCenterRepairOutfit); }
            catch (ResetException) { throw; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Only human, non-pet, live sims qualify. Together, TeenOrAbove and the explicit Teen
        /// check leave ages above teen.
        /// </summary>
        static bool AutoCenterUniformEligible(Sim sim, SimDescription desc)
        {
            if (sim == null || desc == null || sim.HasBeenDestroyed || sim.IsPet) { return false; }
            if (!desc.IsHuman || !desc.TeenOrAbove) { return false; }
            return desc.Age != CASAgeGenderFlags.Teen;
        }

        /// <summary>
        /// An outfit counts as having a body when it has a full-body part, or both an upper-body
        /// and a lower-body part. A top alone is not enough.
        /// </summary>
        static bool AutoCenterOutfitHasBody(SimOutfit outfit)
        {
            if (outfit == null) { return false; }
            try
            {
                if (!outfit.IsValid) { return false; }
                CASPart[] parts = outfit.Parts;
                if (parts == null) { return false; }
                bool upper = false;
                bool lower = false;
                bool full = false;
                for (int i = 0; i < parts.Length; i++)
                {
                    BodyTypes type = parts[i].BodyType;
                    if (type == BodyTypes.UpperBody) { upper = true; }
                    else if (type == BodyTypes.LowerBody) { lower = true; }
                    else if (type == BodyTypes.FullBody) { full = true; }
                }
                return full || (upper && lower);
            }
            catch (ResetException) { throw; }
            catch (Exception) { return false; }
        }

        static bool AutoCenterUniformHasWholeWorkBody(SimOutfit outfit)
        {
            return AutoCenterOutfitHasBody(outfit);
        }

        /// <summary>
        /// Builds a comma-separated list of part body types for the logs, for example
        /// "UpperBody,LowerBody,Shoes".
        /// </summary>
        static string AutoCenterOutfitPartSummary(SimOutfit outfit)
        {
            if (outfit == null) { return "null"; }
            try
            {
                CASPart[] parts = outfit.Parts;
                if (parts == null) { return "no parts"; }
                StringBuilder output = new StringBuilder();
                for (int i = 0; i < parts.Length; i++)
                {
                    if (i > 0) { output.Append(","); }
                    output.Append(parts[i].BodyType.ToString());
                }
                return output.ToString();
            }
            catch (ResetException) { throw; }
            catch (Exception) { return "parts unreadable"; }
        }

        static bool AutoCenterIsUniformClothingPart(BodyTypes type)
        {
            return type == BodyTypes.UpperBody || type == BodyTypes.LowerBody || type == BodyTypes.FullBody ||
                type == BodyTypes.Shoes || type == BodyTypes.Overwear;
        }

        // The uniform is the game's own authored Repairman outfit key for the current sim gender.
        static bool BuildAutoCenterRepairmanOutfit(SimDescription desc, out SimOutfit result, out string reason)
        {
            result = null;
            reason = string.Empty;
            ResourceKey sourceKey;
            string sourceName;
            // Looks up the service uniform for the sim's gender. A failed lookup leaves the sim's
            // clothes untouched.
            if (!ServiceNPCSpecifications.TryGetUniform(kAutoCenterRepairServiceName, desc.Gender, out sourceKey, out sourceName))
            {
                reason = "EA Repairman entry unavailable";
                return false;
            }
            SimOutfit source;
            if (!OutfitUtils.TryGenerateSimOutfit(sourceKey, out source) || source == null)
            {
                reason = "EA TryGenerateSimOutfit failed for " + sourceKey.ToString();
                return false;
            }
            LogAutoCenterUniform("source" + desc.SimDescriptionId.ToString(), "AUTOCENTER UNIFORM EA SOURCE sim=" + desc.SimDescriptionId.ToString() + " name=" + sourceName + " parts=" + AutoCenterOutfitPartSummary(source));
            // A uniform without a whole body is refused, because mixing it with the sim's own
            // clothes would leave part of the civilian outfit showing.
            if (!AutoCenterUniformHasWholeWorkBody(source))
            {
                reason = "EA Repairman uniform is partial; refuse civilian mix. name=" + sourceName + " parts=" + AutoCenterOutfitPartSummary(source);
                return false;
            }
            // The sim's first everyday outfit is the base, so hair, skin and accessories stay the
            // sim's own.
            SimOutfit everyday = desc.GetOutfit(OutfitCategories.Everyday, 0);
            if (everyday == null || !AutoCenterOutfitHasBody(everyday)) { reason = "no valid everyday body for sim identity"; return false; }
            SimBuilder builder = new SimBuilder();
            builder.UseCompression = true;
            OutfitUtils.SetOutfit(builder, everyday, desc);
            CASPart[] currentParts = everyday.Parts;
            for (int i = 0; i < currentParts.Length; i++)
            {
                BodyTypes type = currentParts[i].BodyType;
                // All of the everyday outfit's body clothing is removed, so the uniform body never
                // layers over civilian pieces.
                if (type == BodyTypes.UpperBody || type == BodyTypes.LowerBody || type == BodyTypes.FullBody) { builder.RemovePart(currentParts[i]); }
            }
            CASPart[] sourceParts = source.Parts;
            for (int i = 0; i < sourceParts.Length; i++)
            {
                BodyTypes type = sourceParts[i].BodyType;
                // Everyday shoes or overwear are removed only when the uniform supplies that same
                // slot. Otherwise the sim keeps their own shoes and overwear.
                if (type == BodyTypes.Shoes || type == BodyTypes.Overwear)
                {
                    for (int j = 0; j < currentParts.Length; j++) { if (currentParts[j].BodyType == type) { builder.RemovePart(currentParts[j]); } }
                }
            }
            for (int i = 0; i < sourceParts.Length; i++)
            {
                CASPart part = sourceParts[i];
                // Only the clothing slots from the uniform are copied; its other parts are left
                // out.
                if (AutoCenterIsUniformClothingPart(part.BodyType)) { builder.AddPart(part); }
            }
            // The cache key joins the outfit name and the description id, keeping one built outfit
            // per sim.
            SimOutfit finished = new SimOutfit(builder.CacheOutfit(kAutoCenterRepairOutfit + desc.SimDescriptionId.ToString()));
            if (!AutoCenterOutfitHasBody(finished)) { reason = "V3 built outfit has no whole body; parts=" + AutoCenterOutfitPartSummary(finished); return false; }
            result = finished;
            return true;
        }

        /// <summary>
        /// Returns the special outfit index of a usable uniform, reusing a stored one when it still
        /// has a body and building a new one otherwise. The result is false with index -1 when no
        /// uniform can be provided.
        /// </summary>
        static bool EnsureAutoCenterRepairmanOutfit(SimDescription desc, out int outfitIndex)
        {
            outfitIndex = -1;
            if (desc == null) { return false; }
            uint nameKey = ResourceUtils.HashString32(kAutoCenterRepairOutfit);
            try
            {
                if (desc.HasSpecialOutfit(nameKey))
                {
                    SimOutfit existing = null;
                    try { existing = desc.GetSpecialOutfit(nameKey); }
                    catch (ResetException) { throw; }
                    catch (Exception) { existing = null; }
                    if (AutoCenterOutfitHasBody(existing))
                    {
                        outfitIndex = desc.GetSpecialOutfitIndexFromKey(nameKey);
                        if (outfitIndex >= 0) { return true; }
                    }
                    Sim wearing = desc.CreatedSim;
                    // A broken uniform the sim is currently wearing is not removed, because that
                    // would leave the sim dressed in a deleted outfit. The next retry handles it
                    // instead.
                    if (wearing != null && AutoCenterWearsUniform(wearing)) { return false; }
                    desc.RemoveSpecialOutfit(nameKey);
                }
                SimOutfit uniform;
                string reason;
                if (!BuildAutoCenterRepairmanOutfit(desc, out uniform, out reason))
                {
                    LogAutoCenterUniform("build" + desc.SimDescriptionId.ToString(), "AUTOCENTER UNIFORM UNAVAILABLE sim=" + desc.SimDescriptionId.ToString() + " reason=" + reason + " (original clothes kept)");
                    return false;
                }
                outfitIndex = desc.AddSpecialOutfit(uniform, kAutoCenterRepairOutfit);
                return outfitIndex >= 0;
            }
            catch (ResetException) { throw; }
            catch (Exception exception) { ReportErrorOnce("AUTOCENTER_UNIFORM_CREATE", exception); outfitIndex = -1; return false; }
        }

        /// <summary>
        /// Switches the sim off the named special outfit. The result is true when the sim is not
        /// wearing it, and false when the sim is still in it or there is nowhere to go.
        /// </summary>
        static bool RestoreAutoCenterOutfit(Sim sim, SimDescription desc, string specialName)
        {
            if (sim == null || desc == null) { return true; }
            try
            {
                if (!sim.IsWearingSpecialOutfit(specialName)) { return true; }
                ulong id = desc.SimDescriptionId;
                OutfitCategories category = OutfitCategories.Everyday;
                int index = 0;
                AutoCenterUniformMemo memo;
                // The remembered prior outfit is used only for the current uniform name, and only
                // while that outfit slot still exists. For example, a memo of a category's index 2
                // is used while that category holds 3 outfits, and ignored if it now holds 2.
                if (specialName == kAutoCenterRepairOutfit && sAutoCenterUniformMemo.TryGetValue(id, out memo) && memo != null && memo.Index >= 0 && desc.GetOutfitCount(memo.Category) > memo.Index)
                {
                    category = memo.Category;
                    index = memo.Index;
                }
                // Without a usable memo, the target is the first everyday outfit; a sim with no
                // everyday outfits cannot be restored.
                if (desc.GetOutfitCount(category) <= index)
                {
                    LogAutoCenterUniform("restore" + id.ToString(), "AUTOCENTER UNIFORM RESTORE: no outfit to return to sim=" + id.ToString());
                    return false;
                }
                sim.SwitchToOutfitWithoutSpin(category, index);
                // The memo is kept when the switch did not take, so a later retry still knows
                // where to return.
                if (sim.IsWearingSpecialOutfit(specialName)) { return false; }
                sAutoCenterUniformMemo.Remove(id);
                return true;
            }
            catch (ResetException) { throw; }
            catch (Exception exception) { ReportErrorOnce("AUTOCENTER_UNIFORM_RESTORE", exception); return false; }
        }

        /// <summary>
        /// Takes the uniform off and deletes it only after the sim is back in other clothes. If the
        /// sim is still in uniform, it returns early and keeps every entry for a later attempt.
        /// </summary>
        static void ReleaseAutoCenterUniform(SimDescription desc)
        {
            if (desc == null) { return; }
            try
            {
                Sim sim = desc.CreatedSim;
                if (sim != null && !sim.HasBeenDestroyed && !RestoreAutoCenterOutfit(sim, desc, kAutoCenterRepairOutfit)) { return; }
                if (desc.HasSpecialOutfit(kAutoCenterRepairOutfit)) { desc.RemoveSpecialOutfit(kAutoCenterRepairOutfit); }
                ulong id = desc.SimDescriptionId;
                sAutoCenterUniformMemo.Remove(id);
                sAutoCenterUniformVisit.Remove(id);
                sAutoCenterUniformRetryAt.Remove(id);
            }
            catch (ResetException) { throw; }
            catch (Exception exception) { ReportErrorOnce("AUTOCENTER_UNIFORM_RELEASE", exception); }
        }

        /// <summary>
        /// Walks every sim in the world. Outfits under the two older names are switched off and
        /// deleted, and the current uniform is released from anyone who is neither of the two given
        /// workers.
        /// </summary>
        static void SweepAutoCenterUniforms(ulong masterId, ulong mechanicId)
        {
            try
            {
                Sim[] sims = PerformanceWorldObjects<Sim>();
                if (sims == null) { return; }
                for (int index = 0; index < sims.Length; index++)
                {
                    Sim sim = sims[index];
                    // Each sim is guarded on its own, so one failing sim does not stop the sweep
                    // for the rest.
                    try
                    {
                        if (sim == null || sim.HasBeenDestroyed || sim.IsPet) { continue; }
                        SimDescription desc = sim.SimDescription;
                        if (desc == null || !desc.IsHuman) { continue; }
                        if (desc.HasSpecialOutfit(kAutoCenterLegacyRepairOutfit))
                        {
                            // Restore falls back to the first everyday outfit here, because the
                            // memo applies only to the current uniform name. Removal waits until
                            // the sim has actually left the old outfit.
                            RestoreAutoCenterOutfit(sim, desc, kAutoCenterLegacyRepairOutfit);
                            if (!sim.IsWearingSpecialOutfit(kAutoCenterLegacyRepairOutfit))
                            {
                                desc.RemoveSpecialOutfit(kAutoCenterLegacyRepairOutfit);
                                Log("AUTOCENTER UNIFORM LEGACY OUTFIT REMOVED sim=" + desc.SimDescriptionId.ToString());
                            }
                        }
                        if (desc.HasSpecialOutfit(kAutoCenterOverlayOutfit))
                        {
                            RestoreAutoCenterOutfit(sim, desc, kAutoCenterOverlayOutfit);
                            if (!sim.IsWearingSpecialOutfit(kAutoCenterOverlayOutfit))
                            {
                                desc.RemoveSpecialOutfit(kAutoCenterOverlayOutfit);
                                Log("AUTOCENTER UNIFORM V2 OUTFIT REMOVED sim=" + desc.SimDescriptionId.ToString());
                            }
                        }
                        ulong id = desc.SimDescriptionId;
                        if (id != masterId && id != mechanicId && desc.HasSpecialOutfit(kAutoCenterRepairOutfit)) { ReleaseAutoCenterUniform(desc); }
                    }
                    catch (ResetException) { throw; }
                    catch (Exception exception) { ReportErrorOnce("AUTOCENTER_UNIFORM_SWEEP_SIM", exception); }
                }
            }
            catch (ResetException) { throw; }
            catch (Exception exception) { ReportErrorOnce("AUTOCENTER_UNIFORM_SWEEP", exception); }
        }

        /// <summary>
        /// Applies the uniform while the sim is on the given lot and takes it off when they leave.
        /// A retry time in the shared table spaces out failed attempts.
        /// </summary>
        static void UpdateAutoCenterWorkerUniform(SimDescription desc, Lot lot, long now)
        {
            Sim sim = desc == null ? null : desc.CreatedSim;
            if (desc == null || sim == null || sim.HasBeenDestroyed) { return; }
            ulong id = desc.SimDescriptionId;
            bool atLot = lot != null && sim.LotCurrent == lot;
            bool wearing = AutoCenterWearsUniform(sim);
            // Off the lot, a sim in uniform is switched back. A sim already out of uniform only
            // has its stale memo dropped.
            if (!atLot)
            {
                sAutoCenterUniformVisit.Remove(id);
                if (wearing) { RestoreAutoCenterOutfit(sim, desc, kAutoCenterRepairOutfit); }
                else { sAutoCenterUniformMemo.Remove(id); }
                return;
            }
            // A sim already in uniform only has the visit flag refreshed, so the prior outfit
            // recorded earlier is never overwritten with the uniform itself.
            if (wearing) { sAutoCenterUniformVisit[id] = true; return; }
            if (!AutoCenterUniformEligible(sim, desc)) { return; }
            long backoff;
            if (sAutoCenterUniformRetryAt.TryGetValue(id, out backoff) && now < backoff) { return; }
            // The switch is skipped while an outfit change is still pending. An error during this
            // check is ignored and the attempt goes ahead.
            try { if (sim.IsOutfitPending()) { return; } }
            catch (ResetException) { throw; }
            catch (Exception) { }
            // The retry delay after a failure is that threshold value read as sim minutes.
            long retry = SimClock.ConvertToTicks(DirtyCarFineThreshold, TimeUnit.Minutes);
            int index;
            if (!EnsureAutoCenterRepairmanOutfit(desc, out index)) { sAutoCenterUniformRetryAt[id] = now + retry; return; }
            // The current outfit is captured before switching, because after the switch it would
            // read as the uniform.
            OutfitCategories prior = sim.CurrentOutfitCategory;
            int priorIndex = sim.CurrentOutfitIndex;
            bool switched = false;
            try { switched = sim.SwitchToOutfitWithoutSpin(OutfitCategories.Special, index); }
            catch (ResetException) { throw; }
            catch (Exception exception) { ReportErrorOnce("AUTOCENTER_UNIFORM_APPLY", exception); }
            if (!switched)
            {
                sAutoCenterUniformRetryAt[id] = now + retry;
                LogAutoCenterUniform("apply" + id.ToString(), "AUTOCENTER UNIFORM SWITCH FAILED sim=" + id.ToString());
                return;
            }
            // Only the first recorded prior outfit is kept, so restoring returns the sim to what
            // they wore before the first switch.
            if (!sAutoCenterUniformMemo.ContainsKey(id))
            {
                AutoCenterUniformMemo memo = new AutoCenterUniformMemo();
                memo.Category = prior;
                memo.Index = priorIndex;
                sAutoCenterUniformMemo[id] = memo;
            }
            sAutoCenterUniformVisit[id] = true;
            // Even after success, a five-minute wait is set, so a sim that the game changes out of
            // uniform is not re-dressed at once.
            sAutoCenterUniformRetryAt[id] = now + SimClock.ConvertToTicks(5f, TimeUnit.Minutes);
            LogAutoCenterUniform("applied" + id.ToString(), "AUTOCENTER UNIFORM APPLIED sim=" + id.ToString());
        }

        /// <summary>
        /// Runs one maintenance pass inside a profiling span that always ends in the finally block.
        /// The pass releases former workers, runs the sweep at most every ten sim minutes, and then
        /// updates the current workers.
        /// </summary>
        static void MaintainAutoCenterUniforms(Lot lot, SimDescription masterDescription, SimDescription mechanicDescription)
        {
            long profileToken = ProfileClient.Begin("DriveLife", "MaintainAutoCenterUniforms");
            try
            {
            try
            {
                EnsureStateStore();
                long now = SimClock.CurrentTicks;
                ulong founder = sPersistedData.AutoCenterFounderId;
                ulong masterId = 0UL;
                ulong mechanicId = 0UL;
                if (lot != null)
                {
                    // The founder never gets a uniform. The mechanic is also skipped when they are
                    // the same sim as the master, so nobody is updated twice. With no lot, both
                    // ids stay zero and everyone tracked is released.
                    if (masterDescription != null && masterDescription.SimDescriptionId != founder) { masterId = masterDescription.SimDescriptionId; }
                    if (mechanicDescription != null && mechanicDescription.SimDescriptionId != founder && mechanicDescription.SimDescriptionId != masterId) { mechanicId = mechanicDescription.SimDescriptionId; }
                }
                if (sAutoCenterUniformMemo.Count > 0)
                {
                    // The keys are copied first because releasing removes entries from the
                    // dictionary being walked.
                    List<ulong> tracked = new List<ulong>(sAutoCenterUniformMemo.Keys);
                    for (int i = 0; i < tracked.Count; i++)
                    {
                        ulong id = tracked[i];
                        if (id == masterId || id == mechanicId) { continue; }
                        SimDescription released = FindAutoCenterDescription(id);
                        ReleaseAutoCenterUniform(released);
                        // Release keeps the memo of a sim still in the uniform for a later try;
                        // only a description that is gone has its entries dropped here.
                        if (released == null) { sAutoCenterUniformMemo.Remove(id); sAutoCenterUniformVisit.Remove(id); }
                    }
                }
                // A zero sweep time means no sweep has run yet, so the first pass after a reset
                // sweeps immediately.
                if (sAutoCenterUniformSweepAt == 0L || now - sAutoCenterUniformSweepAt >= SimClock.ConvertToTicks(10f, TimeUnit.Minutes))
                {
                    sAutoCenterUniformSweepAt = now;
                    SweepAutoCenterUniforms(masterId, mechanicId);
                }
                // Releasing and sweeping still happen without a lot; only the per-worker update
                // needs one.
                if (lot == null) { return; }
                if (masterId != 0UL) { UpdateAutoCenterWorkerUniform(masterDescription, lot, now); }
                if (mechanicId != 0UL) { UpdateAutoCenterWorkerUniform(mechanicDescription, lot, now); }
            }
            catch (ResetException) { throw; }
            catch (Exception exception) { ReportErrorOnce("AUTOCENTER_UNIFORM_MAINTAIN", exception); }
            }
            finally { ProfileClient.End(profileToken); }
        }

        /// <summary>
        /// Applies head-worker rules in priority order. Autonomy lock, full motives and blocking
        /// the trip home happen on every call. After that, each duty step that reports it acted
        /// ends the call, so store-car work comes only when nothing more urgent applies.
        /// </summary>
        static void EnforceAutoCenterMasterOnDuty(Sim master, Sim playerMechanic, Lot lot)
        {
            long profileToken = ProfileClient.Begin("DriveLife", "EnforceAutoCenterMasterOnDuty");
            try
            {
            if (master == null || lot == null || master.InteractionQueue == null || AutoCenterBuyerIsGhost(master)) { return; }
            LockAutoCenterStaffAutonomy(master);
            FillAutoCenterStaffMotives(master);
            BlockAutoCenterStaffGoingHome(master);
            // A head worker away from the lot is only sent back there this tick; all on-lot duties
            // wait until they arrive.
            if (master.LotCurrent != lot) { QueueAutoCenterStaffToLot(master, lot, "master"); return; }
            EnsureAutoCenterCustomerQueueGuard(master);
            CancelAutoCenterDepartureInteractionsOnly(master, lot);
            if (EnsureAutoCenterPersonalPaintDuty(master, lot)) { return; }
            if (EnsureAutoCenterPersonalRepairDuty(master, lot)) { return; }
            if (MigrateAutoCenterLegacyStoreWork(master, lot)) { return; }
            if (AutoCenterMasterIsRepairing(master)) { return; }
            EnsureAutoCenterMasterFixerCarDuty(master, playerMechanic, lot);
            }
            finally { ProfileClient.End(profileToken); }
        }
        #endregion

        #region Personal repair accounting

        /// <summary>
        /// A personal repair is active only for a live active-household car whose state has
        /// paid-service role 3 and which is the car currently parked in the customer slot for that
        /// role.
        /// </summary>
        public static bool IsAutoCenterPersonalRepairActive(CarOwnable car)
        {
            if (car == null || car.HasBeenDestroyed || !IsActiveHouseholdCar(car)) { return false; }
            VehicleState state = FindState(car.ObjectId);
            return state != null && state.PaidServiceRole == 3 && ReferenceEquals(GetParkedAutoCenterCustomerCar(3), car);
        }

        /// <summary>
        /// Starts the repair clock once. Later calls see a nonzero start tick, leave the times
        /// unchanged and still return true while the repair is active.
        /// </summary>
        public static bool BeginAutoCenterPersonalRepairWork(CarOwnable car)
        {
            if (!IsAutoCenterPersonalRepairActive(car)) { return false; }
            VehicleState state = FindState(car.ObjectId);
            if (state == null) { return false; }
            if (state.PaidServiceStartTick == 0L)
            {
                state.PaidServiceStartTick = SimClock.CurrentTicks;
                // The finish tick is the start plus the fixed repair length converted from sim
                // minutes into ticks.
                state.PaidServiceEndTick = state.PaidServiceStartTick + SimClock.ConvertToTicks(kAutoCenterPersonalRepairMinutes, TimeUnit.Minutes);
                UpdateStateIdentity(car, state, true);
                AutoCenterRepairLog("BEGIN car=" + car.ObjectId.ToString() + " start=" + state.PaidServiceStartTick.ToString() + " finish=" + state.PaidServiceEndTick.ToString() + " initial=" + state.PaidServiceStartPercent.ToString("0.00"));
            }
            return true;
        }

        #endregion
    }
}
