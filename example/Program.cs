// The host's part: what the game does for the mod. It loads the mod as the game does (touching its
// [Tunable] field runs DriveLifeController's static constructor), builds a small world from a scenario
// file, raises the game's events, lets the player click interactions and lets game time pass.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects.Electronics;
using Sims3.Gameplay.Objects.Miscellaneous.BelrotixDriveLife;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.UI;
using VelvaLia.DriveLife;

namespace DriveLifeHost
{
    public sealed class Host
    {
        /// <summary>The game raises this event when a sim rides a taxi; the taxi is its target.</summary>
        public const EventTypeId kUsedTaxi = (EventTypeId)629;
        private const ulong kPetrolInstance = 437813624771992977uL, kWashInstance = 2579302559760612693uL;
        /// <summary>The project car's catalogue entry (the FNV-64 hash of its catalogue name).</summary>
        private const ulong kProjectCarInstance = 6356443623242492533uL;

        /// <summary>
        /// Scenario names map to lots, households, sims, cars and objects, compared without regard
        /// to case, so "Ann" and "ann" are one entry. A later command that uses a name already
        /// taken replaces the entry, and Title searches this map in reverse to turn an object back
        /// into its name.
        /// </summary>
        private readonly Dictionary<string, object> mNamed = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Every report (MENU, CLICK, SHOW, ERROR and the rest) goes to this writer, so a
        /// scenario's whole result is the text written here.
        /// </summary>
        private readonly TextWriter mOut;

        /// <summary>
        /// The export folder and the export and script-error hooks are set up first, then the class
        /// registrations and uniforms, and LoadMod runs last, after all of them are in place.
        /// </summary>
        public Host(TextWriter output, string exportFolder)
        {
            mOut = output;
            Simulator.ExportFolder = exportFolder;
            // Each file the game writes is reported by its file name only, without its folder.
            Simulator.OnExportFileWritten = delegate (string path) { mOut.WriteLine("EXPORT: " + Path.GetFileName(path)); };
            ScriptRuntime.OnScriptError = delegate (string task, Exception e) { mOut.WriteLine("SCRIPT ERROR: " + task + ": " + e.GetType().Name + ": " + e.Message); };
            // The game knows the mod's fuel can by its catalogue entry, once the mod's package is installed.
            GlobalFunctions.sClassesByInstance[DriveLifeController.FuelCanisterObjdInstance] = typeof(DriveLifeFuelCanister);
            // The Store's project car, by its catalogue name and by its catalogue entry.
            GlobalFunctions.sClassesByName["CarFixerClassic"] = typeof(Sims3.Store.Objects.FixerCar);
            // The project car is registered both by name and by catalogue entry; the "projectcar"
            // object kind creates it through the name.
            GlobalFunctions.sClassesByInstance[kProjectCarInstance] = typeof(Sims3.Store.Objects.FixerCar);
            // The game's service uniforms: the repairman's, one for each gender (a whole service sim's outfit).
            Sims3.Gameplay.Services.ServiceNPCSpecifications.AddUniform("Repairman", CASAgeGenderFlags.Male,
                Outfit("Repairman male", "repairman hair", "repairman shirt", "repairman trousers", "work boots"), "RepairmanMale");
            // The uniform takes its outfit from the same Outfit helper that sims use, so Inspect
            // can name its parts through mPartNames.
            Sims3.Gameplay.Services.ServiceNPCSpecifications.AddUniform("Repairman", CASAgeGenderFlags.Female,
                Outfit("Repairman female", "repairwoman hair", "repairwoman shirt", "repairwoman trousers", "work boots"), "RepairmanFemale");
            LoadMod();
        }

