// Stand-in for The Sims 3 script API: plain code written from the mod's callers, not the game's.
// Outfits and object designs as plain data: a sim description keeps its outfits per category and its
// special outfits by key; an object keeps one design preset made of materials with named variables.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.Gameplay.CAS;

namespace Sims3.SimIFace
{
    public partial struct ResourceKey
    {
        /// <summary>Reads the "type:group:instance" hex form; anything else gives the invalid key.</summary>
        public static ResourceKey FromString(string text)
        {
            if (string.IsNullOrEmpty(text)) return kInvalidResourceKey;
            string[] parts = text.Trim().Split(':');
            uint type, group;
            ulong instance;
            if (parts.Length != 3 ||
                !uint.TryParse(StripHexPrefix(parts[0]), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out type) ||
                !uint.TryParse(StripHexPrefix(parts[1]), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out group) ||
                !ulong.TryParse(StripHexPrefix(parts[2]), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out instance))
                return kInvalidResourceKey;
            return new ResourceKey(instance, type, group);
        }

        private static string StripHexPrefix(string part)
        {
            part = part.Trim();
            return part.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? part.Substring(2) : part;
        }
    }

    public static partial class ResourceUtils
    {
        /// <summary>32-bit FNV-1a hash of the lower-case name.</summary>
        public static uint HashString32(string text)
        {
            uint hash = 2166136261u;
            foreach (byte b in Encoding.UTF8.GetBytes((text ?? "").ToLowerInvariant()))
            {
                hash ^= b;
                hash *= 16777619u;
            }
            return hash;
        }
    }

    public static partial class StringTable
    {
        /// <summary>The game's language; the host may set it.</summary>
        public static string Locale = CultureInfo.CurrentUICulture.Name;

        public static string GetLocale() { return Locale; }
    }
}

namespace Sims3.SimIFace.CAS
{
    /// <summary>
    /// The game's CASAgeGenderFlags also has the Baby, Toddler and Child ages and more; this stub
    /// keeps only the members listed here.
    /// </summary>
    [Flags]
    public enum CASAgeGenderFlags : uint
    {
        None = 0,
        Teen = 0x8, YoungAdult = 0x10, Adult = 0x20, Elder = 0x40,
        Male = 0x1000, Female = 0x2000
    }

    /// <summary>
    /// The game has more outfit categories, such as Formalwear, Sleepwear, Athletic and Swimwear;
    /// this stub keeps only Everyday and Special.
    /// </summary>
    public enum OutfitCategories : uint { None = 0, Everyday = 1, Special = 64 }

    public enum BodyTypes { None, UpperBody, LowerBody, FullBody, Shoes, Overwear, Hair }

    /// <summary>One piece of an outfit: the part's resource and the body slot it fills.</summary>
    public partial struct CASPart
    {
        public ResourceKey Key;
        private BodyTypes mBodyType;

        public CASPart(ResourceKey key, BodyTypes bodyType) { Key = key; mBodyType = bodyType; }

        public BodyTypes BodyType { get { return mBodyType; } }

        public bool SamePart(CASPart other) { return Key.Equals(other.Key) && mBodyType == other.mBodyType; }
    }

    /// <summary>Builds an outfit from parts; CacheOutfit stores the parts as an outfit resource.</summary>
    public partial class SimBuilder
    {
        public const string kOutfitResourceName = "SimOutfit";

        private readonly List<CASPart> mParts = new List<CASPart>();

        public bool UseCompression { get; set; }

        public CASPart[] Parts { get { return mParts.ToArray(); } }

        public void Clear() { mParts.Clear(); }

        public void AddPart(CASPart part)
        {
            RemovePart(part);
            mParts.Add(part);
        }

        public void RemovePart(CASPart part)
        {
            mParts.RemoveAll(delegate (CASPart p) { return p.SamePart(part); });
        }

        /// <summary>Stores the current parts under a key made from the name and returns that key.</summary>
        public ResourceKey CacheOutfit(string name)
        {
            ResourceKey key = new ResourceKey(HashString64(name), ResourceUtils.HashString32(kOutfitResourceName), 0u);
            SimOutfit.sOutfitResources[key] = mParts.ToArray();
            return key;
        }

