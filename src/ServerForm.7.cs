/*
 * Handles one player action request for the game server. The JSON body is parsed into a dictionary
 * and the player is mapped to a nation. The shared wage and currency fields are validated, and the
 * action type then selects a branch that checks prerequisites against the nation's GameState. Most
 * gameplay branches deduct inputs at once and queue a GameOperation that carries start time,
 * duration, produced and consumed entries and the wage split, while bumping the per-round and
 * per-time-slot action counters. State is read and changed under lockObj, which also guards
 * playerToNation and nations, and the result is a small JSON string: success true, or success
 * false with a serialized error that is also logged.
 */
using System;
using System.Collections.Generic;

// ==================== 服务器主程序 ====================

namespace CivilizationServer
{
    public partial class ServerForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Takes the raw request body and returns JSON text for game-rule failures instead of
        /// throwing. playerId and actionType are required. param, the three wage fields and
        /// currency are optional, with defaults of an empty string, zero and CoinCopper.
        /// </summary>
        private string HandleAction(string body)
        {
            // The body is deserialized as a generic string-to-object map, so nested JSON objects
            // and values arrive untyped and are converted field by field below.
            var req = serializer.Deserialize<Dictionary<string, object>>(body) as Dictionary<string, object>;
            // Both identifying fields only have to be present as keys; their values are not
            // checked here, so a present but non-string value becomes null after the as casts
            // below.
            if (!req.ContainsKey("playerId") || !req.ContainsKey("actionType"))
                return "{\"error\":\"缺少参数\"}";
            string playerId = req["playerId"] as string;
            string actionType = req["actionType"] as string;

            string nationName = null;
            // playerToNation is read under lockObj because it is shared state. A null or empty
            // playerId skips the lookup and leaves nationName null, which is reported as an
            // invalid player.
            lock (lockObj) { if (!string.IsNullOrEmpty(playerId)) playerToNation.TryGetValue(playerId, out nationName); }
            if (nationName == null)
                return "{\"error\":\"无效玩家\"}";
            Nation nation;
            // Resolves the Nation in a separate short lock; the indexer expects every name found
            // in playerToNation to also be a key of nations.
            lock (lockObj) { nation = nations[nationName]; }

            // param is a free-form string whose meaning depends on the action: a JSON document for
            // tax, a resource, building, crop, recipe or animal name, comma-separated nation names
            // for war preparation and declaration, or a number for troop changes.
            string param = req.ContainsKey("param") ? req["param"] as string : "";
            // Wage amounts go through Convert.ToInt32, so a JSON number and numeric text both
            // work; a value that cannot convert throws here, before the try block further down.
            int wageCopper = req.ContainsKey("wageCopper") ? Convert.ToInt32(req["wageCopper"]) : 0;
            int wageAluminum = req.ContainsKey("wageAluminum") ? Convert.ToInt32(req["wageAluminum"]) : 0;
            int wageSilver = req.ContainsKey("wageSilver") ? Convert.ToInt32(req["wageSilver"]) : 0;
            // Each wage must be non-negative and their total must fit in an int. The sum is done
            // in long, so 2,000,000,000 plus 200,000,000 is seen as 2,200,000,000 and rejected
            // instead of wrapping negative. This check lets every branch below add the three wages
            // as plain ints for WageAmount.
            if (wageCopper < 0 || wageAluminum < 0 || wageSilver < 0 ||
                (long)wageCopper + wageAluminum + wageSilver > int.MaxValue)
                return "{\"error\":\"无效工资\"}";
            string currencyStr = req.ContainsKey("currency") ? req["currency"] as string : "CoinCopper";
            ResourceType paymentCurrency;
            // Enum.Parse throws on an unknown name or a null currency string; the catch turns any
            // such failure into the CoinCopper default rather than rejecting the request.
            try { paymentCurrency = (ResourceType)Enum.Parse(typeof(ResourceType), currencyStr); }
            catch { paymentCurrency = ResourceType.CoinCopper; }

            // success and error carry the outcome out of the locked region; the response text is
            // built only after the lock is released.
            bool success = false;
            string error = null;
            // Validation and mutation for one action run under a single lock, so a resource check
            // and the deduction that follows it cannot interleave with another request touching
            // the same state.
            lock (lockObj)
            {
                // Any exception inside, such as a missing key in the tax JSON or a failed
                // conversion, is caught and its message becomes the error. Changes already made to
                // state before the exception stay in place.
                try
                {
                    GameState state = nation.State;
                    // Every attempted action is logged with its wages before any validation, so
                    // refused attempts also appear in the log.
                    AppendLog(string.Format("玩家 {0} 操作: {1} {2} 工资({3},{4},{5})", playerId, actionType, param, wageCopper, wageAluminum, wageSilver));

                    // Tax, shutdown and resume are handled before the action-limit checks, so they
                    // never use up an action and are never blocked by the per-round or
                    // per-time-slot counts.
                    if (actionType == "tax")
                    {
                        // For tax, param holds a second JSON document with optional corporate and
                        // personal sections; either section can be sent alone and the other keeps
                        // its current settings.
                        var taxData = serializer.Deserialize<Dictionary<string, object>>(param);
                        if (taxData.ContainsKey("corporate"))
                        {
                            var c = taxData["corporate"] as Dictionary<string, object>;
                            // Inside a section, progressive and linearRate are required keys. If
                            // linearRate is missing, Progressive has already been overwritten when
                            // the exception reaches the catch.
                            state.CorporateTaxSettings.Progressive = Convert.ToBoolean(c["progressive"]);
                            state.CorporateTaxSettings.LinearRate = Convert.ToDouble(c["linearRate"]);
                            // Brackets are optional. When present, the old list is cleared and
                            // fully replaced, so an empty array leaves no brackets at all.
                            if (c.ContainsKey("brackets"))
                            {
                                // The array is walked as a plain IEnumerable, and each element is
                                // expected to be an object with min, max and rate. The values are
                                // stored as given, with no check of order or overlap between
                                // brackets.
                                var arr = c["brackets"] as System.Collections.IEnumerable;
                                state.CorporateTaxSettings.Brackets.Clear();
                                foreach (var item in arr)
                                {
                                    var d = item as Dictionary<string, object>;
                                    var tb = new TaxBracket();
                                    tb.Min = Convert.ToDouble(d["min"]);
                                    tb.Max = Convert.ToDouble(d["max"]);
                                    tb.Rate = Convert.ToDouble(d["rate"]);
                                    state.CorporateTaxSettings.Brackets.Add(tb);
                                }
                            }
                        }
                        if (taxData.ContainsKey("personal"))
                        {
                            var p = taxData["personal"] as Dictionary<string, object>;
                            state.PersonalTaxSettings.Progressive = Convert.ToBoolean(p["progressive"]);
                            state.PersonalTaxSettings.LinearRate = Convert.ToDouble(p["linearRate"]);
                            // The personal section also requires onIncome, stored as TaxOnIncome,
                            // alongside the same progressive and linearRate keys.
                            state.PersonalTaxSettings.TaxOnIncome = Convert.ToBoolean(p["onIncome"]);
                            if (p.ContainsKey("brackets"))
                            {
                                // Same replace-all bracket handling as the corporate section.
                                var arr = p["brackets"] as System.Collections.IEnumerable;
                                state.PersonalTaxSettings.Brackets.Clear();
                                foreach (var item in arr)
                                {
                                    var d = item as Dictionary<string, object>;
                                    var tb = new TaxBracket();
                                    tb.Min = Convert.ToDouble(d["min"]);
                                    tb.Max = Convert.ToDouble(d["max"]);
                                    tb.Rate = Convert.ToDouble(d["rate"]);
                                    state.PersonalTaxSettings.Brackets.Add(tb);
                                }
                            }
                        }
                        // Reaching here means every section that was sent parsed without an
                        // exception.
                        success = true;
                    }
                    else if (actionType == "shutdown")
                    {
                        // Only the literal param all is handled. Any other value leaves success
                        // false and error null, so the caller receives a failure response whose
                        // error is null.
                        if (param == "all")
                        {
                            // Only owned buildings listed in AutoProductionBuildings.List get the
                            // shutdown flag; other buildings the nation owns are left untouched.
                            foreach (var b in state.Buildings)
                                if (AutoProductionBuildings.List.Contains(b))
                                    state.BuildingShutdown[b] = true;
                            success = true;
                        }
                    }
                    else if (actionType == "resume")
                    {
                        // Mirror of shutdown: it clears the flag for the same auto-production
                        // buildings and also accepts only all.
                        if (param == "all")
                        {
                            foreach (var b in state.Buildings)
                                if (AutoProductionBuildings.List.Contains(b))
                                    state.BuildingShutdown[b] = false;
                            success = true;
                        }
                    }
                    else
                    {
                        // Two caps gate every remaining action type. The per-time-slot count is
                        // checked first, so when both are exhausted the time-slot message is the
                        // one reported.
                        if (state.TimeSlotActionsUsed >= state.MaxActionsPerTimeSlot)
                            error = "当前时间点操作次数已达上限";
                        else if (state.ActionsUsedThisRound >= state.MaxActionsPerRound)
                            error = "本轮行动次数已达上限";
                        else
                        {
                            // Each case either sets error and breaks, or queues an operation. A
                            // queuing case stamps StartTime with CurrentTimePoints, copies the
                            // three wages, their sum and the payment currency onto the operation,
                            // appends it to Operations, increments both action counters and
                            // records the start in ActionStartTimes. The three troop cases instead
                            // change counts directly and do not increment the counters.
                            switch (actionType)
                            {
                                case "collect":
                                    ResourceType resType;
                                    // param names the resource to collect; a resource with no
                                    // BaseCollectTime entry falls back to a base time of 20.
                                    if (Enum.TryParse(param, out resType))
                                    {
                                        int duration = BaseCollectTime.ContainsKey(resType) ? BaseCollectTime[resType] : 20;
                                        // The best tool the nation holds for this resource
                                        // shortens the job; a tool with no ToolTimeReduction entry
                                        // gives no reduction.
                                        ToolType bestTool = GetBestToolForResource(state, resType);
                                        int toolReduction = ToolTimeReduction.ContainsKey(bestTool) ? ToolTimeReduction[bestTool] : 0;
                                        // Duration is clamped to at least 1 time point. A base of
                                        // 20 with a reduction of 5 gives 15, while a reduction of
                                        // 25 still gives 1 rather than a negative duration.
                                        int effectiveDuration = Math.Max(1, duration - toolReduction);

                                        // Collect consumes nothing up front. The tool is recorded
                                        // in ToolUsed but not deducted, Produced starts empty, and
                                        // the segment fields start at index 0 and the current
                                        // time.
                                        var op = new GameOperation();
                                        op.Type = "Collect";
                                        op.Resource = resType;
                                        op.StartTime = state.CurrentTimePoints;
                                        op.Duration = effectiveDuration;
                                        op.ToolUsed = bestTool;
                                        op.SegmentIndex = 0;
                                        op.LastSegmentTime = state.CurrentTimePoints;
                                        op.Produced = new List<ResourceEntry>();
                                        op.WageCopper = wageCopper;
                                        op.WageAluminum = wageAluminum;
                                        op.WageSilver = wageSilver;
                                        op.WageAmount = wageCopper + wageAluminum + wageSilver;
                                        op.WageCurrency = paymentCurrency;
                                        state.Operations.Add(op);
                                        state.ActionsUsedThisRound++;
                                        state.TimeSlotActionsUsed++;
                                        state.ActionStartTimes.Add(state.CurrentTimePoints);
                                        success = true;
                                    }
                                    else error = "无效资源";
                                    break;

                                case "build":
                                    BuildingType bt;
                                    // param must be a BuildingType name. A type with no BuildCosts
                                    // entry is refused as unknown, and a minimum population
                                    // applies only when BuildMinPopulation lists the type.
                                    if (Enum.TryParse(param, out bt))
                                    {
                                        if (!BuildCosts.ContainsKey(bt)) { error = "未知建筑"; break; }
                                        if (BuildMinPopulation.ContainsKey(bt) && state.Population < BuildMinPopulation[bt])
                                        { error = string.Format("需要至少 {0} 人口", BuildMinPopulation[bt]); break; }

                                        // Every cost is checked before any is deducted, so a
                                        // shortage leaves the stockpile unchanged. The error names
                                        // the first short cost in the dictionary's enumeration
                                        // order.
                                        var costs = BuildCosts[bt];
                                        var res = state.Resources;
                                        bool canBuild = true;
                                        foreach (var cost in costs)
                                        {
                                            if (!res.ContainsKey(cost.Key) || res[cost.Key] < cost.Value)
                                            {
                                                canBuild = false;
                                                error = string.Format("资源不足，需要 {0} {1}", cost.Key, cost.Value);
                                                break;
                                            }
                                        }
                                        // Tool requirements are checked only after every resource
                                        // cost passes, and at this stage they are only checked,
                                        // not yet deducted.
                                        if (canBuild && BuildToolCosts.ContainsKey(bt))
                                        {
                                            var toolCosts = BuildToolCosts[bt];
                                            foreach (var tc in toolCosts)
                                            {
                                                if (!state.Tools.ContainsKey(tc.Key) || state.Tools[tc.Key] < tc.Value)
                                                {
                                                    canBuild = false;
                                                    error = string.Format("需要 {0} 个 {1}", tc.Value, tc.Key);
                                                    break;
                                                }
                                            }
                                        }
                                        // Deduction happens only when both the resource and tool
                                        // checks pass, so buildings are paid for when ordered, not
                                        // when the work finishes.
                                        if (canBuild)
                                        {
                                            foreach (var cost in costs) res[cost.Key] -= cost.Value;
                                            // The modified dictionary is written back through the
                                            // Resources property, which keeps the deduction in
                                            // effect however the getter hands out the dictionary.
                                            // The same write-back follows every deduction below.
                                            state.Resources = res;
                                            if (BuildToolCosts.ContainsKey(bt))
                                            {
                                                var toolCosts = BuildToolCosts[bt];
                                                foreach (var tc in toolCosts) state.Tools[tc.Key] -= tc.Value;
                                            }
                                            // A building with no BuildDurations entry takes 1 time
                                            // point. Consumed lists only the resource costs; the
                                            // tool costs are not recorded on the operation.
                                            int duration = BuildDurations.ContainsKey(bt) ? BuildDurations[bt] : 1;
                                            var op = new GameOperation();
                                            op.Type = "Build";
                                            op.Building = bt;
                                            op.StartTime = state.CurrentTimePoints;
                                            op.Duration = duration;
                                            op.Consumed = new List<ResourceEntry>();
                                            foreach (var cost in costs) op.Consumed.Add(new ResourceEntry { Type = cost.Key, Amount = cost.Value });
                                            op.WageCopper = wageCopper;
                                            op.WageAluminum = wageAluminum;
                                            op.WageSilver = wageSilver;
                                            op.WageAmount = wageCopper + wageAluminum + wageSilver;
                                            op.WageCurrency = paymentCurrency;
                                            state.Operations.Add(op);
                                            state.ActionsUsedThisRound++;
                                            state.TimeSlotActionsUsed++;
                                            state.ActionStartTimes.Add(state.CurrentTimePoints);
                                            success = true;
                                        }
                                    }
                                    else { error = "无效建筑"; }
                                    break;

                                case "smelt":
                                    ResourceType oreType;
                                    // param names the ore to smelt, and exactly one unit is
                                    // processed per action.
                                    if (Enum.TryParse(param, out oreType))
                                    {
                                        // Any one of BlastFurnace, Smelter or Kiln is enough to
                                        // allow smelting; the two flags are combined on the next
                                        // line.
                                        bool hasSmelter = state.Buildings.Contains(BuildingType.BlastFurnace) || state.Buildings.Contains(BuildingType.Smelter);
                                        bool hasKiln = state.Buildings.Contains(BuildingType.Kiln);
                                        bool hasPermission = hasSmelter || hasKiln;

                                        if (!hasPermission)
                                        {
                                            error = "需要熔炉、高炉或窑";
                                            break;
                                        }
                                        // Mercury ore also needs a Condenser. This is checked
                                        // before stock, so the building message takes priority
                                        // over a missing ore.
                                        if (oreType == ResourceType.MercuryOre && !state.Buildings.Contains(BuildingType.Condenser))
                                        {
                                            error = "提炼汞需要冷凝管";
                                            break;
                                        }

                                        var res = state.Resources;
                                        // At least one unit of the chosen ore must be in stock.
                                        if (!res.ContainsKey(oreType) || res[oreType] < 1)
                                        {
                                            error = string.Format("缺少 {0}", oreType);
                                            break;
                                        }

                                        // The batch size is fixed at one, so each additive below
                                        // is ceil(1/8) = 1. At amount 8 it would still be 1, and
                                        // at 9 it would become 2.
                                        int amount = 1;
                                        int coalRequired = (int)Math.Ceiling(amount / 8.0);
                                        // Coal is required on both the aluminum path and the
                                        // recipe path, so it is checked once, before the paths
                                        // split.
                                        if (!res.ContainsKey(ResourceType.Coal) || res[ResourceType.Coal] < coalRequired)
                                        {
                                            error = string.Format("需要 {0} 煤炭", coalRequired);
                                            break;
                                        }

                                        // Aluminum ore does not use SmeltRecipes. It always yields
                                        // 1 Aluminum in 20 time points, needs an Electrolyzer, and
                                        // uses Cryolite where the recipe path uses Lime.
                                        if (oreType == ResourceType.AluminumOre)
                                        {
                                            // These two failures set error without a break;
                                            // control falls through to the break at the end of the
                                            // case, so nothing is deducted.
                                            if (!state.Buildings.Contains(BuildingType.Electrolyzer))
                                                error = "需要电解池才能提炼铝";
                                            else
                                            {
                                                int cryoliteRequired = (int)Math.Ceiling(amount / 8.0);
                                                if (!res.ContainsKey(ResourceType.Cryolite) || res[ResourceType.Cryolite] < cryoliteRequired)
                                                    error = string.Format("需要 {0} 冰晶石", cryoliteRequired);
                                                else
                                                {
                                                    // The ore, coal and cryolite are deducted together,
                                                    // only after every check has passed.
                                                    res[oreType] -= 1;
                                                    res[ResourceType.Coal] -= coalRequired;
                                                    res[ResourceType.Cryolite] -= cryoliteRequired;
                                                    state.Resources = res;
                                                    int duration = 20;
                                                    var op = new GameOperation();
                                                    op.Type = "Smelt";
                                                    op.Resource = oreType;
                                                    op.StartTime = state.CurrentTimePoints;
                                                    op.Duration = duration;
                                                    op.Produced = new List<ResourceEntry> { new ResourceEntry { Type = ResourceType.Aluminum, Amount = 1 } };
                                                    op.Consumed = new List<ResourceEntry>
                                                    {
                                                        new ResourceEntry { Type = oreType, Amount = 1 },
                                                        new ResourceEntry { Type = ResourceType.Coal, Amount = coalRequired },
                                                        new ResourceEntry { Type = ResourceType.Cryolite, Amount = cryoliteRequired }
                                                    };
                                                    op.WageCopper = wageCopper;
                                                    op.WageAluminum = wageAluminum;
                                                    op.WageSilver = wageSilver;
                                                    op.WageAmount = wageCopper + wageAluminum + wageSilver;
                                                    op.WageCurrency = paymentCurrency;
                                                    state.Operations.Add(op);
                                                    state.ActionsUsedThisRound++;
                                                    state.TimeSlotActionsUsed++;
                                                    state.ActionStartTimes.Add(state.CurrentTimePoints);
                                                    success = true;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Every other ore needs a SmeltRecipes entry. This
                                            // check runs after the coal check, so an ore with no
                                            // recipe and no coal reports the coal shortage first.
                                            if (!SmeltRecipes.ContainsKey(oreType)) { error = "无法熔炼该资源"; break; }
                                            int limeRequired = (int)Math.Ceiling(amount / 8.0);
                                            if (!res.ContainsKey(ResourceType.Lime) || res[ResourceType.Lime] < limeRequired)
                                            {
                                                error = string.Format("需要 {0} 石灰", limeRequired);
                                                break;
                                            }
                                            // From the recipe tuple, Item1 is the output resource
                                            // and Item3 the duration; one ore yields one unit of
                                            // output.
                                            var recipe = SmeltRecipes[oreType];
                                            ResourceType output = recipe.Item1;
                                            int duration = recipe.Item3;

                                            // Deduction comes after the lime check, so missing
                                            // lime leaves the ore and coal untouched.
                                            res[oreType] -= 1;
                                            res[ResourceType.Coal] -= coalRequired;
                                            res[ResourceType.Lime] -= limeRequired;
                                            state.Resources = res;
                                            var op = new GameOperation();
                                            op.Type = "Smelt";
                                            op.Resource = oreType;
                                            op.StartTime = state.CurrentTimePoints;
                                            op.Duration = duration;
                                            op.Produced = new List<ResourceEntry> { new ResourceEntry { Type = output, Amount = 1 } };
                                            op.Consumed = new List<ResourceEntry>
                                            {
                                                new ResourceEntry { Type = oreType, Amount = 1 },
                                                new ResourceEntry { Type = ResourceType.Coal, Amount = coalRequired },
                                                new ResourceEntry { Type = ResourceType.Lime, Amount = limeRequired }
                                            };
                                            op.WageCopper = wageCopper;
                                            op.WageAluminum = wageAluminum;
                                            op.WageSilver = wageSilver;
                                            op.WageAmount = wageCopper + wageAluminum + wageSilver;
                                            op.WageCurrency = paymentCurrency;
                                            state.Operations.Add(op);
                                            state.ActionsUsedThisRound++;
                                            state.TimeSlotActionsUsed++;
                                            state.ActionStartTimes.Add(state.CurrentTimePoints);
                                            success = true;
                                        }
                                    }
                                    else { error = "无效资源"; }
                                    break;

                                case "chemical":
                                    // param is a key into ChemicalRecipes. Its tuple supplies the
                                    // inputs (Item1), outputs (Item2), duration (Item3) and
                                    // required building name (Item4).
                                    if (ChemicalRecipes.ContainsKey(param))
                                    {
                                        var recipe = ChemicalRecipes[param];
                                        string building = recipe.Item4;
                                        // Only Kiln, ChemicalPlant1 and Electrolyzer are enforced;
                                        // any other building name in a recipe counts as satisfied.
                                        bool hasChemPlant =
                                            building == "Kiln" ? state.Buildings.Contains(BuildingType.Kiln) :
                                            building == "ChemicalPlant1" ? state.Buildings.Contains(BuildingType.ChemicalPlant1) :
                                            building == "Electrolyzer" ? state.Buildings.Contains(BuildingType.Electrolyzer) : true;
                                        if (!hasChemPlant) { error = string.Format("需要 {0}", building); break; }

                                        var res = state.Resources;
                                        bool canAfford = true;
                                        // Every input is checked before any is deducted, and the
                                        // first shortfall sets the error and stops the scan.
                                        foreach (var input in recipe.Item1)
                                        {
                                            if (!res.ContainsKey(input.Type) || res[input.Type] < input.Amount)
                                            { canAfford = false; error = string.Format("缺少 {0} {1}", input.Amount, input.Type); break; }
                                        }
                                        if (canAfford)
                                        {
                                            // Inputs are removed now. Outputs are only listed in
                                            // Produced and are not added to the stockpile here.
                                            foreach (var input in recipe.Item1) res[input.Type] -= input.Amount;
                                            state.Resources = res;
                                            var op = new GameOperation();
                                            op.Type = "Chemical";
                                            op.ChemicalRecipe = param;
                                            op.StartTime = state.CurrentTimePoints;
                                            op.Duration = recipe.Item3;
                                            op.Produced = new List<ResourceEntry>();
                                            op.Consumed = new List<ResourceEntry>();
                                            foreach (var input in recipe.Item1) op.Consumed.Add(new ResourceEntry { Type = input.Type, Amount = input.Amount });
                                            foreach (var output in recipe.Item2) op.Produced.Add(new ResourceEntry { Type = output.Type, Amount = output.Amount });
                                            op.WageCopper = wageCopper;
                                            op.WageAluminum = wageAluminum;
                                            op.WageSilver = wageSilver;
                                            op.WageAmount = wageCopper + wageAluminum + wageSilver;
                                            op.WageCurrency = paymentCurrency;
                                            state.Operations.Add(op);
                                            state.ActionsUsedThisRound++;
                                            state.TimeSlotActionsUsed++;
                                            state.ActionStartTimes.Add(state.CurrentTimePoints);
                                            success = true;
                                        }
                                    }
                                    else { error = "未知化工配方"; }
                                    break;

                                case "plant":
                                    // 种植逻辑
                                    if (CropData.ContainsKey(param))
                                    {
                                        // CropData is keyed by crop name. Its tuple gives the
                                        // growing duration (Item1), the planting season (Item2)
                                        // and a flag (Item3) that also allows planting in Autumn
                                        // or Winter.
                                        var cropInfo = CropData[param];
                                        Season requiredSeason = cropInfo.Item2;
                                        bool seasonOk = state.CurrentSeason == requiredSeason;
                                        // A crop is accepted in its own season, or in Autumn or
                                        // Winter when its flag is set. A Spring crop with the flag
                                        // set can be planted in Spring, Autumn or Winter, but not
                                        // in Summer.
                                        bool canTwinterOrFertilize = cropInfo.Item3 && (state.CurrentSeason == Season.Autumn || state.CurrentSeason == Season.Winter);
                                        if (!seasonOk && !canTwinterOrFertilize)
                                        { error = string.Format("该作物只能在 {0} 季种植", requiredSeason); break; }

                                        // 作物对应种子映射
                                        string cropName = param;
                                        // Only four crop names map to a seed; a crop present in
                                        // CropData but missing here is rejected as an unknown
                                        // seed.
                                        ResourceType seedNeeded = default(ResourceType);
                                        switch (cropName)
                                        {
                                            case "春小麦": seedNeeded = ResourceType.SeedWheatSpring; break;
                                            case "冬小麦": seedNeeded = ResourceType.SeedWheatWinter; break;
                                            case "亚麻": seedNeeded = ResourceType.SeedLinen; break;
                                            case "白菜": seedNeeded = ResourceType.SeedCabbage; break;
                                            default: error = "未知种子"; break;
                                        }
                                        // The break inside the inner switch only leaves that
                                        // switch, so this second break is what ends the plant case
                                        // when the seed is unknown. error is still null on entry
                                        // here because every earlier failure path has already
                                        // broken out.
                                        if (error != null) break;

                                        // 消耗1个对应种子
                                        var res = state.Resources;
                                        // Planting costs exactly one seed of the mapped type,
                                        // taken at once.
                                        if (!res.ContainsKey(seedNeeded) || res[seedNeeded] < 1)
                                        { error = string.Format("缺少种子 {0}", seedNeeded); break; }
                                        res[seedNeeded] -= 1;
                                        state.Resources = res;

                                        // The growth time comes from the crop data, not from a
                                        // fixed constant.
                                        int duration = cropInfo.Item1;
                                        var op = new GameOperation();
                                        op.Type = "Plant";
                                        op.CropType = param; // 作物名（中文）
                                        op.StartTime = state.CurrentTimePoints;
                                        op.Duration = duration;
                                        op.Consumed = new List<ResourceEntry> { new ResourceEntry { Type = seedNeeded, Amount = 1 } };
                                        op.Amount = 0; // 不产出作物，只消耗种子
                                        op.WageCopper = wageCopper;
                                        op.WageAluminum = wageAluminum;
                                        op.WageSilver = wageSilver;
                                        op.WageAmount = wageCopper + wageAluminum + wageSilver;
                                        op.WageCurrency = paymentCurrency;
                                        state.Operations.Add(op);
                                        state.ActionsUsedThisRound++;
                                        state.TimeSlotActionsUsed++;
                                        state.ActionStartTimes.Add(state.CurrentTimePoints);
                                        success = true;
                                    }
                                    else { error = "未知作物"; }
                                    break;

                                case "hunt":
                                    // Only the two named animals can be hunted, compared against
                                    // the raw param text.
                                    if (!(param == "野猪" || param == "野牛"))
                                    { error = "只能猎野猪或野牛"; break; }
                                    // Holding at least one stone axe or iron axe is enough; the
                                    // axe is neither consumed nor recorded on the operation.
                                    bool hasAxe = (state.Tools.ContainsKey(ToolType.StoneAxe) && state.Tools[ToolType.StoneAxe] > 0) ||
                                                  (state.Tools.ContainsKey(ToolType.IronAxe) && state.Tools[ToolType.IronAxe] > 0);
                                    if (!hasAxe)
                                    { error = "需要斧头才能狩猎"; break; }
                                    // Hunting consumes nothing, lasts a fixed 40 time points and
                                    // lists no produced entries; the animal is kept only as
                                    // ActionName.
                                    int huntDuration = 40;
                                    var huntOp = new GameOperation();
                                    huntOp.Type = "Hunt";
                                    huntOp.ActionName = param;
                                    huntOp.StartTime = state.CurrentTimePoints;
                                    huntOp.Duration = huntDuration;
                                    huntOp.WageCopper = wageCopper;
                                    huntOp.WageAluminum = wageAluminum;
                                    huntOp.WageSilver = wageSilver;
                                    huntOp.WageAmount = wageCopper + wageAluminum + wageSilver;
                                    huntOp.WageCurrency = paymentCurrency;
                                    state.Operations.Add(huntOp);
                                    state.ActionsUsedThisRound++;
                                    state.TimeSlotActionsUsed++;
                                    state.ActionStartTimes.Add(state.CurrentTimePoints);
                                    success = true;
                                    break;

                                case "tame":
                                    // TamingRecipes maps the animal name to the resource to feed
                                    // (Item1) and the amount needed (Item2). That amount is
                                    // deducted now, and the job lasts a fixed 20 time points.
                                    if (TamingRecipes.ContainsKey(param))
                                    {
                                        var recipe = TamingRecipes[param];
                                        var res = state.Resources;
                                        if (!res.ContainsKey(recipe.Item1) || res[recipe.Item1] < recipe.Item2)
                                        { error = string.Format("需要 {0} 个 {1}", recipe.Item2, recipe.Item1); break; }
                                        res[recipe.Item1] -= recipe.Item2;
                                        state.Resources = res;
                                        var op = new GameOperation();
                                        op.Type = "Tame";
                                        op.ActionName = param;
                                        op.StartTime = state.CurrentTimePoints;
                                        op.Duration = 20;
                                        op.Consumed = new List<ResourceEntry> { new ResourceEntry { Type = recipe.Item1, Amount = recipe.Item2 } };
                                        op.WageCopper = wageCopper;
                                        op.WageAluminum = wageAluminum;
                                        op.WageSilver = wageSilver;
                                        op.WageAmount = wageCopper + wageAluminum + wageSilver;
                                        op.WageCurrency = paymentCurrency;
                                        state.Operations.Add(op);
                                        state.ActionsUsedThisRound++;
                                        state.TimeSlotActionsUsed++;
                                        state.ActionStartTimes.Add(state.CurrentTimePoints);
                                        success = true;
                                    }
                                    else { error = "无法驯化该动物"; }
                                    break;

                                case "morale":
                                    // MoraleActions is only used to check that the name exists. No
                                    // resources are spent, and the operation runs a fixed 4 time
                                    // points.
                                    if (MoraleActions.ContainsKey(param))
                                    {
                                        var op = new GameOperation();
                                        op.Type = "Morale";
                                        op.ActionName = param;
                                        op.StartTime = state.CurrentTimePoints;
                                        op.Duration = 4;
                                        op.WageCopper = wageCopper;
                                        op.WageAluminum = wageAluminum;
                                        op.WageSilver = wageSilver;
                                        op.WageAmount = wageCopper + wageAluminum + wageSilver;
                                        op.WageCurrency = paymentCurrency;
                                        state.Operations.Add(op);
                                        state.ActionsUsedThisRound++;
                                        state.TimeSlotActionsUsed++;
                                        state.ActionStartTimes.Add(state.CurrentTimePoints);
                                        success = true;
                                    }
                                    else { error = "未知民心行动"; }
                                    break;

                                case "castcoin":
                                    // The coin mold is checked before param is parsed, so a
                                    // missing mold is reported even when the coin type is also
                                    // bad.
                                    if (!state.HasCoinMold)
                                    {
                                        error = "需要先铸造铸币模具";
                                        break;
                                    }
                                    ResourceType coinType;
                                    if (Enum.TryParse(param, out coinType))
                                    {
                                        // The parsed type must be one of the three coin resources;
                                        // any other valid ResourceType is refused.
                                        if (coinType != ResourceType.CoinCopper && coinType != ResourceType.CoinAluminum && coinType != ResourceType.CoinSilver)
                                        { error = "货币类型错误"; break; }
                                        // Each coin maps to its metal. The final fallback to
                                        // Silver is reached only for CoinSilver because of the
                                        // check above.
                                        ResourceType metalCost = coinType == ResourceType.CoinCopper ? ResourceType.Copper :
                                                                (coinType == ResourceType.CoinAluminum ? ResourceType.Aluminum : ResourceType.Silver);
                                        var res = state.Resources;
                                        if (!res.ContainsKey(metalCost) || res[metalCost] < 1)
                                        { error = string.Format("需要1单位 {0}", metalCost); break; }
                                        // One unit of metal becomes five coins in a single time
                                        // point, recorded both in Amount and in Produced.
                                        res[metalCost] -= 1;
                                        state.Resources = res;
                                        var op = new GameOperation();
                                        op.Type = "CastCoin";
                                        op.Resource = coinType;
                                        op.Amount = 5;
                                        op.StartTime = state.CurrentTimePoints;
                                        op.Duration = 1;
                                        op.Produced = new List<ResourceEntry> { new ResourceEntry { Type = coinType, Amount = 5 } };
                                        op.Consumed = new List<ResourceEntry> { new ResourceEntry { Type = metalCost, Amount = 1 } };
                                        op.WageCopper = wageCopper;
                                        op.WageAluminum = wageAluminum;
                                        op.WageSilver = wageSilver;
                                        op.WageAmount = wageCopper + wageAluminum + wageSilver;
                                        op.WageCurrency = paymentCurrency;
                                        state.Operations.Add(op);
                                        state.ActionsUsedThisRound++;
                                        state.TimeSlotActionsUsed++;
                                        state.ActionStartTimes.Add(state.CurrentTimePoints);
                                        success = true;
                                    }
                                    else { error = "货币类型错误"; }
                                    break;

                                case "declareWar":
                                    // param is a comma-separated list of nation names. Empty
                                    // pieces are dropped, so a,,b yields two names, and names are
                                    // compared exactly as given, without trimming.
                                    string[] enemies = param.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                    for (int i = 0; i < enemies.Length; i++)
                                    {
                                        string enemy = enemies[i];
                                        // A nation can be declared against only after it is in
                                        // PreparedNations and while it is still a key of nations;
                                        // ineligible names and duplicates are skipped without an
                                        // error.
                                        if (state.PreparedNations.Contains(enemy) && nations.ContainsKey(enemy))
                                        {
                                            if (!state.DeclaredNations.Contains(enemy))
                                                state.DeclaredNations.Add(enemy);
                                        }
                                    }
                                    // The operation is queued and an action is spent even if no
                                    // name was added; ActionName keeps the whole raw list.
                                    var declareOp = new GameOperation();
                                    declareOp.Type = "DeclareWar";
                                    declareOp.ActionName = param;
                                    declareOp.StartTime = state.CurrentTimePoints;
                                    declareOp.Duration = 8;
                                    declareOp.WageCopper = wageCopper;
                                    declareOp.WageAluminum = wageAluminum;
                                    declareOp.WageSilver = wageSilver;
                                    declareOp.WageAmount = wageCopper + wageAluminum + wageSilver;
                                    declareOp.WageCurrency = paymentCurrency;
                                    state.Operations.Add(declareOp);
                                    state.ActionsUsedThisRound++;
                                    state.TimeSlotActionsUsed++;
                                    state.ActionStartTimes.Add(state.CurrentTimePoints);
                                    success = true;
                                    break;

                                case "prepareWar":
                                    // Uses the same list parsing as declareWar. Each existing
                                    // nation not yet prepared is added, which is the precondition
                                    // declareWar checks.
                                    string[] prepareTargets = param.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                    for (int i = 0; i < prepareTargets.Length; i++)
                                    {
                                        string target = prepareTargets[i];
                                        if (!state.PreparedNations.Contains(target) && nations.ContainsKey(target))
                                            state.PreparedNations.Add(target);
                                    }
                                    // Like declareWar, this records an 8-point operation and
                                    // spends an action whether or not any target was added.
                                    var prepareOp = new GameOperation();
                                    prepareOp.Type = "PrepareWar";
                                    prepareOp.ActionName = param;
                                    prepareOp.StartTime = state.CurrentTimePoints;
                                    prepareOp.Duration = 8;
                                    prepareOp.WageCopper = wageCopper;
                                    prepareOp.WageAluminum = wageAluminum;
                                    prepareOp.WageSilver = wageSilver;
                                    prepareOp.WageAmount = wageCopper + wageAluminum + wageSilver;
                                    prepareOp.WageCurrency = paymentCurrency;
                                    state.Operations.Add(prepareOp);
                                    state.ActionsUsedThisRound++;
                                    state.TimeSlotActionsUsed++;
                                    state.ActionStartTimes.Add(state.CurrentTimePoints);
                                    success = true;
                                    break;

                                case "attack_normal":
                                case "attack_bomb":
                                    // Both attack kinds need a single target that is already in
                                    // DeclaredNations; here param is one name, not a list.
                                    if (string.IsNullOrEmpty(param) || !state.DeclaredNations.Contains(param))
                                    { error = "目标国家未宣战或不存在"; break; }
                                    // Attacks are spaced at least 32 time points apart. With the
                                    // last attack at 100, a request at 120 (gap 20) is refused and
                                    // one at 132 is allowed. The bomb cost comes after this check,
                                    // so a bomb sent too early costs nothing.
                                    if (state.CurrentTimePoints - state.LastAttackTime < 32)
                                    { error = "每现实天只能进攻一次"; break; }
                                    if (actionType == "attack_bomb")
                                    {
                                        var res = state.Resources;
                                        // Bombing costs two explosive packs, taken before the
                                        // operation is queued.
                                        if (!res.ContainsKey(ResourceType.ExplosivePack) || res[ResourceType.ExplosivePack] < 2)
                                        { error = "需要2个炸药包"; break; }
                                        res[ResourceType.ExplosivePack] -= 2;
                                        state.Resources = res;
                                    }
                                    var attackOp = new GameOperation();
                                    // The operation type separates Attack from Bomb; both last 8
                                    // time points.
                                    attackOp.Type = actionType == "attack_normal" ? "Attack" : "Bomb";
                                    attackOp.EnemyNation = param;
                                    attackOp.StartTime = state.CurrentTimePoints;
                                    attackOp.Duration = 8;
                                    attackOp.WageCopper = wageCopper;
                                    attackOp.WageAluminum = wageAluminum;
                                    attackOp.WageSilver = wageSilver;
                                    attackOp.WageAmount = wageCopper + wageAluminum + wageSilver;
                                    attackOp.WageCurrency = paymentCurrency;
                                    state.Operations.Add(attackOp);
                                    state.ActionsUsedThisRound++;
                                    state.TimeSlotActionsUsed++;
                                    state.ActionStartTimes.Add(state.CurrentTimePoints);
                                    // The cooldown clock is reset only when an attack or bomb is
                                    // actually queued.
                                    state.LastAttackTime = state.CurrentTimePoints;
                                    success = true;
                                    break;

                                case "manufacture":
                                    ResourceType itemType;
                                    if (Enum.TryParse(param, out itemType))
                                    {
                                        // Only Cannon and Cannonball can be made. A cannon takes
                                        // 20 steel and a cannonball 1, and each produces one unit
                                        // over 16 time points.
                                        if (itemType == ResourceType.Cannon || itemType == ResourceType.Cannonball)
                                        {
                                            var res = state.Resources;
                                            int steelCost = (itemType == ResourceType.Cannon) ? 20 : 1;
                                            if (!res.ContainsKey(ResourceType.Steel) || res[ResourceType.Steel] < steelCost)
                                            { error = string.Format("需要 {0} 钢", steelCost); break; }
                                            res[ResourceType.Steel] -= steelCost;
                                            state.Resources = res;
                                            int duration = 16;
                                            var op = new GameOperation();
                                            op.Type = "Manufacture";
                                            op.Resource = itemType;
                                            op.StartTime = state.CurrentTimePoints;
                                            op.Duration = duration;
                                            op.Produced = new List<ResourceEntry> { new ResourceEntry { Type = itemType, Amount = 1 } };
                                            op.Consumed = new List<ResourceEntry> { new ResourceEntry { Type = ResourceType.Steel, Amount = steelCost } };
                                            op.WageCopper = wageCopper;
                                            op.WageAluminum = wageAluminum;
                                            op.WageSilver = wageSilver;
                                            op.WageAmount = wageCopper + wageAluminum + wageSilver;
                                            op.WageCurrency = paymentCurrency;
                                            state.Operations.Add(op);
                                            state.ActionsUsedThisRound++;
                                            state.TimeSlotActionsUsed++;
                                            state.ActionStartTimes.Add(state.CurrentTimePoints);
                                            success = true;
                                        }
                                        else { error = "无法制造该物品"; }
                                    }
                                    else { error = "无效物品"; }
                                    break;

                                case "fire_cannon":
                                    // Firing needs a declared target and one each of cannon,
                                    // cannonball and gunpowder. All three are checked before any
                                    // is removed, and the cannon itself is consumed.
                                    if (string.IsNullOrEmpty(param) || !state.DeclaredNations.Contains(param))
                                    { error = "目标国家未宣战或不存在"; break; }
                                    var resFire = state.Resources;
                                    if (!resFire.ContainsKey(ResourceType.Cannon) || resFire[ResourceType.Cannon] < 1)
                                    { error = "需要1门火炮"; break; }
                                    if (!resFire.ContainsKey(ResourceType.Cannonball) || resFire[ResourceType.Cannonball] < 1)
                                    { error = "需要1枚炮弹"; break; }
                                    if (!resFire.ContainsKey(ResourceType.Gunpowder) || resFire[ResourceType.Gunpowder] < 1)
                                    { error = "需要1黑火药"; break; }
                                    resFire[ResourceType.Cannon] -= 1;
                                    resFire[ResourceType.Cannonball] -= 1;
                                    resFire[ResourceType.Gunpowder] -= 1;
                                    state.Resources = resFire;
                                    // Firing is outside the attack cooldown: LastAttackTime is
                                    // neither checked nor updated on this path.
                                    var fireOp = new GameOperation();
                                    fireOp.Type = "FireCannon";
                                    fireOp.EnemyNation = param;
                                    fireOp.StartTime = state.CurrentTimePoints;
                                    fireOp.Duration = 8;
                                    fireOp.WageCopper = wageCopper;
                                    fireOp.WageAluminum = wageAluminum;
                                    fireOp.WageSilver = wageSilver;
                                    fireOp.WageAmount = wageCopper + wageAluminum + wageSilver;
                                    fireOp.WageCurrency = paymentCurrency;
                                    state.Operations.Add(fireOp);
                                    state.ActionsUsedThisRound++;
                                    state.TimeSlotActionsUsed++;
                                    state.ActionStartTimes.Add(state.CurrentTimePoints);
                                    success = true;
                                    break;

                                case "reduce_troops":
                                    int reduceCount;
                                    // param must be a non-negative integer no larger than the
                                    // combined troop count; zero passes and changes nothing.
                                    if (!int.TryParse(param, out reduceCount))
                                    { error = "无效人数"; break; }
                                    if (reduceCount < 0)
                                    { error = "无效人数"; break; }
                                    int totalTroops = state.NormalTroops + state.EliteTroops;
                                    if (reduceCount > totalTroops)
                                    { error = "裁兵人数不能超过总兵数"; break; }

                                    // Normal troops are removed first, and elite troops only for
                                    // the remainder. With 3 normal and 5 elite, reducing by 5
                                    // removes 3 normal and 2 elite, leaving 0 and 3.
                                    int remaining = reduceCount;
                                    int removedNormal = Math.Min(state.NormalTroops, remaining);
                                    state.NormalTroops -= removedNormal;
                                    remaining -= removedNormal;

                                    int removedElite = 0;
                                    if (remaining > 0)
                                    {
                                        removedElite = remaining;
                                        state.EliteTroops -= removedElite;
                                        // Each elite removed lowers military morale and prestige
                                        // by one each, floored at 0; in the example above, both
                                        // drop by 2.
                                        state.MilitaryMorale = Math.Max(0, state.MilitaryMorale - removedElite);
                                        state.Prestige = Math.Max(0, state.Prestige - removedElite);
                                    }

                                    // Troop changes take effect at once, with no operation queued
                                    // and no action counted, yet they are still refused once
                                    // either cap is reached.
                                    AppendLog(string.Format("玩家 {0} 裁兵: 普通{1}, 精兵{2}", playerId, removedNormal, removedElite));
                                    success = true;
                                    break;

                                case "train_elite":
                                    int trainCount;
                                    // The count must be at least 1 and no more than the current
                                    // normal troops; both failures share one message.
                                    if (!int.TryParse(param, out trainCount) || trainCount < 1)
                                    { error = "无效人数或普通兵不足"; break; }
                                    if (trainCount > state.NormalTroops)
                                    { error = "无效人数或普通兵不足"; break; }
                                    // Training is an immediate one-for-one move from normal to
                                    // elite, with no resource cost.
                                    state.NormalTroops -= trainCount;
                                    state.EliteTroops += trainCount;
                                    AppendLog(string.Format("玩家 {0} 训练精兵: {1}", playerId, trainCount));
                                    success = true;
                                    break;

                                case "cancel_elite":
                                    int revoke;
                                    // The reverse of training: it moves between 1 and EliteTroops
                                    // elite back to normal, without the morale and prestige loss
                                    // that reduce_troops applies.
                                    if (!int.TryParse(param, out revoke) || revoke < 1)
                                    { error = "无效人数或精兵不足"; break; }
                                    if (revoke > state.EliteTroops)
                                    { error = "无效人数或精兵不足"; break; }
                                    state.EliteTroops -= revoke;
                                    state.NormalTroops += revoke;
                                    AppendLog(string.Format("玩家 {0} 撤销精兵: {1}", playerId, revoke));
                                    success = true;
                                    break;

                                // An unlisted action type ends here with an error, after passing
                                // the limit checks but without spending anything.
                                default:
                                    error = "未知操作类型";
                                    break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception's message becomes the error text returned to the client.
                    error = ex.Message;
                }
            }
            // Only failures are logged here. The error goes through the serializer so it becomes a
            // quoted, escaped JSON string, or null, and the doubled braces in the format produce
            // literal braces.
            if (success) return "{\"success\":true}";
            else { AppendLog(string.Format("操作失败: {0} - {1}", actionType, error)); return string.Format("{{\"success\":false,\"error\":{0}}}", serializer.Serialize(error)); }
        }

    }
}