        /// <summary>The game reads each [Tunable] field of the mod's classes when it loads the mod's assembly.</summary>
        private static void LoadMod()
        {
            // Only DriveLifeController's own static fields are scanned, since these flags do not
            // return inherited statics. Reading any one of them makes the runtime run the class's
            // static constructor before the value is returned.
            foreach (FieldInfo field in typeof(DriveLifeController).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                if (field.IsDefined(typeof(TunableAttribute), false)) field.GetValue(null);
        }

        /// <summary>
        /// Splits a scenario line on whitespace outside double quotes; the quotes themselves are
        /// dropped. For example, sim "Ann Lee" Lees home # note gives sim, Ann Lee, Lees, home. A
        /// quote opened inside a word joins the pieces, so ab"c d"e gives abc de, and an unclosed
        /// quote runs to the end of the line.
        /// </summary>
        public static List<string> Tokens(string line)
        {
            List<string> tokens = new List<string>();
            StringBuilder current = null;
            bool quoted = false;
            foreach (char c in line)
            {
                // A quote starts a token even when nothing follows it, so "" yields an empty token
                // rather than nothing.
                if (c == '"') { quoted = !quoted; if (current == null) current = new StringBuilder(); continue; }
                if (!quoted && char.IsWhiteSpace(c)) { if (current != null) { tokens.Add(current.ToString()); current = null; } continue; }
                // A # ends the line only at the start of a token and outside quotes, so a#b stays
                // one token and "#" is kept as text.
                if (!quoted && c == '#' && current == null) break;
                if (current == null) current = new StringBuilder();
                current.Append(c);
            }
            // The last token has no trailing whitespace to close it, so it is added here.
            if (current != null) tokens.Add(current.ToString());
            return tokens;
        }

        public void RunFile(string path)
        {
            // Lines run one by one in file order, so a name must be defined on an earlier line
            // than any line that uses it.
            foreach (string line in File.ReadAllLines(path)) Run(line);
        }

        public void Run(string line)
        {
            // A blank line or a line holding only a comment yields no tokens and is skipped.
            List<string> t = Tokens(line);
            if (t.Count == 0) return;
            // The verb is lower-cased, so verbs ignore case. Only HostException becomes an ERROR
            // line and lets the run go on; any other exception leaves Run and ends RunFile. That
            // includes a missing argument (t[i] out of range), a number float.Parse rejects and an
            // age Enum.Parse rejects.
            try { Command(t[0].ToLowerInvariant(), t); }
            catch (HostException e) { mOut.WriteLine("ERROR: " + e.Message + " (" + line.Trim() + ")"); }
        }

        /// <summary>
        /// Marks a scenario mistake (unknown name, verb or menu item) that Run reports as a single
        /// line.
        /// </summary>
        private sealed class HostException : Exception { public HostException(string m) : base(m) { } }

        private T Get<T>(string name) where T : class
        {
            object found;
            // A missing name and a name of the wrong type give the same message. For example, menu
            // Lees car1 where Lees is a household reports "no Sim named Lees".
            if (!mNamed.TryGetValue(name, out found) || !(found is T)) throw new HostException("no " + typeof(T).Name + " named " + name);
            return (T)found;
        }

        private static float Number(List<string> t, int i, float fallback)
        {
            // The invariant culture makes "1.5" parse the same on any machine locale. A missing
            // token gives the fallback, while a token that is present but not a number throws.
            return t.Count > i ? float.Parse(t[i], CultureInfo.InvariantCulture) : fallback;
        }

        private void Command(string verb, List<string> t)
        {
            // t[0] is the verb and the arguments begin at t[1]; each case reads its arguments by
            // fixed position.
            switch (verb)
            {
                case "lot":
                {
                    Lot lot = new Lot();
                    lot.Name = t[1];
                    // The corner comes from tokens 2 and 3, with y always 0, and Place later
                    // offsets positions from this corner.
                    lot.Corner = new Vector3(Number(t, 2, 0f), 0f, Number(t, 3, 0f));
                    // Only the word community, in any case, makes a commercial lot; any other
                    // fourth token or none gives a residential one. A description in t[5]
                    // therefore needs a type token before it.
                    lot.LotType = t.Count > 4 && t[4].ToLowerInvariant() == "community" ? LotType.Commercial : LotType.Residential;
                    if (t.Count > 5) lot.Description = t[5];
                    mNamed[lot.Name] = lot;
                    break;
                }
                case "household":
                {
                    Household household = new Household();
                    household.Name = t[1];
                    // The cast truncates, so 100.9 becomes 100 funds.
                    household.FamilyFunds = (int)Number(t, 2, 0f);
                    // The home lot and the household are linked in both directions, and a car
                    // later takes its LotHome from here.
                    if (t.Count > 3) { household.LotHome = Get<Lot>(t[3]); household.LotHome.Household = household; }
                    mNamed[household.Name] = household;
                    break;
                }
                case "sim": AddSim(t); break;
                case "car":
                {
                    // Arguments: car NAME HOUSEHOLD LOT [X Z]. The household's home lot becomes
                    // the car's home, while LOT is only where it is placed.
                    Household household = Get<Household>(t[2]);
                    CarOwnable car = new CarOwnable();
                    car.CatalogName = t[1];
                    car.LotHome = household.LotHome;
                    Place(car, Get<Lot>(t[3]), t, 4);
                    // A plain factory design: one body material with its paint colour.
                    Complate body = new Complate();
                    // Four comma-separated components of the paint colour; Show prints this as the
                    // first Color variable of the main material.
                    body["Color A"] = "0.50,0.50,0.52,1.000";
                    body["Stencil A Enabled"] = "false";
                    // "carBody" is both the preset entry's key and the key of its one material,
                    // which is the pair Show reads back through design.Key.
                    ObjectDesigner.SetPresetInfo(car.ObjectId, SimBuilder.GetPresetStringFromPresetEntry(
                        new KeyValuePair<string, Dictionary<string, Complate>>("carBody", new Dictionary<string, Complate> { { "carBody", body } })));
                    // At most one sim is touched: the first household member whose
                    // GetPreferredVehicle is null goes through the reserve-then-release pair, and
                    // the loop stops there.
                    foreach (Sim sim in household.Sims) if (sim.GetPreferredVehicle() == null) { sim.SetReservedVehicle(car); sim.SetReservedVehicle(null); break; }
                    mNamed[t[1]] = car;
                    break;
                }
                case "object": AddObject(t); break;
                case "active": Household.ActiveHousehold = Get<Household>(t[1]); break;
                // Handlers are called with a null sender, then Wait(0f) hands
                // ScriptRuntime.Advance a zero-minute step.
                case "load": Raise(World.sOnWorldLoadFinishedEventHandler, EventArgs.Empty); Wait(0f); break;
                case "save": Save(); break;
                case "quit": Raise(World.sOnWorldQuitEventHandler, EventArgs.Empty); break;
                case "menu": Menu(Get<Sim>(t[1]), Get<GameObject>(t[2])); break;
                case "click": Click(Get<Sim>(t[1]), Get<GameObject>(t[2]), t[3]); break;
                case "wait": Wait(Number(t, 1, 0f)); break;
                // An answer is queued before the line that asks the question; answer with no
                // argument queues an empty string.
                case "answer": HostAnswers.Pending.Enqueue(t.Count > 1 ? t[1] : ""); break;
                case "show": Show(t[1]); break;
                case "look": Look(Get<Lot>(t[1])); break;
                case "place":
                {
                    GameObject obj = Get<GameObject>(t[1]);
                    Lot lot = obj.LotCurrent;
                    // An object on no lot is reported with lot id 0.
                    Raise(World.OnObjectPlacedInLotEventHandler, new World.OnObjectPlacedInLotEventArgs(obj.ObjectId, lot == null ? 0uL : lot.LotId));
                    break;
                }
                case "buy": EventTracker.SendEvent(EventTypeId.kBoughtObject, Get<Sim>(t[1]), Get<GameObject>(t[2])); break;
                case "taxi": EventTracker.SendEvent(kUsedTaxi, Get<Sim>(t[1]), Get<Taxi>(t[2])); break;
                case "visit":
                {
                    // The player sends the sim to a lot from the lot's menu: home is Go Home, any other lot a visit.
                    Sim sim = Get<Sim>(t[1]);
                    Lot lot = Get<Lot>(t[2]);
                    // Reference equality with the sim's home lot picks Go Home. Every other lot,
                    // residential ones included, gets VisitCommunityLot.
                    InteractionDefinition definition = ReferenceEquals(lot, sim.LotHome) ? GoHome.Singleton : VisitCommunityLot.Singleton;
                    sim.InteractionQueue.Add(definition.CreateInstance(lot, sim, new InteractionPriority(InteractionPriorityLevel.UserDirected), false, true));
                    break;
                }
                // The amount is added to the funds and may be negative; it is truncated like
                // household funds.
                case "funds": Get<Household>(t[1]).ModifyFamilyFunds((int)Number(t, 2, 0f)); break;
                case "cancel":
                {
                    // The player cancels what the sim is doing now (the X on its running interaction).
                    Sim sim = Get<Sim>(t[1]);
                    InteractionInstance running = sim.InteractionQueue.RunningInteraction;
                    if (running == null) throw new HostException(sim.FullName + " is doing nothing");
                    // The interaction's name is read before cancelling. The line is printed even
                    // when CancelInteraction returns false, marked "(not cancellable)".
                    mOut.WriteLine("CANCEL: " + sim.FullName + " -> " + running.InteractionObjectPair.GetInteractionName(sim) + (sim.InteractionQueue.CancelInteraction(running, true) ? "" : " (not cancellable)"));
                    break;
                }
                case "age":
                {
                    // The sim ages (a birthday, whether the game's aging or a cake): its age changes and the game says so.
                    Sim sim = Get<Sim>(t[1]);
                    // Enum.Parse ignores case here. A name it does not know throws an
                    // ArgumentException, which is not a HostException.
                    sim.SimDescription.Age = (CASAgeGenderFlags)Enum.Parse(typeof(CASAgeGenderFlags), t[2], true);
                    EventTracker.SendEvent(EventTypeId.kSimAgeTransition, sim, sim);
                    break;
                }
                case "die":
                {
                    Sim sim = Get<Sim>(t[1]);
                    sim.SimDescription.IsDead = true;
                    EventTracker.SendEvent(EventTypeId.kSimDied, sim, sim);
                    break;
                }
                case "reset":
                {
                    // The game resets the sim: what it did is dropped and a new Sim is made for its description in its place.
                    Sim old = Get<Sim>(t[1]);
                    // The old sim's interactions are cancelled first, while its queue still
                    // exists.
                    old.InteractionQueue.CancelAllInteractions();
                    Sim sim = new Sim();
                    sim.SimDescription = old.SimDescription;
                    // The shared description is pointed at the new Sim before the old one is
                    // destroyed, so it never refers to a destroyed sim when the event is sent.
                    sim.SimDescription.CreatedSim = sim;
                    sim.SetPosition(old.Position);
                    old.Destroy();
                    // The same scenario name now reaches the new Sim; the old object no longer has
                    // a name, so Title falls back to its type name.
                    mNamed[t[1]] = sim;
                    EventTracker.SendEvent(EventTypeId.kSimInstantiated, sim, sim);
                    break;
                }
                case "autonomy":
                {
                    Sim sim = Get<Sim>(t[1]);
                    InteractionInstance chosen = sim.ActAutonomously();
                    // Prints the chosen interaction's type and target name, or nothing when
                    // ActAutonomously returns null.
                    mOut.WriteLine("AUTONOMY: " + sim.FullName + " -> " + (chosen == null ? "nothing" : chosen.GetType().Name + " " + Title((GameObject)chosen.Target)));
                    break;
                }
                case "inspect": Inspect(Get<Sim>(t[1])); break;
                default: throw new HostException("unknown command " + verb);
            }
        }

        /// <summary>
        /// Arguments: sim "FIRST LAST" HOUSEHOLD LOT [GENDER] [AGE] [X Z]. Coordinates sit at t[6]
        /// and t[7], so gender and age must be given before a position can be.
        /// </summary>
        private void AddSim(List<string> t)
        {
            Household household = Get<Household>(t[2]);
            SimDescription description = new SimDescription();
            // The name splits at the first space only, so "Ann Marie Lee" gives first name Ann and
            // last name "Marie Lee"; a single word leaves the last name empty.
            string[] names = t[1].Split(new char[] { ' ' }, 2);
            description.FirstName = names[0];
            description.LastName = names.Length > 1 ? names[1] : "";
            // Only male, in any case, gives a male sim; any other gender word gives female. With
            // no word, the description keeps its default.
            if (t.Count > 4) description.Gender = t[4].ToLowerInvariant() == "male" ? CASAgeGenderFlags.Male : CASAgeGenderFlags.Female;
            if (t.Count > 5) description.Age = (CASAgeGenderFlags)Enum.Parse(typeof(CASAgeGenderFlags), t[5], true);
            // The everyday outfit the sim was made with in CAS.
            description.AddOutfit(new SimOutfit(Outfit(t[1] + " everyday", names[0] + " hair", names[0] + " top", names[0] + " trousers", names[0] + " shoes")), OutfitCategories.Everyday);
            household.Add(description);
            Sim sim = new Sim();
            sim.SimDescription = description;
            // The description and the Sim refer to each other, the same link the reset command
            // rebuilds.
            description.CreatedSim = sim;
            Place(sim, Get<Lot>(t[3]), t, 6);
            // The key is the whole name as written, such as "Ann Lee".
            mNamed[t[1]] = sim;
        }

        /// <summary>
        /// Arguments: object KIND NAME LOT [X Z] [DEGREES]. The facing is read from t[6], so it
        /// needs a position before it.
        /// </summary>
        private void AddObject(List<string> t)
        {
            string kind = t[1].ToLowerInvariant();
            GameObject obj;
            switch (kind)
            {
                case "computer": obj = new Computer(); break;
                case "parking": obj = new ParkingSpace(); break;
                // A pump is a plain GameObject told apart only by the instance in its resource
                // key; the wash is a Fountain with its own instance.
                case "pump": obj = new GameObject(); obj.mResourceKey = new ResourceKey(kPetrolInstance, 0x319e4f1dU, 0u); break;
                case "wash": obj = new Sims3.Gameplay.Objects.Decorations.Fountain(); obj.mResourceKey = new ResourceKey(kWashInstance, 0x319e4f1dU, 0u); break;
                case "taxi": obj = new Taxi(); break;
                case "projectcar": obj = (GameObject)GlobalFunctions.CreateObjectOutOfWorld("CarFixerClassic"); break;
                // The fuel can is created through the catalogue entry the constructor registered
                // for DriveLifeFuelCanister.
                case "fuelcan": obj = (GameObject)GlobalFunctions.CreateObjectOutOfWorld(new ResourceKey(DriveLifeController.FuelCanisterObjdInstance, 0x319e4f1dU, 0u), null, null); break;
                default: throw new HostException("unknown object kind " + kind);
            }
            obj.CatalogName = t[2];
            Place(obj, Get<Lot>(t[3]), t, 4);
            // Facing DEGREES from +z toward +x (0 faces +z).
            if (t.Count > 6) { double a = Number(t, 6, 0f) * Math.PI / 180.0; obj.SetForward(new Vector3((float)Math.Round(Math.Sin(a), 6) + 0f, 0f, (float)Math.Round(Math.Cos(a), 6) + 0f)); }
            // OnStartup runs after position and facing are set, for every kind except the two made
            // by CreateObjectOutOfWorld.
            if (!(obj is DriveLifeFuelCanister) && !(obj is Sims3.Store.Objects.FixerCar)) obj.OnStartup();
            mNamed[t[2]] = obj;
        }

        /// <summary>On the lot at X Z from its corner, or at its centre.</summary>
        private static void Place(GameObject obj, Lot lot, List<string> t, int index)
        {
            // Both X and Z must be present; X alone falls back to the centre. For example, corner
            // (10,0,20) with X 3 and Z 4 gives (13,0,24), and y is always 0.
            obj.SetPosition(t.Count > index + 1
                ? new Vector3(lot.Corner.x + Number(t, index, 0f), 0f, lot.Corner.z + Number(t, index + 1, 0f))
                : lot.Center);
        }

        private static void Raise(EventHandler handler, EventArgs args)
        {
            // An event with no subscribers is skipped, and handlers always get a null sender.
            if (handler != null) handler(null, args);
        }

        private void Wait(float minutes)
        {
            // Game minutes are turned into clock ticks, so wait 60 advances one game hour.
            ScriptRuntime.Advance(SimClock.ConvertToTicks(minutes, TimeUnit.Minutes));
        }

        /// <summary>Before the game writes a save, each object that the mod's saved statics hold is told.</summary>
        private void Save()
        {
            // Every type in the mod's assembly is scanned, not only the controller, for static
            // fields marked PersistableStatic.
            foreach (Type type in typeof(DriveLifeController).Assembly.GetTypes())
                foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!field.IsDefined(typeof(PersistableStaticAttribute), false)) continue;
                    object value = field.GetValue(null);
                    // The value itself is told if it implements IPersistPreSave. Otherwise a
                    // non-string collection has each element told, one level deep; strings are
                    // excluded because they enumerate characters.
                    if (value is IPersistPreSave) ((IPersistPreSave)value).PersistPreSave();
                    else if (value is IEnumerable && !(value is string))
                        foreach (object item in (IEnumerable)value) if (item is IPersistPreSave) ((IPersistPreSave)item).PersistPreSave();
                }
            // The save holds each car under the name it has now.
            StringBuilder saved = new StringBuilder("SAVED");
            // Cars appear in the map's enumeration order, each as KEY="name" for the name it has
            // now, for example SAVED car1="Old Blue". The catalogue name is used when the car has
            // no NameComponent.
            foreach (KeyValuePair<string, object> named in mNamed)
            {
                CarOwnable car = named.Value as CarOwnable;
                if (car != null) saved.Append(" ").Append(named.Key).Append("=\"").Append(HostAnswers.OneLine(car.NameComponent == null ? car.CatalogName : car.NameComponent.Name)).Append("\"");
            }
            mOut.WriteLine(saved.ToString());
            // The game goes on after writing the save.
            Wait(0f);
        }