        private static ulong HashString64(string text)
        {
            ulong hash = 14695981039346656037UL;
            foreach (byte b in Encoding.UTF8.GetBytes((text ?? "").ToLowerInvariant()))
            {
                hash ^= b;
                hash *= 1099511628211UL;
            }
            return hash;
        }

        // A design preset is written as lines of tab-separated fields:
        //   preset <main material>
        //   material <name>
        //   var <Bool|Color> <name> <value>      (belongs to the material above it)

        public static string GetPresetStringFromPresetEntry(KeyValuePair<string, Dictionary<string, Complate>> entry)
        {
            StringBuilder text = new StringBuilder();
            text.Append("preset\t").Append(Field(entry.Key)).Append('\n');
            if (entry.Value != null)
            {
                foreach (KeyValuePair<string, Complate> material in entry.Value)
                {
                    text.Append("material\t").Append(Field(material.Key)).Append('\n');
                    if (material.Value == null) continue;
                    foreach (Complate.Variable variable in material.Value.Variables)
                    {
                        text.Append("var\t").Append(variable.Type.ToString()).Append('\t')
                            .Append(Field(variable.Name)).Append('\t').Append(Field(variable.Value)).Append('\n');
                    }
                }
            }
            return text.ToString();
        }

        /// <summary>Reads a preset written by GetPresetStringFromPresetEntry; an unreadable one gives an empty entry.</summary>
        public static KeyValuePair<string, Dictionary<string, Complate>> GetPresetEntryFromPresetString(string preset)
        {
            KeyValuePair<string, Dictionary<string, Complate>> none = new KeyValuePair<string, Dictionary<string, Complate>>();
            if (string.IsNullOrEmpty(preset)) return none;
            string key = null;
            Dictionary<string, Complate> materials = new Dictionary<string, Complate>();
            Complate current = null;
            foreach (string rawLine in preset.Split('\n'))
            {
                string line = rawLine.TrimEnd('\r');
                if (line.Length == 0) continue;
                string[] fields = line.Split('\t');
                if (fields[0] == "preset" && fields.Length == 2 && key == null)
                {
                    key = fields[1];
                }
                else if (fields[0] == "material" && fields.Length == 2 && key != null)
                {
                    current = new Complate();
                    materials[fields[1]] = current;
                }
                else if (fields[0] == "var" && fields.Length == 4 && current != null)
                {
                    Complate.Variable.Types type;
                    if (!Enum.TryParse(fields[1], false, out type)) return none;
                    current.Variables.Add(new Complate.Variable(fields[2], type, fields[3]));
                }
                else
                {
                    return none;
                }
            }
            if (key == null) return none;
            return new KeyValuePair<string, Dictionary<string, Complate>>(key, materials);
        }

        private static string Field(string value)
        {
            return (value ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }
    }

    /// <summary>One material of an object design: a list of named variables.</summary>
    public partial class Complate
    {
        public partial class Variable
        {
            public enum Types { Bool, Color }

            public string Name;
            public Types Type;
            public string Value;

            public Variable(string name, Types type, string value) { Name = name; Type = type; Value = value; }
        }

        private readonly List<Variable> mVariables = new List<Variable>();

        public List<Variable> Variables { get { return mVariables; } }

        /// <summary>The value of the named variable; setting an unknown name adds it (a Bool if the value reads as one).</summary>
        public string this[string name]
        {
            get
            {
                Variable variable = Find(name);
                return variable == null ? null : variable.Value;
            }
            set
            {
                Variable variable = Find(name);
                if (variable != null) { variable.Value = value; return; }
                bool flag;
                mVariables.Add(new Variable(name, bool.TryParse(value, out flag) ? Variable.Types.Bool : Variable.Types.Color, value));
            }
        }

        private Variable Find(string name)
        {
            foreach (Variable variable in mVariables)
                if (variable.Name == name) return variable;
            return null;
        }

        public object Clone()
        {
            Complate copy = new Complate();
            foreach (Variable variable in mVariables)
                copy.mVariables.Add(new Variable(variable.Name, variable.Type, variable.Value));
            return copy;
        }

