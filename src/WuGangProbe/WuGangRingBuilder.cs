using System;
using System.Collections.Generic;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace WuGangProbe
{
    /// <summary>Stands a ring of carts on a circle around a centre.
    /// One cart every FootprintTangent + wallGap metres of arc; the rest of
    /// the circle is the exit gap, centred on exitAngle (radians, atan2(y, x)).
    /// Each cart's Rotation.f points outward along the radius and its
    /// Rotation.s along the circle, so that s × f = up.</summary>
    public static class WuGangRingBuilder
    {
        /// <summary>
        /// radius must be above 0, because step divides by it. Carts whose spawn fails are skipped,
        /// so the list can hold fewer than carCount.
        /// </summary>
        public static List<WuGangChariotObject> BuildRing(Mission mission, Vec3 center, float radius, float wallGap, float exitAngle, int carCount)
        {
            var carts = new List<WuGangChariotObject>();
            float spacing = WallPropRegistry.FootprintTangentFor(WuGangSettings.Instance.WallPropId) + wallGap;
            // Arc length becomes an angle: spacing 3.762 m on a 10 m radius gives 0.3762 rad
            // between carts.
            float step = spacing / radius;
            // The carts fill the arc opposite the exit, centred on exitAngle + π.
            float first = exitAngle + (float)Math.PI - step * (carCount - 1) * 0.5f;
            for (int i = 0; i < carCount; i++)
            {
                float ang = first + i * step;
                float cos = (float)Math.Cos(ang);
                float sin = (float)Math.Sin(ang);
                Vec3 pos = new Vec3(center.X + cos * radius, center.Y + sin * radius, center.Z, -1f);
                Mat3 rot = Mat3.Identity;
                rot.s = new Vec3(sin, -cos, 0f, -1f);
                rot.f = new Vec3(cos, sin, 0f, -1f);
                WuGangChariotObject cart = WuGangChariotObject.Spawn(mission, pos, rot);
                if (cart != null) carts.Add(cart);
            }
            return carts;
        }
    }
}
