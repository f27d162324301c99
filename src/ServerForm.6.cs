/*
 * Runs the game server's per-nation timed checks and answers its HTTP API. The three checks (war
 * payment, season, drill and supervision penalties) each read CurrentTimePoints, at four points
 * per game minute, and change one GameState in place. ProcessRequest routes each request by method
 * and path to a handler, which returns a JSON string that is then written back. Nation data is
 * read and changed under lockObj, the map bitmap under mapLock and the message list under its own
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.IO;
using System.Runtime.InteropServices;

namespace CivilizationServer
{
    public partial class ServerForm : Form
    {
        private void CheckWarPayment(GameState state)
        {
            // A negative WarDeclarationTime means no war is pending, so the check costs nothing
            // until a declaration sets it.
            if (state.WarDeclarationTime < 0) return;
            double elapsed = state.CurrentTimePoints - state.WarDeclarationTime;
            // 720 points is 180 game minutes; payment is not settled before that much time has
            // passed since the declaration.
            double repliedTime = 3 * 240;
            if (elapsed < repliedTime) return;

            // The whole promised sum must come from one coin type, tried in the order copper,
            // aluminum, silver; balances are never combined. For example, 10 troops at 3 each is
            // 30: with 20 copper and 40 aluminum, aluminum drops to 10.
            int totalPayment = state.TroopsSent * state.PayPerTroopPromised;
            bool paidInFull = false;
            if (totalPayment > 0)
            {
                if (state.CoinCopperAmount >= totalPayment)
                {
                    state.CoinCopperAmount -= totalPayment;
                    paidInFull = true;
                }
                else if (state.CoinAluminumAmount >= totalPayment)
                {
                    state.CoinAluminumAmount -= totalPayment;
                    paidInFull = true;
                }
                else if (state.CoinSilverAmount >= totalPayment)
                {
                    state.CoinSilverAmount -= totalPayment;
                    paidInFull = true;
                }
            }

            // A total of zero leaves paidInFull false, so sending no troops or promising no pay
            // gets the same penalty as failing to pay.
            if (paidInFull)
            {
                // Rewards grow with the promised rate and are capped at 100. At a rate of 3,
                // morale gains 15 and prestige gains 6.
                state.MilitaryMorale = Math.Min(100, state.MilitaryMorale + 5 * state.PayPerTroopPromised);
                state.Prestige = Math.Min(100, state.Prestige + 2 * state.PayPerTroopPromised);
            }
            else
            {
                state.MilitaryMorale = Math.Max(0, state.MilitaryMorale - 50);
                state.Prestige = Math.Max(0, state.Prestige - 50);
            }
            // Clearing the time ends the war, so the payment is settled once and not again on
            // later ticks.
            state.WarDeclarationTime = -1;
        }

        private void UpdateSeason(GameState state)
        {
            // Four points per game minute, and a season lasts 90 game minutes (360 points). The
            // four seasons repeat, so 1500 points is 375 minutes, index 4 % 4 = 0.
            int gameMinutes = (int)(state.CurrentTimePoints / 4);
            int seasonIndex = (gameMinutes / 90) % 4;
            Season newSeason = (Season)seasonIndex;
            if (newSeason != state.CurrentSeason)
            {
                state.CurrentSeason = newSeason;
            }
        }

        private void CheckDrillAndSupervisionPenalty(GameState state)
        {
            double now = state.CurrentTimePoints;
            // A drill is due every 360 points, and the test is strict, so exactly 360 points is
            // not yet late.
            if (now - state.LastDrillTime > 90 * 4)
            {
                // Each full missed period costs 3 prestige. At 800 points since the last drill,
                // missed is 2, prestige falls by 6 and LastDrillTime moves forward 720. The other
                // 80 points carry over instead of being lost.
                int missed = (int)((now - state.LastDrillTime) / (90 * 4));
                state.Prestige = Math.Max(0, state.Prestige - 3 * missed);
                state.LastDrillTime += missed * (90 * 4);
            }
            // Supervision works the same way with a 120-point (30 game minute) period.
            if (now - state.LastSupervisionTime > 30 * 4)
            {
                int missed = (int)((now - state.LastSupervisionTime) / (30 * 4));
                state.Prestige = Math.Max(0, state.Prestige - 3 * missed);
                state.LastSupervisionTime += missed * (30 * 4);
            }
        }

        private void ProcessRequest(object obj)
        {
            // The listener hands the context over as an object, so the cast fails if anything else
            // is passed; the catch block then cannot reply.
            var context = (HttpListenerContext)obj;
            string responseStr = "";
            try
            {
                string path = context.Request.Url.AbsolutePath.Trim('/');
                // Paths with and without the "gameapi/" prefix reach the same routes; its 8
                // characters are cut off.
                var apiPath = path; if (path.StartsWith("gameapi/")) apiPath = path.Substring(8);
                if (context.Request.HttpMethod == "GET" && apiPath == "map-sse")
                {
                    // The SSE handler owns this response from here on, so the method returns
                    // without writing or closing it.
                    HandleMapSSE(context);
                    return;
                }

                if (context.Request.HttpMethod == "GET" && apiPath == "map-image")
                {
                    // The bitmap is encoded while mapLock is held, so nothing else that takes that
                    // lock can use it during Save.
                    lock (mapLock)
                    {
                        if (originalMap != null)
                        {
                            using (var ms = new MemoryStream())
                            {
                                // Encoding goes into memory first, and the whole PNG is then
                                // written to the response as one byte array.
                                originalMap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                var bytes = ms.ToArray();
                                context.Response.ContentType = "image/png";
                                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                            }
                        }
                        else
                        {
                            context.Response.StatusCode = 404;
                        }
                    }
                    // The stream is closed here and the method returns, so the image response
                    // never gets the JSON write below.
                    context.Response.OutputStream.Close();
                    return;
                }

                if (context.Request.HttpMethod == "POST" && apiPath == "register")
                {
                    using (var reader = new System.IO.StreamReader(context.Request.InputStream))
                    {
                        string body = reader.ReadToEnd();
                        responseStr = HandleRegister(body);
                    }
                }
                else if (context.Request.HttpMethod == "GET" && apiPath == "nations")
                {
                    responseStr = HandleListNations();
                }
                else if (context.Request.HttpMethod == "GET" && apiPath == "state")
                {
                    string playerId = context.Request.QueryString["playerId"];
                    responseStr = HandleGetState(playerId);
                }
                else if (context.Request.HttpMethod == "POST" && apiPath == "action")
                {
                    using (var reader = new System.IO.StreamReader(context.Request.InputStream))
                    {
                        string body = reader.ReadToEnd();
                        responseStr = HandleAction(body);
                    }
                }
                else if (context.Request.HttpMethod == "POST" && apiPath == "delete")
                {
                    using (var reader = new System.IO.StreamReader(context.Request.InputStream))
                    {
                        string body = reader.ReadToEnd();
                        responseStr = HandleDelete(body);
                    }
                }
                else if (context.Request.HttpMethod == "GET" && apiPath == "message")
                {
                    responseStr = HandleGetMessages();
                }
                else
                {
                    // An unknown method and path pair gets a JSON 404 body in the same format as
                    // other errors.
                    context.Response.StatusCode = 404;
                    responseStr = "{\"error\":\"Not Found\"}";
                }
                // The reply is sent only while the output stream can still be written, and it is
                // always labeled as JSON.
                if (context.Response.OutputStream.CanWrite)
                {
                    var buffer = Encoding.UTF8.GetBytes(responseStr);
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                    context.Response.OutputStream.Close();
                }
            }
            catch (Exception ex)
            {
                try
                {
                    context.Response.StatusCode = 500;
                    // The exception message is passed through the serializer so that quotes in it
                    // stay valid JSON. Failures in the handlers, such as bad JSON or a missing
                    // nation key, end up here as a 500.
                    var errBuf = Encoding.UTF8.GetBytes("{\"error\":" + serializer.Serialize(ex.Message) + "}");
                    context.Response.OutputStream.Write(errBuf, 0, errBuf.Length);
                    context.Response.OutputStream.Close();
                }
                catch { }
            }
        }

        private string HandleGetMessages()
        {
            lock (_messages)
            {
                // Return last 10 messages
                var recent = _messages.Skip(Math.Max(0, _messages.Count - 10)).ToList();
                return serializer.Serialize(recent);
            }
        }

        private string HandleRegister(string body)
        {
            var dict = serializer.Deserialize<Dictionary<string, object>>(body);
            string nation = dict.ContainsKey("nation") ? dict["nation"] as string : null;
            string playerId = dict.ContainsKey("playerId") ? dict["playerId"] as string : null;
            lock (lockObj)
            {
                // A known playerId whose nation still records that same player counts as a
                // reconnect, and it gets its old assignment back without a new id.
                if (!string.IsNullOrEmpty(playerId) && playerToNation.ContainsKey(playerId))
                {
                    string existingNation = playerToNation[playerId];
                    if (nations.ContainsKey(existingNation) && nations[existingNation].PlayerId == playerId)
                    {
                        AppendLog($"玩家重新连接: {playerId} -> {existingNation}");
                        return $"{{\"playerId\":\"{playerId}\",\"nation\":\"{existingNation}\"}}";
                    }
                }
                Nation assigned = null;
                // A requested name that matches no nation is not treated as an error; it falls
                // through to the first free nation.
                if (!string.IsNullOrEmpty(nation) && nations.ContainsKey(nation))
                {
                    assigned = nations[nation];
                    if (assigned.PlayerId != null)
                        return "{\"error\":\"该国家已被占用\"}";
                }
                else
                {
                    assigned = nations.Values.FirstOrDefault(n => n.PlayerId == null);
                    if (assigned == null) return "{\"error\":\"无空闲国家\"}";
                }
                // Each new registration gets a fresh GUID as its player id, recorded both on the
                // nation and in playerToNation.
                string newId = Guid.NewGuid().ToString();
                assigned.PlayerId = newId;
                playerToNation[newId] = assigned.Name;
                AppendLog($"玩家注册: {newId} -> {assigned.Name}");
                // Doubled braces in the interpolated string produce the literal braces of the JSON
                // object.
                return $"{{\"playerId\":\"{newId}\",\"nation\":\"{assigned.Name}\"}}";
            }
        }

        private string HandleListNations()
        {
            lock (lockObj)
            {
                // Colors go out as HTML color strings, and a nation counts as occupied whenever it
                // has a PlayerId.
                var list = nations.Values.Select(n => new { name = n.Name, occupied = n.PlayerId != null, color = System.Drawing.ColorTranslator.ToHtml(n.Color) }).ToList();
                return serializer.Serialize(list);
            }
        }

        private string HandleGetState(string playerId)
        {
            lock (lockObj)
            {
                // A missing or unknown playerId gives an error object instead of an exception.
                if (string.IsNullOrEmpty(playerId) || !playerToNation.ContainsKey(playerId))
                    return "{\"error\":\"无效玩家\"}";
                string nationName = playerToNation[playerId];
                // If playerToNation names a nation that is not in nations, the indexer throws, and
                // ProcessRequest turns that into a 500.
                var nation = nations[nationName];
                var state = nation.State;
                // Enum values are sent as their names, not their numbers.
                var resources = state.ResourceList.Select(r => new { type = r.Type.ToString(), amount = r.Amount }).ToList();
                var ops = new List<object>();
                foreach (var op in state.Operations)
                {
                    ops.Add(new
                    {
                        type = op.Type,
                        resource = op.Resource.ToString(),
                        building = op.Building.ToString(),
                        actionName = op.ActionName,
                        startTime = op.StartTime,
                        duration = op.Duration,
                        copper = op.WageCopper,
                        aluminum = op.WageAluminum,
                        silver = op.WageSilver
                    });
                }
                // The JSON keys are fixed here, and the client reads them, so renaming one changes
                // the API. gameDate sits next to state, not inside it.
                var data = new
                {
                    nation = nation.Name,
                    color = nation.Color,
                    territory = nation.Territory,
                    state = new
                    {
                        resources = resources,
                        operations = ops,
                        time = state.CurrentTimePoints,
                        morale = state.Morale,
                        militaryMorale = state.MilitaryMorale,
                        prestige = state.Prestige,
                        power = state.Power,
                        coinCopper = state.CoinCopperAmount,
                        coinAluminum = state.CoinAluminumAmount,
                        coinSilver = state.CoinSilverAmount,
                        civilCopper = state.CivilCopper,
                        civilAluminum = state.CivilAluminum,
                        civilSilver = state.CivilSilver,
                        hasCoinMold = state.HasCoinMold,
                        currentEnemy = state.CurrentEnemy,
                        surrenderProgress = state.SurrenderProgress,
                        currentSeason = state.CurrentSeason,
                        pigs = state.Pigs,
                        cows = state.Cows,
                        dogs = state.Dogs,
                        cats = state.Cats,
                        troopsAvailable = state.TroopsAvailable,
                        troopsSent = state.TroopsSent,
                        payPerTroopPromised = state.PayPerTroopPromised,
                        warDeclarationTime = state.WarDeclarationTime,
                        isActionWindow = state.TimeSlotActionsUsed,
                        preparedNations = state.PreparedNations,
                        declaredNations = state.DeclaredNations,
                        lastAttackTime = state.LastAttackTime,
                        normalTroops = state.NormalTroops,
                        eliteTroops = state.EliteTroops
                    },
                    gameDate = state.GetGameDateTimeString()
                };
                return serializer.Serialize(data);
            }
        }
    }
}
