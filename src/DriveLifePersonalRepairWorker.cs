/*
 * Makes an auto-center master walk to a customer's car and act out a repair until the controller
 * reports that it is done. Run tries widening distance rings to reach the car, starts the work
 * through the controller, and then polls the controller's repair stage every pass of a loop. When
 * the stage changes, everything from the previous stage is torn down. Stage 1 plays a state
 * machine clip, or solo clips if that clip cannot be acquired. Stage 2 routes the mechanic to a
 * jig beside the car and, if its clip starts, moves him under the body. Each helper logs and
 * swallows ordinary exceptions but rethrows ResetException, and the finally block in Run repeats
 * the teardown so nothing is left behind on cancel or error.
 */
using System;
using System.Globalization;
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
    public sealed class DriveLifePersonalRepairWorker : Interaction<Sim, CarOwnable>
    {
        [DoesntRequireTuning]
        private sealed class Definition : InteractionDefinition<Sim, CarOwnable, DriveLifePersonalRepairWorker>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return DriveLifeMenuIcon.Key; }
            public InteractionVisualTypes GetVisualType { get { return InteractionVisualTypes.Programmed; } }
            public override string GetInteractionName(Sim actor, CarOwnable target, InteractionObjectPair pair) { return DriveText.L("Ремонт автомобиля клиента", "Repair Customer's Car"); }
            /// <summary>
            /// There is no autonomy check, so the interaction is offered to both player and
            /// autonomous requests whenever the actor is a master and the car's repair is active.
            /// </summary>
            public override bool Test(Sim actor, CarOwnable target, bool autonomous, ref GreyedOutTooltipCallback callback) { return DriveLifeController.IsAutoCenterMaster(actor) && DriveLifeController.IsAutoCenterPersonalRepairActive(target); }
        }

        public static readonly InteractionDefinition Singleton = new Definition();

        /// <summary>
        /// Phase 1 selects one clip; every other phase value selects the other. Null means no
        /// visual, either because the clip could not be acquired or because setup threw; in the
        /// second case the partly built client is disposed first. A non-null client is owned by the
        /// caller, who must pass it to StopRepairVisual with the same phase.
        /// </summary>
        private static StateMachineClient StartRepairVisual(Sim mechanic, int phase)
        {
            StateMachineClient smc = null;
            string clipName = phase == 1 ? "fixercar_store" : "PassOut";
            try
            {
                smc = StateMachineClient.Acquire(mechanic, clipName);
                if (smc == null)
                {
                    DriveLifeController.LogAutoCenterPersonalRepair("JAZZ_MISSING " + clipName);
                    return null;
                }
                smc.SetActor("x", mechanic);
                smc.EnterState("x", phase == 1 ? "EnterSim" : "Enter");
                if (phase == 1)
                {
                    smc.RequestState(false, "x", "WorkOnBody");
                }
                else
                {
                    smc.SetParameter("isKnockedOut", false);
                    smc.SetParameter("skipCollapse", true);
                    smc.RequestState(true, "x", "PassOut");
                    smc.RequestState(false, "x", "SleepLoop");
                }
                DriveLifeController.LogAutoCenterPersonalRepair("JAZZ_STARTED name=" + clipName);
                return smc;
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception ex)
            {
                DriveLifeController.LogAutoCenterPersonalRepair("JAZZ_START_ERROR " + clipName + " " + ex.ToString());
                if (smc != null)
                {
                    try { smc.Dispose(); }
                    catch { }
                }
                return null;
            }
        }

        /// <summary>
        /// The exit state is chosen from the phase, so it must be the phase the client was started
        /// with. Disposal sits in finally and runs even when the exit request throws.
        /// </summary>
        private static void StopRepairVisual(StateMachineClient smc, int phase)
        {
            if (smc == null) return;
            try
            {
                smc.RequestState(true, "x", phase == 1 ? "ExitSim" : "Exit");
                DriveLifeController.LogAutoCenterPersonalRepair("JAZZ_EXIT phase=" + phase);
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception ex)
            {
                DriveLifeController.LogAutoCenterPersonalRepair("JAZZ_EXIT_ERROR phase=" + phase + " " + ex.GetType().Name);
            }
            finally
            {
                try { smc.Dispose(); }
                catch (ResetException) { throw; }
                catch (Exception ex) { DriveLifeController.LogAutoCenterPersonalRepair("JAZZ_DISPOSE_ERROR " + ex.GetType().Name); }
            }
        }

        /// <summary>
        /// Failures are only logged, so a missing clip never breaks the repair loop that calls this
        /// on every pass.
        /// </summary>
        private static void PlayBodySprayClip(Sim mechanic, string clip)
        {
            if (mechanic == null || mechanic.HasBeenDestroyed) return;
            try
            {
                mechanic.PlaySoloAnimation(clip, true);
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception ex)
            {
                DriveLifeController.LogAutoCenterPersonalRepair("SPRAY_CLIP_ERROR " + clip + " " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Drops the height component and scales the rest to unit length. For example, (3, 7, 4)
        /// becomes (3, 0, 4) with length 5 and returns (0.6, 0, 0.8). A near-zero vector falls back
        /// to the flattened fallback, and if that is also near zero the result is (1, 0, 0).
        /// </summary>
        private static Vector3 NormalizeFlat(Vector3 value, Vector3 fallback)
        {
            Vector3 result = new Vector3(value.x, 0f, value.z);
            float length = (float)Math.Sqrt(result.x * result.x + result.z * result.z);
            if (length <= 0.0001f)
            {
                result = new Vector3(fallback.x, 0f, fallback.z);
                length = (float)Math.Sqrt(result.x * result.x + result.z * result.z);
                if (length <= 0.0001f) return new Vector3(1f, 0f, 0f);
            }
            result.x /= length;
            result.z /= length;
            return result;
        }

        private static void DestroyRepairJig(SocialJigOnePerson jig)
        {
            if (jig == null) return;
            try
            {
                jig.Destroy();
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception ex)
            {
                DriveLifeController.LogAutoCenterPersonalRepair("JIG_DESTROY_ERROR " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Returns a jig in the world that the mechanic has routed to, or null. A jig created here
        /// is destroyed on every failure path, so a non-null result is owned by the caller, who
        /// must pass it to DestroyRepairJig.
        /// </summary>
        private static SocialJigOnePerson TryCreateUnderCarJig(Sim mechanic, CarOwnable car, float sideOffset, float forwardOffset)
        {
            if (mechanic == null || mechanic.HasBeenDestroyed || car == null || car.HasBeenDestroyed) return null;
            SocialJigOnePerson jig = null;
            try
            {
                jig = GlobalFunctions.CreateObjectOutOfWorld("SleepingJig") as SocialJigOnePerson;
                if (jig == null)
                {
                    DriveLifeController.LogAutoCenterPersonalRepair("JIG_CREATE_FAILED");
                    return null;
                }
                // Each setup call has its own empty catch, so a failure there does not stop the
                // jig from being placed.
                try { jig.EnableFootprint("adultShape"); }
                catch { }
                try { jig.DisableFootprint("childShape"); }
                catch { }
                try { jig.RegisterParticipants(mechanic, null); }
                catch { }
                jig.AddToWorld();
                Vector3 forward = NormalizeFlat(car.ForwardVector, new Vector3(1f, 0f, 0f));
                // Forward turned a quarter turn in the ground plane: forward (1, 0, 0) gives right
                // (0, 0, 1).
                Vector3 right = new Vector3(-forward.z, 0f, forward.x);
                // Sign of the mechanic's offset projected on right. With the car at the origin
                // facing (1, 0, 0) and the mechanic at (0, 0, -2), the projection is -2, so the
                // sign is -1. A mechanic exactly on the centre line counts as +1.
                float sideSign = ((mechanic.Position.x - car.Position.x) * right.x + (mechanic.Position.z - car.Position.z) * right.z) >= 0f ? 1f : -1f;
                Vector3 lateral = right * sideSign;
                // With forward (1, 0, 0), sign -1, side 0.06 and forward 1.34, the jig lands at
                // the car's position plus (1.34, 0, -0.06).
                Vector3 jigPosition = car.Position + (lateral * sideOffset) + (forward * forwardOffset);
                jig.SetPosition(jigPosition);
                jig.SetForward(forward * sideSign);
                Route route = mechanic.CreateRoute();
                route.DoRouteFail = false;
                // The jig, the mechanic and the car are all ignored so that the target slot, which
                // sits close to the car, is not treated as blocked.
                route.AddObjectToIgnoreForRoute(jig.ObjectId);
                route.AddObjectToIgnoreForRoute(mechanic.ObjectId);
                route.AddObjectToIgnoreForRoute(car.ObjectId);
                route.PlanToSlot(jig, jig.GetRoutingSlots());
                if (!mechanic.DoRoute(route))
                {
                    DriveLifeController.LogAutoCenterPersonalRepair("JIG_ROUTE_FAILED side=" + sideOffset.ToString("0.00", CultureInfo.InvariantCulture) + " forward=" + forwardOffset.ToString("0.00", CultureInfo.InvariantCulture));
                    DestroyRepairJig(jig);
                    return null;
                }
                DriveLifeController.LogAutoCenterPersonalRepair("JIG_ROUTE_OK side=" + sideOffset.ToString("0.00", CultureInfo.InvariantCulture) + " forward=" + forwardOffset.ToString("0.00", CultureInfo.InvariantCulture));
                return jig;
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception ex)
            {
                DriveLifeController.LogAutoCenterPersonalRepair("JIG_ERROR " + ex.GetType().Name);
                if (jig != null) DestroyRepairJig(jig);
                return null;
            }
        }

        /// <summary>
        /// Five placements are tried in order. The sideways offset grows from 0.06 to 0.52 while
        /// the forward offset shrinks from 1.34 to 0.60, and the first successful route wins. Each
        /// failed try destroys its own jig, so at most one jig exists, and null means all five
        /// failed.
        /// </summary>
        private static SocialJigOnePerson RouteMechanicUnderCar(Sim mechanic, CarOwnable car)
        {
            SocialJigOnePerson jig = TryCreateUnderCarJig(mechanic, car, 0.06f, 1.34f);
            if (jig != null) return jig;
            jig = TryCreateUnderCarJig(mechanic, car, 0.12f, 1.18f);
            if (jig != null) return jig;
            jig = TryCreateUnderCarJig(mechanic, car, 0.20f, 1.02f);
            if (jig != null) return jig;
            jig = TryCreateUnderCarJig(mechanic, car, 0.34f, 0.82f);
            if (jig != null) return jig;
            return TryCreateUnderCarJig(mechanic, car, 0.52f, 0.60f);
        }

        /// <summary>
        /// Moves the mechanic directly, without routing, to 0.02 to the side and 2.12 forward of
        /// the car's origin, facing across it. The open-floor position and facing that the caller
        /// saved before any jig route are where he goes back to.
        /// </summary>
        private static bool PlaceMechanicUnderBody(Sim mechanic, CarOwnable car, Vector3 safePosition, Vector3 safeForward)
        {
            // The move is refused across lots.
            if (mechanic == null || mechanic.HasBeenDestroyed || car == null || car.HasBeenDestroyed || mechanic.LotCurrent != car.LotCurrent) return false;
            try
            {
                // The side is taken from the saved open-floor position rather than the current
                // one, which may already be at a jig.
                Vector3 forward = NormalizeFlat(car.ForwardVector, new Vector3(1f, 0f, 0f));
                Vector3 right = new Vector3(-forward.z, 0f, forward.x);
                float sideSign = ((safePosition.x - car.Position.x) * right.x + (safePosition.z - car.Position.z) * right.z) >= 0f ? 1f : -1f;
                Vector3 workerPosition = car.Position + (right * sideSign) * 0.02f + (forward * 2.12f);
                // Height is copied from the saved position, not from the car.
                workerPosition.y = safePosition.y;
                mechanic.SetPosition(workerPosition);
                mechanic.SetForward(right * sideSign);
                DriveLifeController.LogAutoCenterPersonalRepair("UNDERCAR_NPC_POSITIONED side=" + sideSign.ToString("0", CultureInfo.InvariantCulture) + " car=" + car.ObjectId);
                return true;
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception ex)
            {
                DriveLifeController.LogAutoCenterPersonalRepair("UNDERCAR_NPC_POSITION_ERROR " + ex.GetType().Name);
                // On failure the mechanic is put back at the saved spot; only ResetException
                // escapes this inner cleanup.
                try
                {
                    mechanic.SetPosition(safePosition);
                    mechanic.SetForward(safeForward);
                }
                catch (ResetException)
                {
                    throw;
                }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// Teleports without routing. Run calls this only while movedUnderCar is set.
        /// </summary>
        private static void ReturnMechanicToOpenFloor(Sim mechanic, Vector3 safePosition, Vector3 safeForward)
        {
            if (mechanic == null || mechanic.HasBeenDestroyed) return;
            try
            {
                mechanic.SetPosition(safePosition);
                mechanic.SetForward(safeForward);
                DriveLifeController.LogAutoCenterPersonalRepair("UNDERCAR_NPC_RETURNED");
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception ex)
            {
                DriveLifeController.LogAutoCenterPersonalRepair("UNDERCAR_NPC_RETURN_ERROR " + ex.GetType().Name);
            }
        }

        public override bool Run()
        {
            // The same two checks as Test are repeated because conditions can change between the
            // menu test and the run.
            if (!DriveLifeController.IsAutoCenterMaster(Actor) || !DriveLifeController.IsAutoCenterPersonalRepairActive(Target)) return false;
            // These locals hold what the current phase has created. Both the phase-change branch
            // and finally release them in the same order: return to floor, stop the visual,
            // destroy the jig, stop the spray clip.
            StateMachineClient smc = null;
            SocialJigOnePerson jig = null;
            bool movedUnderCar = false;
            Vector3 safePosition = new Vector3(0f, 0f, 0f);
            Vector3 safeForward = new Vector3(1f, 0f, 0f);
            int activePhase = 0;
            bool sprayClipActive = false;
            try
            {
                // Each fallback ring lies farther out than the one before; the first successful
                // route is used.
                bool routed = Actor.RouteToObjectRadialRange(Target, 0.65f, 1.05f);
                if (!routed) routed = Actor.RouteToObjectRadialRange(Target, 0.95f, 1.25f);
                if (!routed) routed = Actor.RouteToObjectRadialRange(Target, 1.15f, 1.55f);
                if (!routed) routed = Actor.RouteToObjectRadialRange(Target, 1.55f, 2.05f);
                if (!routed) routed = Actor.RouteToObjectRadialRange(Target, 1.70f, 3.20f);
                if (!routed)
                {
                    DriveLifeController.LogAutoCenterPersonalRepair("ROUTE_FAILED");
                    return false;
                }
                // The flat distance to the car is only logged.
                float dx = Actor.Position.x - Target.Position.x;
                float dz = Actor.Position.z - Target.Position.z;
                float distance = (float)Math.Sqrt(dx * dx + dz * dz);
                DriveLifeController.LogAutoCenterPersonalRepair("ARRIVED car=" + Target.ObjectId + " distance=" + distance.ToString("0.00", CultureInfo.InvariantCulture));
                // A refusal here returns before anything has been created, so finally has nothing
                // to release.
                if (!DriveLifeController.BeginAutoCenterPersonalRepairWork(Target)) return false;
                // The loop ends on cancel, on a destroyed actor or car, when the controller
                // reports the repair inactive, or at stage 0 below.
                while (!Cancelled && Actor != null && !Actor.HasBeenDestroyed && Target != null && !Target.HasBeenDestroyed && DriveLifeController.IsAutoCenterPersonalRepairActive(Target))
                {
                    int phase = DriveLifeController.GetAutoCenterPersonalRepairStage(Target);
                    if (phase == 0) break;
                    if (phase != activePhase)
                    {
                        // The return to the open floor runs before the visual is stopped, so the
                        // exit state plays where the mechanic will stay.
                        if (movedUnderCar)
                        {
                            ReturnMechanicToOpenFloor(Actor, safePosition, safeForward);
                            movedUnderCar = false;
                        }
                        if (smc != null)
                        {
                            StopRepairVisual(smc, activePhase);
                            smc = null;
                        }
                        if (jig != null)
                        {
                            DestroyRepairJig(jig);
                            jig = null;
                        }
                        if (sprayClipActive)
                        {
                            PlayBodySprayClip(Actor, "a2o_fixerUpCar_sprayCar_stop_x");
                            sprayClipActive = false;
                        }
                        activePhase = phase;
                        DriveLifeController.LogAutoCenterPersonalRepair("PHASE=" + phase + " car=" + Target.ObjectId);
                        // Only stage 2 uses a jig. Any other stage except 1 gets the non-1 clip
                        // with no jig and no placement.
                        if (phase == 2)
                        {
                            // The open-floor spot is saved before the jig route takes him under
                            // the body, so the return puts him back there.
                            safePosition = Actor.Position;
                            safeForward = Actor.ForwardVector;
                            jig = RouteMechanicUnderCar(Actor, Target);
                            // With no jig, the stage continues wherever the first route left the
                            // mechanic near the car.
                            if (jig == null) DriveLifeController.LogAutoCenterPersonalRepair("JIG_FALLBACK_NEAR_CAR");
                        }
                        smc = StartRepairVisual(Actor, phase);
                        // The mechanic is moved under the body only when the clip started;
                        // movedUnderCar records this so the return always follows.
                        if (phase == 2 && smc != null) movedUnderCar = PlaceMechanicUnderBody(Actor, Target, safePosition, safeForward);
                        // Without a state machine, stage 1 falls back to solo clips: a start clip
                        // now, a loop clip on each pass, and a stop clip when the stage ends or
                        // Run exits.
                        if (phase == 1 && smc == null)
                        {
                            sprayClipActive = true;
                            DriveLifeController.LogAutoCenterPersonalRepair("SPRAY_CLIP_FALLBACK");
                            PlayBodySprayClip(Actor, "a2o_fixerUpCar_sprayCar_start_x");
                        }
                    }
                    if (phase == 1)
                    {
                        if (sprayClipActive) PlayBodySprayClip(Actor, "a2o_fixerUpCar_sprayCar_loop01_x");
                    }
                    // Yields to the simulator so the stage is polled again on the next wake
                    // instead of blocking.
                    Simulator.Sleep(30);
                }
                DriveLifeController.LogAutoCenterPersonalRepair("FINISHED");
                // True covers both a finished repair and a cancel; only an error or a failed start
                // returns false.
                return true;
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception ex)
            {
                DriveLifeController.LogAutoCenterPersonalRepair("ERROR " + ex.ToString());
                return false;
            }
            finally
            {
                // Repeats the phase-change teardown for whatever the last phase left behind. It
                // runs on every exit path, including a rethrown ResetException.
                if (movedUnderCar) ReturnMechanicToOpenFloor(Actor, safePosition, safeForward);
                if (smc != null) StopRepairVisual(smc, activePhase);
                if (jig != null) DestroyRepairJig(jig);
                if (sprayClipActive) PlayBodySprayClip(Actor, "a2o_fixerUpCar_sprayCar_stop_x");
            }
        }
    }
}
