// Stand-in for The Sims 3 script API: plain code written from the mod's callers, not the game's.
using System;
using System.Collections.Generic;

namespace Sims3.SimIFace
{
    [AttributeUsage(AttributeTargets.All)] public sealed partial class TunableAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.All)] public sealed partial class PersistableStaticAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.All)] public sealed partial class PersistableAttribute : Attribute
    {
        public bool Persist;
        public PersistableAttribute() { Persist = true; }
        public PersistableAttribute(bool persist) { Persist = persist; }
    }
    [AttributeUsage(AttributeTargets.All)] public sealed partial class DoesntRequireTuningAttribute : Attribute { }

    public interface IPersistPreSave { void PersistPreSave(); }

    public partial class ResetException : Exception { }

    public partial struct ObjectGuid : IEquatable<ObjectGuid>
    {
        public static readonly ObjectGuid InvalidObjectGuid = new ObjectGuid(0);
        public ulong Value;
        public ObjectGuid(ulong value) { Value = value; }
        public bool IsValid { get { return Value != 0; } }
        public bool Equals(ObjectGuid other) { return Value == other.Value; }
        public override bool Equals(object obj) { return obj is ObjectGuid && ((ObjectGuid)obj).Value == Value; }
        public override int GetHashCode() { return Value.GetHashCode(); }
        public static bool operator ==(ObjectGuid a, ObjectGuid b) { return a.Value == b.Value; }
        public static bool operator !=(ObjectGuid a, ObjectGuid b) { return a.Value != b.Value; }
        public override string ToString() { return Value.ToString("X"); }
    }

    public partial struct ResourceKey
    {
        public ulong InstanceId; public uint TypeId; public uint GroupId;
        public static readonly ResourceKey kInvalidResourceKey = new ResourceKey();
        public ResourceKey(ulong instance, uint type, uint group) { InstanceId = instance; TypeId = type; GroupId = group; }
    }

    public partial struct Vector3
    {
        public float x, y, z;
        public static readonly Vector3 Zero = new Vector3(0, 0, 0);
        public static readonly Vector3 Empty = new Vector3(0, 0, 0);
        public static readonly Vector3 Invalid = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float f) { return new Vector3(a.x * f, a.y * f, a.z * f); }
        public static Vector3 operator *(float f, Vector3 a) { return a * f; }
        public static bool operator ==(Vector3 a, Vector3 b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
        public override bool Equals(object o) { return o is Vector3 && (Vector3)o == this; }
        public override int GetHashCode() { return x.GetHashCode() ^ z.GetHashCode(); }
        public float Length() { return (float)Math.Sqrt(x * x + y * y + z * z); }
        public float LengthSqr() { return x * x + y * y + z * z; }
        public static float Distance(Vector3 a, Vector3 b) { return (a - b).Length(); }
        public static float DistanceSqr(Vector3 a, Vector3 b) { return (a - b).LengthSqr(); }
        public override string ToString() { return "(" + x + ", " + y + ", " + z + ")"; }
    }
}
namespace Sims3.SimIFace
{
    /// <summary>
    /// The enum declares no members in this stub, so any version must be written as a cast number;
    /// the game's ProductVersion names the base game and each expansion pack as members.
    /// </summary>
    public enum ProductVersion : uint { }
}
