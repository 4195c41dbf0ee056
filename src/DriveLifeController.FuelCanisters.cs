/*
 * Manages fuel canisters sold at the auto center: each can holds its own 0..100 percent, and every
 * can in an inventory carries one shared name built from the stack's total fuel and its count of
 * non-empty cans. Inventory callbacks go through QueueFuelCanisterInventoryUpdate, which renames
 * at once and defers compaction to a short alarm. RefreshFuelCanisterInventory pools the fuel into
 * full cans plus at most one partial can, destroys the emptied cans, restacks the rest and renames
 * them. BuyFuelCanister charges for a new can and inserts it, refunding when insertion fails, and
 * TopUpFromFuelCanisters pours cans into a car's tank, least-filled first. The rest is logging,
 * notifications and small record types shared by the partial class.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Sims3.UI;
using Sims3.UI.CAS;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects.Electronics;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.UI.ObjectPicker;

namespace VelvaLia.DriveLife
{
    public partial class DriveLifeController
    {
        /// <summary>
        /// Opens a new export file on each call, appends one timestamped line and closes the file
        /// in the finally block. Every exception is swallowed, so a failing write never reaches the
        /// caller.
        /// </summary>
        private static void StateLog(string text)
        {
            // Stays 0 when no file was created, and the close guard relies on that.
            uint export = 0u;
            try
            {
                Simulator.CreateExportFile(ref export, "DriveLife_STATE__");
                if (export != 0u)
                {
                    string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + "\r\n";
                    AppendNativeDiagnostic(export, line);
                }
            }
            catch
            {
            }
            finally
            {
                if (export != 0u)
                {
                    try
                    {
                        Simulator.CloseScriptErrorFile(export);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Public pass-through to Notify, which picks the negative or positive notification style.
        /// </summary>
        public static void RideMessage(string text, bool negative)
        {
            Notify(text, negative);
        }

        // ---- ATS3 — Auto Garage — Jerrican fuel-can economy ----------------
        // Each canister carries its own 0..100 % gauge, but its native
        // tooltip name shows the whole stack: three 5 % cans appear as
        // "15%, 3 items".  Compaction pools the stack into full cans plus at
        // most one partial can.

        public static float ClampFuelCanisterPercent(float value)
        {
            // NaN and infinity map to 0 first, because Clamp's two comparisons are both false for
            // NaN and would return NaN unchanged.
            if (float.IsNaN(value) || float.IsInfinity(value)) return 0f;
            return Clamp(value);
        }

        private static List<Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife.DriveLifeFuelCanister>
            AllFuelCanistersInInventory(Inventory inventory)
        {
            // Include empty canisters so compaction can destroy them.
            return FuelCanistersInInventory(inventory, true);
        }

        /// <summary>
        /// Keeps only non-null, undestroyed cans that the inventory still reports as contained.
        /// With sort set, cans are ordered ascending by RemainingPercent, so empty cans and the
        /// partial can come first.
        /// </summary>
        private static List<Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife.DriveLifeFuelCanister>
            FuelCanistersInInventory(Inventory inventory, bool sort)
        {
            List<Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife.DriveLifeFuelCanister> cans =
                new List<Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife.DriveLifeFuelCanister>();
            // A null inventory yields an empty list rather than null, so callers can iterate
            // without checks.
            if (inventory == null) return cans;
            List<Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife.DriveLifeFuelCanister> found = inventory.FindAll<Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife.DriveLifeFuelCanister>(false);
            if (found == null) return cans;
            for (int i = 0; i < found.Count; i++)
            {
                if (found[i] != null && !found[i].HasBeenDestroyed && inventory.Contains(found[i]))
                    cans.Add(found[i]);
            }
            if (sort)
                cans.Sort(delegate(Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife.DriveLifeFuelCanister a,
                    Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife.DriveLifeFuelCanister b)
                {
                    return a.RemainingPercent.CompareTo(b.RemainingPercent);
                });
            return cans;
        }

        // Splits an aggregate fuel amount into full tanks plus at most one
        // partial tank.
        public static float[] FuelCanisterPoolAmounts(float[] amounts)
        {
            double total = 0d;
            if (amounts != null)
                for (int i = 0; i < amounts.Length; i++)
                    total += ClampFuelCanisterPercent(amounts[i]);
            // Null, empty or all-zero input returns a zero-length array; the compaction loop then
            // assigns 0 to every can.
            if (total <= 0d) return new float[0];
            // Example: amounts 60, 70, 80 give a total of 210, a count of Ceiling(2.1) = 3 and the
            // result 10, 100, 100. A total of exactly 200 gives a count of 2 and the result 100,
            // 100.
            int count = (int)Math.Ceiling(total / 100d);
            float[] result = new float[count];
            // The remainder goes to index 0 so that it lands on the least-filled can, given the
            // ascending order that compaction uses.
            result[0] = (float)(total - 100d * (count - 1));
            for (int i = 1; i < count; i++) result[i] = 100f;
            return result;
        }

        public static string BuildFuelCanisterDisplayName(double fuel, int quantity)
        {
            // Negative, NaN or infinite totals are shown as 0 rather than failing to format.
            if (double.IsNaN(fuel) || double.IsInfinity(fuel) || fuel < 0d) fuel = 0d;
            string amount = fuel.ToString("0.##", CultureInfo.CurrentCulture);
            // Tiny positive totals would round to 0 under the two-decimal pattern, so they get a
            // fixed less-than label instead.
            if (fuel > 0d && fuel < 0.01d) amount = "<0,01";
            return "ATS3 - Auto Garage - Jerrican (" + amount + "%, " +
                Math.Max(0, quantity).ToString() + DriveText.L(" шт.)", " items)");
        }

        /// <summary>
        /// A can outside any inventory is described alone and counts as 1 only if it holds fuel.
        /// Inside an inventory, the name covers only the cans with fuel above 0, using the same
        /// sums as RefreshFuelCanisterInventoryNames.
        /// </summary>
        public static string GetFuelCanisterDisplayName(Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife.DriveLifeFuelCanister canister)
        {
            if (canister == null) return BuildFuelCanisterDisplayName(0d, 0);
            Inventory inv = Inventory.ParentInventory(canister);
            if (inv == null || !inv.Contains(canister))
                return BuildFuelCanisterDisplayName(canister.RemainingPercent,
                    canister.RemainingPercent > 0f ? 1 : 0);
            List<Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife.DriveLifeFuelCanister> cans = FuelCanistersInInventory(inv, false);
            double total = 0d;
            int count = 0;
            for (int i = 0; i < cans.Count; i++) if (cans[i].RemainingPercent > 0f) { total += cans[i].RemainingPercent; count++; }
            return BuildFuelCanisterDisplayName(total, count);
        }

        /// <summary>
        /// Builds one name from the whole inventory and applies it to every can, empty ones
        /// included, so every can there shows the same total and count.
        /// </summary>
        private static void RefreshFuelCanisterInventoryNames(Inventory inventory)
        {
            List<Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife.DriveLifeFuelCanister> cans = FuelCanistersInInventory(inventory, false);
            double total = 0d;
            int count = 0;
            for (int i = 0; i < cans.Count; i++)
                if (cans[i].RemainingPercent > 0f) { total += cans[i].RemainingPercent; count++; }
            string text = BuildFuelCanisterDisplayName(total, count);
            for (int i = 0; i < cans.Count; i++)
                cans[i].ApplyNativeFuelName(text);
        }

        /// <summary>
        /// Marks the inventory as queued, renames its cans at once without compaction, then
        /// compacts 0.1 seconds later from a non-persisted alarm. While either the busy flag or the
        /// queued flag is set, further calls are ignored, so a burst of callbacks yields one
        /// compaction.
        /// </summary>
        public static void QueueFuelCanisterInventoryUpdate(Inventory inventory)
        {
            // Coalesce repeated inventory callbacks.
            if (inventory == null || sFuelCanisterInventoryBusy.ContainsKey(inventory) ||
                sFuelCanisterInventoryQueued.ContainsKey(inventory)) return;
            try
            {
                sFuelCanisterInventoryQueued[inventory] = true;
                RefreshFuelCanisterInventoryNames(inventory);
                // Captures the world epoch at scheduling time, so the alarm can tell whether a
                // different world has loaded since then.
                long inventoryEpoch = sPerformanceWorldEpoch;
                AlarmManager.Global.AddAlarm(0.10f, TimeUnit.Seconds, delegate
                {
                    // Discard refresh work that outlived the loaded world that
                    // scheduled it.
                    if (inventoryEpoch != sPerformanceWorldEpoch) return;
                    // The queued flag is cleared before compaction starts. Callbacks raised during
                    // compaction are still ignored through the busy flag, and later ones can
                    // schedule again. When the epoch check bails out, the flag stays set until
                    // RefreshActiveFuelCanisterInventories clears both dictionaries.
                    sFuelCanisterInventoryQueued.Remove(inventory);
                    DriveLifeController.RefreshFuelCanisterInventory(inventory, true);
                }, "DriveLife fuel canister inventory", AlarmType.NeverPersisted, null);
            }
            catch (Exception ex)
            {
                // Dropping the flag on failure keeps the inventory from being blocked from every
                // later update.
                sFuelCanisterInventoryQueued.Remove(inventory);
                DriveLifeController.Log("CANISTER INVENTORY_QUEUE_ERROR " + ex.ToString());
            }
        }

        // Keep native tooltips authoritative for every fuel canister in an
        // inventory and normalize the stack in place.  The busy guard only
        // suppresses nested compaction.
        public static void RefreshFuelCanisterInventory(Inventory inventory, bool compact)
        {
            // Never run nested compaction from inventory callbacks.
            if (inventory == null || sFuelCanisterInventoryBusy.ContainsKey(inventory)) return;
            // The finally block removes this flag even when compaction throws, so one failure
            // cannot disable the inventory for good.
            sFuelCanisterInventoryBusy[inventory] = true;
            try
            {
                List<Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife.DriveLifeFuelCanister> live =
                    AllFuelCanistersInInventory(inventory);
                // If any can sits in a stack the inventory reports as in use, compaction is
                // skipped for this pass and only the names are refreshed.
                for (int i = 0; i < live.Count; i++)
                    if (inventory.GetStackInUse(inventory.GetStackNumber(live[i]))) { compact = false; break; }
                if (compact && live.Count > 0)
                {
                    float[] amounts = new float[live.Count];
                    for (int i = 0; i < live.Count; i++) amounts[i] = live[i].RemainingPercent;
                    // Example: cans sorted as 0, 5, 5, 5 give pools of [15]. The first can with
                    // fuel receives 15 and the next two receive 0. The loop below then destroys
                    // the three cans left at 0, leaving a single can at 15.
                    float[] pools = FuelCanisterPoolAmounts(amounts);
                    int position = 0;
                    for (int i = 0; i < live.Count; i++)
                        if (live[i].RemainingPercent > 0f)
                        {
                            // Position advances only for cans with fuel, so cans that were already
                            // empty stay at 0. Cans beyond the end of pools are set to 0 and
                            // destroyed below.
                            live[i].FuelRemainingPercent = position < pools.Length ? pools[position] : 0f;
                            position++;
                        }
                    for (int i = 0; i < live.Count; i++)
                        if (live[i].RemainingPercent <= 0f && !live[i].HasBeenDestroyed)
                            live[i].Destroy();
                    // Restack the surviving cans only after all values are final.
                    live = AllFuelCanistersInInventory(inventory);
                    if (live.Count > 1)
                    {
                        // The target is the stack of the first survivor, which is the least-filled
                        // can after the ascending sort.
                        uint targetStack = inventory.GetStackNumber(live[0]);
                        for (int i = 1; i < live.Count; i++)
                        {
                            Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife.DriveLifeFuelCanister can = live[i];
                            if (can.HasBeenDestroyed || !inventory.Contains(can) ||
                                inventory.GetStackNumber(can) == targetStack) continue;

                            bool removed = false;
                            try
                            {
                                // Each can outside the target stack is removed and re-added to
                                // that stack. It is re-added only if the removal left it with no
                                // parent or still inside this inventory, so a can that landed
                                // elsewhere is not pulled back.
                                removed = inventory.TryToRemove(can, false);
                                if (removed)
                                {
                                    Inventory parkedParent = Inventory.ParentInventory(can);
                                    if (parkedParent == null || ReferenceEquals(parkedParent, inventory))
                                        inventory.TryToAddToStack(can, targetStack);
                                }
                            }
                            finally
                            {
                                // If the object was left off-world, force it back
                                // into the original container.
                                if (!can.HasBeenDestroyed && !inventory.Contains(can) &&
                                    Inventory.ParentInventory(can) == null)
                                    inventory.AddInternal(can, 0u, false);
                            }
                        }
                    }
                }
                // Runs whether or not compaction happened, so the names always reflect the current
                // fuel values.
                RefreshFuelCanisterInventoryNames(inventory);
            }
            catch (Exception ex)
            {
                DriveLifeController.Log("CANISTER INVENTORY_REFRESH_ERROR " + ex.ToString());
            }
            finally
            {
                sFuelCanisterInventoryBusy.Remove(inventory);
            }
        }

        /// <summary>
        /// Empties both guard dictionaries first, discarding flags left behind by alarms that
        /// bailed on the epoch check. It then compacts the inventory of each Sim in the active
        /// household.
        /// </summary>
        private static void RefreshActiveFuelCanisterInventories()
        {
            sFuelCanisterInventoryBusy.Clear();
            sFuelCanisterInventoryQueued.Clear();
            Household household = Household.ActiveHousehold;
            if (household == null) return;
            foreach (Sim sim in household.Sims)
                if (sim != null && sim.Inventory != null)
                    RefreshFuelCanisterInventory(sim.Inventory, true);
        }

        /// <summary>
        /// Purchases are user-directed only. Autonomous requests, pets, Sims outside the active
        /// household and founders failing IsAutoCenterFounder are all refused.
        /// </summary>
        public static bool CanBuyFuelCanister(Sim actor, Sim founder, bool autonomous)
        {
            return !autonomous && actor != null && !actor.IsPet && actor.IsInActiveHousehold &&
                IsAutoCenterFounder(founder);
        }

        /// <summary>
        /// Gives the amount back to the payer and takes it from the payee. Nothing moves for
        /// non-positive amounts, missing households, or when payer and payee are the same
        /// household.
        /// </summary>
        private static void RefundFuelCanisterPurchase(Household payer, Household payee, int amount)
        {
            if (amount <= 0 || payer == null || payee == null || ReferenceEquals(payer, payee)) return;
            payer.ModifyFamilyFunds(amount);
            payee.ModifyFamilyFunds(-amount);
            DriveLifeController.Log("CANISTER PURCHASE_REFUNDED amount=" + amount.ToString());
        }

        /// <summary>
        /// Steps are: validate, create the can out of world, check inventory room, show balloons
        /// and the confirmation, revalidate, charge, then insert. Whenever the can does not end up
        /// in the inventory, including a declined dialog and every early return, the finally block
        /// refunds any charge and destroys the created object.
        /// </summary>
        public static bool BuyFuelCanister(Sim actor, Sim founder)
        {
            if (!CanBuyFuelCanister(actor, founder, false)) return false;
            // A negative configured price is treated as free.
            int price = Math.Max(0, kFuelCanisterPrice);
            if (actor.Inventory == null || actor.Household == null || founder == null ||
                founder.Household == null) return false;
            if (actor.Household.FamilyFunds < price)
            {
                actor.ShowTNSIfSelectable(
                    DriveText.L("Drive Life: недостаточно средств. Канистра с топливом стоит §",
                                "Drive Life: insufficient funds. A full fuel can costs §") + price.ToString() + ".",
                    StyledNotification.NotificationStyle.kGameMessageNegative);
                return false;
            }

            Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife.DriveLifeFuelCanister canister = null;
            GameObject created = null;
            bool fundsCharged = false;
            bool canisterAdded = false;
            // Captured so the post-dialog check can detect a household change. The refund also
            // uses these, which match the households charged once that check has passed.
            Household originalActorHousehold = actor.Household;
            Household originalFounderHousehold = founder.Household;
            try
            {
                // Routing is skipped when the buyer is the founder, who is already in place.
                if (founder.HasBeenDestroyed || (!ReferenceEquals(actor, founder) &&
                    !actor.RouteToObjectRadialRange(founder, 1.5f, 3.5f))) return false;

                ResourceKey key = new ResourceKey(FuelCanisterObjdInstance, 0x319e4f1dU, 0u);
                created = GlobalFunctions.CreateObjectOutOfWorld(key,
                    typeof(Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife.DriveLifeFuelCanister).FullName, null) as GameObject;
                canister = created as Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife.DriveLifeFuelCanister;
                if (canister == null || canister.HasBeenDestroyed)
                {
                    actor.ShowTNSIfSelectable(
                        DriveText.L("Drive Life: не удалось создать канистру. Проверьте установку предмета ATS3 — Auto Garage — Jerrican от Corvin по ссылке в инструкции. Деньги не списаны.",
                                    "Drive Life: the fuel can could not be created. Check that Corvin's ATS3 — Auto Garage — Jerrican is installed using the link in the instructions. No money was charged."), StyledNotification.NotificationStyle.kGameMessageNegative);
                    return false;
                }
                // Portability is set before the CanAdd check, so the room check runs against the
                // can as it will be inserted, before any money moves.
                canister.EnsurePortable();
                if (!actor.Inventory.CanAdd(canister))
                {
                    actor.ShowTNSIfSelectable(DriveText.L("Drive Life: канистру не удалось поместить в багаж. Деньги не списаны.", "Drive Life: the fuel can could not be placed in the inventory. No money was charged."),
                        StyledNotification.NotificationStyle.kGameMessageNegative);
                    return false;
                }

                ShowAutoCenterPayBalloon(actor, "balloon_simoleon");
                WaitAutoCenterPaymentSeconds(3);
                ShowAutoCenterPayBalloon(founder, "balloon_car");
                if (!AcceptCancelDialog.Show(
                    DriveText.L("Купить канистру с топливом за §", "Buy a full fuel can for §") + price.ToString() + DriveText.L("?\n\nКанистра заполнена на 100% и появится в багаже этого персонажа.", "?\n\nThe can is 100% full and will appear in this Sim's inventory."))) return false;

                // Routing and the dialog take time, so eligibility, the founder's existence, a
                // shared lot and unchanged households are all checked again before charging.
                if (!CanBuyFuelCanister(actor, founder, false) || founder.HasBeenDestroyed ||
                    actor.LotCurrent != founder.LotCurrent ||
                    !ReferenceEquals(actor.Household, originalActorHousehold) ||
                    !ReferenceEquals(founder.Household, originalFounderHousehold)) return false;
                if (!TryChargeAutoCenterService(actor, price, "fuel_canister", true)) return false;
                fundsCharged = true;
                // Insert the canister only after the charge has succeeded.
                canisterAdded = actor.Inventory.TryToAdd(canister);
                if (!canisterAdded)
                {
                    actor.ShowTNSIfSelectable(
                        DriveText.L("Drive Life: канистра не попала в багаж. Оплата будет возвращена.",
                                    "Drive Life: the fuel can did not reach the inventory. The payment will be refunded."),
                        StyledNotification.NotificationStyle.kGameMessageNegative);
                    return false;
                }
                Log("CANISTER PURCHASED sim=" + actor.ObjectId.ToString() +
                    " item=" + canister.ObjectId.ToString() + " price=" + price.ToString());
                RefreshFuelCanisterInventory(actor.Inventory, true);
                WaitAutoCenterPaymentSeconds(3);
                SimpleMessageDialog.Show(DriveText.L("Drive Life — Автомастерская", "Drive Life — Auto Center"),
                    DriveText.L("Спасибо за оплату!\n\nКанистра с топливом: §", "Thank you for your payment!\n\nFuel can: §") + price.ToString() + DriveText.L(".\nОна появилась в багаже персонажа. Остаток топлива: 100%.", ".\nIt is now in the Sim's inventory. Fuel remaining: 100%."),
                    ModalDialog.PauseMode.PauseSimulator);
                return true;
            }
            catch (ResetException) { throw; }
            catch (Exception ex)
            {
                Log("CANISTER PURCHASE_ERROR " + ex.ToString());
                // An exception after a successful insert still reports success, because the can
                // was delivered; the finally block decides whether a refund is due.
                return canisterAdded;
            }
            finally
            {
                // Even when TryToAdd reported failure or threw, the inventory is asked directly,
                // so a can that actually arrived is neither refunded nor destroyed.
                if (!canisterAdded && canister != null && actor.Inventory != null)
                {
                    try { canisterAdded = actor.Inventory.Contains(canister); }
                    catch { }
                }
                if (!canisterAdded)
                {
                    if (fundsCharged)
                    {
                        try { RefundFuelCanisterPurchase(originalActorHousehold, originalFounderHousehold, price); }
                        catch (Exception refundEx) { Log("CANISTER REFUND_ERROR " + refundEx.ToString()); }
                    }
                    if (created != null && !created.HasBeenDestroyed)
                    {
                        try { created.Destroy(); }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same filtering as FuelCanistersInInventory but also drops empty cans, so every
        /// can in the result has fuel to pour.
        /// </summary>
        private static List<Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife.DriveLifeFuelCanister> FuelCanistersInBag(Sim actor)
        {
            List<Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife.DriveLifeFuelCanister> cans = new List<Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife.DriveLifeFuelCanister>();
            if (actor == null || actor.Inventory == null) return cans;
            List<Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife.DriveLifeFuelCanister> found = actor.Inventory.FindAll<Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife.DriveLifeFuelCanister>(false);
            if (found == null) return cans;
            for (int i = 0; i < found.Count; i++)
            {
                if (found[i] != null && !found[i].HasBeenDestroyed && found[i].RemainingPercent > 0f && actor.Inventory.Contains(found[i]))
                    cans.Add(found[i]);
            }
            // Use partially filled canisters before opening a fresh one so owned
            // petrol is not abandoned in the inventory.
            cans.Sort(delegate(Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife.DriveLifeFuelCanister a,
                Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife.DriveLifeFuelCanister b)
            {
                return a.RemainingPercent.CompareTo(b.RemainingPercent);
            });
            return cans;
        }

        /// <summary>
        /// Top-up is user-directed only and needs an undestroyed active-household car plus at least
        /// one non-empty can in the Sim's inventory.
        /// </summary>
        public static bool CanTopUpFromFuelCanister(Sim actor, CarOwnable car, bool autonomous)
        {
            return !autonomous && actor != null && actor.IsInActiveHousehold && !actor.IsPet &&
                car != null && !car.HasBeenDestroyed && IsActiveHouseholdCar(car) &&
                FuelCanistersInBag(actor).Count > 0;
        }

        /// <summary>
        /// Example: a car at 70 and a can at 40 give a capacity of 30, so 30 is transferred; a car
        /// at 100 gives 0. NaN levels are treated as 0 on both sides.
        /// </summary>
        public static float FuelCanisterTransferAmount(float carFuel, float canisterFuel)
        {
            // Transfer no more than the tank's free capacity.
            float capacity = 100f - ClampFuelCanisterPercent(carFuel);
            return Math.Min(capacity, ClampFuelCanisterPercent(canisterFuel));
        }

        public static bool TopUpFromFuelCanisters(Sim actor, CarOwnable car)
        {
            if (!CanTopUpFromFuelCanister(actor, car, false)) return false;
            VehicleState state = GetOrCreateState(car);
            if (state == null) return false;
            // Refused while the state's paid-service role is 1 or an auto-center payment is
            // pending for this car.
            if (state.PaidServiceRole == 1 ||
                IsAutoCenterServicePaymentPending(car))
            {
                actor.ShowTNSIfSelectable(DriveText.L("Drive Life: сначала завершите текущую оплату или заправку.", "Drive Life: finish the current payment or refueling first."),
                    StyledNotification.NotificationStyle.kGameMessageNegative);
                return false;
            }
            if (car.Driver != null)
            {
                actor.ShowTNSIfSelectable(DriveText.L("Drive Life: сначала остановите машину и выйдите из неё.", "Drive Life: stop the car and get out first."),
                    StyledNotification.NotificationStyle.kGameMessageNegative);
                return false;
            }
            if (GetFuel(car) >= 100f)
            {
                actor.ShowTNSIfSelectable(DriveText.L("Drive Life: бак уже заполнен на 100%.", "Drive Life: the fuel tank is already 100% full."),
                    StyledNotification.NotificationStyle.kGameMessagePositive);
                return false;
            }
            // A car held in an inventory needs no routing.
            if (!car.InInventory && !actor.RouteToObjectRadialRange(car, 1.5f, 3.2f)) return false;
            // Routing takes time, so every condition is checked again before any fuel moves.
            if (!CanTopUpFromFuelCanister(actor, car, false) || car.Driver != null ||
                state.PaidServiceRole == 1 ||
                IsAutoCenterServicePaymentPending(car)) return false;
            // Re-read the state after routing.
            state = GetOrCreateState(car);
            if (state == null || state.PaidServiceRole == 1) return false;

            List<Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife.DriveLifeFuelCanister> cans = FuelCanistersInBag(actor);
            float carFuel = ClampFuelCanisterPercent(state.Fuel);
            // This holds the running tank level. It starts at the current fuel
            // and rises as cans are poured.
            float tankLevel = carFuel;
            List<Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife.DriveLifeFuelCanister> consumed =
                new List<Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife.DriveLifeFuelCanister>();
            // Pour the least filled canisters first.
            for (int i = 0; i < cans.Count && tankLevel < 100f; i++)
            {
                Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife.DriveLifeFuelCanister can = cans[i];
                // Skip cans that left the inventory or were destroyed.
                if (!actor.Inventory.Contains(can) || can.HasBeenDestroyed) continue;
                float available = can.RemainingPercent;
                // Example: a car at 70 with cans at 5, 40 and 100. The 5 can is emptied and the
                // tank reaches 75. The 40 can gives 25 and keeps 15, which fills the tank to 100
                // and ends the loop, so the 100 can is never touched.
                float transferred = FuelCanisterTransferAmount(tankLevel, available);
                if (transferred <= 0f) continue;
                can.FuelRemainingPercent = Math.Max(0f, available - transferred);
                tankLevel = Math.Min(100f, tankLevel + transferred);
                // Emptied cans are only collected here; they are destroyed after the new tank
                // level has been written.
                if (can.FuelRemainingPercent <= 0f)
                    consumed.Add(can);
            }
            // If nothing was poured, the car's state is left unchanged and the call reports
            // failure.
            if (tankLevel <= carFuel) return false;

            float newFuel = tankLevel;
            state.Fuel = newFuel;
            UpdateStateIdentity(car, state, true);
            ApplyNativeTooltipName(car);
            RefreshCriticalTravelRestriction(car);
            // Each destroy failure is logged on its own so the remaining cans are still removed,
            // while ResetException is rethrown.
            for (int i = 0; i < consumed.Count; i++)
            {
                try
                {
                    consumed[i].Destroy();
                }
                catch (ResetException) { throw; }
                catch (Exception ex)
                {
                    Log("CANISTER EMPTY_DESTROY_ERROR " + ex.ToString());
                }
            }
            // Compaction then merges any leftover partial cans, so the earlier example ends with
            // cans at 15 and 100 in one stack.
            RefreshFuelCanisterInventory(actor.Inventory, true);
            Log("CANISTER TOP_UP car=" + car.ObjectId.ToString() + " added=" + (newFuel - carFuel).ToString("0.##", CultureInfo.InvariantCulture) + " fuel=" + newFuel.ToString("0.##", CultureInfo.InvariantCulture));
            // The player message formats numbers in the current culture, while the log line above
            // uses the invariant culture.
            actor.ShowTNSIfSelectable(DriveText.L("Drive Life: долито ", "Drive Life: added ") + (newFuel - carFuel).ToString("0.##") + DriveText.L("%. Топливо в машине: ", "%. Fuel in the car: ") + newFuel.ToString("0.##") + "%.", StyledNotification.NotificationStyle.kGameMessagePositive);
            return true;
        }

        /// <summary>
        /// Does no NaN handling; callers that need it go through ClampFuelCanisterPercent.
        /// </summary>
        private static float Clamp(float value)
        {
            if (value < 0f) return 0f;
            if (value > 100f) return 100f;
            return value;
        }

        /// <summary>
        /// Notification failures are swallowed so that a message can never break the caller's
        /// logic.
        /// </summary>
        private static void Notify(string text, bool negative)
        {
            try
            {
                StyledNotification.Show(new StyledNotification.Format(text,
                    negative ? StyledNotification.NotificationStyle.kGameMessageNegative
                             : StyledNotification.NotificationStyle.kGameMessagePositive));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lines starting with PAINT, BOOT or DIRTY_FINE go straight to their own export files.
        /// Everything else, including null text, goes to the routine log queue.
        /// </summary>
        private static void Log(string text)
        {
            string prefix = "DriveLife__";
            if (text != null && text.StartsWith("PAINT ", StringComparison.Ordinal))
                prefix = "DriveLife_PAINT__";
            else if (text != null && text.StartsWith("BOOT ", StringComparison.Ordinal))
                prefix = "DriveLife_BOOT__";
            else if (text != null && text.StartsWith("DIRTY_FINE ", StringComparison.Ordinal))
                prefix = "DriveLife_FINE__";
            if (prefix == "DriveLife__")
            {
                QueueRoutineLog(text);
                return;
            }
            WriteDiagnosticExport(prefix, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + "\r\n");
        }

        /// <summary>
        /// Only the first call while sErrorLogged is unset writes a report; later calls do nothing
        /// while the flag stays set.
        /// </summary>
        private static void ReportErrorOnce(string phase, Exception ex)
        {
            if (sErrorLogged) return;
            sErrorLogged = true;
            ReportError(phase, ex);
        }

        private static void ReportError(string phase, Exception ex)
        {
            // Queued routine entries are flushed before the error file is written.
            FlushRoutineLog();
            uint export = 0u;
            try
            {
                Simulator.CreateExportFile(ref export, "DriveLife_ERROR__");
                if (export != 0u)
                {
                    string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " DriveLife 0.1.4ay phase=" + phase + "\r\n" + ex.ToString() + "\r\n";
                    AppendNativeDiagnostic(export, line);
                }
            }
            catch
            {
            }
            finally
            {
                if (export != 0u)
                {
                    try
                    {
                        Simulator.CloseScriptErrorFile(export);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Holds one travel sample of a car: its position, the tick it was taken, its driver, and
        /// whether it was in an inventory.
        /// </summary>
        private sealed class DirtyCarTravelSample
        {
            public Vector3 Position;
            public long Tick;
            public Sim Driver;
            public bool InInventory;
        }

        /// <summary>
        /// Value-type key whose equality compares all four fields. Types compare by reference and
        /// names by ordinal string equality. The hash mixes the fields with the multiplier 397.
        /// </summary>
        private struct MetadataKey : IEquatable<MetadataKey>
        {
            public Type Type;
            public string Name;
            public BindingFlags Flags;
            public int Kind;

            public bool Equals(MetadataKey other)
            {
                return Type == other.Type && Name == other.Name && Flags == other.Flags && Kind == other.Kind;
            }

            public override bool Equals(object other)
            {
                return other is MetadataKey && Equals((MetadataKey)other);
            }

            public override int GetHashCode()
            {
                return ((((Type.GetHashCode() * 397) ^ Name.GetHashCode()) * 397) ^ (int)Flags) * 397 ^ Kind;
            }
        }

        /// <summary>
        /// The WeakReference does not keep the car alive, so a memo can outlive the car it
        /// describes; the tick records when the pairing was stored.
        /// </summary>
        private sealed class PerformanceIdentityMemo
        {
            public WeakReference Car;
            public VehicleState State;
            public long Tick;
        }

        /// <summary>
        /// Pairs an outfit category with an index within it.
        /// </summary>
        private sealed class AutoCenterUniformMemo
        {
            public OutfitCategories Category;
            public int Index;
        }

        private sealed class PortableParkingSlot
        {
            public float X;
            public float Y;
            public float Z;
            public float FX;
            public float FZ;
            public int Role;
            public bool HasDirection;
        }

        private sealed class PortableRepairSlot
        {
            public float X;
            public float Y;
            public float Z;
            public float FX;
            public float FY;
            public float FZ;
            public int Level;
            public string BrokenKey;
        }

        private sealed partial class AutoCenterCustomerQueueGuard
        {
            internal readonly Sim Actor;
            internal readonly InteractionQueue Queue;
            private readonly InteractionQueue.QueueChangedCallback mCallback;
            private readonly FieldInfo mQueueChangedField;
            private bool mHandling;

            /// <summary>
            /// Captures the actor's interaction queue once at construction; a later replacement of
            /// that queue is not followed.
            /// </summary>
            internal AutoCenterCustomerQueueGuard(Sim actor)
            {
                Actor = actor;
                Queue = actor.InteractionQueue;
                mCallback = new InteractionQueue.QueueChangedCallback(OnChanged);
                // Looks up QueueChanged by reflection across public and non-public instance
                // members, using the runtime type of the queue.
                mQueueChangedField = DriveLifeController.CachedField(Queue.GetType(), "QueueChanged",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }
        }
    }
}
