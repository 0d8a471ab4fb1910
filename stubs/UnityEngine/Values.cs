// Stand-in for the Unity engine (UnityEngine.dll), which is not to be had: a plain stand-in with
// only the members that the game's scripts call (../shared/PLAYER.md). This file: the value types.
using System;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;

        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0, 0);

        public static Vector2 up => new Vector2(0, 1);

        public Vector2 normalized
        {
            get
            {
                float magnitude = (float)Math.Sqrt(x * x + y * y);
                // Only an exact zero length gives zero here; Unity also returns zero for lengths
                // below about 1e-5.
                return magnitude > 0 ? this / magnitude : zero;
            }
        }

        // The unsigned angle between two vectors, in degrees.
        public static float Angle(Vector2 from, Vector2 to)
        {
            double lengths = Math.Sqrt((from.x * from.x + from.y * from.y) * (to.x * to.x + to.y * to.y));
            return lengths == 0 ? 0 : (float)(Math.Acos(Math.Clamp((from.x * to.x + from.y * to.y) / lengths, -1, 1)) * 180 / Math.PI);
        }

        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);

        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);

        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);

        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);

        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    }

    public struct Vector3
    {
        public float x;

        public float y;

        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0, 0, 0);

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        /// <summary>
        /// Only an exact zero length gives zero here; Unity also returns zero for lengths below
        /// about 1e-5.
        /// </summary>
        public static Vector3 Normalize(Vector3 v) => v.magnitude > 0 ? v * (1 / v.magnitude) : zero;

        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    // Rotations are kept, not applied: the stand-in's colliders are upright boxes.
    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();

        public Vector3 eulerAngles { get; set; }
    }

    /// <summary>
    /// This stub has no alpha channel, unlike Unity's Color, whose three-argument constructor sets
    /// alpha to 1.
    /// </summary>
    public struct Color
    {
        public float r;

        public float g;

        public float b;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }

        public static Color blue => new Color(0, 0, 1);

        public static Color cyan => new Color(0, 1, 1);

        public static Color green => new Color(0, 1, 0);

        public static Color magenta => new Color(1, 0, 1);

        public static Color red => new Color(1, 0, 0);

        public static Color yellow => new Color(1, 1, 0);
    }

    public struct Rect
    {
        public float x;

        public float y;

        public float width;

        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        internal bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
    }

    public struct Ray
    {
        public Vector3 origin;

        public Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = Vector3.Normalize(direction);
        }
    }

    public struct RaycastHit
    {
        internal Collider collider;

        public Transform transform => collider.transform;
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180);

        public static float Sin(float f) => (float)Math.Sin(f);

        public static float Cos(float f) => (float)Math.Cos(f);
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        // A whole number from min up to, not including, max.
        public static int Range(int min, int max) => min + (int)Math.Floor(random.NextDouble() * (max - min));

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 point;
                do
                {
                    point = new Vector3((float)random.NextDouble() * 2 - 1, (float)random.NextDouble() * 2 - 1, (float)random.NextDouble() * 2 - 1);
                }
                while (point.magnitude > 1);
                return point;
            }
        }

        /// <summary>
        /// Each Euler angle is a whole degree from 0 to 359 here, unlike Unity, which gives a
        /// rotation drawn uniformly over all rotations.
        /// </summary>
        public static Quaternion rotation => new Quaternion { eulerAngles = new Vector3(Range(0, 360), Range(0, 360), Range(0, 360)) };
    }
}
