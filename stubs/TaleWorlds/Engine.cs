// Stand-in for Bannerlord's API (TaleWorlds.Engine), written from this mod's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.DotNet;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace TaleWorlds.Engine
{
    [Flags]
    public enum BodyFlags : uint
    {
        None = 0,
        Barrier = 131072,
        Barrier3D = 262144,
        Dynamic = 134217728,
        Moveable = 268435456,
        OnlyCollideWithRaycast = 0x80000000
    }

    public class Scene : NativeObject
    {
        internal sealed class Prefab
        {
            public string Name;
            public Vec3 BoxMin, BoxMax;
            public BodyFlags Body;
            public float HitPoints;
        }

        private readonly Dictionary<string, Prefab> _prefabs = new Dictionary<string, Prefab>();
        internal readonly List<GameEntity> Entities = new List<GameEntity>();

        /// <summary>The ground's height at (x, y); flat at 0 unless the game's side sets it.</summary>
        public Func<float, float, float> GroundHeight { get; set; } = (x, y) => 0f;

        /// <summary>The game's side: a prefab is a box in its own frame with a body;
        /// hitPoints above 0 give each instance a DestructableComponent.</summary>
        public void RegisterPrefab(string name, Vec3 boxMin, Vec3 boxMax, BodyFlags body, float hitPoints = 0f)
            => _prefabs[name] = new Prefab { Name = name, BoxMin = boxMin, BoxMax = boxMax, Body = body, HitPoints = hitPoints };

        internal Prefab FindPrefab(string name) => name != null && _prefabs.TryGetValue(name, out Prefab p) ? p : null;

        /// <summary>
        /// excludeFlags is ignored and no entity raises the height, since only the GroundHeight
        /// function counts; the engine measures the scene's geometry and skips bodies with the
        /// excluded flags.
        /// </summary>
        public float GetGroundHeightAtPosition(Vec3 position, BodyFlags excludeFlags = BodyFlags.None)
            => GroundHeight(position.x, position.y);

        public List<GameEntity> FindEntitiesWithTag(string tag) => Entities.Where(e => e.HasTag(tag)).ToList();
    }

    public sealed class GameEntity : NativeObject
    {
        private readonly Scene _scene;
        private readonly Scene.Prefab _prefab;
        private readonly HashSet<string> _tags = new HashSet<string>();
        private readonly DestructableComponent _destructable;
        private MatrixFrame _frame;
        private Vec3 _boundingBoxMin, _boundingBoxMax;

        private GameEntity(Scene scene, Scene.Prefab prefab, MatrixFrame frame)
        {
            _scene = scene;
            _prefab = prefab;
            _frame = frame;
            BodyFlag = prefab.Body;
            if (prefab.HitPoints > 0f)
                _destructable = new DestructableComponent { HitPoint = prefab.HitPoints, MaxHitPoint = prefab.HitPoints };
            RecomputeBoundingBox();
            scene.Entities.Add(this);
        }

        public static GameEntity Instantiate(Scene scene, string prefabName, bool callScriptCallbacks, bool createPhysics = true, string scriptInstallationTag = "")
        {
            Mat3 rotation = Mat3.Identity;
            Vec3 origin = Vec3.Zero;
            return Instantiate(scene, prefabName, new MatrixFrame(ref rotation, ref origin), callScriptCallbacks, scriptInstallationTag);
        }

        /// <summary>A new entity in the scene; null for a prefab that the scene doesn't know.</summary>
        public static GameEntity Instantiate(Scene scene, string prefabName, MatrixFrame frame, bool callScriptCallbacks = true, string scriptInstallationTag = "")
        {
            Scene.Prefab prefab = scene?.FindPrefab(prefabName);
            return prefab == null ? null : new GameEntity(scene, prefab, frame);
        }

        public BodyFlags BodyFlag { get; set; }
        /// <summary>
        /// Entities never have children in this stub, so ChildCount is 0 and GetChild always
        /// throws; in the engine a prefab's entity can have child entities.
        /// </summary>
        public int ChildCount => 0;

        public GameEntity GetChild(int index) => throw new ArgumentOutOfRangeException(nameof(index), "stand-in entities have no children");
        public string GetPrefabName() => _prefab.Name;
        public MatrixFrame GetFrame() => _frame;
        public void SetFrame(ref MatrixFrame frame, bool isTeleportation = true) => _frame = frame;
        public void Remove(int removeReason) => _scene.Entities.Remove(this);
        public void AddTag(string tag) => _tags.Add(tag);
        public bool HasTag(string tag) => _tags.Contains(tag);
        public bool HasBody() => BodyFlag != BodyFlags.None;
        public void AddBodyFlags(BodyFlags bodyFlags, bool applyToChildren = true) => BodyFlag |= bodyFlags;
        public void RemoveBodyFlags(BodyFlags bodyFlags, bool applyToChildren = true) => BodyFlag &= ~bodyFlags;
        /// <summary>
        /// Only a DestructableComponent, present only for prefabs registered with hit points, can
        /// be found; any other type gives null, whereas the engine searches all the entity's
        /// scripts.
        /// </summary>
        public T GetFirstScriptOfType<T>() where T : class => _destructable as T;
        public Vec3 GetBoundingBoxMin() => _boundingBoxMin;
        public Vec3 GetBoundingBoxMax() => _boundingBoxMax;

        /// <summary>The prefab's box under the entity's frame, scale included.</summary>
        public void RecomputeBoundingBox()
        {
            var min = new Vec3(float.MaxValue, float.MaxValue, float.MaxValue, -1f);
            var max = new Vec3(float.MinValue, float.MinValue, float.MinValue, -1f);
            for (int corner = 0; corner < 8; corner++)
            {
                Vec3 p = _frame.TransformToParent(new Vec3(
                    (corner & 1) == 0 ? _prefab.BoxMin.x : _prefab.BoxMax.x,
                    (corner & 2) == 0 ? _prefab.BoxMin.y : _prefab.BoxMax.y,
                    (corner & 4) == 0 ? _prefab.BoxMin.z : _prefab.BoxMax.z, -1f));
                min = new Vec3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z), -1f);
                max = new Vec3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z), -1f);
            }
            _boundingBoxMin = min;
            _boundingBoxMax = max;
        }
    }
}
