/*
 * Links an auto-center role to one lot and keeps its service parking and repair bays in step with
 * that lot. A packed layout record is read from the lot's description and its parking slots are
 * matched to the live parking spaces under one of four quarter turns. The match rebuilds the
 * parking markers and repair bays, and the static caches and sPersistedData are both replaced with
 * the same lists. The founding, master and player-mechanic methods change role ids in
 * sPersistedData and then mirror them with MirrorAutoCenterDataToDirectStore. The last methods
 * only read this state to build display text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Objects.Electronics;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.UI;

namespace VelvaLia.DriveLife
{
    public partial class DriveLifeController
    {
        /// <summary>
        /// Parses the layout record into the two caller-supplied lists. The payload is the text
        /// after kPortableAutoCenterPrefix up to the next "]", Base64-decoded to UTF-8, then split
        /// on ';'. Record 0 is the version, "v1" or "v2". Each later record is a "P" parking slot
        /// or a "B" repair bay with comma-separated fields. Any unknown or malformed record fails
        /// the whole read, and so does an empty record such as one after a trailing ';'. On failure
        /// the lists may already hold some entries.
        /// </summary>
        private static bool ReadPortableAutoCenterBlueprint(Lot lot,
            List<PortableParkingSlot> slots, List<PortableRepairSlot> bays)
        {
            string description = PortableLotDescription(lot);
            int start = description.IndexOf(kPortableAutoCenterPrefix, StringComparison.Ordinal);
            if (start < 0) return false;
            start += kPortableAutoCenterPrefix.Length;
            int end = description.IndexOf("]", start, StringComparison.Ordinal);
            // IndexOf returns -1 when no "]" follows, so this rejects both a missing terminator
            // and an empty payload.
            if (end <= start) return false;
            string raw = Encoding.UTF8.GetString(PortableBase64Decode(description.Substring(start, end - start)));
            string[] records = raw.Split(new char[] { ';' });
            // At least one record must follow the version tag, or there is nothing to match.
            if (records.Length < 2 || (records[0] != "v1" && records[0] != "v2")) return false;
            for (int i = 1; i < records.Length; i++) {
                string[] values = records[i].Split(new char[] { ',' });
                float x; float y; float z;
                // A parking record has 5 fields under v1 (tag, x, y, z, role) and 7 under v2,
                // which adds forward x and z. If the tag is "P" but the count or a coordinate is
                // bad, the chain falls through to the final else and fails.
                if (values[0] == "P" && ((records[0] == "v1" && values.Length == 5) ||
                    (records[0] == "v2" && values.Length == 7)) &&
                    PortableParseFloat(values[1], out x) && PortableParseFloat(values[2], out y) &&
                    PortableParseFloat(values[3], out z)) {
                    int role;
                    // Role must be 0 to 3. Role 0 slots still count toward matching but never
                    // become markers.
                    if (!int.TryParse(values[4], out role) || role < 0 || role > 3) return false;
                    PortableParkingSlot slot = new PortableParkingSlot();
                    slot.X = x; slot.Y = y; slot.Z = z; slot.Role = role;
                    if (records[0] == "v2") {
                        float forwardX;
                        float forwardZ;
                        if (!PortableParseFloat(values[5], out forwardX) ||
                            !PortableParseFloat(values[6], out forwardZ)) return false;
                        slot.FX = forwardX;
                        slot.FZ = forwardZ;
                        // A squared length above 0.0001, so a length above 0.01, marks the slot as
                        // directional. A zero or tiny forward vector means the slot matches by
                        // position only, as under v1.
                        slot.HasDirection = forwardX * forwardX + forwardZ * forwardZ > 0.0001f;
                    }
                    slots.Add(slot);
                } else if (values[0] == "B" && values.Length == 9 &&
                    PortableParseFloat(values[1], out x) && PortableParseFloat(values[2], out y) &&
                    PortableParseFloat(values[3], out z)) {
                    float forwardX; float forwardY; float forwardZ; int level;
                    if (!PortableParseFloat(values[4], out forwardX) ||
                        !PortableParseFloat(values[5], out forwardY) ||
                        !PortableParseFloat(values[6], out forwardZ) || !int.TryParse(values[7], out level))
                        return false;
                    // The key is a nested Base64 string, so it can hold commas without breaking
                    // the field split.
                    string brokenKey = Encoding.UTF8.GetString(PortableBase64Decode(values[8]));
                    PortableRepairSlot bay = new PortableRepairSlot();
                    bay.X = x; bay.Y = y; bay.Z = z; bay.FX = forwardX; bay.FY = forwardY;
                    bay.FZ = forwardZ; bay.Level = level; bay.BrokenKey = brokenKey;
                    bays.Add(bay);
                } else return false;
            }
            // Succeeds only when at least one parking slot was read. This also keeps the later
            // averaging from dividing by zero.
            return slots.Count > 0;
        }

        /// <summary>
        /// Rotates an XZ vector by whole quarter turns. Turn 1 maps (x, z) to (-z, x), so (1, 0)
        /// becomes (0, 1). Turn 2 negates both, so (2, 3) becomes (-2, -3). Turn 3 maps (x, z) to
        /// (z, -x). Any other value returns the input unchanged.
        /// </summary>
        private static void RotatePortableOffset(float x, float z, int turn, out float outX, out float outZ) {
            if (turn == 1) { outX = -z; outZ = x; }
            else if (turn == 2) { outX = -x; outZ = -z; }
            else if (turn == 3) { outX = z; outZ = -x; }
            else { outX = x; outZ = z; }
        }

        /// <summary>
        /// Rebuilds markers and bays from the layout record only if its parking slots fit the lot's
        /// actual spaces one-to-one. Both sets are compared relative to their own centroids, so a
        /// lot that has moved or been rebuilt elsewhere still matches. Returns false without
        /// touching saved state on any mismatch or exception.
        /// </summary>
        private static bool ImportPortableAutoCenterBlueprint(Lot lot) {
            if (lot == null || sPersistedData == null) return false;
            try {
                List<PortableParkingSlot> source = new List<PortableParkingSlot>();
                List<PortableRepairSlot> sourceBays = new List<PortableRepairSlot>();
                if (!ReadPortableAutoCenterBlueprint(lot, source, sourceBays)) return false;
                ParkingSpace[] all = PerformanceLotObjects<ParkingSpace>(lot);
                List<ParkingSpace> actual = new List<ParkingSpace>();
                // Only spaces that still exist and stand on this very lot take part.
                if (all != null) for (int i = 0; i < all.Length; i++)
                    if (all[i] != null && !all[i].HasBeenDestroyed && all[i].LotCurrent == lot) actual.Add(all[i]);
                // Matching is one-to-one, so the counts must be equal. One extra or missing space
                // rejects the import.
                if (source.Count != actual.Count) {
                    Log("AUTOCENTER LOT BLUEPRINT REJECT count source=" + source.Count +
                        " actual=" + actual.Count);
                    return false;
                }
                // Centroid of each set. Both counts are nonzero here because the read needs at
                // least one slot and the counts are equal.
                float sx = 0.0f; float sy = 0.0f; float sz = 0.0f;
                float ax = 0.0f; float ay = 0.0f; float az = 0.0f;
                for (int i = 0; i < source.Count; i++) { sx += source[i].X; sy += source[i].Y; sz += source[i].Z; }
                for (int i = 0; i < actual.Count; i++) {
                    ax += actual[i].Position.x; ay += actual[i].Position.y; az += actual[i].Position.z;
                }
                sx /= source.Count; sy /= source.Count; sz /= source.Count;
                ax /= actual.Count; ay /= actual.Count; az /= actual.Count;
                int bestTurn = -1; float bestScore = float.MaxValue; int[] bestMap = null;
                bool ambiguous = false;
                // Each turn builds a greedy assignment. Source slots are taken in order, and each
                // claims the nearest unused actual space.
                for (int turn = 0; turn < 4; turn++) {
                    int[] map = new int[source.Count]; bool[] used = new bool[actual.Count];
                    float score = 0.0f; bool complete = true;
                    for (int i = 0; i < source.Count; i++) {
                        float rotX; float rotZ;
                        RotatePortableOffset(source[i].X - sx, source[i].Z - sz, turn, out rotX, out rotZ);
                        int best = -1; float bestDistance = float.MaxValue;
                        for (int j = 0; j < actual.Count; j++) {
                            if (used[j]) continue;
                            Vector3 p = actual[j].Position;
                            // The XZ offset is rotated but the height offset is not, since turns
                            // are about the vertical axis. Example: a slot offset (1, 0) under
                            // turn 1 expects a space 1 unit along +Z from the actual centroid.
                            float dx = p.x - ax - rotX; float dz = p.z - az - rotZ;
                            float dy = p.y - ay - (source[i].Y - sy);
                            float distance = dx * dx + dz * dz + dy * dy;
                            // For a directional slot, the rotated blueprint forward and the
                            // space's forward are both normalized in XZ. A candidate is skipped
                            // when the squared difference exceeds 0.04, meaning the unit vectors
                            // are more than 0.2 apart, about 11.5 degrees.
                            if (source[i].HasDirection) {
                                float forwardX; float forwardZ;
                                RotatePortableOffset(source[i].FX, source[i].FZ, turn, out forwardX, out forwardZ);
                                Vector3 forward = actual[j].ForwardVector;
                                float sourceLength = (float)Math.Sqrt(forwardX * forwardX + forwardZ * forwardZ);
                                float actualLength = (float)Math.Sqrt(forward.x * forward.x + forward.z * forward.z);
                                // A space with no usable horizontal forward can never satisfy a
                                // directional slot.
                                if (actualLength < 0.0001f) continue;
                                float directionX = forwardX / sourceLength - forward.x / actualLength;
                                float directionZ = forwardZ / sourceLength - forward.z / actualLength;
                                if (directionX * directionX + directionZ * directionZ > 0.04f) continue;
                            }
                            if (distance < bestDistance) { bestDistance = distance; best = j; }
                        }
                        // Squared distance 0.16 means every slot must land within 0.4 units. One
                        // miss makes the whole turn unusable.
                        if (best < 0 || bestDistance > 0.16f) { complete = false; break; }
                        used[best] = true; map[i] = best; score += bestDistance;
                    }
                    if (complete) {
                        // Two turns whose scores are within 0.0001 of each other are ambiguous
                        // only if they send a role-carrying slot to different spaces. Role 0 slots
                        // may differ freely.
                        if (bestTurn >= 0 && Math.Abs(score - bestScore) <= 0.0001f) {
                            for (int i = 0; i < map.Length; i++)
                                if (source[i].Role > 0 && map[i] != bestMap[i]) ambiguous = true;
                        }
                        // Only a clearly lower score replaces the best, which also clears any
                        // earlier ambiguity. On a tie the earlier turn is kept.
                        if (score < bestScore - 0.0001f) {
                            bestScore = score; bestTurn = turn; bestMap = map; ambiguous = false;
                        }
                    }
                }
                if (bestTurn < 0 || ambiguous || bestMap == null) {
                    Log("AUTOCENTER LOT BLUEPRINT REJECT orientation=" + bestTurn +
                        " ambiguous=" + ambiguous);
                    return false;
                }
                List<AutoCenterServiceParkingMarker> importedMarkers = new List<AutoCenterServiceParkingMarker>();
                // Markers take position and forward from the matched real space, not the
                // blueprint, so they sit exactly on existing spaces.
                for (int i = 0; i < source.Count; i++) {
                    if (source[i].Role == 0) continue;
                    Vector3 p = actual[bestMap[i]].Position;
                    AutoCenterServiceParkingMarker marker = new AutoCenterServiceParkingMarker();
                    marker.LotId = lot.LotId; marker.X = p.x; marker.Y = p.y; marker.Z = p.z;
                    marker.Role = source[i].Role;
                    marker.ForwardX = actual[bestMap[i]].ForwardVector.x;
                    marker.ForwardZ = actual[bestMap[i]].ForwardVector.z;
                    importedMarkers.Add(marker);
                }
                List<AutoCenterRepairBay> importedBays = new List<AutoCenterRepairBay>();
                // Bays have no lot object to snap to, so each is placed by rotating its blueprint
                // offset about the actual centroid. Example: ax = 10, az = 20 and offset (1, 0)
                // under turn 1 give x = 10, z = 21. Forward Y and height are carried over
                // unrotated.
                for (int i = 0; i < sourceBays.Count; i++) {
                    PortableRepairSlot slot = sourceBays[i];
                    float rotatedX;
                    float rotatedZ;
                    float forwardX;
                    float forwardZ;
                    RotatePortableOffset(slot.X - sx, slot.Z - sz, bestTurn, out rotatedX, out rotatedZ);
                    RotatePortableOffset(slot.FX, slot.FZ, bestTurn, out forwardX, out forwardZ);
                    AutoCenterRepairBay imported = new AutoCenterRepairBay();
                    imported.LotId = lot.LotId;
                    imported.X = ax + rotatedX; imported.Y = ay + slot.Y - sy;
                    imported.Z = az + rotatedZ; imported.ForwardX = forwardX;
                    imported.ForwardY = slot.FY; imported.ForwardZ = forwardZ;
                    imported.Level = slot.Level; imported.BrokenCarResourceKey = slot.BrokenKey ?? "";
                    importedBays.Add(imported);
                }
                // When the bay count is unchanged, existing bay objects for this lot at the same
                // index are updated and kept in place of the new ones. Bays from other lots at
                // that index are replaced.
                List<AutoCenterRepairBay> existingBays = sSavedAutoCenterRepairBays;
                if (existingBays != null && existingBays.Count == importedBays.Count) {
                    for (int i = 0; i < importedBays.Count; i++) {
                        AutoCenterRepairBay oldBay = existingBays[i];
                        AutoCenterRepairBay imported = importedBays[i];
                        if (oldBay == null || oldBay.LotId != lot.LotId) continue;
                        oldBay.X = imported.X;
                        oldBay.Y = imported.Y;
                        oldBay.Z = imported.Z;
                        oldBay.ForwardX = imported.ForwardX;
                        oldBay.ForwardY = imported.ForwardY;
                        oldBay.ForwardZ = imported.ForwardZ;
                        oldBay.Level = imported.Level;
                        oldBay.BrokenCarResourceKey = imported.BrokenCarResourceKey;
                        importedBays[i] = oldBay;
                    }
                }
                // The static cache and the persisted data get the same list instances, so later
                // edits to one show in the other.
                sSavedAutoCenterServiceParkingMarkers = importedMarkers;
                sPersistedData.AutoCenterServiceParkingMarkers = importedMarkers;
                sSavedAutoCenterRepairBays = importedBays;
                sPersistedData.AutoCenterRepairBays = importedBays;
                // Clearing the bay timers and per-bay tables makes bay state be re-evaluated from
                // scratch against the new positions.
                sAutoCenterRepairBaysNextCheckAt = 0L;
                sAutoCenterRepairBayEmptySince.Clear();
                sAutoCenterRepairBayRetryAt.Clear();
                Log("AUTOCENTER LOT BLUEPRINT IMPORTED parking=" + importedMarkers.Count +
                    " bays=" + importedBays.Count + " turn=" + bestTurn);
                return true;
            } catch (ResetException) { throw; }
            catch (Exception ex) { ReportErrorOnce("AUTOCENTER_LOT_BLUEPRINT_IMPORT", ex); return false; }
        }

        /// <summary>
        /// Runs only for the registered auto-center lot, at most once per 5 game minutes. It
        /// re-imports the layout when no markers are saved or when any saved marker no longer
        /// matches a live parking space.
        /// </summary>
        private static void RestorePortableAutoCenterSettingsIfNeeded(Lot lot) {
            if (lot == null || sPersistedData == null || lot.LotId != sPersistedData.AutoCenterLotId) return;
            long now = SimClock.CurrentTicks;
            if (now < sPortableAutoCenterRestoreNextAt) return;
            // The next-allowed time is set before any check, so a lot that keeps failing is not
            // rescanned on every call.
            sPortableAutoCenterRestoreNextAt = now + SimClock.ConvertToTicks(5.0f, TimeUnit.Minutes);
            List<AutoCenterServiceParkingMarker> saved = sSavedAutoCenterServiceParkingMarkers;
            ParkingSpace[] spaces = PerformanceLotObjects<ParkingSpace>(lot);
            // With no parking spaces on the lot, no import is tried at all.
            if (spaces == null || spaces.Length == 0) return;
            bool missing = saved == null || saved.Count == 0;
            if (saved != null) for (int i = 0; i < saved.Count; i++) {
                    bool found = false;
                    for (int j = 0; j < spaces.Length; j++) if (AutoCenterServiceParkingMatches(saved[i], spaces[j])) { found = true; break; }
                    if (!found) { missing = true; break; }
                }
            if (missing) ImportPortableAutoCenterBlueprint(lot);
        }

        /// <summary>
        /// Available only to an active-household Sim at a computer on the auto-center lot. The
        /// restore throttle is cleared first so missing markers are re-imported before the layout
        /// is written back. The write result picks the notification text and style.
        /// </summary>
        public static bool SavePortableAutoCenterSettings(Sim actor, Computer computer) {
            EnsureStateStore();
            if (actor == null || !actor.IsInActiveHousehold || computer == null ||
                computer.LotCurrent == null || computer.LotCurrent != AutoCenterLot()) return false;
            sPortableAutoCenterRestoreNextAt = 0L;
            RestorePortableAutoCenterSettingsIfNeeded(computer.LotCurrent);
            bool success = WritePortableAutoCenterBlueprint(computer.LotCurrent);
            actor.ShowTNSIfSelectable(success
                ? DriveText.L("Drive Life: настройки парковок и ремонтных позиций сохранены. Теперь можно сохранить участок для переноса.", "Drive Life: parking and repair bay settings saved. You can now save the lot for transfer.")
                : DriveText.L("Drive Life: настройки участка не сохранены. Проверьте назначения парковок.", "Drive Life: lot settings could not be saved. Check the parking assignments."),
                success ? StyledNotification.NotificationStyle.kSystemMessage : StyledNotification.NotificationStyle.kCelebrityUpdate);
            return success;
        }

        /// <summary>
        /// Binds the auto center to the computer's lot and makes the actor its founder.
        /// </summary>
        public static bool EstablishAutoCenterOnComputer(Sim actor, Computer computer) {
            if (actor == null || actor.SimDescription == null || computer == null || computer.LotCurrent == null) return false;
            EnsureStateStore();
            ulong previousFounder = sPersistedData.AutoCenterFounderId;
            ulong actorId = actor.SimDescription.SimDescriptionId;
            bool rebindingLot = sPersistedData.AutoCenterLotId != computer.LotCurrent.LotId;
            // Switching lots clears bays, markers and bay timers first, so a failed import leaves
            // empty lists rather than the old lot's data.
            if (rebindingLot) {
                sSavedAutoCenterRepairBays = new List<AutoCenterRepairBay>();
                sPersistedData.AutoCenterRepairBays = sSavedAutoCenterRepairBays;
                sSavedAutoCenterServiceParkingMarkers = new List<AutoCenterServiceParkingMarker>();
                sPersistedData.AutoCenterServiceParkingMarkers = sSavedAutoCenterServiceParkingMarkers;
                sAutoCenterRepairBayEmptySince.Clear(); sAutoCenterRepairBayRetryAt.Clear(); sAutoCenterRepairBaysNextCheckAt = 0L;
            }
            sPersistedData.AutoCenterLotId = computer.LotCurrent.LotId;
            if (rebindingLot) ImportPortableAutoCenterBlueprint(computer.LotCurrent);
            sPersistedData.AutoCenterFounderId = actorId;
            sPersistedData.AutoCenterFounderAge = ReadAutoCenterAge(actor.SimDescription);
            // The founder cannot also hold the master or player-mechanic role, so those ids are
            // cleared when they name the actor.
            if (sPersistedData.AutoCenterMasterId == actorId) { sPersistedData.AutoCenterMasterId = 0UL; sPersistedData.AutoCenterMasterAge = 0; }
            if (sPersistedData.AutoCenterPlayerMechanicId == actorId)
                sPersistedData.AutoCenterPlayerMechanicId = 0UL;
            MirrorAutoCenterDataToDirectStore();
            // The previous founder loses protection only if they are someone else and are not now
            // the master, who keeps it.
            if (previousFounder != 0UL && previousFounder != actorId && previousFounder != sPersistedData.AutoCenterMasterId)
                ReleaseAutoCenterStaffProtection(FindAutoCenterDescription(previousFounder));
            ProtectAutoCenterStaff(actor.SimDescription);
            MaintainAutoCenterStaff();
            AutoCenterWorkUpdate();
            AutoCenterAccessUpdate();
            InstallAutoCenterInteractionsOnSims();
            InstallAutoCenterParkingInteractions();
            // The layout is written after all roles and interactions are set up, so the lot
            // carries current data.
            WritePortableAutoCenterBlueprint(computer.LotCurrent);
            Log("AUTOCENTER ESTABLISHED lot=" + sPersistedData.AutoCenterLotId + " founder=" + actorId + " master=" + sPersistedData.AutoCenterMasterId);
            Notify(DriveText.L("Drive Life: автоцентр учреждён на участке «", "Drive Life: auto center founded on lot «") + computer.LotCurrent.Name +
                DriveText.L("». Учредитель: ", "». Founder: ") + actor.FullName +
                DriveText.L(". Назначьте отдельного мастера через меню учредителя. Учредитель остаётся за компьютером.", ". Assign a separate mechanic through the founder's menu. The founder stays at the computer."), true);
            return true;
        }

        /// <summary>
        /// Rejects a caller who is not founder, the founder as target, pets and ghosts. The
        /// previous master loses protection unless they are the founder. A Sim named master is
        /// removed from the player-mechanic slot.
        /// </summary>
        public static bool AssignAutoCenterMasterRole(Sim founder, Sim target) {
            if (!IsAutoCenterFounder(founder) || target == null || target.SimDescription == null || target == founder || target.IsPet || AutoCenterBuyerIsGhost(target)) return false;
            EnsureStateStore();
            ulong previous = sPersistedData.AutoCenterMasterId;
            ulong targetId = target.SimDescription.SimDescriptionId;
            sPersistedData.AutoCenterMasterId = targetId;
            sPersistedData.AutoCenterMasterAge = ReadAutoCenterAge(target.SimDescription);
            if (previous != 0UL && previous != targetId && previous != sPersistedData.AutoCenterFounderId)
                ReleaseAutoCenterStaffProtection(FindAutoCenterDescription(previous));
            if (sPersistedData.AutoCenterPlayerMechanicId == targetId)
                sPersistedData.AutoCenterPlayerMechanicId = 0UL;
            MirrorAutoCenterDataToDirectStore();
            ProtectAutoCenterStaff(target.SimDescription);
            MaintainAutoCenterStaff();
            AutoCenterWorkUpdate();
            Log("AUTOCENTER MASTER ASSIGNED founder=" + sPersistedData.AutoCenterFounderId + " master=" + targetId);
            Notify(target.FullName + DriveText.L(" назначен(а) постоянным мастером автоцентра. ", " is now the auto center's permanent mechanic. ") +
                DriveText.L("Потребности поддерживаются полными, возраст заморожен, смерть и culling отключены.", "Needs stay full, aging is frozen, and death and population cleanup are disabled."), true);
            return true;
        }

        /// <summary>
        /// Works only on the current master. Protection is released only when that Sim is not also
        /// the founder, but the uniform is always released.
        /// </summary>
        public static bool DismissAutoCenterMasterRole(Sim founder, Sim target) {
            if (!IsAutoCenterFounder(founder) || target == null || target.SimDescription == null || target.SimDescription.SimDescriptionId != sPersistedData.AutoCenterMasterId) return false;
            ulong previous = sPersistedData.AutoCenterMasterId;
            sPersistedData.AutoCenterMasterId = 0UL; sPersistedData.AutoCenterMasterAge = 0;
            MirrorAutoCenterDataToDirectStore();
            ReleaseAutoCenterUniform(target.SimDescription);
            if (previous != sPersistedData.AutoCenterFounderId) ReleaseAutoCenterStaffProtection(target.SimDescription);
            Log("AUTOCENTER MASTER DISMISSED sim=" + previous);
            Notify(target.FullName + DriveText.L(" больше не является мастером автоцентра.", " is no longer the auto center's permanent mechanic."), true);
            return true;
        }

        /// <summary>
        /// The applicant must be an active-household human who is neither the founder nor the
        /// master. An auto center must be registered, and the player-mechanic slot must be empty.
        /// </summary>
        public static bool CanApplyForAutoCenterMechanic(Sim applicant, Sim founder) {
            if (applicant == null || applicant.SimDescription == null || applicant.IsPet ||
                !applicant.IsInActiveHousehold || applicant == founder || !IsAutoCenterFounder(founder) ||
                IsAutoCenterMaster(applicant) || !HasRegisteredAutoCenter()) return false;
            EnsureStateStore();
            return sPersistedData.AutoCenterPlayerMechanicId == 0UL;
        }

        /// <summary>
        /// CanApplyForAutoCenterMechanic already requires an empty slot, so previous is 0 whenever
        /// this point is reached.
        /// </summary>
        public static bool HirePlayerMechanic(Sim applicant, Sim founder) {
            if (!CanApplyForAutoCenterMechanic(applicant, founder)) return false;
            ulong previous = sPersistedData.AutoCenterPlayerMechanicId;
            sPersistedData.AutoCenterPlayerMechanicId = applicant.SimDescription.SimDescriptionId;
            MirrorAutoCenterDataToDirectStore();
            Log("AUTOCENTER PLAYER MECHANIC HIRED founder=" + founder.SimDescription.SimDescriptionId +
                " mechanic=" + sPersistedData.AutoCenterPlayerMechanicId + " old=" + previous);
            return true;
        }

        /// <summary>
        /// Only the current player mechanic can quit. Hiring here adds no staff protection, so only
        /// the uniform is released.
        /// </summary>
        public static bool QuitPlayerMechanic(Sim applicant, Sim founder) {
            if (applicant == null || applicant.SimDescription == null ||
                !IsAutoCenterFounder(founder) || applicant.SimDescription.SimDescriptionId !=
                sPersistedData.AutoCenterPlayerMechanicId) return false;
            ulong previous = sPersistedData.AutoCenterPlayerMechanicId;
            sPersistedData.AutoCenterPlayerMechanicId = 0UL;
            MirrorAutoCenterDataToDirectStore();
            ReleaseAutoCenterUniform(applicant.SimDescription);
            Log("AUTOCENTER PLAYER MECHANIC QUIT sim=" + previous);
            Notify(applicant.FullName + DriveText.L(" больше не работает механиком в автоцентре.", " no longer works as a mechanic at the auto center."), true);
            return true;
        }

        /// <summary>
        /// Returns the master only when that Sim is instantiated, not destroyed and standing on the
        /// auto-center lot. Otherwise it returns null, including when no master or lot exists.
        /// </summary>
        public static Sim ResolveAutoCenterRepairWorker() {
            EnsureStateStore();
            Lot lot = AutoCenterLot();
            SimDescription masterDescription = FindAutoCenterMasterDescription();
            Sim master = masterDescription == null ? null : masterDescription.CreatedSim;
            if (master != null && !master.HasBeenDestroyed && lot != null && master.LotCurrent == lot) return master;
            return null;
        }

        /// <summary>
        /// Picks one description in priority order. First a present worker, then a player mechanic,
        /// who gets manual jobs only, then an absent master who is returning, then "not assigned".
        /// </summary>
        public static string AutoCenterRepairWorkerText() {
            Sim worker = ResolveAutoCenterRepairWorker();
            if (worker != null) {
                if (IsAutoCenterPlayerMechanic(worker)) {
                    Lot lot = AutoCenterLot();
                    // Duty state depends only on whether the worker currently stands on the
                    // auto-center lot.
                    string state = lot != null && worker.LotCurrent == lot
                        ? DriveText.L("на смене", "on duty")
                        : DriveText.L("будет вызван на смену", "will be called in for a shift");
                    return worker.FullName + DriveText.L(" (активный механик, ", " (active mechanic, ") + state + ")";
                }
                return worker.FullName + DriveText.L(" (постоянный мастер)", " (permanent mechanic)");
            }
            SimDescription activeDescription = FindAutoCenterPlayerMechanicDescription();
            if (activeDescription != null)
                return activeDescription.FullName + DriveText.L(" (активный механик; задания только вручную)", " (active mechanic; manually selected jobs only)");
            SimDescription masterDescription = FindAutoCenterMasterDescription();
            if (masterDescription != null)
                return masterDescription.FullName + DriveText.L(" (возвращается в автоцентр)", " (returning to the auto center)");
            return DriveText.L("не назначен", "not assigned");
        }

        /// <summary>
        /// Builds the multi-line status report from role descriptions and helper summaries. Each
        /// missing role or lot shows "not assigned".
        /// </summary>
        public static string AutoCenterStatusText() {
            EnsureStateStore();
            Lot lot = AutoCenterLot();
            SimDescription founderDescription = FindAutoCenterFounderDescription();
            SimDescription masterDescription = FindAutoCenterMasterDescription();
            SimDescription activeMechanicDescription = FindAutoCenterPlayerMechanicDescription();
            string lotName = lot == null ? DriveText.L("не назначен", "not assigned") : lot.Name;
            string founder = founderDescription == null ? DriveText.L("не назначен", "not assigned") : founderDescription.FullName;
            string master = masterDescription == null ? DriveText.L("не назначен", "not assigned") : masterDescription.FullName;
            string activeMechanic = activeMechanicDescription == null
                ? DriveText.L("не назначен", "not assigned") : activeMechanicDescription.FullName;
            string founderPresence = DriveText.L("нет", "no");
            string masterPresence = DriveText.L("нет", "no");
            // Presence stays "no" when the Sim is not instantiated or there is no lot. It shows
            // "returning" when the Sim exists but is on another lot.
            if (founderDescription != null && founderDescription.CreatedSim != null && lot != null)
                founderPresence = founderDescription.CreatedSim.LotCurrent == lot ? DriveText.L("да, за компьютером/на участке", "yes, at the computer/on the lot") : DriveText.L("возвращается", "returning");
            if (masterDescription != null && masterDescription.CreatedSim != null && lot != null)
                masterPresence = masterDescription.CreatedSim.LotCurrent == lot ? DriveText.L("да", "yes") : DriveText.L("возвращается", "returning");
            return DriveText.L("АВТОЦЕНТР DRIVE LIFE\n", "DRIVE LIFE AUTO CENTER\n") + DriveText.L("Участок: ", "Lot: ") + lotName + "\n" +
                DriveText.L("Учредитель: ", "Founder: ") + founder + "\n" +
                DriveText.L("Учредитель на участке: ", "Founder on the lot: ") + founderPresence + "\n" +
                DriveText.L("Постоянный мастер: ", "Permanent mechanic: ") + master + "\n" +
                DriveText.L("Мастер на участке: ", "Mechanic on the lot: ") + masterPresence + "\n" +
                DriveText.L("Статус мастера: ", "Mechanic status: ") + AutoCenterMasterDutyText(masterDescription, lot) + "\n" +
                DriveText.L("Активный механик: ", "Active mechanic: ") + activeMechanic + "\n" +
                DriveText.L("Метки парковок: ", "Parking assignments: ") + AutoCenterParkingRoleSummary() + "\n" +
                DriveText.L("Ремонт Store-машины: два разных задания (двигатель / кузов)\n", "Fixer Upper Car: two separate jobs (engine / body)\n") +
                DriveText.L("Клиентский ремонт: ", "Customer repairs: ") + AutoCenterRepairWorkerText() + "\n" +
                DriveText.L("Финансы: ", "Finances: ") + AutoCenterFounderMoneyText() + "\n" +
                DriveText.L("Продажи: ", "Sales: ") + AutoCenterLastSaleReceiptText() + "\n\n" +
                DriveText.L("Учредитель и постоянный мастер защищены: потребности полные, ", "The founder and permanent mechanic are protected: needs stay full; ") +
                DriveText.L("старение, смерть и culling отключены. Активный механик остаётся обычным игровым симом.", "aging, death and population cleanup are disabled. The active mechanic remains a regular playable Sim.");
        }
    }
}