        /// <summary>
        /// Stages the materials on the swap. The main material is the preset's key (else the first material);
        /// each Bool variable named in stencilStates takes that state.
        /// </summary>
        public static bool SetupDesignSwap(Sims3.UI.CAS.DesignModeSwap swap, SortedList<string, Complate> materials, string preset,
            bool keepOldCompositors, SortedList<string, bool> stencilStates)
        {
            if (swap == null || materials == null || materials.Count == 0 || !swap.SourceObject.IsValid) return false;
            if (!keepOldCompositors) swap.ClearOldCompositors();
            string mainKey = SimBuilder.GetPresetEntryFromPresetString(preset).Key;
            if (mainKey == null || !materials.ContainsKey(mainKey)) mainKey = materials.Keys[0];
            foreach (KeyValuePair<string, Complate> material in materials)
            {
                if (material.Value == null) continue;
                Complate staged = (Complate)material.Value.Clone();
                if (stencilStates != null)
                {
                    foreach (Variable variable in staged.mVariables)
                    {
                        bool state;
                        if (variable.Type == Variable.Types.Bool && variable.Name != null && stencilStates.TryGetValue(variable.Name, out state))
                            variable.Value = state ? "true" : "false";
                    }
                }
                swap.AddCompositor(material.Key, staged);
            }
            swap.MainMaterial = mainKey;
            return swap.StagedCount > 0;
        }
    }

    /// <summary>The design preset of every object, and the object the designer is working on.</summary>
    public static partial class ObjectDesigner
    {
        private static readonly Dictionary<ObjectGuid, string> sPresets = new Dictionary<ObjectGuid, string>();
        private static string sPresetAtStart;

        public static bool IsProcessing { get; internal set; }

        public static ObjectGuid CurrentObject { get; private set; }

        /// <summary>Starts designing the object; its design at this point is kept so EndDesigning(false) can go back to it.</summary>
        public static void SetObject(ObjectGuid objectId)
        {
            CurrentObject = objectId;
            sPresetAtStart = objectId.IsValid ? GetObjectDesignPreset(objectId) : null;
        }

        public static void SetPresetInfo(ObjectGuid objectId, string preset)
        {
            if (!objectId.IsValid) return;
            if (string.IsNullOrEmpty(preset)) sPresets.Remove(objectId);
            else sPresets[objectId] = preset;
        }

        public static string GetObjectDesignPreset(ObjectGuid objectId)
        {
            string preset;
            return sPresets.TryGetValue(objectId, out preset) ? preset : null;
        }

        public static void EndDesigning(bool keepChanges)
        {
            if (!keepChanges && CurrentObject.IsValid) SetPresetInfo(CurrentObject, sPresetAtStart);
            CurrentObject = ObjectGuid.InvalidObjectGuid;
            sPresetAtStart = null;
        }
    }

    public static partial class CompositorUtil
    {
        /// <summary>An object can be designed when it has a design preset.</summary>
        public static bool CanObjectBeDesigned(ObjectGuid objectId)
        {
            return objectId.IsValid && ObjectDesigner.GetObjectDesignPreset(objectId) != null;
        }
    }
}

namespace Sims3.UI.CAS
{
    /// <summary>Materials staged for one object, written to that object's design by ApplyToObject.</summary>
    public partial class DesignModeSwap : IDisposable
    {
        private readonly SortedList<string, Complate> mStaged = new SortedList<string, Complate>();

        public ObjectGuid SourceObject { get; private set; }
        public string MainMaterial { get; set; }
        public int StagedCount { get { return mStaged.Count; } }

        public bool SetSourceObject(ObjectGuid objectId)
        {
            if (!CompositorUtil.CanObjectBeDesigned(objectId)) return false;
            SourceObject = objectId;
            return true;
        }

        public void ClearOldCompositors() { mStaged.Clear(); }

        public void AddCompositor(string name, Complate material) { mStaged[name] = material; }

