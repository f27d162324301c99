/*
 * The part of ServerForm that removes a just-queued operation at a client's request, picks the
 * best tool held for wood or stone gathering, and starts the server when the form loads. It also
 * holds static effect methods, each applying one fixed change to the GameState passed in.
 * HandleDelete works under lockObj against the shared playerToNation and nations maps. It refunds
 * resources the operation consumed and gives back its place in both action quotas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CivilizationServer
{
    public partial class ServerForm : Form
    {
        /// <summary>
        /// Expects a JSON body with playerId and params.index. Returns a JSON string carrying
        /// either an error message or success.
        /// </summary>
        private string HandleDelete(string body)
        {
            var dict = serializer.Deserialize<Dictionary<string, object>>(body);
            string playerId = dict["playerId"] as string;
            int index = Convert.ToInt32((dict["params"] as Dictionary<string, object>)["index"]);
            // All checks and changes happen inside the lock, so code that also holds lockObj never
            // sees an operation half removed.
            lock (lockObj)
            {
                if (!playerToNation.ContainsKey(playerId))
                    return "{\"error\":\"无效玩家\"}";
                string nationName = playerToNation[playerId];
                var nation = nations[nationName];
                var state = nation.State;
                if (index < 0 || index >= state.Operations.Count)
                    return "{\"error\":\"无效索引\"}";
                var op = state.Operations[index];
                // Only operations that start at the current time point can be removed. The 0.001
                // tolerance absorbs floating-point drift, so a start of 12.0004 against a clock of
                // 12 still counts.
                if (Math.Abs(op.StartTime - state.CurrentTimePoints) >= 0.001)
                    return "{\"error\":\"只能删除开始时间等于当前时间点的操作\"}";
                if (op.Consumed != null)
                {
                    // Consumed amounts go back into the stock through a copy of Resources that is
                    // then assigned back.
                    var res = state.Resources;
                    foreach (var entry in op.Consumed)
                        res[entry.Type] += entry.Amount;
                    state.Resources = res;
                }
                state.Operations.RemoveAt(index);
                // Each removed operation returns one action to the round count and one to the
                // time-slot count.
                state.ActionsUsedThisRound--;
                state.TimeSlotActionsUsed--;
                AppendLog($"玩家 {playerId} 删除了操作 {op.Type}");
                return "{\"success\":true}";
            }
        }

        // 辅助方法：为开采选择最佳工具
        private ToolType GetBestToolForResource(GameState state, ResourceType res)
        {
            // Checks tools from best to worst and returns the first one with a count above zero.
            // For wood the order is Saw, IronAxe, StoneAxe; any other resource uses Drill,
            // IronPickaxe, StonePickaxe. A nation holding only a StoneAxe that asks for Stone gets
            // None.
            if (res == ResourceType.Wood)
            {
                if (state.Tools.ContainsKey(ToolType.Saw) && state.Tools[ToolType.Saw] > 0)
                    return ToolType.Saw;
                if (state.Tools.ContainsKey(ToolType.IronAxe) && state.Tools[ToolType.IronAxe] > 0)
                    return ToolType.IronAxe;
                if (state.Tools.ContainsKey(ToolType.StoneAxe) && state.Tools[ToolType.StoneAxe] > 0)
                    return ToolType.StoneAxe;
            }
            else // Stone
            {
                if (state.Tools.ContainsKey(ToolType.Drill) && state.Tools[ToolType.Drill] > 0)
                    return ToolType.Drill;
                if (state.Tools.ContainsKey(ToolType.IronPickaxe) && state.Tools[ToolType.IronPickaxe] > 0)
                    return ToolType.IronPickaxe;
                if (state.Tools.ContainsKey(ToolType.StonePickaxe) && state.Tools[ToolType.StonePickaxe] > 0)
                    return ToolType.StonePickaxe;
            }
            return ToolType.None;
        }

        private void OnLoad(object s, EventArgs e)
        {
            // A failure in AutoStartServer is logged rather than thrown, so the precise auto-start
            // check is still set up afterwards.
            try { AutoStartServer(); }
            catch (Exception ex) { AppendLog("自动启动失败: " + ex.Message); }
            StartPreciseAutoStartCheck();
        }

        // ---------- 即时效果（完整实现） ----------
        // 扩建修道院：士气 +5
        private static void ImmediateEffect_BuildMonastery(GameState s)
            => s.Morale = Math.Min(100, s.Morale + 5);

        // 军队操演：军心 +5, LastDrillTime 更新
        private static void ImmediateEffect_ArmyTraining(GameState s)
        {
            s.MilitaryMorale = Math.Min(100, s.MilitaryMorale + 5);
            s.LastDrillTime = s.CurrentTimePoints;
        }

        // 官员监工：威望 +3, LastSupervisionTime 更新
        private static void ImmediateEffect_Supervision(GameState s)
        {
            s.Prestige = Math.Min(100, s.Prestige + 3);
            s.LastSupervisionTime = s.CurrentTimePoints;
        }

        // 外交宣示：实力 +5
        private static void ImmediateEffect_Diplomacy(GameState s)
            => s.Power = Math.Min(100, s.Power + 5);

        // 篝火庆祝：士气 +5, 军心 +5
        private static void ImmediateEffect_Feast(GameState s)
        {
            s.Morale = Math.Min(100, s.Morale + 5);
            s.MilitaryMorale = Math.Min(100, s.MilitaryMorale + 5);
        }

        // 内聚军心：军心 +10, 威望 +5
        private static void ImmediateEffect_Mobilize(GameState s)
        {
            s.Prestige = Math.Min(100, s.Prestige + 5);
            s.MilitaryMorale = Math.Min(100, s.MilitaryMorale + 10);
        }

        // 国葬公告：威望 +5, 士气 +5
        private static void ImmediateEffect_Funeral(GameState s)
        {
            s.Prestige = Math.Min(100, s.Prestige + 5);
            s.Morale = Math.Min(100, s.Morale + 5);
        }

        // 统一币值：威望 +5, 士气 +10
        private static void ImmediateEffect_Currency(GameState s)
        {
            s.Prestige = Math.Min(100, s.Prestige + 5);
            s.Morale = Math.Min(100, s.Morale + 10);
        }

        // 财政资助：威望 +5，实力 +10（实力低于30时无效）
        private static void ImmediateEffect_Subsidy(GameState s)
        {
            // With Power 29 nothing changes. With Power 95, Power rises to 100 and Prestige gains
            // 5, capped at 100.
            if (s.Power < 30) return;
            s.Prestige = Math.Min(100, s.Prestige + 5);
            s.Power = Math.Min(100, s.Power + 10);
        }

        // 鼓舞意气：士气、军心、威望、实力各 +10
        private static void ImmediateEffect_InspireSpirit(GameState s)
        {
            // Each rating is capped on its own: Morale 95 becomes 100 while MilitaryMorale 50
            // becomes 60.
            s.Morale = Math.Min(100, s.Morale + 10);
            s.MilitaryMorale = Math.Min(100, s.MilitaryMorale + 10);
            s.Prestige = Math.Min(100, s.Prestige + 10);
            s.Power = Math.Min(100, s.Power + 10);
        }

        // 竖起旗杆（抵制/宣战）：士气 +5
        private static void ImmediateEffect_Resist(GameState s)
            => s.Morale += 5;

        // 宣战对象（需指定）：军心 +5
        private static void ImmediateEffect_DeclareWar(GameState s)
            => s.MilitaryMorale += 5;

        // 进贡（属国）：实力 +10, 士气 -5
        private static void ImmediateEffect_Tribute(GameState s)
        {
            s.Power += 10;
            s.Morale -= 5;
        }

        // 修筑城墙：人口上限 +25
        private static void ImmediateEffect_BuildWall(GameState s)
            => s.MaxPopulation += 25;

        // 要塞修筑：人口上限 +50
        private static void ImmediateEffect_BuildFortification(GameState s)
            => s.MaxPopulation += 50;

        // 没啥用就为了我能接着扩建
        private static void ImmediateEffect_EXPAND_LOG1(GameState s)
        {
            // Sets the building's output timestamp to the moment of expansion. An existing
            // timestamp is left as it is, so a repeated expansion does not reset it.
            if (!s.LastBuildingOutputTime.ContainsKey(BuildingType.Lumbermill1))
                s.LastBuildingOutputTime[BuildingType.Lumbermill1] = s.CurrentTimePoints;
        }

        /// <summary>
        /// Quarry1, Lumbermill2 and Quarry2 use the same add-only-if-absent rule as Lumbermill1.
        /// </summary>
        private static void ImmediateEffect_EXPAND_QUARRY1(GameState s)
        {
            if (!s.LastBuildingOutputTime.ContainsKey(BuildingType.Quarry1))
                s.LastBuildingOutputTime[BuildingType.Quarry1] = s.CurrentTimePoints;
        }

        private static void ImmediateEffect_EXPAND_LOG2(GameState s)
        {
            if (!s.LastBuildingOutputTime.ContainsKey(BuildingType.Lumbermill2))
                s.LastBuildingOutputTime[BuildingType.Lumbermill2] = s.CurrentTimePoints;
        }

        private static void ImmediateEffect_EXPAND_QUARRY2(GameState s)
        {
            if (!s.LastBuildingOutputTime.ContainsKey(BuildingType.Quarry2))
                s.LastBuildingOutputTime[BuildingType.Quarry2] = s.CurrentTimePoints;
        }

        /// <summary>
        /// These expansion effects leave the state unchanged.
        /// </summary>
        private static void ImmediateEffect_EXPAND_WindSock(GameState s) { }
        private static void ImmediateEffect_EXPAND_Hub(GameState s) { }
        private static void ImmediateEffect_EXPAND_WindCup(GameState s) { }

        /// <summary>
        /// Sets HasCoinMold to true; calling it again has no further effect.
        /// </summary>
        private static void ImmediateEffect_EXPAND_CoinMold(GameState s)
            => s.HasCoinMold = true;

        private static void ImmediateEffect_EXPAND_Spring(GameState s) { }

        // 木屋：人口上限 +25
        private static void ApplyWoodenHouseEffect(GameState s)
            => s.MaxPopulation += 25;

        // 石木屋：人口上限 +50
        private static void ApplyStoneWoodHouseEffect(GameState s)
            => s.MaxPopulation += 50;

        /// <summary>
        /// These buildings have no instant effect: the rest reads them from state.Buildings.
        /// </summary>
        private static void ApplyChemicalPlant1Effect(GameState s) { }
        private static void ApplyWeatherStationWindEffect(GameState s) { }
        private static void ApplyWeatherStationTempHumEffect(GameState s) { }
        private static void ApplyRanchEffect(GameState s) { }

    }
}
