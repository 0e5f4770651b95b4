using UnityEngine;

namespace PixelStarships
{
    /// <summary>A position in double precision, so that battles compute the same on every device.</summary>
    public class Vector2Double
    {
        public double x;
        public double y;

        public Vector2Double(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        public Vector2Double(Vector2Double other) : this(other.x, other.y)
        {
        }

        public Vector2Double(Vector3 position) : this(position.x, position.y)
        {
        }
    }
}
