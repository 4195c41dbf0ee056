/*
 * Manages the Store FixerCar repair cars on the auto center lot. One part dumps the reflection
 * metadata and IL of the car's FixerCar types into a diagnostic export, once per runtime type. A
 * second part replaces each Store car's native engine and body work entries with employee-only
 * entries, and checks, queues or cancels a player mechanic's work on them. The rest tracks repair
 * bays: BindAutoCenterRepairBayCars ties live Store cars to saved bays, first by object id and
 * then by nearest squared distance. The obstacle, occupancy, finished-car and spawn helpers reuse
 * the same bay positions and distance thresholds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.UI;
using Sims3.UI.CAS;

namespace VelvaLia.DriveLife {
    public partial class DriveLifeController {
        /// Read the current game assembly's FixerCar metadata. The exported
        /// fields, method bodies and referenced tokens are written to the report.
        private static void AppendAutoCenterStoreRuntimeType(StringBuilder report,
            Type type, GameObject car) {
            // The 220000-character cap is checked here and again before each method, but not
            // inside the field loop, so one type's fields can push the report past it. Once the
            // cap is reached, later types and methods are skipped without any marker.
            if (type == null || report.Length > 220000) {
                return;
            }
            // DeclaredOnly keeps inherited members out, so each type in the base-type walk of
            // ReportAutoCenterStoreRuntime reports only its own fields and methods.
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic |
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
            report.Append("\r\nTYPE ").Append(type.AssemblyQualifiedName).Append("\r\n");
            foreach (FieldInfo field in type.GetFields(flags)) {
                report.Append("FIELD ").Append(field.MetadataToken.ToString("X8")).Append(" ")
                    .Append(field.FieldType.FullName).Append(" ").Append(field.Name);
                // Values are read only for primitive and enum fields and are written with the
                // invariant culture. Static fields are read with a null target; instance fields
                // are read only when car is an instance of the declaring type, so nested job types
                // list their fields without values. A read that throws also leaves the line
                // without a value.
                if (field.FieldType.IsPrimitive || field.FieldType.IsEnum) {
                    try {
                        if (field.IsStatic || field.DeclaringType.IsInstanceOfType(car)) {
                            report.Append(" = ").Append(Convert.ToString(
                                field.GetValue(field.IsStatic ? null : car),
                                CultureInfo.InvariantCulture));
                        }
                    } catch {
                    }
                }
                report.Append("\r\n");
            }
            foreach (MethodInfo method in type.GetMethods(flags)) {
                // Checked per method, so a large type stops partway through its method list once
                // the report is full.
                if (report.Length > 220000) {
                    return;
                }
                report.Append("METHOD ").Append(method.MetadataToken.ToString("X8")).Append(" ")
                    .Append(method.ToString()).Append("\r\n");
                try {
                    MethodBody body = method.GetMethodBody();
                    // Abstract and extern methods have no body and keep only their METHOD line.
                    if (body == null) {
                        continue;
                    }
                    foreach (LocalVariableInfo local in body.LocalVariables) {
                        report.Append("LOCAL ").Append(local.LocalIndex.ToString()).Append(" ")
                            .Append(local.LocalType.FullName).Append("\r\n");
                    }
                    byte[] il = body.GetILAsByteArray();
                    if (il == null) {
                        continue;
                    }
                    // The whole body is written as dash-separated hex pairs, the format
                    // BitConverter.ToString produces.
                    report.Append("IL ").Append(BitConverter.ToString(il)).Append("\r\n");
                    List<int> tokens = new List<int>();
                    // Every byte offset is tried as the start of a 32-bit value, not only
                    // instruction operand positions. The bound i + 4 <= il.Length keeps the last
                    // read inside the array; for a 6-byte body, offsets 0, 1 and 2 are read.
                    for (int i = 0; i + 4 <= il.Length; i++) {
                        int token = BitConverter.ToInt32(il, i);
                        // The top byte of a metadata token selects its table, and only the listed
                        // table numbers are kept. A token already in the list is skipped, so each
                        // one is resolved and printed at most once per method.
                        int table = unchecked((int)((uint)token >> 24));
                        if (table != 1 && table != 2 && table != 4 && table != 6 && table != 10
                            && table != 27 && table != 112 || tokens.Contains(token)) {
                            continue;
                        }
                        tokens.Add(token);
                        // A null result from AutoCenterStoreRuntimeReference prints nothing for
                        // that token.
                        string resolved = AutoCenterStoreRuntimeReference(method.Module, token);
                        if (resolved != null) {
                            report.Append("TOKEN ").Append(token.ToString("X8"))
                                .Append(" ").Append(resolved).Append("\r\n");
                        }
                    }
                } catch (Exception e) {
                    // Any failure while reading the body, its locals or a token ends this method's
                    // entry with a BODY UNAVAILABLE line naming the exception type. The next
                    // method is still processed.
                    report.Append("BODY UNAVAILABLE ").Append(e.GetType().Name).Append("\r\n");
                }
            }
        }

        /// <summary>
        /// Builds one text report per car runtime type and hands it to WriteDiagnosticExport.
        /// </summary>
        private static void ReportAutoCenterStoreRuntime(GameObject car) {
            if (car == null || sAutoCenterStoreRuntimeReported.Contains(car.GetType())) {
                return;
            }
            // The type is recorded before the report is built, so a failed attempt is not retried
            // for later cars of the same type.
            sAutoCenterStoreRuntimeReported.Add(car.GetType());
            try {
                StringBuilder report = new StringBuilder("STORE RUNTIME 0.1.4ay\r\n");
                // Walks from the runtime type through every base type and reports only types whose
                // full name contains FixerCar, ignoring case. Bases such as GameObject therefore
                // add nothing.
                for (Type type = car.GetType(); type != null; type = type.BaseType) {
                    string full = type.FullName ?? "";
                    if (full.IndexOf("FixerCar", StringComparison.OrdinalIgnoreCase) < 0) {
                        continue;
                    }
                    AppendAutoCenterStoreRuntimeType(report, type, car);
                    // Only nested types named exactly like the engine and body job constants are
                    // reported. Each one is followed by all of its own nested types, one level
                    // further down, and deeper levels are not visited.
                    foreach (Type nested in type.GetNestedTypes(BindingFlags.Public |
                        BindingFlags.NonPublic)) {
                        if (nested.Name != kAutoCenterEngineJob
                            && nested.Name != kAutoCenterBodyJob) {
                            continue;
                        }
                        AppendAutoCenterStoreRuntimeType(report, nested, car);
                        foreach (Type deeper in nested.GetNestedTypes(BindingFlags.Public |
                            BindingFlags.NonPublic)) {
                            AppendAutoCenterStoreRuntimeType(report, deeper, car);
                        }
                    }
                }
                WriteDiagnosticExport("DriveLife_STORE_CODE__", report.ToString());
            } catch (ResetException) {
                throw;
            } catch (Exception e) {
                LogAutoCenterStoreWork("RUNTIME DETAILS unavailable " + e.GetType().Name);
            }
        }

        /// The worker may select only its own queued FixerCar work.
        private static GameObject AutoCenterPlayerStoreWorkTarget(Sim worker, Lot lot) {
            // Scans the queue in snapshot order and returns the first entry whose target is a
            // live, unfinished Store car on the given lot and that AutoCenterFixerCarJob maps to a
            // non-empty job. Returns null when nothing qualifies, including for an empty queue.
            List<InteractionInstance> queue = AutoCenterQueueSnapshot(worker);
            for (int i = 0; i < queue.Count; i++) {
                InteractionInstance queued = queue[i];
                GameObject selected = queued == null ? null : queued.Target as GameObject;
                if (selected != null && !selected.HasBeenDestroyed
                    && object.ReferenceEquals(selected.LotCurrent, lot)
                    && IsAutoCenterStoreFixerCar(selected)
                    && !AutoCenterFixerCarIsFixed(selected)
                    && AutoCenterFixerCarJob(queued, selected).Length > 0) {
                    return selected;
                }
            }
            return null;
        }

        /// Queued body/engine work ends if the underlying car has been
        /// destroyed and replaced.
        private static void CancelAutoCenterDestroyedStoreWork(Sim worker) {
            // A worker without an interaction queue has nothing to cancel.
            if (worker == null || worker.InteractionQueue == null) {
                return;
            }
            List<InteractionInstance> queue = AutoCenterQueueSnapshot(worker);
            for (int i = 0; i < queue.Count; i++) {
                InteractionInstance queued = queue[i];
                GameObject target = queued == null ? null : queued.Target as GameObject;
                // Only entries whose target is already destroyed and that still map to a FixerCar
                // job are cancelled. Live targets and unrelated interactions stay queued.
                if (target == null || !target.HasBeenDestroyed
                    || AutoCenterFixerCarJob(queued, target).Length == 0) {
                    continue;
                }
                try {
                    // The loop walks the snapshot list while cancelling on the live queue. A
                    // cancel that throws anything other than ResetException is ignored, logs
                    // nothing, and the loop moves on.
                    worker.InteractionQueue.CancelInteraction(queued, false);
                    LogAutoCenterStoreWork("RELEASE replaced Store car worker=" +
                        worker.ObjectId.ToString());
                } catch (ResetException) {
                    throw;
                } catch {
                }
            }
        }

        /// Accept only native Store child definitions. Our own definitions
        /// also live in the FixerCar Interactions list and must not
        /// be hidden or removed by this restriction.
        private static string AutoCenterNativeFixerWorkFromDefinition(
            InteractionDefinition def) {
            // Returns the engine or body job constant. It returns an empty string for null, for
            // types in the mod's own namespace, for types without FixerCar in the full name, for
            // other FixerCar children, and on any reflection failure.
            if (def == null) {
                return "";
            }
            try {
                Type type = def.GetType();
                string full = type.FullName ?? "";
                // Checked before the FixerCar test, so no type from the mod's own namespace can
                // reach the job match, whatever its name contains.
                if (full.IndexOf("VelvaLia.DriveLife",
                    StringComparison.Ordinal) >= 0) {
                    return "";
                }
                if (full.IndexOf("FixerCar", StringComparison.OrdinalIgnoreCase) < 0) {
                    return "";
                }
                // The engine match is tested before the body match, so a full name containing both
                // constants counts as engine work. Matching ignores case and may hit anywhere in
                // the full name, including a nested type's path.
                if (full.IndexOf(kAutoCenterEngineJob, StringComparison.OrdinalIgnoreCase) >= 0) {
                    return kAutoCenterEngineJob;
                }
                if (full.IndexOf(kAutoCenterBodyJob, StringComparison.OrdinalIgnoreCase) >= 0) {
                    return kAutoCenterBodyJob;
                }
            } catch (ResetException) {
                throw;
            } catch {
            }
            return "";
        }

        /// Remove only the one native pair. The remaining records must
        /// survive untouched.
        private static bool RemoveAutoCenterNativeStoreWorkPair(GameObject car,
            InteractionObjectPair pair) {
            // Returns true only when the pair can be shown to be gone afterwards.
            if (car == null || pair == null) {
                return false;
            }
            try {
                // When the car exposes an Interactions list, that list alone decides the result,
                // and a pair missing from it returns false without trying reflection. A null list,
                // or an exception here, falls through to the RemoveInteractionByRef route below.
                IList direct = car.Interactions;
                if (direct != null) {
                    if (!direct.Contains(pair)) {
                        return false;
                    }
                    direct.Remove(pair);
                    // Remove deletes one occurrence, so if the pair was listed twice, the
                    // remaining copy makes the result false.
                    return !direct.Contains(pair);
                }
            } catch (ResetException) {
                throw;
            } catch {
            }
            try {
                // Searches instance methods named RemoveInteractionByRef that take exactly one
                // parameter, in the order CachedMethods returns them.
                MethodInfo[] methods = CachedMethods(car.GetType(),
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                for (int i = 0; i < methods.Length; i++) {
                    if (methods[i].Name != "RemoveInteractionByRef") {
                        continue;
                    }
                    ParameterInfo[] parameters = CachedParameters(methods[i]);
                    if (parameters.Length != 1) {
                        continue;
                    }
                    // The argument is the pair itself when the parameter type accepts it,
                    // otherwise its InteractionDefinition; if neither fits, the overload is
                    // skipped. The first overload that accepts an argument is invoked and settles
                    // the result, and later overloads are not tried.
                    object argument = parameters[0].ParameterType.IsInstanceOfType(pair)
                        ? (object)pair
                        : parameters[0].ParameterType.IsInstanceOfType(pair.InteractionDefinition)
                            ? (object)pair.InteractionDefinition
                            : null;
                    if (argument == null) {
                        continue;
                    }
                    methods[i].Invoke(car, new object[] { argument });
                    // Success is confirmed by scanning the remaining interactions by reference. An
                    // exception from the invoke or from this scan is swallowed, and the method
                    // returns false.
                    foreach (InteractionObjectPair remaining in car.Interactions) {
                        if (object.ReferenceEquals(remaining, pair)) {
                            return false;
                        }
                    }
                    return true;
                }
            } catch (ResetException) {
                throw;
            } catch {
            }
            return false;
        }

        /// Replace the native body and engine work entries of a Store car
        /// with the employee-only entries. Removal happens only after the
        /// enumeration of the car's interactions has ended.
        private static void InstallAutoCenterEmployeeOnlyStoreWorkMenu(
            GameObject car, Lot lot) {
            // Destroyed cars, cars off the given lot and non-Store objects are skipped, so callers
            // may pass every object on the lot.
            if (car == null || car.HasBeenDestroyed || lot == null
                || !object.ReferenceEquals(car.LotCurrent, lot)
                || !IsAutoCenterStoreFixerCar(car)) {
                return;
            }
            try {
                List<InteractionObjectPair> nativePairs =
                    new List<InteractionObjectPair>();
                // Native entries are selected with AutoCenterNativeFixerWorkFromDefinition. Once
                // earlier calls have removed them, this list stays empty on later passes.
                foreach (InteractionObjectPair pair in car.Interactions) {
                    if (pair != null && AutoCenterNativeFixerWorkFromDefinition(
                        pair.InteractionDefinition).Length > 0) {
                        nativePairs.Add(pair);
                    }
                }
                for (int i = 0; i < nativePairs.Count; i++) {
                    InteractionObjectPair pair = nativePairs[i];
                    // The job name is recomputed for each collected pair and is non-empty, because
                    // the same test selected the pair.
                    string native = AutoCenterNativeFixerWorkFromDefinition(
                        pair.InteractionDefinition);
                    // The native definition is recorded under the car type and job before the
                    // removal attempt, so it is kept even when removal fails.
                    RememberAutoCenterStoreDefinition(car.GetType(), native,
                        pair.InteractionDefinition);
                    // A failed removal is logged and the loop moves on; the employee entries below
                    // are still added.
                    if (!RemoveAutoCenterNativeStoreWorkPair(car, pair)) {
                        Log("AUTOCENTER STORE WORK MENU REMOVE FAILED job=" + native);
                        continue;
                    }
                    Log("AUTOCENTER STORE WORK MENU EMPLOYEE ONLY job=" + native +
                        " car=" + car.ObjectId.ToString());
                }
                // Runs on every call and adds the employee entries only while the car is
                // unfinished; a fixed car gets none from this call.
                if (!AutoCenterFixerCarIsFixed(car)) {
                    AddInteraction(car, DriveLifeStoreEmployeeEngineWork.Singleton);
                    AddInteraction(car, DriveLifeStoreEmployeeBodyWork.Singleton);
                }
            } catch (ResetException) {
                throw;
            } catch (Exception e) {
                ReportErrorOnce("AUTOCENTER_STORE_MENU_RESTRICT", e);
            }
        }

        /// <summary>
        /// Applies InstallAutoCenterEmployeeOnlyStoreWorkMenu to every object PerformanceLotObjects
        /// returns for the lot, and that method filters out non-Store objects itself. A null lot or
        /// a null object array does nothing.
        /// </summary>
        private static void MaintainAutoCenterEmployeeOnlyStoreWorkMenus(Lot lot) {
            if (lot == null) {
                return;
            }
            try {
                GameObject[] objects = PerformanceLotObjects<GameObject>(lot);
                if (objects == null) {
                    return;
                }
                for (int i = 0; i < objects.Length; i++) {
                    InstallAutoCenterEmployeeOnlyStoreWorkMenu(objects[i], lot);
                }
            } catch (ResetException) {
                throw;
            } catch (Exception e) {
                ReportErrorOnce("AUTOCENTER_STORE_MENUS", e);
            }
        }

        /// Only an active-household mechanic on the auto center lot may work
        /// on an unfinished Store car on that lot.
        public static bool CanPlayerWorkOnAutoCenterStoreCar(Sim sim, GameObject car) {
            // Every condition must hold: the sim is in the active household and is a player
            // mechanic, and the car is live, a Store FixerCar and not fixed. Both the sim and the
            // car must also stand on the lot AutoCenterLot returns, and a null auto center lot
            // gives false.
            if (sim == null || car == null || car.HasBeenDestroyed
                || !sim.IsInActiveHousehold || !IsAutoCenterPlayerMechanic(sim)) {
                return false;
            }
            Lot lot = AutoCenterLot();
            return lot != null && object.ReferenceEquals(car.LotCurrent, lot)
                && object.ReferenceEquals(sim.LotCurrent, lot)
                && IsAutoCenterStoreFixerCar(car) && !AutoCenterFixerCarIsFixed(car);
        }

        public static bool CanPlayerChooseAutoCenterStoreJob(Sim sim,
            GameObject car, string job, ref GreyedOutTooltipCallback tooltip) {
            // The checks run in a fixed order, and the first failure decides the tooltip. General
            // ineligibility or an unknown job returns false with tooltip unchanged. After that
            // come, in order, a job already in this sim's queue, a job held by another mechanic
            // and a missing native definition. On success tooltip is also left unchanged.
            if (!CanPlayerWorkOnAutoCenterStoreCar(sim, car)) {
                return false;
            }
            if (job != kAutoCenterEngineJob && job != kAutoCenterBodyJob) {
                return false;
            }
            if (AutoCenterWorkerHoldsStoreJob(sim, car, job, false)) {
                // The text is produced inside a delegate, so DriveText.L runs only when the
                // tooltip callback is invoked.
                tooltip = delegate {
                    return DriveText.L("Эта работа уже есть в вашей очереди.",
                        "This job is already in your queue.");
                };
                return false;
            }
            if (AutoCenterStoreJobBlockedByOther(sim, car, job)) {
                tooltip = delegate {
                    return DriveText.L("Этой работой уже занимается другой мастер. "
                        + "Выберите другую часть машины.",
                        "Another mechanic is already doing this job. Choose another part of the car.");
                };
                return false;
            }
            if (FindAutoCenterStoreDefinition(car, job) == null) {
                tooltip = delegate {
                    return DriveText.L("Для этой машины не найдено штатное действие ремонта.",
                        "No standard repair interaction was found for this car.");
                };
                return false;
            }
            return true;
        }

        /// The submission still uses the shared validator. Only the exact
        /// chosen FixerCar work is queued.
        public static bool QueuePlayerAutoCenterStoreWork(Sim sim,
            GameObject car, string job) {
            // Eligibility and the job name are checked again at submission. The queue-duplicate,
            // other-mechanic and definition checks of CanPlayerChooseAutoCenterStoreJob are not
            // repeated here.
            if (!CanPlayerWorkOnAutoCenterStoreCar(sim, car)) {
                return false;
            }
            if (job != kAutoCenterBodyJob && job != kAutoCenterEngineJob) {
                return false;
            }
            bool queued = QueueAutoCenterFixerCarJob(sim, car, job, false);
            // Only after a successful queue is the customer queue guard installed for the sim and
            // departure interactions on the auto center lot cancelled. Both outcomes are logged.
            if (queued) {
                EnsureAutoCenterCustomerQueueGuard(sim);
                CancelAutoCenterDepartureInteractionsOnly(sim, AutoCenterLot());
            }
            Log("AUTOCENTER PLAYER STORE WORK job=" + job +
                " queued=" + queued.ToString());
            return queued;
        }

        private static bool IsAutoCenterStoreFixerCar(GameObject obj) {
            // Matches by runtime type name: the exact Store type, any type simply named FixerCar,
            // a full name ending in .FixerCar, or a type named FixerCarFixed. Destroyed objects
            // never match, so a replaced car stops counting as soon as it is destroyed.
            if (obj == null || obj.HasBeenDestroyed) {
                return false;
            }
            Type type = obj.GetType();
            if (type == null) {
                return false;
            }
            string full = type.FullName ?? "";
            string name = type.Name ?? "";
            return full == "Sims3.Store.Objects.FixerCar"
                || name == "FixerCar"
                || full.EndsWith(".FixerCar", StringComparison.Ordinal)
                || (name == "FixerCarFixed" && full.IndexOf("FixerCar",
                    StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static GameObject FindAutoCenterFixerCar(Lot lot) {
            if (lot == null) {
                return null;
            }
            try {
                // Prefers the first unfinished Store car on the lot in array order. If all are
                // finished it returns the first finished one, and it returns null when there is
                // none or on a non-reset failure.
                GameObject[] objects = PerformanceLotObjects<GameObject>(lot);
                if (objects == null) {
                    return null;
                }
                GameObject fixedCar = null;
                for (int i = 0; i < objects.Length; i++) {
                    GameObject obj = objects[i];
                    if (obj == null || obj.LotCurrent != lot
                        || !IsAutoCenterStoreFixerCar(obj)) {
                        continue;
                    }
                    if (!AutoCenterFixerCarIsFixed(obj)) {
                        return obj;
                    }
                    if (fixedCar == null) {
                        fixedCar = obj;
                    }
                }
                return fixedCar;
            } catch (ResetException) {
                throw;
            } catch (Exception) {
                return null;
            }
        }

        private static float AutoCenterBayDistanceSquared(AutoCenterRepairBay bay,
            GameObject obj) {
            // Returns the squared 3D distance with height included, so thresholds elsewhere are
            // squared: 0.25 means 0.5 m, 4 means 2 m and 100 means 10 m. For example, a car at
            // offset (3, 0, 4) gives 9 + 0 + 16 = 25, which is inside 100 but outside 4. A null
            // bay or object gives float.MaxValue, which fails every threshold.
            if (bay == null || obj == null) {
                return float.MaxValue;
            }
            Vector3 position = obj.Position;
            float dx = position.x - bay.X;
            float dy = position.y - bay.Y;
            float dz = position.z - bay.Z;
            return dx * dx + dy * dy + dz * dz;
        }

        /// A bay may own only its own Store car. Magic Store orders can keep
        /// several broken cars active; enormous distances let unrelated cars
        /// masquerade as every slot at once. This bounded, conservative test
        /// also allows for a routine pushed or slightly off-center Store car:
        /// another saved bay may not be closer to that object, which keeps
        /// adjacent sale spots separated.
        private static bool AutoCenterBayAt(AutoCenterRepairBay bay,
            GameObject obj) {
            if (bay == null || obj == null) {
                return false;
            }
            // Uses the global saved bay list; the ownership checks below compare bays only within
            // the same LotId.
            List<AutoCenterRepairBay> bays = sSavedAutoCenterRepairBays;
            if (IsAutoCenterStoreFixerCar(obj)) {
                // For Store cars, object ids outrank geometry. A car recorded as this bay's
                // current or sale-ready car belongs here at any distance, and one recorded by
                // another bay on the same lot never belongs here.
                ulong objectId = obj.ObjectId.Value;
                if (bay.CurrentCarObjectId == objectId
                    || bay.SaleReadyObjectId == objectId) {
                    return true;
                }
                if (bays != null) {
                    for (int i = 0; i < bays.Count; i++) {
                        if (bays[i] != null && !object.ReferenceEquals(bays[i], bay)
                            && bays[i].LotId == bay.LotId
                            && (bays[i].CurrentCarObjectId == objectId
                                || bays[i].SaleReadyObjectId == objectId)) {
                            return false;
                        }
                    }
                }
                /// While the bay is awaiting delivery, the empty old spot must
                /// not recognize passing road traffic as a new sale. A
                /// deliberate local move of 0.5 m is still acceptable.
                if (AutoCenterBayAwaitingDelivery(bay)
                    && AutoCenterBayDistanceSquared(bay, obj) > 0.25f) {
                    return false;
                }
            }
            // The geometric test applies to every object: anything farther than 10 m fails, and a
            // strictly closer bay on the same lot claims the object. With bays 3 m and 5 m away,
            // the squared values 9 and 25 mean only the nearer bay accepts it; at equal distance
            // both bays accept it.
            float distance = AutoCenterBayDistanceSquared(bay, obj);
            if (distance > 100f) {
                return false;
            }
            if (bays != null) {
                for (int i = 0; i < bays.Count; i++) {
                    if (bays[i] != null && !object.ReferenceEquals(bays[i], bay)
                        && bays[i].LotId == bay.LotId
                        && AutoCenterBayDistanceSquared(bays[i], obj) < distance) {
                        return false;
                    }
                }
            }
            return true;
        }

        /// Only the bay's owned sale object or direct contact with that bay's
        /// lift/workspace may block a new car. A distant third-party object
        /// must not prevent the next sold position from being restored.
        private static bool AutoCenterBayOccupied(Lot lot,
            AutoCenterRepairBay bay, GameObject[] objects) {
            if (lot == null || bay == null || objects == null) {
                return false;
            }
            // Only live Store cars and CarOwnable objects on the lot count. A Store car goes
            // straight to AutoCenterBayAt, so its owner ids or the 10 m and nearest-bay rules
            // decide. Any other car must also lie within 2 m of the bay, and the first match
            // returns true.
            for (int i = 0; i < objects.Length; i++) {
                GameObject obj = objects[i];
                if (obj == null || obj.HasBeenDestroyed || obj.LotCurrent != lot
                    || (!IsAutoCenterStoreFixerCar(obj)
                        && !(obj is CarOwnable))) {
                    continue;
                }
                /// Only the bay's own Store car or direct contact with its
                /// repair footprint blocks reuse.
                if ((IsAutoCenterStoreFixerCar(obj)
                        || AutoCenterBayDistanceSquared(bay, obj) <= 4f)
                    && AutoCenterBayAt(bay, obj)) {
                    return true;
                }
            }
            return false;
        }

        private static string AutoCenterBrokenCarKeyFrom(GameObject obj) {
            // Returns the string form of a Store car's resource key, or an empty string for other
            // objects or when reading the key fails. The callers here keep a bay's stored key when
            // the result is empty.
            if (!IsAutoCenterStoreFixerCar(obj)) {
                return "";
            }
            string key;
            try {
                key = obj.GetResourceKey().ToString();
            } catch (ResetException) {
                throw;
            } catch (Exception) {
                key = "";
            }
            return key;
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so a pending refill alone is enough. Otherwise all of
        /// these are required: a recorded sale with a positive sale tick, no sale-ready car, and a
        /// current car that is absent or is the sold one. Example: RefillDueTick 0,
        /// LastSoldObjectId 7, LastSaleTick 100, SaleReadyObjectId 0 and CurrentCarObjectId 7 give
        /// true; CurrentCarObjectId 9 gives false.
        /// </summary>
        private static bool AutoCenterBayAwaitingDelivery(AutoCenterRepairBay bay) {
            /// A bay with a pending refill, or whose last sold car has gone
            /// without a new sale-ready car, is still awaiting delivery.
            return bay != null && (bay.RefillDueTick > 0L
                || bay.LastSoldObjectId != 0UL && bay.LastSaleTick > 0L
                    && bay.SaleReadyObjectId == 0UL
                    && (bay.CurrentCarObjectId == 0UL
                        || bay.CurrentCarObjectId == bay.LastSoldObjectId));
        }

        /// <summary>
        /// Returns a list parallel to bays, where entry i is the Store car bound to bay i, or null
        /// for a bay on another lot or without a car. lot, bays and objects must be non-null. bays
        /// is changed in place: new bays are appended, and each bound bay's CurrentCarObjectId is
        /// overwritten.
        /// </summary>
        private static List<GameObject> BindAutoCenterRepairBayCars(Lot lot,
            List<AutoCenterRepairBay> bays, GameObject[] objects) {
            List<GameObject> cars = new List<GameObject>();
            for (int i = 0; i < objects.Length; i++) {
                if (objects[i] != null && !objects[i].HasBeenDestroyed
                    && object.ReferenceEquals(objects[i].LotCurrent, lot)
                    && IsAutoCenterStoreFixerCar(objects[i])) {
                    cars.Add(objects[i]);
                }
            }
            // used keeps each car bound to at most one bay across all passes.
            List<GameObject> assigned = new List<GameObject>();
            List<GameObject> used = new List<GameObject>();
            for (int i = 0; i < bays.Count; i++) {
                assigned.Add(null);
            }
            // Pass one binds by identity: each bay on this lot takes the first unused car whose
            // object id equals its current or sale-ready id.
            for (int bayIndex = 0; bayIndex < bays.Count; bayIndex++) {
                AutoCenterRepairBay bay = bays[bayIndex];
                if (bay == null || bay.LotId != lot.LotId) {
                    continue;
                }
                for (int c = 0; c < cars.Count; c++) {
                    GameObject candidate = cars[c];
                    if (used.Contains(candidate)) {
                        continue;
                    }
                    ulong objectId = candidate.ObjectId.Value;
                    if (objectId != bay.CurrentCarObjectId
                        && objectId != bay.SaleReadyObjectId) {
                        continue;
                    }
                    assigned[bayIndex] = candidate;
                    used.Add(candidate);
                    break;
                }
            }
            // Pass two is greedy matching by distance. Each round picks the closest pair of
            // unassigned bay and unused car on this lot, limited to 0.5 m for a bay awaiting
            // delivery and 10 m otherwise, then repeats until no pair qualifies. Example: bay A is
            // 1 m from car P and bay B is 0.5 m from P, so B takes P first (0.25) and A can then
            // only take another car. Ties keep the earlier bay and car.
            while (true) {
                int bestBay = -1;
                GameObject bestCar = null;
                float best = float.MaxValue;
                for (int bayIndex = 0; bayIndex < bays.Count; bayIndex++) {
                    AutoCenterRepairBay bay = bays[bayIndex];
                    if (bay == null || bay.LotId != lot.LotId
                        || assigned[bayIndex] != null) {
                        continue;
                    }
                    float maximum = AutoCenterBayAwaitingDelivery(bay)
                        ? 0.25f : 100f;
                    for (int c = 0; c < cars.Count; c++) {
                        GameObject candidate = cars[c];
                        if (used.Contains(candidate)) {
                            continue;
                        }
                        float distance = AutoCenterBayDistanceSquared(bay,
                            candidate);
                        if (distance <= maximum && distance < best) {
                            best = distance;
                            bestBay = bayIndex;
                            bestCar = candidate;
                        }
                    }
                }
                if (bestBay < 0) {
                    break;
                }
                assigned[bestBay] = bestCar;
                used.Add(bestCar);
            }
            /// Register untracked Store cars as new bays while fewer than two
            /// bays exist. Cars already bound above are skipped, so a second
            /// live car cannot replace an already-tracked one.
            for (int c = 0; c < cars.Count && bays.Count < 2; c++) {
                GameObject candidate = cars[c];
                if (used.Contains(candidate)) {
                    continue;
                }
                // A new bay is created only while the list holds fewer than two bays, counting
                // bays of every lot. An unbound car within 0.5 m of an existing bay on this lot is
                // not registered again, so no second bay is stacked on the same spot.
                bool alreadyTracked = false;
                for (int bayIndex = 0; bayIndex < bays.Count; bayIndex++) {
                    if (bays[bayIndex] != null && bays[bayIndex].LotId == lot.LotId
                        && AutoCenterBayDistanceSquared(bays[bayIndex], candidate) <= 0.25f) {
                        alreadyTracked = true;
                        break;
                    }
                }
                if (alreadyTracked) {
                    continue;
                }
                // The new bay copies the car's position, forward vector and level. Its index
                // matches the entry appended to assigned, which keeps the two lists parallel.
                Vector3 position = candidate.Position;
                Vector3 forward = candidate.ForwardVector;
                AutoCenterRepairBay bay = new AutoCenterRepairBay();
                bay.LotId = lot.LotId;
                bay.X = position.x;
                bay.Y = position.y;
                bay.Z = position.z;
                bay.ForwardX = forward.x;
                bay.ForwardY = forward.y;
                bay.ForwardZ = forward.z;
                bay.Level = candidate.Level;
                bays.Add(bay);
                assigned.Add(candidate);
                used.Add(candidate);
                Log("AUTOCENTER BAY REGISTERED slot=" + bays.Count.ToString()
                    + " lot=" + lot.LotId.ToString() + " car="
                    + candidate.ObjectId.Value.ToString());
            }
            // Write-back: the bound car's id becomes the bay's current car, replacing any older
            // id. The resource key is filled only when the bay has none, so a recorded key is
            // never replaced here.
            for (int bayIndex = 0; bayIndex < assigned.Count; bayIndex++) {
                GameObject car = assigned[bayIndex];
                if (car != null) {
                    bays[bayIndex].CurrentCarObjectId = car.ObjectId.Value;
                    if (string.IsNullOrEmpty(bays[bayIndex].BrokenCarResourceKey)) {
                        bays[bayIndex].BrokenCarResourceKey =
                            AutoCenterBrokenCarKeyFrom(car);
                    }
                }
            }
            return assigned;
        }

        /// <summary>
        /// objects must be non-null. Only live Store cars and CarOwnable objects on the lot within
        /// 2 m of the bay count, and the first one not excused returns true. A Store car within 0.5
        /// m of this bay is never excused, not even this bay's own car.
        /// </summary>
        private static bool AutoCenterRepairBayHasObstacle(Lot lot,
            AutoCenterRepairBay bay, GameObject[] objects) {
            for (int i = 0; i < objects.Length; i++) {
                GameObject obj = objects[i];
                if (obj == null || obj.HasBeenDestroyed || obj.LotCurrent != lot
                    || (!IsAutoCenterStoreFixerCar(obj)
                        && !(obj is CarOwnable))) {
                    continue;
                }
                if (AutoCenterBayDistanceSquared(bay, obj) > 4f) {
                    continue;
                }
                /// A Store car sitting exactly on another bay of this lot as
                /// that bay's current car is not an obstacle here.
                bool legitimateNewSale = false;
                // The excuse applies only to a Store car farther than 0.5 m from this bay that is
                // the current car of another same-lot bay in the global list and lies within 0.5 m
                // of that bay.
                if (IsAutoCenterStoreFixerCar(obj)
                    && AutoCenterBayDistanceSquared(bay, obj) > 0.25f) {
                    for (int secondBay = 0; secondBay < sSavedAutoCenterRepairBays.Count;
                        secondBay++) {
                        AutoCenterRepairBay other = sSavedAutoCenterRepairBays[secondBay];
                        if (other != null && !object.ReferenceEquals(other, bay)
                            && other.LotId == lot.LotId
                            && other.CurrentCarObjectId == obj.ObjectId.Value
                            && AutoCenterBayDistanceSquared(other, obj) <= 0.25f) {
                            legitimateNewSale = true;
                            break;
                        }
                    }
                }
                if (!legitimateNewSale) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tries to spawn an unfinished Store car exactly on the bay. With a resource key it makes
        /// two attempts, first from the key and then from the named object; without a key it makes
        /// only the named-object attempt.
        /// </summary>
        private static GameObject CreateAutoCenterBrokenCar(Lot lot,
            AutoCenterRepairBay bay, string resource) {
            Vector3 position = new Vector3(bay.X, bay.Y, bay.Z);
            Vector3 forward = new Vector3(bay.ForwardX, bay.ForwardY, bay.ForwardZ);
            int attempts = string.IsNullOrEmpty(resource) ? 1 : 2;
            for (int attempt = 0; attempt < attempts; attempt++) {
                GameObject created = null;
                try {
                    if (attempt == 0 && !string.IsNullOrEmpty(resource)) {
                        created = GlobalFunctions.CreateObject(ResourceKey.FromString(resource),
                            position, bay.Level, forward,
                            "Sims3.Store.Objects.FixerCar",
                            null as Simulator.ObjectInitParameters) as GameObject;
                    } else {
                        created = GlobalFunctions.CreateObject("CarFixerClassic",
                            unchecked((ProductVersion)(-1)), position, bay.Level, forward,
                            "Sims3.Store.Objects.FixerCar",
                            null as Simulator.ObjectInitParameters) as GameObject;
                    }
                    // A created object is kept only if it is live, a Store car, unfinished, on
                    // this lot, on the bay's level and within 0.5 m of the bay. On success it
                    // becomes the bay's current car, and its own key replaces the stored one when
                    // it can be read.
                    if (created != null && !created.HasBeenDestroyed
                        && IsAutoCenterStoreFixerCar(created)
                        && !AutoCenterFixerCarIsFixed(created)
                        && object.ReferenceEquals(created.LotCurrent, lot)
                        && created.Level == bay.Level
                        && AutoCenterBayDistanceSquared(bay, created) <= 0.25f) {
                        bay.CurrentCarObjectId = created.ObjectId.Value;
                        string observed = AutoCenterBrokenCarKeyFrom(created);
                        if (!string.IsNullOrEmpty(observed)) {
                            bay.BrokenCarResourceKey = observed;
                        }
                        return created;
                    }
                } catch (ResetException) {
                    throw;
                } catch (Exception e) {
                    Log("AUTOCENTER BAY CREATE ERROR slotId=" + bay.LastSoldObjectId.ToString()
                        + " attempt=" + attempt.ToString() + " error=" + e.GetType().Name);
                }
                // A rejected object, or one created before an exception, is destroyed before the
                // next attempt. null is returned when every attempt fails.
                if (created != null && !created.HasBeenDestroyed) {
                    created.Destroy();
                }
            }
            return null;
        }

        /// Return only a finished Store car at this bay; a broken car is
        /// never treated as customer-ready.
        private static GameObject AutoCenterFinishedCarAtBay(Lot lot,
            AutoCenterRepairBay bay, GameObject[] objects) {
            // Returns the first object in array order that is a live, fixed Store car on the lot
            // and that AutoCenterBayAt assigns to this bay, so an owned id or the nearest-bay rule
            // within 10 m decides. Returns null otherwise, or when any argument is null.
            if (lot == null || bay == null || objects == null) {
                return null;
            }
            for (int i = 0; i < objects.Length; i++) {
                GameObject obj = objects[i];
                if (obj != null && !obj.HasBeenDestroyed && obj.LotCurrent == lot
                    && IsAutoCenterStoreFixerCar(obj)
                    && AutoCenterFixerCarIsFixed(obj)
                    && AutoCenterBayAt(bay, obj)) {
                    return obj;
                }
            }
            return null;
        }

    }
}
