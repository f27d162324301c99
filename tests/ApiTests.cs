/*
 * Drives the running server over HTTP, one fact for each group of routes: registration, the nation
 * list, player state, each family of actions, deleting a queued operation, the map image and its
 * event stream, and request errors. Each fact starts a fresh Harness with named nations and
 * registers a player. It then edits that nation's GameState directly to set up stock, buildings or
 * troops before posting. Replies are compared as exact strings or decoded with Harness.Json. Act
 * clears the action allowances between posts and CompleteOperations finishes queued work at once,
 * so no fact waits on the game clock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace CivilizationServer.Tests
{
    public class ApiTests
    {
        /// <summary>
        /// Exact body of a successful action; replies are compared as whole strings, so spacing and
        /// key order matter.
        /// </summary>
        const string Ok = "{\"success\":true}";

        /// <summary>JSON arrays come back as object[] on .NET and as ArrayList under Mono.</summary>
        static List<object> List(object array) => ((System.Collections.IEnumerable)array).Cast<object>().ToList();

        /// <summary>
        /// Builds the failed-action body in the server's key order; request-level errors use a bare
        /// error object instead, as the register and delete checks show.
        /// </summary>
        static string Fail(string error) => "{\"success\":false,\"error\":\"" + error + "\"}";

        /// <summary>Posts the action with the time slot's and the round's allowances fresh.</summary>
        static string Act(GameState state, string player, string type, string param)
        {
            // Both counters must be cleared: ActionErrorsAndAllowances shows that a third action
            // in one time slot is refused, and so is any action once five have been used in a
            // round.
            state.TimeSlotActionsUsed = 0;
            state.ActionsUsedThisRound = 0;
            return Harness.Action(player, type, param);
        }

        static void CompleteOperations(Harness h, GameState state)
        {
            // Holds the form's lockObj and passes a window from before zero to 100 points past the
            // current time, wide enough for the operations queued in these facts to finish at
            // once.
            lock (h.Get<object>("lockObj")) h.Call("CheckCompletedOperations", state, -1.0, state.CurrentTimePoints + 100);
        }

        [Fact]
        public void Job15_Register()
        {
            using (var h = new Harness())
            {
                h.Start("甲国", "乙国");
                // An empty body takes the first free nation in creation order, here 甲国.
                var first = Harness.Json(Harness.Http("POST", "register", "{}"));
                Assert.Equal("甲国", first["nation"]);
                // Sending back a known playerId returns the same id rather than taking the second
                // nation.
                var again = Harness.Json(Harness.Http("POST", "register", "{\"playerId\":\"" + first["playerId"] + "\"}"));
                Assert.Equal(first["playerId"], again["playerId"]);
                Assert.Equal("{\"error\":\"该国家已被占用\"}", Harness.Http("POST", "register", "{\"nation\":\"甲国\"}"));
                Assert.Equal("乙国", Harness.Json(Harness.Http("POST", "register", "{\"nation\":\"乙国\"}"))["nation"]);
                Assert.Equal("{\"error\":\"无空闲国家\"}", Harness.Http("POST", "register", "{}"));
            }
        }

        [Fact]
        public void Job16_Nations()
        {
            using (var h = new Harness())
            {
                h.Start("甲国", "乙国");
                h.Register("乙国");
                // The expected body is serialised the same way from the nations dictionary, so the
                // server must list nations in that order, with these property names and HTML
                // colour strings; only 乙国 is occupied because only it was registered.
                var expected = h.Nations.Values.Select(n => new { name = n.Name, occupied = n.Name == "乙国", color = ColorTranslator.ToHtml(n.Color) });
                Assert.Equal(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(expected), Harness.Http("GET", "nations"));
            }
        }

        [Fact]
        public void Job17_StateOfAPlayerWithALargeTerritory()
        {
            using (var h = new Harness())
            {
                h.Start("甲国");
                string player = h.Register("甲国");
                var nation = h.Nations["甲国"];
                // Lays 70000 points in rows of 1000 (x 1000 to 1999, y 1000 to 1069), so the whole
                // territory must come back in one state reply.
                for (int i = 0; i < 70000; i++) nation.Territory.Add(new Point(1000 + i % 1000, 1000 + i / 1000));
                Harness.Give(nation.State, (ResourceType.Wood, 30));
                // The collect only queues an operation; the 30 Wood given is still the stock the
                // state reports.
                Assert.Equal(Ok, Harness.Action(player, "collect", "Wood"));

                var reply = Harness.Json(Harness.Http("GET", "state?playerId=" + player));
                Assert.Equal("甲国", reply["nation"]);
                Assert.Equal(70000, List(reply["territory"]).Count);
                Assert.Equal("0001-01-01 00:00", reply["gameDate"]);
                var state = (Dictionary<string, object>)reply["state"];
                // Single also checks that resources with no stock are left out of the list.
                var stock = (Dictionary<string, object>)List(state["resources"]).Single();
                Assert.Equal(new object[] { "Wood", 30 }, new[] { stock["type"], stock["amount"] });
                Assert.Equal("Collect", ((Dictionary<string, object>)List(state["operations"]).Single())["type"]);
                Assert.Equal("{\"error\":\"无效玩家\"}", Harness.Http("GET", "state?playerId=nobody"));
            }
        }

        [Fact]
        public void Job18_ProductionActions()
        {
            using (var h = new Harness())
            {
                h.Start("甲国");
                string player = h.Register("甲国");
                var state = h.Nations["甲国"].State;
                Harness.Give(state, (ResourceType.Iron, 1), (ResourceType.Copper, 1), (ResourceType.IronOre, 1), (ResourceType.Coal, 1), (ResourceType.Lime, 1),
                    (ResourceType.Copperas, 1), (ResourceType.SeedWheatSpring, 1), (ResourceType.Meat, 5), (ResourceType.Steel, 1));
                state.Buildings.Add(BuildingType.Kiln);
                state.Tools[ToolType.StoneAxe] = 1;

                // Casting coin is refused until the coin mold has been built and its operation
                // completed.
                Assert.Equal(Fail("需要先铸造铸币模具"), Act(state, player, "castcoin", "CoinCopper"));
                Assert.Equal(Ok, Act(state, player, "build", "CoinMold"));
                CompleteOperations(h, state);
                Assert.True(state.HasCoinMold);
                foreach (var action in new[] { "castcoin CoinCopper", "collect Wood", "smelt IronOre", "chemical 硫酸", "plant 春小麦",
                                               "hunt 野猪", "tame 狼", "manufacture Cannonball", "morale 娱乐" })
                    Assert.Equal(Ok, Act(state, player, action.Split(' ')[0], action.Split(' ')[1]));
                Assert.Equal(new[] { "CastCoin", "Collect", "Smelt", "Chemical", "Plant", "Hunt", "Tame", "Manufacture", "Morale" }, state.Operations.Select(o => o.Type));
                // Nothing is left after queuing, so these actions take their inputs up front
                // rather than on completion.
                Assert.Empty(state.ResourceList);
            }
        }

        [Fact]
        public void Job19_War()
        {
            using (var h = new Harness())
            {
                h.Start("甲国", "乙国");
                string player = h.Register("甲国");
                var state = h.Nations["甲国"].State;
                Harness.Give(state, (ResourceType.Cannon, 1), (ResourceType.Cannonball, 1), (ResourceType.Gunpowder, 1), (ResourceType.ExplosivePack, 2));

                // An attack needs a declared war first; prepareWar then declareWar is what makes
                // the later attacks valid.
                Assert.Equal(Fail("目标国家未宣战或不存在"), Act(state, player, "attack_normal", "乙国"));
                Assert.Equal(Ok, Act(state, player, "prepareWar", "乙国"));
                Assert.Equal(Ok, Act(state, player, "declareWar", "乙国"));
                Assert.Equal(new[] { "乙国" }, state.DeclaredNations);
                Assert.Equal(Ok, Act(state, player, "attack_normal", "乙国"));
                // A second attack of another kind on the same real day is refused, which is why
                // the explosive packs are still 2 at the end.
                Assert.Equal(Fail("每现实天只能进攻一次"), Act(state, player, "attack_bomb", "乙国"));
                Assert.Equal(Ok, Act(state, player, "fire_cannon", "乙国"));
                CompleteOperations(h, state);
                // 55 is the surrender progress left on 乙国 once the normal attack and the cannon
                // fire complete.
                Assert.Equal(55, h.Nations["乙国"].State.SurrenderProgress);
                Assert.Equal(2, state.Resources[ResourceType.ExplosivePack]);
            }
        }

        [Fact]
        public void Job20_Troops()
        {
            using (var h = new Harness())
            {
                h.Start("甲国");
                string player = h.Register("甲国");
                var state = h.Nations["甲国"].State;
                state.NormalTroops = 10;
                Assert.Equal(Ok, Act(state, player, "train_elite", "4"));
                Assert.Equal(Ok, Act(state, player, "cancel_elite", "1"));
                Assert.Equal(Fail("无效人数或普通兵不足"), Act(state, player, "train_elite", "20"));
                Assert.Equal(Fail("裁兵人数不能超过总兵数"), Act(state, player, "reduce_troops", "99"));
                Assert.Equal(Ok, Act(state, player, "reduce_troops", "8"));
                // Training 4 leaves 6 normal and 4 elite, and cancelling 1 gives 7 and 3. Training
                // 20 fails because only 7 normal troops are left, and cutting 99 fails because the
                // total is only 10. Cutting 8 removes all 7 normal troops first, then one elite,
                // leaving 0 and 2.
                Assert.Equal(new[] { 0, 2, 99, 99 }, new[] { state.NormalTroops, state.EliteTroops, state.MilitaryMorale, state.Prestige });
            }
        }

        [Fact]
        public void Job21_TaxShutdownAndResume()
        {
            using (var h = new Harness())
            {
                h.Start("甲国");
                string player = h.Register("甲国");
                var state = h.Nations["甲国"].State;
                state.Buildings.AddRange(new[] { BuildingType.Sawmill, BuildingType.Kiln });
                string tax = "{\"personal\":{\"progressive\":true,\"linearRate\":0.1,\"onIncome\":true,\"brackets\":[{\"min\":0,\"max\":100,\"rate\":0.1}]}," +
                             "\"corporate\":{\"progressive\":false,\"linearRate\":0.25}}";
                Assert.Equal(Ok, Harness.Action(player, "tax", tax));
                Assert.True(state.PersonalTaxSettings.Progressive && state.PersonalTaxSettings.TaxOnIncome);
                Assert.Equal(0.1, state.PersonalTaxSettings.Brackets.Single().Rate);
                Assert.Equal(0.25, state.CorporateTaxSettings.LinearRate);
                Assert.Equal(Ok, Harness.Action(player, "shutdown", "all"));
                // Of the two buildings, only the Sawmill ends up marked shut down.
                Assert.Equal(BuildingType.Sawmill, state.BuildingShutdown.Where(kv => kv.Value).Single().Key);
                Assert.Equal(Ok, Harness.Action(player, "resume", "all"));
                Assert.DoesNotContain(true, state.BuildingShutdown.Values);
                // These three actions were posted without Act and the round counter is still 0, so
                // tax, shutdown and resume use no action allowance.
                Assert.Equal(0, state.ActionsUsedThisRound);
            }
        }

        [Fact]
        public void Job22_DeleteRefundsAndRefuses()
        {
            using (var h = new Harness())
            {
                h.Start("甲国");
                // The clock is stopped so the current time point stays equal to the queued build's
                // start time, which delete requires.
                h.StopClock();
                string player = h.Register("甲国");
                var state = h.Nations["甲国"].State;
                Harness.Give(state, (ResourceType.Wood, 4));
                Assert.Equal(Ok, Harness.Action(player, "build", "WoodenHouse"));
                // Building takes the 4 Wood as soon as the operation is queued.
                Assert.Equal(0, state.Resources[ResourceType.Wood]);
                string Delete(string id, int index) => Harness.Http("POST", "delete", "{\"playerId\":\"" + id + "\",\"params\":{\"index\":" + index + "}}");

                Assert.Equal("{\"error\":\"无效索引\"}", Delete(player, 1));
                Assert.Equal("{\"error\":\"无效玩家\"}", Delete("nobody", 0));
                Assert.Equal(Ok, Delete(player, 0));
                // Deleting refunds the Wood, gives back the time slot's action and removes the
                // operation.
                Assert.Equal(new[] { 4, 0, 0 }, new[] { state.Resources[ResourceType.Wood], state.TimeSlotActionsUsed, state.Operations.Count });

                Assert.Equal(Ok, Harness.Action(player, "build", "WoodenHouse"));
                // Moving the start one point into the past makes the same operation undeletable.
                state.Operations[0].StartTime -= 1;
                Assert.Equal("{\"error\":\"只能删除开始时间等于当前时间点的操作\"}", Delete(player, 0));
            }
        }

        [Fact]
        public void Job23_MapImageAndMapStream()
        {
            using (var h = new Harness())
            {
                h.Start("甲国");
                var req = WebRequest.Create(Harness.Api + "map-image");
                using (var resp = req.GetResponse())
                {
                    Assert.Equal("image/png", resp.ContentType);
                    // 216 is the width of the map Harness writes into the server's folder.
                    using (var png = new Bitmap(resp.GetResponseStream())) Assert.Equal(216, png.Width);
                }
                using (var stream = Harness.OpenMapStream())
                using (var map = Harness.NextMap(stream))
                    Assert.Equal(Harness.Sea.ToArgb(), map.GetPixel(0, 0).ToArgb());
            }
        }

        [Fact]
        public void ActionErrorsAndAllowances()
        {
            using (var h = new Harness())
            {
                h.Start("甲国");
                string player = h.Register("甲国");
                var state = h.Nations["甲国"].State;
                // With actionType and param missing, the request is rejected before any action
                // runs, in the bare error form.
                Assert.Equal("{\"error\":\"缺少参数\"}", Harness.Http("POST", "action", "{\"playerId\":\"" + player + "\"}"));
                Assert.Equal("{\"error\":\"无效玩家\"}", Harness.Action("nobody", "collect", "Wood"));
                Assert.Equal("{\"error\":\"无效工资\"}", Harness.Http("POST", "action", "{\"playerId\":\"" + player + "\",\"actionType\":\"collect\",\"param\":\"Wood\",\"wageCopper\":-1}"));
                Assert.Equal(Fail("未知操作类型"), Harness.Action(player, "fly", ""));
                // Rules that refuse the action itself answer in the success:false form, naming the
                // missing resource and amount.
                Assert.Equal(Fail("资源不足，需要 Wood 4"), Harness.Action(player, "build", "WoodenHouse"));

                Assert.Equal(Ok, Harness.Action(player, "collect", "Wood"));
                Assert.Equal(Ok, Harness.Action(player, "collect", "Stone"));
                // Two actions fill a time slot's allowance, so the third is refused.
                Assert.Equal(Fail("当前时间点操作次数已达上限"), Harness.Action(player, "collect", "Clay"));
                state.TimeSlotActionsUsed = 0;
                // With the slot cleared, five used in the round is already the round's limit.
                state.ActionsUsedThisRound = 5;
                Assert.Equal(Fail("本轮行动次数已达上限"), Harness.Action(player, "collect", "Clay"));
                Assert.Equal("{\"error\":\"Not Found\"}", Harness.Http("GET", "nowhere"));
            }
        }
    }
}
