// Stand-in for UnityEngine's Rect, Bounds and LayerMask (engine stand-in: real maths).
using System;
using System.Globalization;

namespace UnityEngine
{
    [Serializable]
    public struct Rect : IEquatable<Rect>
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public Vector2 position { get => new Vector2(x, y); set { x = value.x; y = value.y; } }
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        /// <summary>
        /// xMin and yMin take the smaller end here, so a rect with a negative width or height still
        /// covers a range; in Unity, xMin is just x and xMax is x plus width.
        /// </summary>
        public float xMin => Math.Min(x, x + width);
        public float xMax => Math.Max(x, x + width);
        public float yMin => Math.Min(y, y + height);
        public float yMax => Math.Max(y, y + height);

        /// <summary>
        /// Because of this, Contains accepts points inside a rect with a negative size, where
        /// Unity's Contains for a Vector2 returns false.
        /// </summary>
        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;

        public bool Equals(Rect o) => x == o.x && y == o.y && width == o.width && height == o.height;
        public override bool Equals(object o) => o is Rect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
    }

    [Serializable]
    public struct Bounds : IEquatable<Bounds>
    {
        Vector3 _center, _extents;

        public Bounds(Vector3 center, Vector3 size) { _center = center; _extents = size * 0.5f; }

        public Vector3 center { get => _center; set => _center = value; }
        public Vector3 extents { get => _extents; set => _extents = value; }
        public Vector3 size { get => _extents * 2f; set => _extents = value * 0.5f; }
        public Vector3 min { get => _center - _extents; set => SetMinMax(value, max); }
        public Vector3 max { get => _center + _extents; set => SetMinMax(min, value); }

        public void SetMinMax(Vector3 min, Vector3 max) { _extents = (max - min) * 0.5f; _center = min + _extents; }
        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));

        public bool Equals(Bounds o) => _center.Equals(o._center) && _extents.Equals(o._extents);
        public override bool Equals(object o) => o is Bounds b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(_center, _extents);
        public override string ToString() => $"Center: {_center}, Extents: {_extents}";
    }

    [Serializable]
    public struct LayerMask
    {
        // The engine's built-in layers; the project defines no others here.
        static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };

        public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(Names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }
}
