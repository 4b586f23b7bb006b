namespace WuGangProbe
{
    /// <summary>The mod's settings. WallPropId is the id of the prop the
    /// wall is built from, as WallPropRegistry knows it.</summary>
    public class WuGangSettings
    {
        public static readonly WuGangSettings Instance = new WuGangSettings();

        /// <summary>
        /// Read on every cart spawn, so a change applies only to carts spawned afterwards.
        /// </summary>
        public string WallPropId = "cart";
    }
}
