/*
 * Places one cart prop in a mission scene as a collider entity plus an optional separate visual
 * entity that shares its frame, and later removes both. Spawn reads the selected prop id from
 * WuGangSettings and raises the anchor to the highest ground under four sample points. It then
 * instantiates the entities and corrects their height from the visual's bounding box. Finally it
 * raises destructible hit points, rewrites the collider's body flags to a static barrier, tags
 * both entities and appends a line to a log file under the Personal special folder. A static
 * counter numbers each cart that is spawned successfully.
 */
using System;
using System.IO;
using System.Reflection;
using TaleWorlds.DotNet;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace WuGangProbe
{
    /// <summary>Single cart prop.
    /// Two entities share the WuGangChariot tag:
    ///   1. Visual  — the mesh the player sees (optional; when the selected
    ///      prop has no visual prefab the collider doubles as the visual).
    ///   2. Collider  — the prefab that carries the body, switched to a
    ///      static barrier so it blocks agents.</summary>
    public class WuGangChariotObject
    {
        public const string PrefabName = "wugang_cart_collider";
        public const string ColliderPrefabName = "wugang_cart_collider";
        public const string VisualPrefabName = "";
        public const float FootprintX = 3.26f;
        public const float FootprintY = 6.531f;
        public const float Height = 2.965f;
        /// <summary>
        /// Only touched through Interlocked.Increment in Spawn; it starts at 0, so the first cart
        /// gets Index 1.
        /// </summary>
        private static int _counter;
        private static int? _refRaw;

        /// <summary>
        /// When the prop has no visual prefab, Entity and Collider hold the same object; Remove
        /// checks for this so the entity is removed only once.
        /// </summary>
        public GameEntity Entity { get; private set; }     // visual mesh
        public GameEntity Collider { get; private set; }   // hitbox
        /// <summary>
        /// Holds the adjusted anchor: the requested center's X and Y with the ground-corrected Z.
        /// </summary>
        public Vec3 Position { get; private set; }
        public Mat3 Rotation { get; private set; }
        public int Index { get; }

        // Raw body-flag bit values written directly into BodyFlag.
        private const int BF_BARRIER     = 131072;
        private const int BF_BARRIER3D   = 262144;
        private const int BF_DYNAMIC     = 134217728;
        private const int BF_MOVEABLE    = 268435456;
        /// <summary>
        /// Written as a negative int because this bit is the sign bit of a 32-bit int.
        /// </summary>
        private const int BF_RAYCAST_ONLY= -2147483648;

        /// <summary>
        /// Private so that instances only come from Spawn, after both entities exist.
        /// </summary>
        private WuGangChariotObject(GameEntity visual, GameEntity collider,
            Vec3 pos, Mat3 rot, int index)
        {
            Entity = visual; Collider = collider; Position = pos; Rotation = rot; Index = index;
        }

        /// <summary>
        /// With the identity rotation, the side axis used for the corner samples is world X and the
        /// forward axis is world Y.
        /// </summary>
        public static WuGangChariotObject Spawn(Mission mission, Vec3 center)
            => Spawn(mission, center, Mat3.Identity);
        /// <summary>
        /// Returns null on a null mission or scene, on a failed instantiation, or on any exception
        /// thrown outside the inner try blocks; those inner failures are only logged and spawning
        /// continues.
        /// </summary>
        public static WuGangChariotObject Spawn(Mission mission, Vec3 center, Mat3 rotation)
        {
            if (mission == null || mission.Scene == null) return null;
            try
            {
                // Snap anchor to the highest ground under the cart's corner
                // points so the cart never sinks into a slope.
                var cornerOffsets = new (float dx, float dy, string label)[]
                {
                    (-1.155f,  0f,    "ramp_left"),
                    ( 1.155f,  0f,    "ramp_right"),
                    (-1.630f,  1.477f,"wheel_left"),
                    ( 1.630f,  1.477f,"wheel_right"),
                };
                // Starts at float.MinValue so the first sample always replaces it.
                float highestGround = float.MinValue;
                foreach (var (dx, dy, label) in cornerOffsets)
                {
                    // Example: at center (10, 20) with identity rotation, wheel_right is sampled
                    // at (11.63, 21.477) and ramp_left at (8.845, 20).
                    Vec3 wp = center + rotation.s * dx + rotation.f * dy;
                    // Only the sample's X and Y are passed on; its Z is set to 0.
                    float height = mission.Scene.GetGroundHeightAtPosition(
                        new Vec3(wp.x, wp.y, 0f, -1f),
                        BodyFlags.None);
                    if (height > highestGround) highestGround = height;
                }
                // The anchor keeps the center's X and Y but takes the highest of the four ground
                // heights.
                Vec3 anchor = new Vec3(center.X, center.Y, highestGround, -1f);


                // 1. Spawn collider entity (no scale, has body).
                float defaultHeightScale = WallPropRegistry.DefaultHeightScaleFor(WuGangSettings.Instance.WallPropId);
                string colliderPrefab = WallPropRegistry.PrefabFor(WuGangSettings.Instance.WallPropId);
                string visualPrefab   = WallPropRegistry.VisualPrefabFor(WuGangSettings.Instance.WallPropId);
                var cEntity = GameEntity.Instantiate(mission.Scene, colliderPrefab, true, true, "");
                if (cEntity == null)
                {
                    LogNote("Instantiate returned null for collider prefab=" + colliderPrefab);
                    return null;
                }
                // The collider frame carries rotation and position only; the height scale is
                // applied to the separate visual alone.
                var cFrame = new MatrixFrame(ref rotation, ref anchor);
                try { cEntity.SetFrame(ref cFrame, false); }
                catch (Exception ce) { LogNote("collider SetFrame EX: " + ce.Message); }

                // 2. Spawn visual entity — same frame as the collider, with
                //    the prop's height scale applied on Z.
                GameEntity vEntity;
                // Empty visual name = the collider hitbox IS the visual.
                if (!string.IsNullOrEmpty(visualPrefab))
                {
                    vEntity = GameEntity.Instantiate(mission.Scene, visualPrefab, true, true, "");
                    if (vEntity == null)
                    {
                        LogNote("Instantiate returned null for visual prefab=" + visualPrefab);
                        // The collider is removed here so a failed visual does not leave an
                        // untracked collider in the scene.
                        cEntity.Remove(0);
                        return null;
                    }
                    var vFrame = new MatrixFrame(ref rotation, ref anchor);
                    // Only Z is scaled; for example a scale of 0.6 turns a 3 m tall mesh into
                    // about 1.8 m.
                    Vec3 vScale = new Vec3(1f, 1f, defaultHeightScale, -1f);
                    vFrame.Scale(ref vScale);
                    try { vEntity.SetFrame(ref vFrame, true); }
                    catch (Exception ve) { LogNote("visual SetFrame EX: " + ve.Message); }
                }
                else
                {
                    // No split visual — make the collider's frame the visual too.
                    vEntity = cEntity;
                }

                // 3. Compute the ground offset from the visual's bounding box.
                Vec3 adjustedAnchor = anchor;
                float groundOffset = 0f;
                try
                {
                    // Recomputed so the minimum reflects the frame that was just set.
                    vEntity.RecomputeBoundingBox();
                    float visualMinZ = vEntity.GetBoundingBoxMin().Z;
                    // Offsets beyond 2 m are treated as bad reads.
                    groundOffset = highestGround - visualMinZ;
                    float absOfs = Math.Abs(groundOffset);
                    bool visualBottomAtZero = Math.Abs(visualMinZ) < 0.5f;
                    // Example: ground at 12 with a box bottom at 0.1 would give an 11.9 m shift;
                    // this case leaves the cart at the anchor instead.
                    if (visualBottomAtZero && highestGround > 0.5f)
                    {
                        // visualMin already at 0 — probably already grounded.
                        groundOffset = 0f;
                    }
                    else if (absOfs > 2f)
                    {
                        // Example: ground 5.0 with a box bottom at 1.8 gives 3.2 m, which is over
                        // the 2 m limit and is discarded.
                        groundOffset = 0f;
                    }
                }
                catch (Exception ge) { LogNote("ground offset EX: " + ge.Message); }
                // Offsets of 1 mm or less skip the second placement.
                if (Math.Abs(groundOffset) > 0.001f)
                {
                    adjustedAnchor = new Vec3(center.X, center.Y,
                        highestGround + groundOffset, -1f);
                    // Fresh frames are built from the adjusted anchor, so the visual's height
                    // scale has to be applied again rather than inherited.
                    var cFrame2 = new MatrixFrame(ref rotation, ref adjustedAnchor);
                    try { cEntity.SetFrame(ref cFrame2, false); }
                    catch (Exception sce) { LogNote("collider snap EX: " + sce.Message); }
                    if (vEntity != cEntity)
                    {
                        var vFrame2 = new MatrixFrame(ref rotation, ref adjustedAnchor);
                        Vec3 vScale2 = new Vec3(1f, 1f, defaultHeightScale, -1f);
                        vFrame2.Scale(ref vScale2);
                        try { vEntity.SetFrame(ref vFrame2, true); }
                        catch (Exception sve) { LogNote("visual snap EX: " + sve.Message); }
                    }
                }

                // Applied to the collider's entity tree only, before its body flags are rewritten.
                MakeInvincible(cEntity);
                try { FixBodyToStaticBarrier(mission, cEntity); }
                catch (Exception be) { LogNote("bodyflag EX: " + be.Message); }

                // When the collider doubles as the visual, that one entity receives all four tags.
                cEntity.AddTag("WuGangChariot");	
                cEntity.AddTag("WuGangChariotCollider");
                vEntity.AddTag("WuGangChariot");
                vEntity.AddTag("WuGangChariotVisual");

                // These heights feed only the spawn log; a failed read leaves 0.
                float colliderH = 0f, visualH = 0f;
                try {
                    cEntity.RecomputeBoundingBox();
                    Vec3 c0 = cEntity.GetBoundingBoxMin();
                    Vec3 c1 = cEntity.GetBoundingBoxMax();
                    colliderH = c1.Z - c0.Z;
                } catch {}
                try {
                    vEntity.RecomputeBoundingBox();
                    Vec3 v0 = vEntity.GetBoundingBoxMin();
                    Vec3 v1 = vEntity.GetBoundingBoxMax();
                    visualH = v1.Z - v0.Z;
                } catch {}
                LogSpawn(cEntity, vEntity, colliderH, visualH);

                // Incremented only after every placement step, so a spawn that returned null
                // earlier uses no number.
                int idx = System.Threading.Interlocked.Increment(ref _counter);

                return new WuGangChariotObject(vEntity, cEntity, adjustedAnchor, rotation, idx);
            }
            catch (Exception ex)
            {
                LogNote("Spawn EX: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A separate visual is removed first, then the collider; nulling both references makes
        /// later calls do nothing because the null-conditional skips Remove.
        /// </summary>
        public void Remove()
        {
            try { if (Entity != Collider) Entity?.Remove(0); } catch { }
            try { Collider?.Remove(0); } catch { }
            Entity = null;
            Collider = null;
        }

        private static int GetRefRaw(Mission mission)
        {
            if (_refRaw.HasValue) return _refRaw.Value;
            int raw = BF_BARRIER | BF_BARRIER3D;
            try
            {
                var probe = GameEntity.Instantiate(mission.Scene,
                    PrefabName, true, true, "");
                if (probe != null)
                {
                    var body = FindBodyEntity(probe);
                    if (body != null)
                        raw = (int)body.BodyFlag;
                    probe.Remove(0);
                }
            }
            catch { }
            _refRaw = raw;
            return raw;
        }

        /// <summary>
        /// Depth-first pre-order search: the entity itself is checked before its children, and the
        /// first entity found with a body is returned.
        /// </summary>
        private static GameEntity FindBodyEntity(GameEntity e)
        {
            if (e == null) return null;
            if (e.HasBody()) return e;
            int cnt = e.ChildCount;
            for (int i = 0; i < cnt; i++)
            {
                var b = FindBodyEntity(e.GetChild(i));
                if (b != null) return b;
            }
            return null;
        }

        /// <summary>
        /// Visits the whole subtree and fixes each entity that has a body; children are still
        /// visited when the fix on their parent throws.
        /// </summary>
        private static void FixBodyToStaticBarrier(Mission mission, GameEntity entity)
        {
            if (entity == null) return;
            try
            {
                if (entity.HasBody())
                {
                    int rawCurrent = (int)entity.BodyFlag;
                    // Clear MOVEABLE/DYNAMIC/RAYCAST_ONLY, then add
                    // BARRIER | BARRIER_3D. If the direct write fails, fall
                    // back to the engine's flag helpers, then recreate the
                    // body so the new flags take effect.
                    int reset = rawCurrent & ~(BF_MOVEABLE | BF_DYNAMIC | BF_RAYCAST_ONLY);
                    int newVal = reset | BF_BARRIER | BF_BARRIER3D;
                    try { entity.BodyFlag = (BodyFlags)newVal; }
                    catch
                    {
                        entity.RemoveBodyFlags(BodyFlags.OnlyCollideWithRaycast | BodyFlags.Moveable | BodyFlags.Dynamic, true);
                        entity.AddBodyFlags(BodyFlags.Barrier | BodyFlags.Barrier3D, true);
                    }
                    // Runs after either the direct write or the fallback helpers succeed, so the
                    // body is rebuilt with the new flags.
                    RecreateBody(entity);
                }
            }
            catch (Exception ex)
            {
                LogNote("FixBodyToStaticBarrier EX: " + ex.Message);
            }

            try
            {
                int n = entity.ChildCount;
                for (int i = 0; i < n; i++) FixBodyToStaticBarrier(mission, entity.GetChild(i));
            } catch { }
        }

        // Invokes a "RecreateBody" method by reflection when the entity
        // type provides one.
        private static void RecreateBody(GameEntity e)
        {
            try
            {
                // Public and non-public instance methods are searched; if none is named
                // RecreateBody, nothing happens, and a throwing invoke is swallowed.
                var method = e.GetType().GetMethod("RecreateBody",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (method != null) method.Invoke(e, null);
            }
            catch { }
        }

        // The DestructableComponent may live on the root or on a child node,
        // so hit points are raised recursively to keep the cart from being
        // destroyed.
        private static void MakeInvincible(GameEntity entity)
        {
            if (entity == null) return;
            try
            {
                var dc = entity.GetFirstScriptOfType<DestructableComponent>();
                if (dc != null)
                {
                    // Only the first DestructableComponent on each entity is raised; components
                    // further down are reached by the recursion below.
                    dc.HitPoint = 1.0e9f;
                    try
                    {
                        // GetField finds only a field, not a property, named MaxHitPoint; if there
                        // is none, only HitPoint is raised.
                        var field = dc.GetType().GetField("MaxHitPoint",
                            BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                        field?.SetValue(dc, 1.0e9f);
                    }
                    catch { }
                }
            }
            catch { }
            try
            {
                // Child failures are isolated, so one bad child does not stop hit points being
                // raised on the entity itself.
                int cnt = entity.ChildCount;
                for (int i = 0; i < cnt; i++) MakeInvincible(entity.GetChild(i));
            }
            catch { }
        }

        private static void LogSpawn(GameEntity collider, GameEntity visual, float colliderH, float visualH)
        {
            try
            {
                // LogSpawn and LogNote append to the same file and create its directory if it is
                // missing.
                string log = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    "Mount and Blade II Bannerlord", "Logs", "wugang_probe_physics.log");
                string dir = Path.GetDirectoryName(log);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                string colliderPrefab = collider?.GetPrefabName() ?? "null";
                string visualPrefab = visual?.GetPrefabName() ?? "null";
                // The timestamp has time of day only, so entries from different days cannot be
                // told apart.
                string msg = string.Format("[{0:HH:mm:ss}] spawn collider={1} visual={2} ", DateTime.Now, colliderPrefab, visualPrefab)
                    + string.Format("colliderH={0:F2} visualH={1:F2}", colliderH, visualH);
                // Any I/O error is swallowed so logging never interrupts a spawn.
                File.AppendAllText(log, msg + Environment.NewLine);
            }
            catch { }
        }

        private static void LogNote(string msg)
        {
            try
            {
                string log = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    "Mount and Blade II Bannerlord", "Logs", "wugang_probe_physics.log");
                string dir = Path.GetDirectoryName(log);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // Each note is one appended line marked NOTE, which sets it apart from spawn lines
                // in the shared file.
                File.AppendAllText(log, string.Format("[{0:HH:mm:ss}] NOTE {1}", DateTime.Now, msg) + Environment.NewLine);
            }
            catch { }
        }
    }
}