        public bool ApplyToObject()
        {
            if (!SourceObject.IsValid || mStaged.Count == 0) return false;
            ObjectDesigner.IsProcessing = true;
            try
            {
                string mainKey = MainMaterial != null && mStaged.ContainsKey(MainMaterial) ? MainMaterial : mStaged.Keys[0];
                ObjectDesigner.SetPresetInfo(SourceObject, SimBuilder.GetPresetStringFromPresetEntry(
                    new KeyValuePair<string, Dictionary<string, Complate>>(mainKey, new Dictionary<string, Complate>(mStaged))));
            }
            finally
            {
                ObjectDesigner.IsProcessing = false;
            }
            return true;
        }

        public void Dispose()
        {
            mStaged.Clear();
            SourceObject = ObjectGuid.InvalidObjectGuid;
            MainMaterial = null;
        }
    }
}

namespace Sims3.Gameplay.CAS
{
    /// <summary>An outfit: the parts stored under its resource key.</summary>
    public partial class SimOutfit
    {
        internal static readonly Dictionary<ResourceKey, CASPart[]> sOutfitResources = new Dictionary<ResourceKey, CASPart[]>();

        public readonly ResourceKey Key;

        public SimOutfit(ResourceKey key) { Key = key; }

        public bool IsValid { get { return sOutfitResources.ContainsKey(Key); } }

        /// <summary>A copy of the parts; null when no outfit is stored under the key.</summary>
        public CASPart[] Parts
        {
            get
            {
                CASPart[] parts;
                return sOutfitResources.TryGetValue(Key, out parts) ? (CASPart[])parts.Clone() : null;
            }
        }
    }

    public static partial class OutfitUtils
    {
        public static bool TryGenerateSimOutfit(ResourceKey key, out SimOutfit outfit)
        {
            outfit = new SimOutfit(key);
            if (outfit.IsValid) return true;
            outfit = null;
            return false;
        }

        /// <summary>Loads the outfit's parts into the builder, replacing what it held.</summary>
        public static void SetOutfit(SimBuilder builder, SimOutfit outfit, SimDescription desc)
        {
            builder.Clear();
            CASPart[] parts = outfit == null ? null : outfit.Parts;
            if (parts == null) return;
            foreach (CASPart part in parts) builder.AddPart(part);
        }
    }

    public partial class SimDescription
    {
        private sealed class SpecialOutfitEntry { public uint Key; public string Name; public SimOutfit Outfit; }

        private readonly Dictionary<OutfitCategories, List<SimOutfit>> mOutfitsByCategory = new Dictionary<OutfitCategories, List<SimOutfit>>();
        private readonly List<SpecialOutfitEntry> mSpecialOutfitEntries = new List<SpecialOutfitEntry>();

        /// <summary>Adds an ordinary outfit and returns its index in the category (special outfits go by name: AddSpecialOutfit).</summary>
        public int AddOutfit(SimOutfit outfit, OutfitCategories category)
        {
            if (outfit == null || category == OutfitCategories.Special || category == OutfitCategories.None) return -1;
            List<SimOutfit> list;
            if (!mOutfitsByCategory.TryGetValue(category, out list)) mOutfitsByCategory[category] = list = new List<SimOutfit>();
            list.Add(outfit);
            return list.Count - 1;
        }

        public SimOutfit GetOutfit(OutfitCategories category, int index)
        {
            if (category == OutfitCategories.Special)
                return index >= 0 && index < mSpecialOutfitEntries.Count ? mSpecialOutfitEntries[index].Outfit : null;
            List<SimOutfit> list;
            if (!mOutfitsByCategory.TryGetValue(category, out list) || index < 0 || index >= list.Count) return null;
            return list[index];
        }

        public int GetOutfitCount(OutfitCategories category)
        {
            if (category == OutfitCategories.Special) return mSpecialOutfitEntries.Count;
            List<SimOutfit> list;
            return mOutfitsByCategory.TryGetValue(category, out list) ? list.Count : 0;
        }