        private static List<InteractionObjectPair> MenuOf(GameObject target)
        {
            // The menu is built on a copy, so the caller's loop is not disturbed if the target's
            // list changes meanwhile.
            List<InteractionObjectPair> pairs = new List<InteractionObjectPair>(target.Interactions);
            // An item in an inventory that has an ItemComp shows its inventory interactions in
            // place of the ones it has in the world.
            if (target.InInventory && target.ItemComp != null) pairs = new List<InteractionObjectPair>(target.ItemComp.InteractionsInventory);
            return pairs;
        }

        /// <summary>
        /// Prints each entry as its path and name, joined by " / ". An entry whose Test fails is
        /// printed greyed with its tooltip only if it gives one; without a tooltip it is left out.
        /// </summary>
        private void Menu(Sim actor, GameObject target)
        {
            mOut.WriteLine("MENU " + actor.FullName + " -> " + Title(target) + ":");
            foreach (InteractionObjectPair pair in MenuOf(target))
            {
                GreyedOutTooltipCallback tooltip = null;
                InteractionInstanceParameters parameters = Parameters(pair, actor);
                string name = pair.InteractionDefinition.GetInteractionName(ref parameters);
                // The path is asked for the actor's gender, since definitions may word their
                // submenus differently for female sims.
                string[] path = pair.InteractionDefinition.GetPath(actor.SimDescription.Gender == CASAgeGenderFlags.Female);
                string full = (path == null || path.Length == 0 ? "" : string.Join(" / ", path) + " / ") + name;
                if (pair.InteractionDefinition.Test(parameters, ref tooltip)) mOut.WriteLine("  " + full);
                else if (tooltip != null) mOut.WriteLine("  (greyed) " + full + " -- " + tooltip());
            }
        }

