/*
 * Returns a copy of a vector with only y replaced.
 */
using UnityEngine;

namespace Alranix.REPO.SuperHotArena
{
    internal static class VectorExtensions
    {
        public static Vector3 WithY(this Vector3 value, float y)
        {
            value.y = y;
            return value;
        }
    }
}