        /// <summary>Adds (or replaces) the special outfit with this name; returns its index among the special outfits.</summary>
        public int AddSpecialOutfit(SimOutfit outfit, string name)
        {
            if (outfit == null || string.IsNullOrEmpty(name)) return -1;
            uint key = ResourceUtils.HashString32(name);
            int index = GetSpecialOutfitIndexFromKey(key);
            if (index >= 0)
            {
                mSpecialOutfitEntries[index].Outfit = outfit;
                return index;
            }
            SpecialOutfitEntry entry = new SpecialOutfitEntry();
            entry.Key = key;
            entry.Name = name;
            entry.Outfit = outfit;
            mSpecialOutfitEntries.Add(entry);
            return mSpecialOutfitEntries.Count - 1;
        }

        public bool HasSpecialOutfit(uint key) { return GetSpecialOutfitIndexFromKey(key) >= 0; }

        public bool HasSpecialOutfit(string name) { return HasSpecialOutfit(ResourceUtils.HashString32(name)); }

        public SimOutfit GetSpecialOutfit(uint key)
        {
            int index = GetSpecialOutfitIndexFromKey(key);
            return index >= 0 ? mSpecialOutfitEntries[index].Outfit : null;
        }

        public int GetSpecialOutfitIndexFromKey(uint key)
        {
            for (int i = 0; i < mSpecialOutfitEntries.Count; i++)
                if (mSpecialOutfitEntries[i].Key == key) return i;
            return -1;
        }

        internal uint GetSpecialOutfitKeyAt(int index)
        {
            return index >= 0 && index < mSpecialOutfitEntries.Count ? mSpecialOutfitEntries[index].Key : 0u;
        }

        public void RemoveSpecialOutfit(uint key)
        {
            int index = GetSpecialOutfitIndexFromKey(key);
            if (index >= 0) mSpecialOutfitEntries.RemoveAt(index);
        }

        public void RemoveSpecialOutfit(string name) { RemoveSpecialOutfit(ResourceUtils.HashString32(name)); }
    }
}

namespace Sims3.Gameplay.Actors
{
    /// <summary>The outfit a sim wears; a change of outfit takes effect at once.</summary>
    public partial class Sim
    {
        private uint mWornSpecialOutfitKey;

        public OutfitCategories CurrentOutfitCategory { get; private set; } = OutfitCategories.Everyday;

        public int CurrentOutfitIndex { get; private set; }

        /// <summary>Outfit changes finish within SwitchToOutfitWithoutSpin, so none is ever left pending.</summary>
        public bool IsOutfitPending() { return false; }

        public bool IsWearingSpecialOutfit(string name)
        {
            return CurrentOutfitCategory == OutfitCategories.Special && mWornSpecialOutfitKey == ResourceUtils.HashString32(name);
        }

        public bool SwitchToOutfitWithoutSpin(OutfitCategories category, int index)
        {
            if (SimDescription == null || index < 0 || index >= SimDescription.GetOutfitCount(category)) return false;
            CurrentOutfitCategory = category;
            CurrentOutfitIndex = index;
            mWornSpecialOutfitKey = category == OutfitCategories.Special ? SimDescription.GetSpecialOutfitKeyAt(index) : 0u;
            return true;
        }
    }
}

namespace Sims3.Gameplay.Services
{
    /// <summary>The uniform each service wears, by gender; the host registers them with AddUniform.</summary>
    public static partial class ServiceNPCSpecifications
    {
        private sealed class Uniform { public string Service; public CASAgeGenderFlags Gender; public ResourceKey Key; public string Name; }

        private static readonly List<Uniform> sUniforms = new List<Uniform>();

        /// <summary>gender None means the uniform fits any gender.</summary>
        public static void AddUniform(string service, CASAgeGenderFlags gender, ResourceKey key, string name)
        {
            Uniform uniform = new Uniform();
            uniform.Service = service;
            uniform.Gender = gender;
            uniform.Key = key;
            uniform.Name = name;
            sUniforms.Add(uniform);
        }

        public static bool TryGetUniform(string service, CASAgeGenderFlags gender, out ResourceKey key, out string name)
        {
            foreach (Uniform uniform in sUniforms)
            {
                if (uniform.Service != service) continue;
                if (uniform.Gender != CASAgeGenderFlags.None && (uniform.Gender & gender) == 0) continue;
                key = uniform.Key;
                name = uniform.Name;
                return true;
            }
            key = ResourceKey.kInvalidResourceKey;
            name = null;
            return false;
        }
    }
}