        /// <summary>
        /// Matches the display name exactly and with case. The first matching entry decides the
        /// outcome, and later entries with the same name are never tried.
        /// </summary>
        private void Click(Sim actor, GameObject target, string menuName)
        {
            foreach (InteractionObjectPair pair in MenuOf(target))
            {
                InteractionDefinition definition = pair.InteractionDefinition;
                InteractionInstanceParameters parameters = Parameters(pair, actor);
                if (definition.GetInteractionName(ref parameters) != menuName) continue;
                GreyedOutTooltipCallback tooltip = null;
                // A failed Test prints CANNOT and returns without an error, unlike a missing
                // entry, which throws.
                if (!definition.Test(parameters, ref tooltip))
                {
                    mOut.WriteLine("CANNOT: " + menuName + (tooltip == null ? "" : " -- " + tooltip()));
                    return;
                }
                InteractionInstance instance = definition.CreateInstance(target, actor, new InteractionPriority(InteractionPriorityLevel.UserDirected), false, true);
                mOut.WriteLine("CLICK: " + actor.FullName + " -> " + menuName);
                // Immediate definitions run at once, and every other definition goes on the sim's
                // queue.
                if (IsImmediate(definition)) actor.InteractionQueue.RunInteraction(instance);
                else actor.InteractionQueue.Add(instance);
                return;
            }
            throw new HostException("no menu item " + menuName + " on " + Title(target));
        }

