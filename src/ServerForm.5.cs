/*
 * Runs the once-per-second game clock and the money, production and upkeep rules it drives.
 * UpdateGameTime holds lockObj, turns real days since serverStartTime into global time points,
 * moves each nation's CurrentTimePoints up to that value and, when time advanced, runs the
 * per-nation helpers in a fixed order. Player-held nations also get slot and round resets,
 * collection segments, operation completions and the abuse and ruler checks. Money moves between
 * civil holdings (CivilCopper and its siblings) and the treasury (CoinCopperAmount and its
 * siblings). Due scheduled modifications are applied and removed at the end of each tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CivilizationServer
{
    public partial class ServerForm : Form
    {
        // 个人税（月结）
        private void CollectPersonalTax(GameState state)
        {
            // Snapshot of the three civil holdings, used both to measure income and to split the
            // tax across metals.
            double totalCopper = state.CivilCopper;
            double totalAluminum = state.CivilAluminum;
            double totalSilver = state.CivilSilver;

            // Income is the growth in civil holdings since the last settlement, summed across all
            // three metals. Spending can make it zero or negative; a month without growth is not
            // taxed.
            double income = totalCopper - state.LastMonthCivilCopper;
            income += (totalAluminum - state.LastMonthCivilAluminum);
            double silverIncome = totalSilver - state.LastMonthCivilSilver;
            income += silverIncome;
            if (income < 0) income = 0;

            double tax = 0;
            // With TaxOnIncome off, tax stays 0, but the baselines below are still reset, so
            // untaxed growth is not carried into next month.
            if (state.PersonalTaxSettings.TaxOnIncome)
            {
                // Progressive mode walks the brackets sorted by Min, and each band taxes at most
                // its width (Max - Min) of what is left. Example: bands 0-100 at 0.1 and 100-300
                // at 0.2, income 350: 100 gives 10, leaving 250; 200 gives 40, leaving 50; the
                // loop ends.
                if (state.PersonalTaxSettings.Progressive && state.PersonalTaxSettings.Brackets.Count > 0)
                {
                    double remaining = income;
                    // OrderBy builds a new list, so the order of the settings collection itself is
                    // not changed.
                    var brackets = state.PersonalTaxSettings.Brackets.OrderBy(b => b.Min).ToList();
                    for (int i = 0; i < brackets.Count; i++)
                    {
                        var b = brackets[i];
                        double lower = b.Min;
                        double upper = b.Max;
                        double taxable = Math.Min(remaining, upper - lower);
                        tax += taxable * b.Rate;
                        remaining -= taxable;
                        if (remaining <= 0) break;
                    }
                    // Income above the sum of all band widths is taxed at the rate of the bracket
                    // with the highest Min. In the example above, the last 50 at 0.2 adds 10, for
                    // a total of 60.
                    if (remaining > 0 && brackets.Count > 0)
                        tax += remaining * brackets.Last().Rate;
                }
                else
                {
                    // Flat mode also applies when Progressive is set but the bracket list is
                    // empty.
                    tax = income * state.PersonalTaxSettings.LinearRate;
                }
            }

            // The tax is taken from each metal in proportion to its share of civil holdings.
            // Example: copper 600, aluminum 300, silver 100, tax 50 gives 30, 15 and 5. With no
            // holdings, nothing is taken or credited.
            double totalBalance = totalCopper + totalAluminum + totalSilver;
            if (totalBalance > 0)
            {
                double copperTax = tax * (totalCopper / totalBalance);
                double aluminumTax = tax * (totalAluminum / totalBalance);
                double silverTax = tax * (totalSilver / totalBalance);

                // Each new balance is truncated to int and floored at 0. The treasury side below
                // truncates the tax share on its own.
                state.CivilCopper = Math.Max(0, (int)(totalCopper - copperTax));
                state.CivilAluminum = Math.Max(0, (int)(totalAluminum - aluminumTax));
                state.CivilSilver = Math.Max(0, (int)(totalSilver - silverTax));

                state.CoinCopperAmount += (int)copperTax;
                state.CoinAluminumAmount += (int)aluminumTax;
                state.CoinSilverAmount += (int)silverTax;
            }

            // The baseline is the balance after tax, so next month's income is growth measured
            // from the taxed balance.
            state.LastMonthCivilCopper = state.CivilCopper;
            state.LastMonthCivilAluminum = state.CivilAluminum;
            state.LastMonthCivilSilver = state.CivilSilver;
        }

        // 企业利润结算
        private void PayCorporateTaxAndDividends(GameState state)
        {
            // ToList takes a snapshot of the company list for the loop.
            foreach (var company in state.Companies.ToList())
            {
                double corpTax = 0;
                // Same band walk as the personal tax, using CorporateTaxSettings on MonthlyProfit.
                // The corporate tax has no on/off switch like TaxOnIncome.
                if (state.CorporateTaxSettings.Progressive && state.CorporateTaxSettings.Brackets.Count > 0)
                {
                    double remaining = company.MonthlyProfit;
                    var brackets = state.CorporateTaxSettings.Brackets.OrderBy(b => b.Min).ToList();
                    for (int i = 0; i < brackets.Count; i++)
                    {
                        var b = brackets[i];
                        double lower = b.Min;
                        double upper = b.Max;
                        double taxable = Math.Min(remaining, upper - lower);
                        corpTax += taxable * b.Rate;
                        remaining -= taxable;
                        if (remaining <= 0) break;
                    }
                    if (remaining > 0 && brackets.Count > 0)
                        corpTax += remaining * brackets.Last().Rate;
                }
                else
                {
                    corpTax = company.MonthlyProfit * state.CorporateTaxSettings.LinearRate;
                }
                // The whole corporate tax goes to the copper treasury, truncated to int.
                state.CoinCopperAmount += (int)corpTax;
                // Profit after the corporate tax is added to the retained pool before the dividend
                // is taken from it, so this month's profit counts toward the payout.
                company.UndistributedProfit += company.MonthlyProfit - corpTax;

                // Ninety percent of the retained pool is paid out and ten percent stays. Example:
                // empty pool, profit 1000, corporate tax 100: the pool becomes 900, the dividend
                // is 810 and 90 remains after the payout.
                double dividend = company.UndistributedProfit * 0.9;

                // Each company's dividend is run through the personal tax settings on its own, so
                // the brackets restart for every company.
                double dividendTax = 0;
                if (state.PersonalTaxSettings.TaxOnIncome)
                {
                    if (state.PersonalTaxSettings.Progressive && state.PersonalTaxSettings.Brackets.Count > 0)
                    {
                        double remaining = dividend;
                        var brackets = state.PersonalTaxSettings.Brackets.OrderBy(b => b.Min).ToList();
                        for (int i = 0; i < brackets.Count; i++)
                        {
                            var b = brackets[i];
                            double lower = b.Min;
                            double upper = b.Max;
                            double taxable = Math.Min(remaining, upper - lower);
                            dividendTax += taxable * b.Rate;
                            remaining -= taxable;
                            if (remaining <= 0) break;
                        }
                        if (remaining > 0 && brackets.Count > 0)
                            dividendTax += remaining * brackets.Last().Rate;
                    }
                    else
                    {
                        dividendTax = dividend * state.PersonalTaxSettings.LinearRate;
                    }
                }
                double netDividend = dividend - dividendTax;
                // The net dividend is credited to civil copper only and the dividend tax to the
                // copper treasury, both truncated.
                state.CivilCopper += (int)netDividend;
                state.CoinCopperAmount += (int)dividendTax;
                // The gross dividend, tax included, leaves the retained pool.
                company.UndistributedProfit -= dividend;
            }
        }

        // 自动建筑工资
        private void PayAutoBuildingWages(GameState state, double oldTime, double newTime)
        {
            // A zero stamp means no wage has been paid yet, so the nation's current time is taken
            // as the start of the pay period.
            double lastPayment = state.LastAutoWagePaymentTime;
            if (lastPayment == 0) lastPayment = state.CurrentTimePoints;

            DateTime oldDate = GetGameDateTimeFromPoints(oldTime);
            DateTime newDate = GetGameDateTimeFromPoints(newTime);
            // Wages are considered only on a tick that crosses into a new calendar day.
            if (oldDate.Date != newDate.Date)
            {
                // Wages are paid on the tick that enters day 15 of a month. A tick that jumps past
                // the 15th pays nothing for that month.
                if (newDate.Day == 15 && (oldDate.Day < 15 || oldDate.Month != newDate.Month))
                {
                    // The pay period is split into four segments per day of the month the tick
                    // started in. A 30-day month gives 120.
                    int daysInMonth = DateTime.DaysInMonth(oldDate.Year, oldDate.Month);
                    int totalSegments = daysInMonth * 4;

                    double totalOperatingTime = 0;
                    foreach (var b in state.Buildings)
                    {
                        // Only buildings in AutoProductionBuildings.List count. A building with no
                        // BuildingShutdown entry counts as running.
                        if (!AutoProductionBuildings.List.Contains(b)) continue;
                        if (state.BuildingShutdown.ContainsKey(b) && state.BuildingShutdown[b]) continue;
                        double operatingSeconds = newTime - lastPayment;
                        totalOperatingTime += operatingSeconds;
                    }

                    // Each running building earns 30 per segment of the pay period. Example: 120
                    // points since the last payment in a 30-day month is 120 / 120 = 1 segment, so
                    // 30 per building and 90 for three buildings.
                    int salaryPerSegment = 30;
                    double totalWage = 0;
                    foreach (var b in state.Buildings)
                    {
                        if (!AutoProductionBuildings.List.Contains(b)) continue;
                        if (state.BuildingShutdown.ContainsKey(b) && state.BuildingShutdown[b]) continue;
                        double operatingTimeSeconds = (newTime - lastPayment) / totalSegments;
                        totalWage += salaryPerSegment * operatingTimeSeconds;
                    }

                    // The wage is rounded up to whole coins and paid from the sum of all three
                    // treasury metals.
                    int totalNeeded = (int)Math.Ceiling(totalWage);
                    int totalCoins = state.CoinCopperAmount + state.CoinAluminumAmount + state.CoinSilverAmount;
                    if (totalCoins >= totalNeeded)
                    {
                        // Copper and aluminum pay shares proportional to their holdings, rounded
                        // up, and silver pays the rest. Example: 90 needed with copper 100,
                        // aluminum 50 and silver 50: ceil(45) = 45, ceil(22.5) = 23, silver 22.
                        // Rounding up can make the silver share negative, so it is floored at 0.
                        int copperNeed = totalCoins > 0 ? (int)Math.Ceiling(totalNeeded * (double)state.CoinCopperAmount / totalCoins) : 0;
                        int aluminumNeed = totalCoins > 0 ? (int)Math.Ceiling(totalNeeded * (double)state.CoinAluminumAmount / totalCoins) : 0;
                        int silverNeed = totalNeeded - copperNeed - aluminumNeed;
                        if (silverNeed < 0) silverNeed = 0;
                        state.CoinCopperAmount -= copperNeed;
                        state.CoinAluminumAmount -= aluminumNeed;
                        state.CoinSilverAmount -= silverNeed;
                        // A full payment raises morale and prestige by 1 each, capped at 100.
                        state.Morale = Math.Min(100, state.Morale + 1);
                        state.Prestige = Math.Min(100, state.Prestige + 1);
                    }
                    else
                    {
                        // If the treasury cannot cover the wage, all three treasury metals are
                        // emptied and morale and prestige fall by 50 each, floored at 0.
                        state.CoinCopperAmount = 0;
                        state.CoinAluminumAmount = 0;
                        state.CoinSilverAmount = 0;
                        state.Morale = Math.Max(0, state.Morale - 50);
                        state.Prestige = Math.Max(0, state.Prestige - 50);
                    }
                    // The stamp moves on every pay day, whether or not the wage was covered.
                    state.LastAutoWagePaymentTime = newTime;
                }
            }
        }

        // 更新游戏时间（每秒触发）
        private void UpdateGameTime(object state)
        {
            // The whole tick runs under lockObj, so nation states and scheduledModifications
            // change as one step with respect to any other code holding the same lock.
            lock (lockObj)
            {
                double totalDays = (DateTime.UtcNow - serverStartTime).TotalDays;
                // Time is recomputed from serverStartTime on every tick, not incremented, so a
                // late or skipped tick is made up on the next one. At 32 points per real day and 4
                // points per game day, one real day is eight game days.
                double newGlobalTimePoints = totalDays * 32;

                double oldGlobal = globalTimePoints;
                globalTimePoints = newGlobalTimePoints;

                foreach (var nation in nations.Values)
                {
                    var st = nation.State;
                    double oldTime = st.CurrentTimePoints;
                    st.CurrentTimePoints = globalTimePoints;

                    // All per-nation processing needs time to have moved forward since the
                    // nation's last tick. Each helper receives the old and new times so it can
                    // count whole days or segments across the gap.
                    if (globalTimePoints > oldTime)
                    {
                        ProcessBuildingProduction(st, oldTime, globalTimePoints);
                        UpdateSeason(st);
                        CheckRandomEvent(st);
                        CheckAutoTaxAndDividend(st, oldTime, globalTimePoints);
                        PayAutoBuildingWages(st, oldTime, globalTimePoints);

                        double lastEliteBread = st.LastEliteBreadTime;
                        // A zero stamp means the nation has never fed its elite troops, so the
                        // stamp is set to this tick's oldTime and counting starts there instead of
                        // from time zero. Otherwise the first tick would charge for every day since
                        // server start.
                        if (lastEliteBread == 0) lastEliteBread = st.LastEliteBreadTime = oldTime;
                        // One bread per elite soldier per whole day of 4 points. Example: 10
                        // troops and 9 points elapsed give 2 days, so 20 bread.
                        double elapsedSinceLast = globalTimePoints - lastEliteBread;
                        int completedDays = (int)(elapsedSinceLast / 4);
                        if (completedDays > 0 && st.EliteTroops > 0)
                        {
                            int need = st.EliteTroops * completedDays;
                            var resources = st.Resources;
                            int currentBread = resources.ContainsKey(ResourceType.Bread) ? resources[ResourceType.Bread] : 0;
                            // When the stock covers the need, it is simply reduced.
                            if (currentBread >= need)
                            {
                                resources[ResourceType.Bread] = currentBread - need;
                                st.Resources = resources;
                            }
                            else
                            {
                                // Troops that the bread cannot feed on every elapsed day.
                                int shortfall = st.EliteTroops - currentBread / completedDays;

                                // Example: 10 troops, 2 days, 12 bread: 12 / 2 = 6 can be fed, so
                                // 4 are dismissed, and military morale and prestige each drop by 4
                                // while the bread goes to 0.
                                if (currentBread > 0)
                                {
                                    resources[ResourceType.Bread] = 0;
                                    st.Resources = resources;
                                }
                                if (shortfall > 0)
                                {
                                    st.EliteTroops -= shortfall;
                                    st.MilitaryMorale = Math.Max(0, st.MilitaryMorale - shortfall);
                                    st.Prestige = Math.Max(0, st.Prestige - shortfall);
                                    AppendLog($"{nation.Name} 因面包不足，{shortfall}名精兵被裁撤");
                                }
                            }
                            // The stamp moves by whole days only, so a fraction carries over. With
                            // 9 points elapsed it moves 8 and keeps 1 for the next tick.
                            st.LastEliteBreadTime += completedDays * 4;
                        }

                        // The steps below run only for nations with a PlayerId.
                        if (!string.IsNullOrEmpty(nation.PlayerId))
                        {
                            // A slot is one whole time point. Crossing an integer boundary resets
                            // the per-slot action count.
                            int oldSlot = (int)oldTime;
                            int newSlot = (int)globalTimePoints;
                            if (newSlot > oldSlot)
                            {
                                st.TimeSlotActionsUsed = 0;
                            }

                            // A round is 32 points. RoundResetTime is set to the current time, not
                            // moved forward by 32, so the next round counts from the tick that
                            // detected this one.
                            if (globalTimePoints - st.RoundResetTime >= 32) // 新回合
                            {
                                st.RoundResetTime = globalTimePoints;
                                st.ActionsUsedThisRound = 0;
                                st.UpdateMaxActions();
                            }

                            // Segment output for collection operations runs before completions, so
                            // a collection finishing this tick first credits its last segments.
                            ProcessSegmentProductions(st, oldTime, globalTimePoints);
                            CheckCompletedOperations(st, oldTime, globalTimePoints);
                            CheckConstructionAbuse(st);
                            CheckMilitarismAbuse(st);
                            CheckWeakRuler(st);
                            CheckPowerfulMinisters(st);
                            CheckWarPayment(st);
            CheckDrillAndSupervisionPenalty(st);
                        }
                    }
                }

                // 处理预定修改
                var toApply = scheduledModifications.Where(m => globalTimePoints >= m.TargetTimePoints).ToList();
                // The due list is a copy, so entries can be removed from scheduledModifications
                // inside the loop. Each modification runs once and is then removed, even when its
                // nation no longer exists.
                foreach (var mod in toApply)
                {
                    ApplyScheduledModification(mod);
                    scheduledModifications.Remove(mod);
                }
            }
        }

        private void ApplyScheduledModification(ScheduledModification mod)
        {
            // An unknown nation name makes the modification a no-op. The caller still removes it.
            if (!nations.ContainsKey(mod.NationName)) return;
            var nation = nations[mod.NationName];
            var state = nation.State;
            if (mod.ResourceChanges != null)
            {
                var res = state.Resources;
                foreach (var kvp in mod.ResourceChanges)
                {
                    // An existing resource gets the change, floored at 0. For example, 5 with a
                    // change of -8 becomes 0. A missing resource is created only by a positive
                    // change, and a negative change to a missing resource is ignored.
                    if (res.ContainsKey(kvp.Key))
                    {
                        int newVal = res[kvp.Key] + kvp.Value;
                        res[kvp.Key] = Math.Max(0, newVal);
                    }
                    else if (kvp.Value > 0)
                    {
                        res[kvp.Key] = kvp.Value;
                    }
                }
                state.Resources = res;
            }
            // Each coin and civil change applies only when present and floors the result at 0.
            if (mod.CoinCopperChange.HasValue)
                state.CoinCopperAmount = Math.Max(0, state.CoinCopperAmount + mod.CoinCopperChange.Value);
            if (mod.CoinAluminumChange.HasValue)
                state.CoinAluminumAmount = Math.Max(0, state.CoinAluminumAmount + mod.CoinAluminumChange.Value);
            if (mod.CoinSilverChange.HasValue)
                state.CoinSilverAmount = Math.Max(0, state.CoinSilverAmount + mod.CoinSilverChange.Value);

            if (mod.CivilCopperChange.HasValue)
                state.CivilCopper = Math.Max(0, state.CivilCopper + mod.CivilCopperChange.Value);
            if (mod.CivilAluminumChange.HasValue)
                state.CivilAluminum = Math.Max(0, state.CivilAluminum + mod.CivilAluminumChange.Value);
            if (mod.CivilSilverChange.HasValue)
                state.CivilSilver = Math.Max(0, state.CivilSilver + mod.CivilSilverChange.Value);

            AppendLog($"预定修改已执行: {mod.NationName} - {mod.Description}");
        }

        // 段产出处理
        private void ProcessSegmentProductions(GameState state, double oldTime, double newTime)
        {
            // Only Collect and CollectWild operations produce per segment. ToList takes a snapshot
            // of them.
            var collectOps = state.Operations.Where(o => o.Type == "Collect" || o.Type == "CollectWild").ToList();
            foreach (var op in collectOps)
            {
                double elapsed = newTime - op.LastSegmentTime;
                // A segment is 4 points. Example: LastSegmentTime 10 and newTime 19 give 2
                // completed segments, and the 1 left over waits for the next tick.
                int completedSegments = (int)(elapsed / 4);
                if (completedSegments > 0)
                {
                    // The truncated Duration selects a per-segment amount list in SegmentPatterns.
                    // Segment indexes past the end of the list yield nothing.
                    int actualD = (int)op.Duration;
                    if (SegmentPatterns.ContainsKey(actualD))
                    {
                        var pattern = SegmentPatterns[actualD];
                        for (int i = 0; i < completedSegments; i++)
                        {
                            int idx = op.SegmentIndex + i;
                            if (idx < pattern.Count)
                            {
                                int amount = pattern[idx];
                                var resources = state.Resources;
                                resources[op.Resource] = resources[op.Resource] + amount;
                                state.Resources = resources;
                                if (op.Produced == null) op.Produced = new List<ResourceEntry>();
                                // Every credited segment is also recorded in Produced.
                                op.Produced.Add(new ResourceEntry { Type = op.Resource, Amount = amount });
                            }
                        }
                    }
                    // Index and time advance by whole segments even when no pattern matches the
                    // duration, so the segments are not counted again.
                    op.SegmentIndex += completedSegments;
                    op.LastSegmentTime += completedSegments * 4;
                }
            }
        }

        // 检查完成的操作
        private void CheckCompletedOperations(GameState state, double oldTime, double newTime)
        {
            // The window is (oldTime, newTime], so an operation completing exactly at oldTime was
            // handled on the previous tick and each operation completes once.
            var completed = state.Operations.Where(o => o.CompletionTime > oldTime && o.CompletionTime <= newTime).ToList();

            foreach (var op in completed)
            {
                // Each metal's wage is checked against its own treasury metal. The total is used
                // only for the skip test and the bonus.
                int totalWage = op.WageCopper + op.WageAluminum + op.WageSilver;
                if (totalWage > 0)
                {
                    bool hasEnough = true;
                    if (op.WageCopper > 0 && state.CoinCopperAmount < op.WageCopper) hasEnough = false;
                    if (op.WageAluminum > 0 && state.CoinAluminumAmount < op.WageAluminum) hasEnough = false;
                    if (op.WageSilver > 0 && state.CoinSilverAmount < op.WageSilver) hasEnough = false;

                    // An unpaid operation costs 10 morale and 10 prestige, refunds its consumed
                    // inputs and is removed without its outcome.
                    if (!hasEnough)
                    {
                        state.Morale = Math.Max(0, state.Morale - 10);
                        state.Prestige = Math.Max(0, state.Prestige - 10);
                        if (op.Consumed != null)
                        {
                            var resources = state.Resources;
                            foreach (var consumed in op.Consumed)
                                resources[consumed.Type] = resources[consumed.Type] + consumed.Amount;
                            state.Resources = resources;
                        }
                        AppendLog($"操作 {op.Type} 因工资不足失败");
                        state.Operations.Remove(op);
                        continue;
                    }

                    state.CoinCopperAmount -= op.WageCopper;
                    state.CoinAluminumAmount -= op.WageAluminum;
                    state.CoinSilverAmount -= op.WageSilver;
                    state.Morale = Math.Min(100, state.Morale + 1);
                    state.Prestige = Math.Min(100, state.Prestige + 1);
                }

                // 多发倍数
                int bonus = 1 + totalWage / 5;

                // bonus is 1 + totalWage / 5 with integer division. A wage of 0 to 4 gives 1, 5
                // gives 2 and 12 gives 3. It multiplies most yields below.
                switch (op.Type)
                {
                    // Collection yields were already credited per segment, so completion only
                    // removes the operation.
                    case "Collect":
                    case "CollectWild":
                        break;

                    case "Build":
                        // BuildEffects holds optional per-building actions. A building with no
                        // entry is only added to Buildings.
                        state.Buildings.Add(op.Building);
                        if (BuildEffects.ContainsKey(op.Building))
                            BuildEffects[op.Building](state);
                        ToolType tool = ToolType.None;
                        // Tool buildings also increase the matching tool count, which starts at 0
                        // when absent.
                        if (op.Building == BuildingType.StoneAxe) tool = ToolType.StoneAxe;
                        else if (op.Building == BuildingType.StonePickaxe) tool = ToolType.StonePickaxe;
                        else if (op.Building == BuildingType.IronAxe) tool = ToolType.IronAxe;
                        else if (op.Building == BuildingType.IronPickaxe) tool = ToolType.IronPickaxe;
                        else if (op.Building == BuildingType.Saw) tool = ToolType.Saw;
                        else if (op.Building == BuildingType.Drill) tool = ToolType.Drill;
                        if (tool != ToolType.None)
                        {
                            if (!state.Tools.ContainsKey(tool)) state.Tools[tool] = 0;
                            state.Tools[tool]++;
                        }
                        // Two building types produce goods on completion: 10 × bonus of one, 1 ×
                        // bonus of the other.
                        if (op.Building == BuildingType.FermentedDough)
                        {
                            int amount = 10;
                            int extra = amount * bonus;
                            var resources = state.Resources;
                            resources[ResourceType.FermentedDough] = resources[ResourceType.FermentedDough] + extra;
                            state.Resources = resources;
                        }
                        else if (op.Building == BuildingType.Bread)
                        {
                            int amount = 1;
                            int extra = amount * bonus;
                            var resources = state.Resources;
                            resources[ResourceType.Bread] = resources[ResourceType.Bread] + extra;
                            state.Resources = resources;
                        }
                        break;

                    case "Smelt":
                        // Each recorded output entry is added again, multiplied by bonus.
                        if (op.Produced != null)
                        {
                            foreach (var entry in op.Produced)
                            {
                                int amount = entry.Amount;
                                int extra = amount * bonus;
                                var resources = state.Resources;
                                resources[entry.Type] = resources[entry.Type] + extra;
                                state.Resources = resources;
                            }
                        }
                        break;

                    case "Chemical":
                        if (op.Produced != null)
                        {
                            foreach (var entry in op.Produced)
                            {
                                int amount = entry.Amount;
                                int extra = amount * bonus;
                                var resources = state.Resources;
                                resources[entry.Type] = resources[entry.Type] + extra;
                                state.Resources = resources;
                            }
                        }
                        break;

                    case "Plant":
                        ResourceType cropResource;
                        // Three crop names map to Linen or Wheat, and any other name yields
                        // Cabbage.
                        if (op.CropType == "亚麻") cropResource = ResourceType.Linen;
                        else if (op.CropType == "春小麦") cropResource = ResourceType.Wheat;
                        else if (op.CropType == "冬小麦") cropResource = ResourceType.Wheat;
                        else cropResource = ResourceType.Cabbage;

                        // The yield is 20 × bonus, or 5 × bonus with +1 morale when op.Amount is
                        // 1. With bonus 2 that is 40 or 10.
                        int baseAmount = 20;
                        int extraAmount = baseAmount * bonus;
                        if (op.Amount == 1)
                        {
                            baseAmount = 5;
                            extraAmount = baseAmount * bonus;
                        }
                        var resourcesCrop = state.Resources;
                        resourcesCrop[cropResource] = resourcesCrop[cropResource] + extraAmount;
                        state.Resources = resourcesCrop;

                        if (op.Amount == 1)
                        {
                            state.Morale = Math.Min(100, state.Morale + 1);
                        }
                        break;

                    case "Hunt":
                        // The first hunt name adds a pig and 10 × bonus pork. The second adds a
                        // cow, 20 × bonus beef and 5 × bonus leather. Other names yield nothing.
                        if (op.ActionName == "野猪")
                        {
                            state.Pigs++;
                            int baseMeat = 10;
                            int extraMeat = baseMeat * bonus;
                            var resources = state.Resources;
                            resources[ResourceType.Pork] = resources[ResourceType.Pork] + extraMeat;
                            state.Resources = resources;
                        }
                        else if (op.ActionName == "野牛")
                        {
                            state.Cows++;
                            int baseMeat = 20;
                            int baseLeather = 5;
                            int extraMeat = baseMeat * bonus;
                            int extraLeather = baseLeather * bonus;
                            var resources = state.Resources;
                            resources[ResourceType.Beef] = resources[ResourceType.Beef] + extraMeat;
                            resources[ResourceType.Leather] = resources[ResourceType.Leather] + extraLeather;
                            state.Resources = resources;
                        }
                        break;

                    case "Tame":
                        // Taming adds one dog or one cat by action name. Other names do nothing.
                        if (op.ActionName == "狼")
                        {
                            state.Dogs++;
                        }
                        else if (op.ActionName == "野猫")
                        {
                            state.Cats++;
                        }
                        break;

                    case "Morale":
                        // Morale actions run a delegate looked up by action name. Unknown names do
                        // nothing.
                        if (MoraleActions.ContainsKey(op.ActionName))
                            MoraleActions[op.ActionName](state);
                        break;

                    case "CastCoin":
                        // Coin entries go straight to the treasury at their recorded amount, with
                        // no bonus.
                        if (op.Produced != null)
                        {
                            foreach (var entry in op.Produced)
                            {
                                if (entry.Type == ResourceType.CoinCopper)
                                    state.CoinCopperAmount += entry.Amount;
                                else if (entry.Type == ResourceType.CoinAluminum)
                                    state.CoinAluminumAmount += entry.Amount;
                                else if (entry.Type == ResourceType.CoinSilver)
                                    state.CoinSilverAmount += entry.Amount;
                            }
                        }
                        break;

                    // Preparing and declaring war have no effect when they complete.
                    case "PrepareWar":
                        break;

                    case "DeclareWar":
                        break;

                    case "Attack":
                    case "Bomb":
                        // Attack adds 15 and Bomb adds 30 to the enemy's SurrenderProgress. At 100
                        // or more, the enemy's CurrentEnemy is cleared and its progress reset.
                        // Example: 80 + 30 = 110 resets it.
                        int reduction = (op.Type == "Bomb") ? 30 : 15;
                        if (nations.ContainsKey(op.EnemyNation))
                        {
                            var enemyState = nations[op.EnemyNation].State;
                            enemyState.SurrenderProgress += reduction;
                            if (enemyState.SurrenderProgress >= 100.0)
                            {
                                enemyState.CurrentEnemy = null;
                                enemyState.SurrenderProgress = 0.0;
                            }
                        }
                        break;

                    case "Manufacture":
                        // Manufacture adds each recorded output entry multiplied by bonus, as
                        // Smelt does.
                        if (op.Produced != null)
                        {
                            foreach (var entry in op.Produced)
                            {
                                int amount = entry.Amount;
                                int extra = amount * bonus;
                                var resources = state.Resources;
                                resources[entry.Type] = resources[entry.Type] + extra;
                                state.Resources = resources;
                            }
                        }
                        break;

                    case "FireCannon":
                        // Cannon fire adds 40 to the enemy's SurrenderProgress, with the same
                        // reset at 100.
                        if (nations.ContainsKey(op.EnemyNation))
                        {
                            var enemyState = nations[op.EnemyNation].State;
                            enemyState.SurrenderProgress += 40.0;
                            if (enemyState.SurrenderProgress >= 100.0)
                            {
                                enemyState.CurrentEnemy = null;
                                enemyState.SurrenderProgress = 0.0;
                            }
                        }
                        break;
                }

                // Every completed operation is removed, whatever its type.
                state.Operations.Remove(op);
            }
        }

        // 处理建筑产出
        private void ProcessBuildingProduction(GameState state, double oldTime, double newTime)
        {
            foreach (var building in state.Buildings)
            {
                // Only buildings with a BuildingProduction entry produce: Item1 is the resource
                // and Item2 the amount per day.
                if (!BuildingProduction.ContainsKey(building)) continue;

                var prod = BuildingProduction[building];
                // A building seen for the first time starts counting at oldTime, so it gets no
                // output for time before this tick.
                if (!state.LastBuildingOutputTime.ContainsKey(building))
                    state.LastBuildingOutputTime[building] = oldTime;

                double lastOutput = state.LastBuildingOutputTime[building];
                double elapsed = newTime - lastOutput;
                // Days are whole 4-point steps. Example: stamp 0 and newTime 10 give 2 days of
                // output, and the stamp moves to 8.
                int completedDays = (int)(elapsed / 4);
                if (completedDays > 0)
                {
                    var resources = state.Resources;
                    resources[prod.Item1] = resources[prod.Item1] + completedDays * prod.Item2;
                    state.Resources = resources;
                    state.LastBuildingOutputTime[building] = lastOutput + completedDays * 4;
                }
            }
        }

        // 检查建造滥用
        private void CheckConstructionAbuse(GameState state)
        {
            double currentTime = state.CurrentTimePoints;
            double windowSize = 28 * 4; // 28天
            // The check runs once per 112-point window of 28 days, counted from the last check.
            if (currentTime - state.LastConstructionCheckTime >= windowSize)
            {
                double cutoff = currentTime - windowSize;
                int count = state.ActionStartTimes.Count(t => t > cutoff);
                // The allowed number of action starts is Population / 20, plus 2 or minus 3
                // depending on policy.
                int buildLimit = (state.Population / 20);
                if (state.Policy == "无为而治") buildLimit += 2;
                else if (state.Policy == "军功爵制") buildLimit -= 3;

                if (count > buildLimit)
                {
                    int excess = count - buildLimit;
                    int moraleLoss = 0;
                    int prestigeLoss = 0;
                    // The penalty rises in tiers. Excess 8 costs 5 + 6 = 11 morale and 1 prestige.
                    // Excess 12 costs 15 + 8 = 23 morale and 5 + 4 = 9 prestige.
                    if (excess <= 5) moraleLoss = excess;
                    else if (excess <= 10) { moraleLoss = 5 + (excess - 5) * 2; prestigeLoss = (excess - 5) / 2; }
                    else { moraleLoss = 15 + (excess - 10) * 4; prestigeLoss = 5 + (excess - 10) * 2; }
                    state.Morale = Math.Max(0, state.Morale - moraleLoss);
                    state.Prestige = Math.Max(0, state.Prestige - prestigeLoss);
                }
                // Start times outside the window are pruned so they are not counted again.
                state.ActionStartTimes.RemoveAll(t => t <= cutoff);
                state.LastConstructionCheckTime = currentTime;
            }
        }

        // 检查军国主义滥用
        private void CheckMilitarismAbuse(GameState state)
        {
            double currentTime = state.CurrentTimePoints;
            double windowSize = 15 * 4; // 15天
            // The check runs once per 60-point window of 15 days. The war-start limit is 2, 1
            // under one policy and unlimited under another.
            if (currentTime - state.LastMilitarismCheckTime >= windowSize)
            {
                double cutoff = currentTime - windowSize;
                int count = state.WarStartTimes.Count(t => t > cutoff);
                int buildLimit = 2;
                if (state.Policy == "无为而治") buildLimit = 1;
                else if (state.Policy == "军功爵制") buildLimit = int.MaxValue;

                if (count > buildLimit)
                {
                    // Each war start over the limit costs 5 morale, 3 military morale and 2
                    // prestige. Excess 2 costs 10, 6 and 4.
                    int excess = count - buildLimit;
                    int moraleLoss = excess * 5;
                    int militaryMoraleLoss = excess * 3;
                    int prestigeLoss = excess * 2;
                    state.Morale = Math.Max(0, state.Morale - moraleLoss);
                    state.MilitaryMorale = Math.Max(0, state.MilitaryMorale - militaryMoraleLoss);
                    state.Prestige = Math.Max(0, state.Prestige - prestigeLoss);
                }
                state.WarStartTimes.RemoveAll(t => t <= cutoff);
                state.LastMilitarismCheckTime = currentTime;
            }
        }

        // 检查弱势君主
        private void CheckWeakRuler(GameState state)
        {
            // 365 game days at 4 points each is 1460 points. For the passive policy, the
            // weak-ruler state starts once total game time passes that point, whatever the
            // prestige.
            double weakTimeLimit = 365 * TimePointsPerGameDay; // 1460点
            // Prestige below 50 always meets the condition, whatever the policy.
            bool conditionMet = false;
            if (state.Prestige < 50)
                conditionMet = true;
            else if (state.Policy == "无为而治" && state.CurrentTimePoints > weakTimeLimit)
                conditionMet = true;

            if (conditionMet)
            {
                // On entering the weak state, the start time is stamped, the charged periods are
                // reset, and a one-time 10 prestige and 5 military morale are lost.
                if (!state.WeakRuler)
                {
                    state.WeakRuler = true;
                    state.WeakRulerStartTime = (int)state.CurrentTimePoints;
                    state.WeakRulerPeriodsCharged = 0;
                    state.Prestige = Math.Max(0, state.Prestige - 10);
                    state.MilitaryMorale = Math.Max(0, state.MilitaryMorale - 5);
                }
                else
                {
                    // While the ruler stays weak, the check that completes a 120-point period
                    // charges a loss based on the full periods since the start. For example, 300
                    // points after the start gives 2 periods, costing 4 prestige and 1 military
                    // morale on that tick, and nothing more until the third period is complete.
                    int weakDays = (int)((state.CurrentTimePoints - state.WeakRulerStartTime) / 120.0);
                    if (weakDays > state.WeakRulerPeriodsCharged)
                    {
                        state.WeakRulerPeriodsCharged = weakDays;
                        int prestigeLoss = weakDays * 2;
                        int militaryMoraleLoss = weakDays / 2;
                        state.Prestige = Math.Max(0, state.Prestige - prestigeLoss);
                        state.MilitaryMorale = Math.Max(0, state.MilitaryMorale - militaryMoraleLoss);
                    }
                }
            }
            else
            {
                // Leaving the weak state only clears the flag. The start time and periods are
                // reset on the next entry.
                state.WeakRuler = false;
            }
        }

        // 检查权臣
        private void CheckPowerfulMinisters(GameState state)
        {
            // Below 30 power, each call has a 10 percent chance to set the flag, and it stays set
            // until power reaches 30.
            if (state.Power < 30)
            {
                if (!state.PowerfulMinisters && new Random().Next(100) < 10)
                    state.PowerfulMinisters = true;
            }
            else
            {
                state.PowerfulMinisters = false;
            }
        }

        // 随机事件触发
        private void CheckRandomEvent(GameState state)
        {
            // A game day is 4 points, and the event roll happens once per new day.
            int day = (int)(state.CurrentTimePoints / 4);
            if (day > state.LastEventDay)
            {
                state.LastEventDay = day;
                // One generator for both draws: two made at once would share a seed.
                var random = new Random();
                // There is a 5 percent chance of an event each day, chosen uniformly from the four
                // entries and applied by matching a keyword in its text.
                if (random.Next(100) < 5)
                {
                    string[] events = { "丰收: 民心+5", "瘟疫: 人口-10, 民心-5", "野兽袭击: 军心-5", "发现矿脉: 获得10铁矿" };
                    string ev = events[random.Next(events.Length)];
                    if (ev.Contains("丰收")) state.Morale = Math.Min(100, state.Morale + 5);
                    else if (ev.Contains("瘟疫")) { state.Population = Math.Max(0, state.Population - 10); state.Morale = Math.Max(0, state.Morale - 5); }
                    else if (ev.Contains("野兽")) state.MilitaryMorale = Math.Max(0, state.MilitaryMorale - 5);
                    else if (ev.Contains("矿脉")) { var res = state.Resources; res[ResourceType.IronOre] += 10; state.Resources = res; }
                }
            }
        }
    }
}
