using System;
using System.Collections.Generic;
using System.IO;
using TaleWorlds.Core;
using TaleWorlds.DotNet;
using TaleWorlds.Engine;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace WuGangProbe
{
    public class WuGangProbeLogic : MissionLogic
    {
        private const float Opening = 2f; // 车阵周长上额外留出的开口长度（m）

        private const int MinCarCount = 16;
        private const int MaxSoldiersPerCar = 2;

        private const int MaxInnerLayers = 3;
        private const int InnerSoldiersPerLayerPerCar = 2;
        private const int MaxInnerSoldiersPerCar = 6;
        private const int MaxTotalSoldiersPerCar = 8;
        private const float WallGap = 0.5f;
        private const float RadiusStep = 1f;     // ↑/↓ 每次改半径的步长（m）
        private const float MinRingRadius = 2f;  // 兼容调用：默认最小半径
        private const float SoldierPushOut = 1f;
        private const float InnerLayerSpacing = 1.2f;
        // 每辆车上两名驻军沿车本地 X 轴的左右偏移量（m）。
        private const float CarPairOffsetX = 0.55f;
        // ===== 补给：每个圆阵内侧摆放箭桶，靠近即补箭 =====
        private const float ResupplyRadius = 6f; // 靠近箭桶该半径内补箭
        private const string QuiverPrefab = "arrow_barrel"; // 公开原版箭桶实体
        private const float QuiverScale = 1.0f; // 箭桶缩放
        private const int QuiverCount = 6; // 每个圆阵内侧放几个箭桶（补给点）

        private readonly List<WuGangChariotObject> _freeRing = new List<WuGangChariotObject>();

        private static float GetSpacing()
        {
            return WallPropRegistry.FootprintTangentFor(WuGangSettings.Instance.WallPropId) + WallGap;
        }

        // 多车圆阵：最小周长 = n*spacing + Opening，半径 = 周长/(2π)
        private static float RadiusForCarCount(int carCount)
        {
            return (carCount * GetSpacing() + Opening) / (2f * (float)Math.PI);
        }

        private static int CarCountForRadius(float radius)
        {
            return Math.Max(MinCarCount, (int)Math.Floor((2f * (float)Math.PI * radius - Opening) / GetSpacing()));
        }

        // ===== 圆阵（按指定人数 -> 车数 + 半径）状态，每个选中编队一个 =====
        private sealed class RingState
        {
            public Formation Formation;                 // 该 ring 所属编队
            public List<Agent> Members = new List<Agent>(); // 该编队成员
            public Vec3 Center = Vec3.Zero;
            public float BarrierRadius = 0f;             // 车阵半径
            public float SoldierRadius = 0f;             // 士兵层半径
            public int CarSoldierCount = 0;
            public int InnerSoldierCount = 0;
            public List<WuGangChariotObject> Barriers = new List<WuGangChariotObject>();
            // 箭桶补给点（实体与位置）
            public List<GameEntity> QuiverEntities = new List<GameEntity>();
            public List<Vec3> QuiverPositions = new List<Vec3>();
        }

        private readonly List<RingState> _rings = new List<RingState>();
        private bool _deploymentFinishedHandled = false;

        private string LogFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Mount and Blade II Bannerlord", "Logs", "wugang_probe.log"); }
        }

        public override void OnMissionTick(float dt)
        {
            // 总兜底：任何残留异常都吞掉并记入日志，确保部署/开战逻辑不因未捕获异常而中断
            try
            {
            base.OnMissionTick(dt);

            if (Mission.Current == null || Mission.Current.Scene == null) return;

            if (Input.IsKeyPressed(InputKey.G))
            {
                DeploySelectedFormations();
            }

            if (Input.IsKeyPressed(InputKey.C))
            {
                ClearSelectedRing();
            }

            // 半径调节：每帧处理（IsKeyPressed = 按下当帧触发）
            if (_rings.Count > 0)
            {
                List<RingState> selectedRings = GetSelectedManagedRings();
                if (selectedRings.Count > 0)
                {
                    foreach (RingState ring in selectedRings)
                    {
                        if (Input.IsKeyPressed(InputKey.Up)) ResizeRing(ring, RadiusStep);
                        else if (Input.IsKeyPressed(InputKey.Down)) ResizeRing(ring, -RadiusStep);
                    }
                }
            }

            // 补给：持续在箭桶半径内补箭（玩家方，不管是否在编队里）
            if (_rings.Count > 0) ResupplyAllRings();

            // 开战一刻：部署结束后，重新摆位并重申原地不动
            if (Mission.Current.IsDeploymentFinished && !_deploymentFinishedHandled)
            {
                _deploymentFinishedHandled = true;
                ReassertAllRings();
                InformationManager.DisplayMessage(new InformationMessage("[WuGang] 开战校正：圆阵编队已重新固定（原地不动）"));
            }
            }
            catch (Exception exTick)
            {
                Log(string.Format("[{0:HH:mm:ss}] OnMissionTick EXCEPTION (swallowed): {1}: {2}", DateTime.Now, exTick.GetType().Name, exTick.Message));
            }
        }

        public override void OnRemoveBehavior()
        {
            try { CleanupState(); } catch { }
            base.OnRemoveBehavior();
        }

        public override void OnBattleEnded()
        {
            try { CleanupState(); } catch { }
            base.OnBattleEnded();
        }

        // 战斗结束时主动清理状态，避免跨场污染。
        private void CleanupState()
        {
            foreach (RingState r in _rings)
            {
                if (r == null) continue;
                if (r.Barriers != null)
                {
                    foreach (var b in r.Barriers) { try { b?.Remove(); } catch { } }
                }
                ClearQuivers(r);
            }
            if (_freeRing != null)
            {
                foreach (var b in _freeRing) { try { b?.Remove(); } catch { } }
            }
            _rings.Clear();
            _freeRing.Clear();
            _deploymentFinishedHandled = false;
        }

        private List<Formation> GetSelectedFormations()
        {
            OrderController oc = Mission.Current.PlayerTeam?.PlayerOrderController;
            var list = new List<Formation>();
            if (oc == null) return list;
            MBReadOnlyList<Formation> sel = oc.SelectedFormations;
            if (sel == null) return list;
            for (int i = 0; i < sel.Count; i++)
            {
                Formation f = sel[i];
                if (f != null) list.Add(f);
            }
            return list;
        }

        private void DeploySelectedFormations()
        {
            List<Formation> fs = GetSelectedFormations();
            if (fs.Count == 0)
            {
                InformationManager.DisplayMessage(new InformationMessage("[WuGang] 请先在命令菜单选中要布阵的编队，再按 G（可多选）"));
                return;
            }
            int built = 0;
            foreach (Formation f in fs)
            {
                if (ApplyCircleToFormation(f)) built++;
            }
            if (built == 0)
                InformationManager.DisplayMessage(new InformationMessage("[WuGang] 选中的编队没有可用士兵，无法布阵"));
        }

        // 以编队当前质心为圆心按其人数排圆阵（不移动编队）；编队所有成员绑定为驻军
        private bool ApplyCircleToFormation(Formation f)
        {
            Mission m = Mission.Current;
            Team team = m.PlayerTeam;
            if (team == null || f == null) return false;

            var members = new List<Agent>();
            for (int i = 0; i < team.ActiveAgents.Count; i++)
            {
                Agent a = team.ActiveAgents[i];
                if (a != null && a.Health > 0f && a.Formation == f) members.Add(a);
            }
            int count = members.Count;
            if (count < MinCarCount)
            {
                InformationManager.DisplayMessage(new InformationMessage("[WuGang] 当前队伍人数太少，无法完成布阵"));
                return false;
            }

            Vec3 c = Vec3.Zero;
            for (int i = 0; i < count; i++) c = c + members[i].Position;
            c = c * (1f / count);

            float barrierRadial = WallPropRegistry.FootprintRadialFor(WuGangSettings.Instance.WallPropId) * 0.5f;
            int carCount = MinCarCount;
            int maxSafe = MinCarCount * MaxTotalSoldiersPerCar;
            if (count > maxSafe) carCount = (int)Math.Ceiling(count / (float)MaxTotalSoldiersPerCar);
            // 车上优先（每车 2 名），其余进入内圈。
            int capQ = carCount * MaxSoldiersPerCar;
            int carQ;
            int innerQ;
            if (count <= capQ)
            {
                carQ = count;
                innerQ = 0;
            }
            else
            {
                carQ = capQ;
                innerQ = count - capQ;
            }
            float barrierRadius = RadiusForCarCount(carCount);
            float soldierRadius = Math.Max(barrierRadius - barrierRadial - 1f, MinRingRadius);

            // 单编队：替换该编队已有的车墙 ring（再按一次），而非整体重建；多编队各自独立
            RingState state = null;
            for (int i = 0; i < _rings.Count; i++)
                if (_rings[i].Formation == f) { state = _rings[i]; break; }
            if (state == null)
            {
                state = new RingState { Formation = f };
                _rings.Add(state);
            }
            else
            {
                foreach (var b in state.Barriers) b.Remove();
                state.Barriers.Clear();
            }
            state.Members = members;
            state.Center = c;
            state.BarrierRadius = barrierRadius;
            state.SoldierRadius = soldierRadius;
            state.CarSoldierCount = carQ;
            state.InnerSoldierCount = innerQ;

            var built = WuGangRingBuilder.BuildRing(m, c, barrierRadius, WallGap, ComputeExitAngle(c), carCount);
            state.Barriers.AddRange(built);

            PlaceRing(state);
            ApplyHold(f);

            // 补给箭桶（与车墙同时生成）
            ClearQuivers(state);
            SpawnQuivers(c, barrierRadius - 3f, state);

            InformationManager.DisplayMessage(new InformationMessage(string.Format("[WuGang] 布阵：{0}人（{1}人上车/{2}人内圈），{3}辆车@R{4:F1}m（↑/↓调半径）", count, carQ, innerQ, carCount, barrierRadius)));
            return true;
        }

        // 将选中编队映射到对应的 ring（同编队多次布阵只保留一次）
        private List<RingState> GetSelectedManagedRings()
        {
            var result = new List<RingState>();
            List<Formation> selected = GetSelectedFormations();
            if (selected.Count == 0) return result;
            foreach (Formation f in selected)
            {
                foreach (var r in _rings)
                {
                    if (r.Formation == f && !result.Contains(r)) result.Add(r);
                }
            }
            return result;
        }

        private void ClearSelectedRing()
        {
            List<Formation> selected = GetSelectedFormations();
            if (selected.Count == 0)
            {
                // 无选中时清除调试散落车
                if (_freeRing.Count > 0)
                {
                    foreach (var b in _freeRing) b.Remove();
                    _freeRing.Clear();
                    InformationManager.DisplayMessage(new InformationMessage("[WuGang] 未选中编队：已清除调试散落车"));
                }
                else
                    InformationManager.DisplayMessage(new InformationMessage("[WuGang] 请先选中要清除车墙的编队（选中后按 C 只清该队）"));
                return;
            }
            bool any = false;
            foreach (Formation f in selected)
            {
                for (int i = _rings.Count - 1; i >= 0; i--)
                {
                    if (_rings[i].Formation == f)
                    {
                        foreach (var b in _rings[i].Barriers) b.Remove();
                        ClearQuivers(_rings[i]);
                        _rings.RemoveAt(i);
                        any = true;
                    }
                }
            }
            if (any)
                InformationManager.DisplayMessage(new InformationMessage("[WuGang] 已清除选中编队的车墙与圆阵（其它编队不受影响）"));
            else
                InformationManager.DisplayMessage(new InformationMessage("[WuGang] 选中的编队尚未部署车墙（先用 G 布阵）"));
        }

        private void ResizeRing(RingState ring, float delta)
        {
            // ↑/↓ 改“车阵周长 -> 车的数量”，然后按新车数重建车墙并重新摆兵。
            float newBarrierRadius = ring.BarrierRadius + delta;
            int currCarCount = ring.Barriers.Count;
            int members = ring.Members.Count;

            if (delta < 0f && currCarCount <= MinCarCount)
            {
                InformationManager.DisplayMessage(new InformationMessage("[WuGang] 当前车阵已经最小，不能再缩小半径"));
                return;
            }

            int targetCarCount = CarCountForRadius(newBarrierRadius);
            if (targetCarCount < MinCarCount) targetCarCount = MinCarCount;
            newBarrierRadius = Math.Max(newBarrierRadius, RadiusForCarCount(targetCarCount));

            if (targetCarCount > currCarCount)
            {
                if (members < targetCarCount)
                {
                    InformationManager.DisplayMessage(new InformationMessage("[WuGang] 无法继续增大圆阵半径"));
                    return;
                }
                int maxCarryable = targetCarCount * MaxTotalSoldiersPerCar;
                if (members > maxCarryable)
                {
                    InformationManager.DisplayMessage(new InformationMessage("[WuGang] 无法继续增大圆阵半径"));
                    return;
                }
            }

            int targetMaxSafe = targetCarCount * MaxTotalSoldiersPerCar;
            if (members > targetMaxSafe)
            {
                InformationManager.DisplayMessage(new InformationMessage("[WuGang] 无法继续缩小圆阵半径"));
                return;
            }

            // 车上固定兵：每车 2 名，其余进入内圈
            int capQ = targetCarCount * MaxSoldiersPerCar;
            int carQ;
            int innerQ;
            if (members <= capQ)
            {
                carQ = members;
                innerQ = 0;
            }
            else
            {
                carQ = capQ;
                innerQ = members - capQ;
            }

            float barrierRadial = WallPropRegistry.FootprintRadialFor(WuGangSettings.Instance.WallPropId) * 0.5f;
            float soldierRadius = Math.Max(newBarrierRadius - barrierRadial - 1f, MinRingRadius);

            // 销毁旧全车，按新半径重建
            foreach (var b in ring.Barriers) b.Remove();
            ring.Barriers.Clear();

            var built = WuGangRingBuilder.BuildRing(Mission.Current, ring.Center, newBarrierRadius, WallGap, ComputeExitAngle(ring.Center), targetCarCount);
            ring.Barriers.AddRange(built);
            // 箭桶随圆阵重布
            ClearQuivers(ring);
            SpawnQuivers(ring.Center, newBarrierRadius - 3f, ring);

            ring.BarrierRadius = newBarrierRadius;
            ring.SoldierRadius = soldierRadius;
            ring.CarSoldierCount = carQ;
            ring.InnerSoldierCount = innerQ;

            PlaceRing(ring);
            ApplyHold(ring.Formation);
            InformationManager.DisplayMessage(new InformationMessage(string.Format("[WuGang] 圆阵半径 -> {0:F1}m，{1}辆车（{2}人在车/{3}人在内圈）", newBarrierRadius, targetCarCount, carQ, innerQ)));
        }

        // 摆位：车上固定兵站到各自车上；其余编队成员作为补充兵进入内圈层。
        // item.Rotation.s = 车本地 +X，item.Rotation.f = 车本地 +Y。
        private void PlaceRing(RingState ring)
        {
            int members = ring.Members.Count;
            int carQuota = ring.CarSoldierCount;
            int innerQuota = ring.InnerSoldierCount;
            int carCount = ring.Barriers.Count;

            var alive = new List<Agent>();
            for (int mi = 0; mi < members; mi++)
            {
                Agent a = ring.Members[mi];
                if (a != null && a.Health > 0f) alive.Add(a);
            }
            if (alive.Count == 0) return;
            int total = alive.Count;

            // 车上固定兵 = 存活成员中的前 min(2*carCount, quota, total) 名
            int carQTake = Math.Min(carQuota, total);
            int innerQTake = Math.Min(innerQuota, total - carQTake);
            carQTake = Math.Min(carQTake, carCount * MaxSoldiersPerCar);

            int carTook = 0;
            for (int i = 0; i < carCount && carTook < carQTake; i++)
            {
                var item = ring.Barriers[i];
                try
                {
                    Vec3 carFloorPos = item.Position + item.Rotation.s * CarFloorLocal.x + item.Rotation.f * CarFloorLocal.y + new Vec3(0f, 0f, CarFloorLocal.z, -1f);
                    Agent carA = alive[carTook];
                    Vec3 leftPos = carFloorPos + item.Rotation.s * -CarPairOffsetX;
                    carA.TeleportToPosition(leftPos);
                    carTook++;
                }
                catch (Exception exCarFloor) { Log("carFloor loop err: " + exCarFloor.Message); }
            }

            for (int i = 0; i < carCount && carTook < carQTake; i++)
            {
                var item = ring.Barriers[i];
                try
                {
                    Vec3 carFloorPos = item.Position + item.Rotation.s * CarFloorLocal.x + item.Rotation.f * CarFloorLocal.y + new Vec3(0f, 0f, CarFloorLocal.z, -1f);
                    Agent carA = alive[carTook];
                    Vec3 rightPos = carFloorPos + item.Rotation.s * CarPairOffsetX;
                    carA.TeleportToPosition(rightPos);
                    carTook++;
                }
                catch (Exception exCarFloor) { Log("carFloor loop err: " + exCarFloor.Message); }
            }

            // 内圈层：其余编队成员（补充兵），每层最多 2×车数，最多三层，由外向内排布。
            int remaining = total - carTook;
            int innerCount = Math.Min(innerQTake + Math.Max(0, carQTake - carTook), remaining);
            if (innerCount < 0) innerCount = remaining;
            int layerCapacity = carCount * InnerSoldiersPerLayerPerCar;
            int layer0Count = Math.Min(innerCount, layerCapacity);
            int layer1Count = Math.Min(Math.Max(0, innerCount - layerCapacity), layerCapacity);
            int layer2Count = Math.Min(Math.Max(0, innerCount - 2 * layerCapacity), layerCapacity);
            int placed = 0;
            PlaceInnerLayer(alive, carTook + placed, layer0Count, ring.SoldierRadius, ring.Center);
            placed += layer0Count;
            PlaceInnerLayer(alive, carTook + placed, layer1Count, Math.Max(ring.SoldierRadius - InnerLayerSpacing, MinRingRadius), ring.Center);
            placed += layer1Count;
            PlaceInnerLayer(alive, carTook + placed, layer2Count, Math.Max(ring.SoldierRadius - 2f * InnerLayerSpacing, MinRingRadius), ring.Center);
        }

        // 在内圈层定点摆兵（角度均布）
        private void PlaceInnerLayer(List<Agent> alive, int startIndex, int count, float radius, Vec3 center)
        {
            if (count <= 0 || startIndex < 0 || startIndex + count > alive.Count) return;
            for (int j = 0; j < count; j++)
            {
                Agent a = alive[startIndex + j];
                float ang = ((float)j / count) * 2f * (float)Math.PI;
                Vec3 pos = new Vec3(
                    center.X + (float)Math.Cos(ang) * radius,
                    center.Y + (float)Math.Sin(ang) * radius,
                    center.Z, -1f);
                try
                {
                    a.TeleportToPosition(pos);
                }
                catch (Exception exAct) { Log("inner layer teleport err: " + exAct.Message); }
            }
        }

        private void ApplyHold(Formation f)
        {
            if (f == null) return;
            try
            {
                f.SetMovementOrder(MovementOrder.MovementOrderStop);
            }
            catch (Exception exHold) { Log(string.Format("[{0:HH:mm:ss}] apply hold err: {1}", DateTime.Now, exHold.Message)); }
        }

        // 开战一刻重贴：刷新成员并重新摆位。
        // 由 OnMissionTick 检测 IsDeploymentFinished 切换后触发一次

        private void ReassertAllRings()
        {
            Team team = Mission.Current.PlayerTeam;
            if (team == null) return;
            foreach (var r in _rings)
            {
                // 刷新成员列表（可能有阵亡者从上次列表移除）
                var newMembers = new List<Agent>();
                for (int i = 0; i < team.ActiveAgents.Count; i++)
                {
                    Agent a = team.ActiveAgents[i];
                    if (a != null && a.Health > 0f && a.Formation == r.Formation) newMembers.Add(a);
                }
                r.Members = newMembers;
                if (r.Members.Count == 0) continue;
                PlaceRing(r);
                ApplyHold(r.Formation);
            }
        }

        // ===== 箭桶补给：在圆阵内侧均布摆放箭桶，
        // 靠近这些箭桶的玩家方士兵由 ResupplyAllRings 补满箭矢。
        private void SpawnQuivers(Vec3 center, float radius, RingState ring)
        {
            try
            {
                for (int i = 0; i < QuiverCount; i++)
                {
                    float ang = ((float)i / QuiverCount) * (float)Math.PI * 2f;
                    Vec3 pos = new Vec3(
                        center.X + (float)Math.Cos(ang) * radius,
                        center.Y + (float)Math.Sin(ang) * radius,
                        0f, -1f);
                    float groundZq = Mission.Current.Scene.GetGroundHeightAtPosition(pos, BodyFlags.None);
                    Vec3 quiverPos = new Vec3(pos.X, pos.Y, groundZq, -1f);

                    GameEntity q = SpawnOneQuiver(quiverPos);
                    if (q != null)
                    {
                        ring.QuiverEntities.Add(q);
                        ring.QuiverPositions.Add(quiverPos);
                    }
                }
            }
            catch (Exception exQ) { Log(string.Format("[{0:HH:mm:ss}] EXCEPTION SpawnQuivers: {1}", DateTime.Now, exQ.Message)); }
        }

        private GameEntity SpawnOneQuiver(Vec3 pos)
        {
            try
            {
                Mat3 q = Mat3.Identity;
                var qf = new MatrixFrame(ref q, ref pos);
                Vec3 quiverScale = new Vec3(QuiverScale, QuiverScale, QuiverScale, -1f);
                qf.Scale(ref quiverScale);
                GameEntity qe = GameEntity.Instantiate(Mission.Current.Scene, QuiverPrefab, qf, true);
                if (qe == null)
                {
                    Log(string.Format("[{0:HH:mm:ss}] FAIL quiver prefab={1} -> null", DateTime.Now, QuiverPrefab));
                    return null;
                }
                try { qe.SetFrame(ref qf, true); } catch { }
                qe.AddTag("WuGangQuiver");
                return qe;
            }
            catch (Exception exQ) { Log(string.Format("[{0:HH:mm:ss}] EXCEPTION SpawnOneQuiver: {1}", DateTime.Now, exQ.Message)); return null; }
        }

        private void ClearQuivers(RingState ring)
        {
            if (ring == null) return;
            for (int qi = 0; qi < ring.QuiverEntities.Count; qi++)
            {
                try { ring.QuiverEntities[qi]?.Remove(0); } catch { }
            }
            ring.QuiverEntities.Clear();
            ring.QuiverPositions.Clear();
        }

        // ===== 补给：玩家方士兵只要站在箭桶 ResupplyRadius 内，就直接补满箭矢。
        // 不依赖是否仍属于布阵编队。
        private void ResupplyAllRings()
        {
            Mission m = Mission.Current;
            if (m == null || m.PlayerTeam == null) return;
            Team team = m.PlayerTeam;

            // 主玩家也能补
            if (Agent.Main != null && Agent.Main.Team == team)
            {
                for (int i = 0; i < _rings.Count; i++) TryResupplyAgent(Agent.Main, _rings[i]);
            }
            for (int ai = 0; ai < team.ActiveAgents.Count; ai++)
            {
                Agent a = team.ActiveAgents[ai];
                if (a == null) continue;
                for (int i = 0; i < _rings.Count; i++) TryResupplyAgent(a, _rings[i]);
            }
        }

        private void TryResupplyAgent(Agent a, RingState ring)
        {
            if (a == null || a.Health <= 0f || ring == null) return;
            for (int qi = 0; qi < ring.QuiverPositions.Count; qi++)
            {
                Vec3 d = a.Position - ring.QuiverPositions[qi];
                d = new Vec3(d.X, d.Y, 0f, -1f);
                // 水平距离平方与 ResupplyRadius*ResupplyRadius 比较
                if (d.LengthSquared <= ResupplyRadius * ResupplyRadius)
                {
                    RefillAgentAmmo(a);
                    return;
                }
            }
        }

        // 把各武器槽中不满的弹药补到 ModifiedMaxAmount。
        private void RefillAgentAmmo(Agent agent)
        {
            MissionEquipment eq = agent.Equipment;
            if (eq == null) return;
            for (int i = (int)EquipmentIndex.WeaponItemBeginSlot; i < (int)EquipmentIndex.NumAllWeaponSlots; i++)
            {
                try
                {
                    EquipmentIndex ei = (EquipmentIndex)i;
                    MissionWeapon w = eq[ei];
                    if (w.Item == null) continue;
                    if (!w.IsAnyAmmo()) continue;
                    short need = w.ModifiedMaxAmount;
                    if (w.Amount < need) agent.SetWeaponAmountInSlot(ei, need, false);
                }
                catch { return; }
            }
        }

        // 出口角：背离敌军重心的方向；无敌军时背离玩家位置。
        private float ComputeExitAngle(Vec3 center)
        {
            Vec3 away = GetEnemyAwayDir(center);
            if (away == Vec3.Zero)
            {
                Vec3 player = PlayerPos();
                if (player != Vec3.Zero)
                {
                    Vec3 fallback = center - player;
                    fallback = new Vec3(fallback.X, fallback.Y, 0f, -1f);
                    if (fallback.LengthSquared > 1e-6f)
                    {
                        away = fallback.NormalizedCopy();
                    }
                }
            }
            if (away == Vec3.Zero) return 0f;
            return (float)Math.Atan2(away.Y, away.X);
        }

        private Vec3 GetEnemyAwayDir(Vec3 center)
        {
            Team enemy = GetEnemyTeam();
            if (enemy == null || enemy.ActiveAgents.Count == 0) return Vec3.Zero;

            Vec3 sum = Vec3.Zero;
            int cnt = 0;
            for (int i = 0; i < enemy.ActiveAgents.Count; i++)
            {
                Agent a = enemy.ActiveAgents[i];
                if (a == null) continue;
                sum += a.Position;
                cnt++;
            }
            if (cnt == 0) return Vec3.Zero;

            Vec3 ec = sum * (1f / cnt);
            Vec3 away = center - ec;
            away = new Vec3(away.X, away.Y, 0f, -1f);
            if (away.LengthSquared <= 1e-6f) return Vec3.Zero;
            return away.NormalizedCopy();
        }

        private Team GetEnemyTeam()
        {
            Mission m = Mission.Current;
            if (m == null || m.PlayerTeam == null) return null;
            for (int i = 0; i < m.Teams.Count; i++)
            {
                Team t = m.Teams[i];
                if (t == null || t == m.PlayerTeam) continue;
                if (t.IsEnemyOf(m.PlayerTeam)) return t;
            }
            return null;
        }

        private static int CountArchers(Team team)
        {
            int cnt = 0;
            if (team == null) return 0;
            for (int i = 0; i < team.ActiveAgents.Count; i++)
            {
                Agent a = team.ActiveAgents[i];
                if (a != null && a.Character != null && a.Character.IsRanged) cnt++;
            }
            return cnt;
        }

        private Vec3 PlayerPos()
        {
            if (Agent.Main != null) return Agent.Main.Position;
            return Vec3.Zero;
        }

        private static readonly Vec3 CarFloorLocal = new Vec3(-0.05f, 0.8f, 0.957f, -1f);

        private void Log(string line)
        {
            try
            {
                string dir = Path.GetDirectoryName(LogFile);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.AppendAllText(LogFile, line + Environment.NewLine);
            }
            catch { }
        }
    }
}