        private static InteractionInstanceParameters Parameters(InteractionObjectPair pair, Sim actor)
        {
            // Uses the same user-directed priority and flags as the CreateInstance calls, so Test
            // judges the same request that is then created.
            return new InteractionInstanceParameters(pair, actor, new InteractionPriority(InteractionPriorityLevel.UserDirected), false, true);
        }

        /// <summary>The game runs an immediate interaction at once when it is clicked, without queueing it.</summary>
        private static bool IsImmediate(InteractionDefinition definition)
        {
            // Walks the base types, so any subclass of any closed
            // ImmediateInteractionDefinition<,,> counts as immediate.
            for (Type type = definition.GetType(); type != null; type = type.BaseType)
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ImmediateInteractionDefinition<,,>)) return true;
            return false;
        }

        private string Title(GameObject obj)
        {
            // Takes the first key whose value is this exact object; an unnamed object falls back
            // to its type name.
            foreach (KeyValuePair<string, object> named in mNamed) if (named.Value == obj) return named.Key;
            return obj.GetType().Name;
        }

        /// <summary>What the player sees on the lot: its sims, then its objects (a project car with its progress).</summary>
        private void Look(Lot lot)
        {
            List<string> sims = new List<string>(), objects = new List<string>();
            // Scans every object in the world, skipping destroyed objects and those on another
            // lot. Sims are listed by full name, and objects by scenario name or, if unnamed, by
            // catalogue name.
            foreach (GameObject obj in GameObject.sAllObjects)
            {
                if (obj.HasBeenDestroyed || obj.LotCurrent != lot) continue;
                Sim sim = obj as Sim;
                if (sim != null) { sims.Add(sim.FullName); continue; }
                string title = mNamed.ContainsValue(obj) ? Title(obj) : obj.CatalogName;
                Sims3.Store.Objects.FixerCar project = obj as Sims3.Store.Objects.FixerCar;
                // The cast truncates, so 0.456 complete shows as 45% repaired.
                if (project != null) title += " (" + (int)(project.mPercentComplete * 100f) + "% repaired)";
                Sims3.Store.Objects.FixerCarFixed restored = obj as Sims3.Store.Objects.FixerCarFixed;
                if (restored != null) title += restored.mWaxed ? " (restored, waxed)" : " (restored)";
                objects.Add(title);
            }
            mOut.WriteLine("LOOK " + lot.Name + ": sims " + string.Join(", ", sims) + "; objects " + string.Join(", ", objects));
        }

        /// <summary>The name of each clothing part the host made, by its key.</summary>
        private readonly Dictionary<ResourceKey, string> mPartNames = new Dictionary<ResourceKey, string>();

        /// <summary>An outfit of the named parts (hair, top, trousers, shoes), stored as the game stores a made outfit.</summary>
        private ResourceKey Outfit(string name, string hair, string top, string trousers, string shoes)
        {
            // Four parts go into the builder, and the key returned by CacheOutfit is what
            // AddOutfit and AddUniform receive.
            SimBuilder builder = new SimBuilder();
            builder.AddPart(Part(hair, BodyTypes.Hair));
            builder.AddPart(Part(top, BodyTypes.UpperBody));
            builder.AddPart(Part(trousers, BodyTypes.LowerBody));
            builder.AddPart(Part(shoes, BodyTypes.Shoes));
            return builder.CacheOutfit(name);
        }

        private CASPart Part(string name, BodyTypes bodyType)
        {
            // The key comes from a 32-bit hash of the name, so the same name always gives the same
            // key and rewrites the same entry.
            ResourceKey key = new ResourceKey(ResourceUtils.HashString32(name), 0x034aeecbU, 0u);
            mPartNames[key] = name;
            return new CASPart(key, bodyType);
        }

        /// <summary>The sim as the player sees it: where it is, what it does and has queued, what it wears, its age and needs.</summary>
        private void Inspect(Sim sim)
        {
            // The running interaction is left out of the queued list by reference, so it is
            // reported only as "doing".
            InteractionInstance running = sim.InteractionQueue.RunningInteraction;
            List<string> queued = new List<string>();
            foreach (InteractionInstance interaction in sim.InteractionQueue.InteractionList)
                if (interaction != running) queued.Add(interaction.GetType().Name + " " + Title((GameObject)interaction.Target));
            SimOutfit worn = sim.SimDescription.GetOutfit(sim.CurrentOutfitCategory, sim.CurrentOutfitIndex);
            List<string> parts = new List<string>();
            if (worn != null && worn.Parts != null)
                foreach (CASPart part in worn.Parts) { string partName; parts.Add(mPartNames.TryGetValue(part.Key, out partName) ? partName : part.Key.ToString()); }
            List<string> needs = new List<string>();
            foreach (Sims3.Gameplay.CommodityKind need in new Sims3.Gameplay.CommodityKind[] { Sims3.Gameplay.CommodityKind.Hunger, Sims3.Gameplay.CommodityKind.Fun,
                Sims3.Gameplay.CommodityKind.Energy, Sims3.Gameplay.CommodityKind.Hygiene, Sims3.Gameplay.CommodityKind.Social, Sims3.Gameplay.CommodityKind.Bladder })
                needs.Add(((int)Math.Round(sim.Motives.GetValue(need))).ToString(CultureInfo.InvariantCulture));
            mOut.WriteLine("INSPECT " + sim.FullName + ": on " + (sim.LotCurrent == null ? "no lot" : sim.LotCurrent.Name)
                + "; doing " + (running == null ? "nothing" : running.GetType().Name + " " + Title((GameObject)running.Target))
                + "; queued " + (queued.Count == 0 ? "nothing" : string.Join(", ", queued))
                + "; wears " + (parts.Count == 0 ? "nothing" : string.Join(", ", parts))
                + "; " + sim.SimDescription.Age + (sim.SimDescription.IsDead ? ", dead" : "") + (sim.SimDescription.AgingEnabled ? "" : ", not aging")
                + "; needs " + string.Join(" ", needs) + (sim.Motives.HasMotive(Sims3.Gameplay.CommodityKind.GoHome) ? "; GoHome motive" : "")
                + (sim.AutonomyDisabled ? "; free will off" : ""));
        }

        private void Show(string name)
        {
            object found;
            if (!mNamed.TryGetValue(name, out found)) throw new HostException("nothing named " + name);
            Sim sim = found as Sim;
            Lot lot = found as Lot;
            // A sim falls back to its own household, so show on a sim also prints that household's
            // funds and unpaid bills.
            Household household = found as Household ?? (sim == null ? null : sim.Household);
            if (lot != null) mOut.WriteLine("SHOW " + name + ": description \"" + lot.Description + "\"");
            else if (household != null) mOut.WriteLine("SHOW " + name + ": funds §" + household.FamilyFunds + ", unpaid bills §" + household.UnpaidBills);
            // The family inventory is listed only when the name itself is a household, not for one
            // of its sims.
            List<GameObject> stored = found is Household ? household.SharedFamilyInventory.Inventory.AllObjects() : null;
            if (stored != null && stored.Count > 0) mOut.WriteLine("SHOW " + name + ": family inventory " + string.Join(", ", stored.ConvertAll(Title)));
            if (sim != null)
            {
                // The sim's inventory as the game lists it: each stack's name and how many items it holds.
                List<GameObject> items = sim.Inventory.AllObjects();
                List<string> stacks = new List<string>();
                foreach (GameObject item in items)
                {
                    uint stack = sim.Inventory.GetStackNumber(item);
                    // An item counts only when it is the first in the list with its stack number,
                    // and the count takes every item with that number. Three cans in stack 5 and a
                    // car in stack 7 give "can" x3, "car" x1.
                    if (items.Find(delegate (GameObject first) { return sim.Inventory.GetStackNumber(first) == stack; }) != item) continue;
                    string shown = item.NameComponent != null && !string.IsNullOrEmpty(item.NameComponent.Name) ? item.NameComponent.Name : item.CatalogName;
                    stacks.Add("\"" + HostAnswers.OneLine(shown) + "\" x" + items.FindAll(delegate (GameObject other) { return sim.Inventory.GetStackNumber(other) == stack; }).Count);
                }
                mOut.WriteLine("SHOW " + name + ": inventory " + (stacks.Count == 0 ? "empty" : string.Join(", ", stacks)));
            }
            else if (household == null && lot == null)
            {
                // Only lots, households, sims, cars and objects are ever stored, so anything that
                // reaches this branch is a GameObject.
                GameObject obj = (GameObject)found;
                string shown = obj.NameComponent != null && !string.IsNullOrEmpty(obj.NameComponent.Name) ? obj.NameComponent.Name : obj.CatalogName;
                // The paint colour (the main material's first colour), whether water jets run and what stands on a parking space, as the player sees them.
                KeyValuePair<string, Dictionary<string, Complate>> design = SimBuilder.GetPresetEntryFromPresetString(ObjectDesigner.GetObjectDesignPreset(obj.ObjectId));
                Complate main;
                // design.Key is null when the object has no preset. Only the first Color variable
                // of the key's material is shown.
                if (design.Key != null && design.Value.TryGetValue(design.Key, out main))
                    foreach (Complate.Variable variable in main.Variables)
                        if (variable.Type == Complate.Variable.Types.Color) { shown += " Colour: " + variable.Value; break; }
                if (obj is Sims3.Gameplay.Objects.Decorations.Fountain) shown += ((Sims3.Gameplay.Objects.Decorations.Fountain)obj).IsOn ? " (running)" : " (off)";
                // A parking space shows the vehicle on it by scenario name, or "(free)".
                if (obj is ParkingSpace) shown += ((ParkingSpace)obj).GetParkedVehicle() == null ? " (free)" : " (parked: " + Title((GameObject)((ParkingSpace)obj).GetParkedVehicle()) + ")";
                mOut.WriteLine("SHOW " + name + ": " + HostAnswers.OneLine(shown));
            }
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            // Without a scenario path the usage is printed and 2 returned; otherwise 0 is returned
            // once every line has run.
            if (args.Length < 1) { Console.Error.WriteLine("usage: DriveLifeHost SCENARIO [EXPORT-FOLDER]"); return 2; }
            // The export folder defaults to a folder under the system temp path.
            Host host = new Host(Console.Out, args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "drivelife-exports"));
            host.RunFile(args[0]);
            return 0;
        }
    }
}
