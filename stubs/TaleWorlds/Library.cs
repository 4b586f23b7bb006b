// Stand-in for Bannerlord's API (TaleWorlds.Library), written from this mod's calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace TaleWorlds.Library
{
    public struct Vec3
    {
        public float x, y, z, w;

        public Vec3(float x, float y, float z = 0f, float w = -1f)
        {
            this.x = x; this.y = y; this.z = z; this.w = w;
        }

        public static readonly Vec3 Zero = new Vec3(0f, 0f, 0f, -1f);
        public float X => x;
        public float Y => y;
        public float Z => z;
        public float LengthSquared => x * x + y * y + z * z;

        public Vec3 NormalizedCopy()
        {
            float length = (float)Math.Sqrt(LengthSquared);
            return length > 0f ? this * (1f / length) : this;
        }

        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.x + b.x, a.y + b.y, a.z + b.z, -1f);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.x - b.x, a.y - b.y, a.z - b.z, -1f);
        public static Vec3 operator *(Vec3 v, float k) => new Vec3(v.x * k, v.y * k, v.z * k, -1f);
        public static bool operator ==(Vec3 a, Vec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vec3 a, Vec3 b) => !(a == b);
        public override bool Equals(object obj) => obj is Vec3 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() ^ z.GetHashCode();
    }

    /// <summary>Rotation: s is the local +X axis, f the local +Y, u the local +Z.</summary>
    public struct Mat3
    {
        public Vec3 s, f, u;

        public static Mat3 Identity => new Mat3
        {
            s = new Vec3(1f, 0f, 0f, -1f),
            f = new Vec3(0f, 1f, 0f, -1f),
            u = new Vec3(0f, 0f, 1f, -1f)
        };
    }

    public struct MatrixFrame
    {
        public Mat3 rotation;
        public Vec3 origin;

        public MatrixFrame(ref Mat3 rot, ref Vec3 o)
        {
            rotation = rot; origin = o;
        }

        public void Scale(ref Vec3 scalingVector)
        {
            rotation.s = rotation.s * scalingVector.x;
            rotation.f = rotation.f * scalingVector.y;
            rotation.u = rotation.u * scalingVector.z;
        }

        public Vec3 TransformToParent(Vec3 local)
            => origin + rotation.s * local.x + rotation.f * local.y + rotation.u * local.z;
    }

    public class MBReadOnlyList<T> : IReadOnlyList<T>
    {
        internal readonly List<T> Items = new List<T>();
        public int Count => Items.Count;
        public T this[int index] => Items[index];
        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InformationMessage
    {
        public InformationMessage(string information) { Information = information; }
        public string Information { get; }
    }

    public static class InformationManager
    {
        /// <summary>
        /// This stub only writes the message text to the console, unlike the game, which shows it
        /// in the on-screen message log.
        /// </summary>
        public static void DisplayMessage(InformationMessage message) => Console.WriteLine(message.Information);
    }
}
