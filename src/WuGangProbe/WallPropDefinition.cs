/*
 * Describes the props that can be picked in the wall-config hub and keeps them in a static
 * registry looked up by id. Each helper falls back to a fixed value when the id is null, empty or
 * not registered, so callers get a prefab name, scale or footprint instead of null. The registry
 * holds one entry, a cart whose empty visual prefab name means its collider prefab is also what
 * the player sees.
 */
using System.Collections.Generic;

namespace WuGangProbe
{
    /// <summary>One preset "prop" the player can pick in the wall-config hub.
    /// PrefabName  = collider prefab (carries the body).
    /// VisualPrefabName = mesh prefab that shares the SAME transform as the
    /// collider. Empty VisualPrefabName = the collider prefab is shown as
    /// the visual too.</summary>
    public class WallPropDefinition
    {
        public string Id;
        public string PrefabName;
        public string VisualPrefabName;
        public float DefaultHeightScale;
        public string DisplayName;
        /// <summary>Footprint along the wall tangent and along the radial
        /// direction.</summary>
        public float FootprintTangent;
        public float FootprintRadial;

        /// <summary>
        /// When the two footprint arguments are left out they default to 3.2 along the tangent and
        /// 2.3 along the radius; the cart entry overrides both.
        /// </summary>
        public WallPropDefinition(
            string id,
            string prefabName,
            string visualPrefabName,
            float defaultHeightScale,
            string displayName,
            float footprintTangent = 3.2f,
            float footprintRadial = 2.3f)
        {
            Id = id;
            PrefabName = prefabName;
            VisualPrefabName = visualPrefabName;
            DefaultHeightScale = defaultHeightScale;
            DisplayName = displayName;
            FootprintTangent = footprintTangent;
            FootprintRadial = footprintRadial;
        }
    }

    public static class WallPropRegistry
    {
        /// <summary>
        /// Get and IndexOf scan this list from the start and stop at the first matching Id, so an
        /// entry that repeats an earlier id could never be found.
        /// </summary>
        public static readonly List<WallPropDefinition> All = new List<WallPropDefinition>
        {
            new WallPropDefinition("cart", "wugang_cart_collider", "", 1.00f, "武钢车（自画）",
                footprintTangent: 3.262f,
                footprintRadial:  5.986f)
        };

        public static WallPropDefinition Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Comparison is an ordinal string match, so ids are case-sensitive.
            for (int i = 0; i < All.Count; i++) if (All[i].Id == id) return All[i];
            return null;
        }
        public static int IndexOf(string id)
        {
            if (string.IsNullOrEmpty(id)) return -1;
            for (int i = 0; i < All.Count; i++) if (All[i].Id == id) return i;
            return -1;
        }
        public static string PrefabFor(string id)
        {
            var d = Get(id);
            // The cart collider prefab is returned both for an unknown id and for a registered
            // definition whose PrefabName is empty.
            return (d != null && !string.IsNullOrEmpty(d.PrefabName)) ? d.PrefabName : "wugang_cart_collider";
        }
        public static string VisualPrefabFor(string id)
        {
            var d = Get(id);
            // Returns "" for an unknown id and for a null VisualPrefabName; Spawn reads an empty
            // result as "show the collider as the visual".
            return d != null ? (d.VisualPrefabName ?? "") : "";
        }
        public static float DefaultHeightScaleFor(string id)
        {
            var d = Get(id);
            // An unknown id gets 0.6, not the cart's registered 1.0, so a mistyped id changes the
            // Z scale of a separate visual mesh.
            return d != null ? d.DefaultHeightScale : 0.6f;
        }
        public static float FootprintTangentFor(string id)
        {
            var d = Get(id);
            // These fallbacks repeat the constructor defaults, so an unknown id and a definition
            // built without footprint arguments report the same size.
            return d != null ? d.FootprintTangent : 3.2f;
        }
        public static float FootprintRadialFor(string id)
        {
            var d = Get(id);
            return d != null ? d.FootprintRadial : 2.3f;
        }
    }
}
