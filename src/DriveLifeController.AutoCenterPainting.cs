/*
 * Finds the fuel and wash equipment on the auto-center lot and attaches pay interactions to it. It
 * also runs the paid paint service, where a color or custom design is chosen and stored as a full
 * preset before any money is taken, is applied later, and is refunded if it fails. Equipment is
 * recognized either by resource instance ID or by name fragments, and is reported as role bit 1
 * (fuel) or 2 (wash). Paint choices are checked by TryReadPaintPreset, built by
 * BuildAutoCenterColorPreset or SelectAutoCenterCustomDesign, and written onto the car by
 * ApplyAutoCenterDesignPreset. Static fields share editor state between the blocking selection
 * loop and the button handlers, and other static fields throttle the lot scan.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.UI;
using Sims3.UI.CAS;
using ColumnInfo = Sims3.UI.ObjectPicker.ColumnInfo;
using Simulator = Sims3.SimIFace.Simulator;
using TimeUnit = Sims3.Gameplay.Utilities.TimeUnit;
using UIButtonClickEventArgs = Sims3.UI.UIButtonClickEventArgs;

namespace VelvaLia.DriveLife
{
    public partial class DriveLifeController
    {
        /// <summary>
        /// Tests a single role, either 1 (fuel) or 2 (wash); any other role value returns false at
        /// once. The filters match AutoCenterServiceEquipmentRoles, but this method returns on the
        /// first match.
        /// </summary>
        public static bool IsAutoCenterServiceEquipment(GameObject obj, int role)
        {
            if (role != 1 && role != 2)
                return false;
            if (obj == null || obj.HasBeenDestroyed || obj.LotCurrent == null)
                return false;
            // Sims, owned cars and parking spaces never count as equipment, even when they stand
            // on the auto-center lot.
            if (obj is Sim || obj is CarOwnable || obj is ParkingSpace)
                return false;
            var auto = AutoCenterLot();
            if (auto == null || obj.LotCurrent != auto)
                return false;

            ulong id;
            // Reading the resource key may throw. Ordinary exceptions fall through to the name
            // check, while ResetException is rethrown so that a script reset still unwinds.
            try
            {
                id = obj.GetResourceKey().InstanceId;
                if (role == 1 && id == kAutoCenterPetrolOBJD)
                    return true;
                if (role == 2 && id == kAutoCenterWashOBJD)
                    return true;
            }
            catch (ResetException) { throw; }
            catch (Exception) { }

            // The name fallback catches objects whose instance ID is not one of the two known
            // constants. String.Contains is case-sensitive, so a fragment matches only if the name
            // uses the same letter case.
            string name = AutoCenterEquipmentName(obj);
            if (role == 1)
                return name.Contains("бензоколон") ||
                       name.Contains("petrolnew") ||
                       name.Contains("gas pump") ||
                       name.Contains("petrol pump") ||
                       name.Contains("бензинова") ||
                       name.Contains("gas station");
            return name.Contains("rpb car wash") || name.Contains("автомойк");
        }

        /// <summary>
        /// Returns a bit mask: 1 for fuel, 2 for wash, 3 for both, and 0 for none or off the lot.
        /// For example, an object whose ID equals the wash constant and whose name contains "gas
        /// pump" gets 2 | 1 = 3.
        /// </summary>
        private static int AutoCenterServiceEquipmentRoles(GameObject obj)
        {
            if (obj == null || obj.HasBeenDestroyed || obj.LotCurrent == null)
                return 0;
            if (obj is Sim || obj is CarOwnable || obj is ParkingSpace)
                return 0;
            var auto = AutoCenterLot();
            if (auto == null || obj.LotCurrent != auto)
                return 0;

            int roles = 0;
            ulong id;
            try
            {
                id = obj.GetResourceKey().InstanceId;
                if (id == kAutoCenterPetrolOBJD)
                    roles |= 1;
                if (id == kAutoCenterWashOBJD)
                    roles |= 2;
            }
            catch (ResetException) { throw; }
            catch (Exception) { }

            string name = AutoCenterEquipmentName(obj);
            if (name.Contains("бензоколон") ||
                name.Contains("petrolnew") ||
                name.Contains("gas pump") ||
                name.Contains("petrol pump") ||
                name.Contains("бензинова") ||
                name.Contains("gas station"))
                roles |= 1;
            if (name.Contains("rpb car wash") || name.Contains("автомойк"))
                roles |= 2;
            return roles;
        }

        /// <summary>
        /// Scans every object on the auto-center lot and adds pay interactions to the equipment, at
        /// most once per 10 game minutes for the same lot. Calls made between scans are only
        /// counted as skips.
        /// </summary>
        private static void InstallAutoCenterServiceEquipmentInteractions()
        {
            long profile = Talsavel.Performance.ProfileClient.Begin(
                "DriveLife",
                "InstallAutoCenterServiceEquipmentInteractions");
            try
            {
            var lot = AutoCenterLot();
            if (lot == null)
            {
                // With no auto-center lot, the throttle state is cleared so the next lot found is
                // scanned immediately.
                sEquipmentMenuLot = null;
                sEquipmentMenuNextTick = 0L;
                return;
            }

            long now = SimClock.CurrentTicks;
            // A skip needs the same lot, a clock that has not moved backwards since the last scan,
            // a scheduled next tick, and a time before that tick. If the clock has gone back, the
            // lot is rescanned.
            if (ReferenceEquals(lot, sEquipmentMenuLot) &&
                now >= sEquipmentMenuLastTick &&
                sEquipmentMenuNextTick != 0L &&
                now < sEquipmentMenuNextTick)
            {
                sEquipmentMenuSkips++;
                return;
            }
            sEquipmentMenuLot = lot;
            sEquipmentMenuLastTick = now;
            // Полный перебор предметов лота выполняется не чаще одного раза
            // в 10 игровых минут.
            sEquipmentMenuNextTick = now + SimClock.ConvertToTicks(10f, TimeUnit.Minutes);
            try
            {
                // A null object list clears the schedule, so the next call retries at once instead
                // of waiting 10 minutes.
                var all = PerformanceLotObjects<GameObject>(lot);
                if (all == null)
                {
                    sEquipmentMenuNextTick = 0L;
                    return;
                }
                sEquipmentMenuPasses++;
                for (int i = 0; i < all.Length; i++)
                    InstallAutoCenterServiceEquipmentOnObject(all[i]);
            }
            catch (ResetException)
            {
                // Any failed scan also clears the schedule, so the scan is retried on the next
                // call.
                sEquipmentMenuNextTick = 0L;
                throw;
            }
            catch (Exception ex)
            {
                sEquipmentMenuNextTick = 0L;
                // The error is reported through ReportErrorOnce under the key SERVICE_PAY_OBJECTS.
                ReportErrorOnce("SERVICE_PAY_OBJECTS", ex);
            }
            }
            finally
            {
                // The profile block is closed on every exit path, including the early returns and
                // rethrows.
                Talsavel.Performance.ProfileClient.End(profile);
            }
        }

        /// <summary>
        /// Adds the fuel interaction for bit 1 and the wash interaction for bit 2, so an object
        /// with both bits gets both.
        /// </summary>
        private static void InstallAutoCenterServiceEquipmentOnObject(GameObject obj)
        {
            int roles = AutoCenterServiceEquipmentRoles(obj);
            if ((roles & 1) != 0)
                AddInteraction(obj, DriveLifePayFuelOnEquipment.Singleton);
            if ((roles & 2) != 0)
                AddInteraction(obj, DriveLifePayWashOnEquipment.Singleton);
        }

        /// <summary>
        /// Only requests 3 and 4 are accepted, and a request is ignored while a paid service role
        /// is already set. Switching to request 4 from any other value clears the color, its
        /// confirmation and the design preset so an old choice is not reused; sending 4 again keeps
        /// them.
        /// </summary>
        public static void SetAutoCenterGarageRequest(CarOwnable car, int request)
        {
            if (car == null || (request != 3 && request != 4))
                return;
            var state = GetOrCreateState(car);
            if (state == null || state.PaidServiceRole != 0)
                return;
            if (request == 4 &&
                state.AutoCenterGarageRequest != 4)
            {
                state.AutoCenterPaintColor = 0;
                state.AutoCenterPaintColorConfirmed = false;
                state.AutoCenterPaintDesignPreset = "";
            }
            state.AutoCenterGarageRequest = request;
            UpdateStateIdentity(car, state, true);
            Log("PAINT REQUEST car=" + car.ObjectId + " role=" + request);
        }

        /// <summary>
        /// Index 1–10 are paint colors and 11 is the editor entry, matching the picker rows and the
        /// palette in BuildAutoCenterColorPreset. Zero and out-of-range values give "Not selected":
        /// for example, 4 gives Blue and 12 gives "Not selected".
        /// </summary>
        public static string AutoCenterPaintColorName(int value)
        {
            string[] names =
            {
                "",
                DriveText.L("Красный", "Red"),
                DriveText.L("Чёрный", "Black"),
                DriveText.L("Белый", "White"),
                DriveText.L("Синий", "Blue"),
                DriveText.L("Серебристый", "Silver"),
                DriveText.L("Зелёный", "Green"),
                DriveText.L("Жёлтый", "Yellow"),
                DriveText.L("Бордовый", "Burgundy"),
                DriveText.L("Бирюзовый", "Turquoise"),
                DriveText.L("Розовый", "Pink"),
                DriveText.L("Редактор цвета и узоров...", "Color and Pattern Editor...")
            };
            return value > 0 && value < names.Length ? names[value] : DriveText.L("Не выбран", "Not selected");
        }

        /// <summary>
        /// Roles 4 and 5 are refused once a paint amount has been paid, so paint cannot be paid
        /// twice. Role 4 needs no running service and request 4. Role 5 needs running service role
        /// 3 with the after-repair paint flag unset. Role 3 needs no running service and a request
        /// other than 4. Any other role only needs no running service.
        /// </summary>
        private static bool CanPayPaintingForCar(CarOwnable car, VehicleState state, int role)
        {
            if (car == null || state == null)
                return false;
            if ((role == 4 || role == 5) &&
                state.AutoCenterPaintAmountPaid > 0)
                return false;
            if (role == 4)
                return state.PaidServiceRole == 0 &&
                       state.AutoCenterGarageRequest == 4;
            if (role == 5)
                return state.PaidServiceRole == 3 &&
                       !state.AutoCenterPaidPaintAfterRepair;
            if (role == 3)
                return state.PaidServiceRole == 0 &&
                       state.AutoCenterGarageRequest != 4;
            return state.PaidServiceRole == 0;
        }

    /// <summary>
    /// Reports busy while a paint-editor session holds a car, while the object designer is
    /// processing, or while the CAS design tool is active or starting. Callers refuse to open the
    /// editor or apply paint while busy.
    /// </summary>
    private static bool PaintDesignerBusy()
    {
        CASCompositorController controller = CASCompositorController.Instance;
        return sPaintEditorCar != null ||
            ObjectDesigner.IsProcessing ||
            (controller != null && controller.DesignModeToolActiveOrStarting);
    }

    /// <summary>
    /// Normalizes the parsed preset, which may come back keyed to either a Dictionary or a
    /// SortedList, into the SortedList form. It succeeds only with a non-empty key, at least one
    /// material, and the key present among the materials. A null or empty string returns false
    /// without parsing, and parse errors are logged and return false.
    /// </summary>
    private static bool TryReadPaintPreset(
        string preset,
        out KeyValuePair<string, SortedList<string, Complate>> entry)
    {
        entry = new KeyValuePair<string, SortedList<string, Complate>>();
        if (string.IsNullOrEmpty(preset))
            return false;
        try
        {
            object parsed = SimBuilder.GetPresetEntryFromPresetString(preset);
            if (parsed is KeyValuePair<string, Dictionary<string, Complate>>)
            {
                var raw = (KeyValuePair<string, Dictionary<string, Complate>>)parsed;
                if (raw.Value == null || raw.Value.Count == 0)
                    return false;
                // The Dictionary form is copied into a SortedList so that both parse shapes leave
                // the method as one type.
                entry = new KeyValuePair<string, SortedList<string, Complate>>(
                    raw.Key, new SortedList<string, Complate>(raw.Value));
            }
            else if (parsed is KeyValuePair<string, SortedList<string, Complate>>)
            {
                entry = (KeyValuePair<string, SortedList<string, Complate>>)parsed;
            }
            else
            {
                Log("PAINT PRESET_READ_FAILED type=" +
                    (parsed == null ? "null" : parsed.GetType().FullName));
                return false;
            }
            return !string.IsNullOrEmpty(entry.Key) &&
                entry.Value != null &&
                entry.Value.Count > 0 &&
                entry.Value.ContainsKey(entry.Key);
        }
        catch (ResetException) { throw; }
        catch (Exception ex)
        {
            Log("PAINT PRESET_READ_ERROR " + ex);
            return false;
        }
    }

    /// <summary>
    /// Returns null if the color is outside 1–10, the original preset cannot be read, or no Color
    /// variable is found to change.
    /// </summary>
    private static string BuildAutoCenterColorPreset(string original, int color)
    {
        KeyValuePair<string, SortedList<string, Complate>> entry;
        if (color < 1 || color > 10 || !TryReadPaintPreset(original, out entry))
            return null;
        // Клонируем материалы до изменения, чтобы оригинал, сохранённый для
        // отката, остался исходным состоянием.
        var copied = new SortedList<string, Complate>();
        foreach (KeyValuePair<string, Complate> material in entry.Value)
            copied.Add(material.Key, material.Value == null
                ? null
                : (Complate)material.Value.Clone());
        entry = new KeyValuePair<string, SortedList<string, Complate>>(entry.Key, copied);
        // Indexes match AutoCenterPaintColorName, so color 4 takes entry 4. Entry 0 is never used
        // because color is at least 1 here.
        string[] palette =
        {
            "",
            "0.88,0.08,0.05,1.000",
            "0.06,0.06,0.07,1.000",
            "0.97,0.97,0.96,1.000",
            "0.08,0.18,0.83,1.000",
            "0.65,0.70,0.74,1.000",
            "0.09,0.55,0.13,1.000",
            "0.95,0.78,0.06,1.000",
            "0.43,0.04,0.12,1.000",
            "0.03,0.65,0.70,1.000",
            "0.92,0.39,0.62,1.000"
        };
        int changed = 0;
        foreach (Complate material in entry.Value.Values)
        {
            if (material == null)
                continue;
            // Every Color-typed variable in every cloned material gets the same palette value,
            // both on the variable and by name on the material. The counter records whether
            // anything changed.
            foreach (Complate.Variable value in material.Variables)
            {
                if (value == null || value.Type != Complate.Variable.Types.Color)
                    continue;
                value.Value = palette[color];
                if (!string.IsNullOrEmpty(value.Name))
                    material[value.Name] = palette[color];
                changed++;
            }
        }
        if (changed == 0)
            return null;
        // The entry is converted back to the Dictionary form, which GetPresetStringFromPresetEntry
        // takes.
        var presetEntry = new KeyValuePair<string, Dictionary<string, Complate>>(
            entry.Key, new Dictionary<string, Complate>(entry.Value));
        return SimBuilder.GetPresetStringFromPresetEntry(presetEntry);
    }

    /// <summary>
    /// Writes a preset onto the car through a design swap. It refuses destroyed cars, cars in
    /// inventory, and calls made while the designer is processing. The designer's current object is
    /// remembered and restored afterward; if that object was this car, the invalid GUID is restored
    /// instead.
    /// </summary>
    private static bool ApplyAutoCenterDesignPreset(CarOwnable car, string preset)
    {
        if (car == null || car.HasBeenDestroyed || car.InInventory ||
            ObjectDesigner.IsProcessing)
            return false;
        DesignModeSwap swap = null;
        ObjectGuid restored = ObjectDesigner.CurrentObject;
        if (restored == car.ObjectId)
            restored = ObjectGuid.InvalidObjectGuid;
        try
        {
            KeyValuePair<string, SortedList<string, Complate>> entry;
            if (!TryReadPaintPreset(preset, out entry))
                return false;
            // Собираем явные значения переключателей «stencil N enabled»
            // из основного материала пресета.
            var stencilStates = new SortedList<string, bool>();
            Complate material;
            if (entry.Value.TryGetValue(entry.Key, out material) && material != null)
            {
                foreach (Complate.Variable value in material.Variables)
                {
                    if (value == null || value.Type != Complate.Variable.Types.Bool ||
                        string.IsNullOrEmpty(value.Name))
                        continue;
                    // Names are compared in lower case, but the original name is stored as the
                    // key. The first value seen for a name wins.
                    string checked_name = value.Name.ToLowerInvariant();
                    bool state;
                    if (checked_name.StartsWith("stencil ") &&
                        checked_name.EndsWith(" enabled") &&
                        bool.TryParse(value.Value, out state) &&
                        !stencilStates.ContainsKey(value.Name))
                        stencilStates.Add(value.Name, state);
                }
            }
            // The steps run in order: select the car, bind the swap to it, clear its old
            // compositors, set up the swap from the materials, then apply, record the preset and
            // end designing. Any failed step returns false, and the finally block still disposes
            // the swap and restores the previous designer object.
            ObjectDesigner.SetObject(car.ObjectId);
            swap = new DesignModeSwap();
            if (!swap.SetSourceObject(car.ObjectId))
                return false;
            swap.ClearOldCompositors();
            if (!Complate.SetupDesignSwap(swap, entry.Value, preset, false, stencilStates))
                return false;
            swap.ApplyToObject();
            ObjectDesigner.SetPresetInfo(car.ObjectId, preset);
            ObjectDesigner.EndDesigning(true);
            return true;
        }
        catch (ResetException) { throw; }
        catch (Exception ex)
        {
            Log("PAINT APPLY_ERROR " + ex);
            return false;
        }
        finally
        {
            if (swap != null)
            {
                // Cleanup errors are swallowed so that they cannot replace the method's return
                // value or exception.
                try { swap.Dispose(); } catch { }
            }
            try { ObjectDesigner.SetObject(restored); } catch { }
        }
    }

    /// <summary>
    /// Confirm and cancel overwrite the same flag, so the last button pressed decides the result.
    /// </summary>
    private static void OnPaintEditorConfirm(WindowBase sender, UIButtonClickEventArgs args)
    {
        sPaintEditorAccepted = true;
    }

    private static void OnPaintEditorCancel(WindowBase sender, UIButtonClickEventArgs args)
    {
        sPaintEditorAccepted = false;
    }

    /// <summary>
    /// Looks up the confirm and cancel buttons by child ID and subscribes to each one once, since a
    /// field stays set after it is found. Returns true only when both are found; the editor loop
    /// keeps retrying until it succeeds.
    /// </summary>
    private static bool HookPaintEditorButtons()
    {
        CASCompositorController controller = CASCompositorController.Instance;
        if (controller == null)
            return false;
        if (sPaintEditorConfirm == null)
        {
            sPaintEditorConfirm =
                controller.GetChildByID(73738u, true) as Button;
            if (sPaintEditorConfirm != null)
                sPaintEditorConfirm.Click += OnPaintEditorConfirm;
        }
        if (sPaintEditorCancel == null)
        {
            sPaintEditorCancel =
                controller.GetChildByID(73749u, true) as Button;
            if (sPaintEditorCancel != null)
                sPaintEditorCancel.Click += OnPaintEditorCancel;
        }
        return sPaintEditorConfirm != null && sPaintEditorCancel != null;
    }

    /// <summary>
    /// Unsubscribes and clears both fields, so the next editor session hooks its own buttons.
    /// </summary>
    private static void UnhookPaintEditorButtons()
    {
        try
        {
            if (sPaintEditorConfirm != null)
                sPaintEditorConfirm.Click -= OnPaintEditorConfirm;
        }
        catch { }
        try
        {
            if (sPaintEditorCancel != null)
                sPaintEditorCancel.Click -= OnPaintEditorCancel;
        }
        catch { }
        sPaintEditorConfirm = null;
        sPaintEditorCancel = null;
    }

    /// <summary>
    /// Opens the CAS design editor on the car and blocks, yielding every simulator frame, until the
    /// editor closes. It then reads the design the user made and puts the original design back on
    /// the car. It returns true with that design only if it was accepted and is readable.
    /// </summary>
    private static bool SelectAutoCenterCustomDesign(
        CarOwnable car,
        string original,
        out string selected)
    {
        selected = null;
        if (PaintDesignerBusy() ||
            !CompositorUtil.CanObjectBeDesigned(car.ObjectId))
            return false;

        // Setting sPaintEditorCar makes PaintDesignerBusy report true for the whole session.
        sPaintEditorCar = car;
        sPaintEditorAccepted = false;
        bool sawEditor = false;
        bool sawActive = false;
        bool applied = false;
        try
        {
            CASCompositorController.Load();
            CASCompositorController controller =
                CASCompositorController.Instance;
            if (controller == null)
                return false;
            controller.SetTargetObject(car.ObjectId);

            bool handlerDisabled = false;
            // The 30 real-time seconds limit only how long the editor may take to open. Once the
            // editor has been seen active, the loop waits until it closes, with no limit.
            DateTime startDeadline = DateTime.UtcNow.AddSeconds(30);
            while (car != null && !car.HasBeenDestroyed)
            {
                controller = CASCompositorController.Instance;
                if (controller != null &&
                    controller.DesignModeToolActiveOrStarting)
                {
                    sawActive = true;
                    if (!sawEditor)
                        sawEditor = HookPaintEditorButtons();

                    // After the tool is fully active, RemoveHandlersFromSceneWindow is invoked
                    // once through reflection. A failure is logged by exception type only and
                    // still marks the step done, so it is not retried.
                    if (!handlerDisabled && controller.DesignModeToolActive)
                    {
                        try
                        {
                            MethodInfo hide =
                                CachedNamedMethod(controller.GetType(), "RemoveHandlersFromSceneWindow",
                                    BindingFlags.Public |
                                    BindingFlags.NonPublic |
                                    BindingFlags.Instance);
                            if (hide != null)
                                hide.Invoke(controller, null);
                        }
                        catch (Exception ex)
                        {
                            Log("PAINT EDITOR_SCENE_HANDLER " +
                                ex.GetType().Name);
                        }
                        handlerDisabled = true;
                    }
                }
                else
                {
                    // With the editor inactive, having seen it active or having an accept recorded
                    // means it has closed. Otherwise the loop waits until the start deadline, then
                    // gives up.
                    if (sawActive || sPaintEditorAccepted)
                        break;
                    if (DateTime.UtcNow >= startDeadline)
                        return false;
                }
                Simulator.Sleep(0);
            }
            // Waits up to 15 real-time seconds for the designer to finish processing before the
            // car's preset is read.
            DateTime applyDeadline = DateTime.UtcNow.AddSeconds(15);
            while (ObjectDesigner.IsProcessing &&
                DateTime.UtcNow < applyDeadline)
                Simulator.Sleep(0);
            if (ObjectDesigner.IsProcessing || car.HasBeenDestroyed)
                return false;
            string chosen = ObjectDesigner.GetObjectDesignPreset(car.ObjectId);
            // The original design is restored right after the chosen one is read, so the new look
            // only appears after payment. If this restore fails, the finally block tries again.
            applied = ApplyAutoCenterDesignPreset(car, original);
            if (!applied || string.IsNullOrEmpty(chosen))
                return false;
            // Without hooked buttons, the accept state is unknown, so a changed design is
            // confirmed with a dialog. An unchanged design leaves the flag false and returns
            // false.
            if (!sawEditor && chosen != original)
                sPaintEditorAccepted = AcceptCancelDialog.Show(DriveText.L(
                    "Использовать выбранное оформление для покраски?",
                    "Use the selected design for painting?"));
            KeyValuePair<string, SortedList<string, Complate>> entry;
            if (!sPaintEditorAccepted || !TryReadPaintPreset(chosen, out entry))
                return false;
            selected = chosen;
            return true;
        }
        catch (ResetException) { throw; }
        catch (Exception ex)
        {
            Log("PAINT EDITOR_ERROR " + ex);
            return false;
        }
        finally
        {
            UnhookPaintEditorButtons();
            // Если редактор открывался, а исходное оформление не
            // восстановлено, возвращаем его машине.
            if (sawActive && !applied && car != null &&
                !car.HasBeenDestroyed && !ObjectDesigner.IsProcessing)
            {
                try { ApplyAutoCenterDesignPreset(car, original); }
                catch { }
            }
            sPaintEditorCar = null;
            sPaintEditorAccepted = false;
        }
    }

    // Выбор одного из десяти цветов или редактора оформления.
    // Деньги здесь не списываются: сначала сохраняется полный пресет.
    private static bool ChooseAutoCenterPaintForPayment(
        Sim actor,
        CarOwnable car,
        VehicleState state)
    {
        // Refuses while any design session or designer work is in progress, before anything is
        // shown to the player.
        if (PaintDesignerBusy())
        {
            actor.ShowTNSIfSelectable(DriveText.L(
                    "Drive Life: сначала закройте редактор стиля.",
                    "Drive Life: close the style editor first."),
                StyledNotification.NotificationStyle.kDebugAlert);
            return false;
        }
        // The car's current design must be readable, because it is stored as the rollback preset.
        string original = ObjectDesigner.GetObjectDesignPreset(car.ObjectId);
        KeyValuePair<string, SortedList<string, Complate>> originalEntry;
        if (!TryReadPaintPreset(original, out originalEntry))
        {
            Log("PAINT PRESET_UNAVAILABLE car=" + car.ObjectId +
                " presetLength=" + (original == null ? 0 : original.Length));
            actor.ShowTNSIfSelectable(DriveText.L(
                    "Drive Life: не удалось прочитать текущее оформление машины. Деньги не списаны.",
                    "Drive Life: the car's current design could not be read. No money was charged."),
                StyledNotification.NotificationStyle.kDebugAlert);
            return false;
        }
        Log("PAINT PRESET_READY car=" + car.ObjectId +
            " materials=" + originalEntry.Value.Count);
        var rows = new List<Sims3.UI.ObjectPicker.RowInfo>();
        // Rows 1–11 carry their index as the item, so the chosen row is the color value and row 11
        // opens the editor.
        for (int i = 1; i <= 11; i++)
        {
            var columns = new List<ColumnInfo>();
            columns.Add(new Sims3.UI.ObjectPicker.TextColumn(AutoCenterPaintColorName(i)));
            rows.Add(new Sims3.UI.ObjectPicker.RowInfo(i, columns));
        }
        var tabs = new List<Sims3.UI.ObjectPicker.TabInfo>();
        tabs.Add(new Sims3.UI.ObjectPicker.TabInfo("", DriveText.L("Цвет покраски", "Paint color"), rows));
        var headers = new List<Sims3.UI.ObjectPicker.HeaderInfo>();
        headers.Add(new Sims3.UI.ObjectPicker.HeaderInfo(
            DriveText.L("Цвет", "Color"),
            DriveText.L("Выберите цвет или откройте редактор", "Choose a color or open the editor"), 300));
        var choice = Sims3.UI.ObjectPickerDialog.Show(
            true,
            ModalDialog.PauseMode.PauseTask,
            DriveText.L("Выберите цвет — покраска §3500", "Choose a color — painting §3500"),
            DriveText.L("Выбрать", "Select"),
            DriveText.L("Отмена", "Cancel"),
            tabs,
            headers,
            1);
        // A cancel or anything other than exactly one selection returns false, and no state is
        // changed.
        if (choice == null || choice.Count != 1)
            return false;
        int color = (int)choice[0].Item;
        string updated;
        if (color == 11)
        {
            if (!SelectAutoCenterCustomDesign(car, original, out updated))
                return false;
        }
        else
        {
            updated = BuildAutoCenterColorPreset(original, color);
        }
        // Both paths are checked here: a null result from the color builder fails in
        // TryReadPaintPreset. The originalEntry variable is reused only as scratch space.
        if (!TryReadPaintPreset(updated, out originalEntry))
        {
            actor.ShowTNSIfSelectable(DriveText.L(
                    "Drive Life: не удалось подготовить выбранный цвет. Деньги не списаны.",
                    "Drive Life: the selected color could not be prepared. No money was charged."),
                StyledNotification.NotificationStyle.kDebugAlert);
            return false;
        }
        // The color, the confirmation, the rollback preset and the new preset are stored together
        // for TryApplyAutoCenterPaint to use later.
        state.AutoCenterPaintColor = color;
        state.AutoCenterPaintColorConfirmed = true;
        state.AutoCenterPaintOriginalPreset = original;
        state.AutoCenterPaintDesignPreset = updated;
        UpdateStateIdentity(car, state, true);
        Log("PAINT SELECTED car=" + car.ObjectId + " color=" + color);
        return true;
    }

        /// <summary>
        /// Returns false without trying if the designer is busy. If applying the stored design
        /// fails, it tries to put back the original preset.
        /// </summary>
        private static bool TryApplyAutoCenterPaint(CarOwnable car, VehicleState state)
        {
            if (PaintDesignerBusy())
                return false;
            bool applied = ApplyAutoCenterDesignPreset(car, state.AutoCenterPaintDesignPreset);
            if (!applied && !string.IsNullOrEmpty(state.AutoCenterPaintOriginalPreset))
                ApplyAutoCenterDesignPreset(car, state.AutoCenterPaintOriginalPreset);
            if (applied)
                Log("PAINT APPLIED car=" + car.ObjectId + " color=" + state.AutoCenterPaintColor);
            return applied;
        }

        /// <summary>
        /// Reverses the paint payment by crediting the payer household and debiting the payee
        /// household. If the debit throws, the payer's credit is undone by the difference from
        /// fundsBefore. For example, if 3500 was paid and the payer had 1000, funds go to 4500; a
        /// failed debit then applies 1000 − 4500 = −3500. The paid amount is zeroed only after both
        /// steps succeed, so a failed refund can be retried.
        /// </summary>
        private static void RefundFailedAutoCenterPainting(CarOwnable car)
        {
            VehicleState state = FindState(car.ObjectId);
            if (state == null || state.AutoCenterPaintAmountPaid <= 0)
                return;
            try
            {
                SimDescription payer = FindAutoCenterDescription(state.AutoCenterPaintPayerId);
                SimDescription payee = FindAutoCenterDescription(state.AutoCenterPaintPayeeId);
                Household payerHousehold = payer == null ? null : payer.Household;
                Household payeeHousehold = payee == null ? null : payee.Household;
                if (payerHousehold == null || payeeHousehold == null)
                {
                    Log("PAINT REFUND_UNAVAILABLE original_household_missing");
                    return;
                }
                int amount = state.AutoCenterPaintAmountPaid;
                int fundsBefore = payerHousehold.FamilyFunds;
                payerHousehold.ModifyFamilyFunds(amount);
                try
                {
                    payeeHousehold.ModifyFamilyFunds(-amount);
                }
                catch
                {
                    payerHousehold.ModifyFamilyFunds(fundsBefore - payerHousehold.FamilyFunds);
                    throw;
                }
                state.AutoCenterPaintAmountPaid = 0;
                Log("PAINT REFUNDED car=" + car.ObjectId + " amount=" + amount);
            }
            catch (ResetException) { throw; }
            catch (Exception ex)
            {
                Log("PAINT REFUND_ERROR " + ex);
            }
        }

        /// <summary>
        /// True only for a car of the active household whose service role is 4 and which is the
        /// same object that GetParkedAutoCenterCustomerCar(3) returns.
        /// </summary>
        public static bool IsAutoCenterPersonalPaintActive(CarOwnable car)
        {
            if (car == null || !IsActiveHouseholdCar(car))
                return false;
            VehicleState state = FindState(car.ObjectId);
            return state != null && state.PaidServiceRole == 4 &&
                   ReferenceEquals(GetParkedAutoCenterCustomerCar(3), car);
        }

        /// <summary>
        /// Starts the paint timer on the first call: the end tick is the start tick plus
        /// kAutoCenterPaintMinutes game minutes. Later calls keep the existing ticks and still
        /// return true.
        /// </summary>
        public static bool BeginAutoCenterPersonalPaintWork(CarOwnable car)
        {
            if (!IsAutoCenterPersonalPaintActive(car))
                return false;
            VehicleState state = FindState(car.ObjectId);
            if (state == null)
                return false;
            if (state.PaidServiceStartTick <= 0L)
            {
                state.PaidServiceStartTick = SimClock.CurrentTicks;
                state.PaidServiceEndTick = SimClock.CurrentTicks +
                    SimClock.ConvertToTicks(kAutoCenterPaintMinutes, TimeUnit.Minutes);
                UpdateStateIdentity(car, state, true);
                Log("PAINT START car=" + car.ObjectId);
            }
            return true;
        }
    }
}
