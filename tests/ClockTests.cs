/*
 * Checks the server's time-driven rules in two ways: by calling its private periodic methods
 * through Harness.Call on a bare GameState, or by running one clock tick with RunClockTo on a
 * started server whose timer is stopped. Time is counted in points of six hours, four to a day, so
 * point 400 is day 100. Each fact sets counters such as LastAutoWagePaymentTime or
 * LastEliteBreadTime itself, because the methods compare the current time with them to decide
 * whether a period has passed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using CivilizationServer.Shared;
using Xunit;

namespace CivilizationServer.Tests
{
    public class ClockTests
    {
        /// <summary>A started server whose one-second clock is stopped, so each test sets the time itself.</summary>
        static Harness Stopped(out Nation nation)
        {
            var h = new Harness();
            h.Start("甲国");
            h.StopClock();
            nation = h.Nations["甲国"];
            // Zeroed under the form's lockObj, the same lock held around CheckCompletedOperations,
            // so the calendar starts at its first moment.
            lock (h.Get<object>("lockObj")) nation.State.CurrentTimePoints = 0;
            nation.State.LastEventDay = int.MaxValue;   // no random event
            return h;
        }

        [Fact]
        public void Job24_ATickCompletesOperationsAndRunsTheCalendar()
        {
            using (var h = Stopped(out var nation))
            {
                h.Register("甲国");
                var s = nation.State;
                s.Morale = 90;
                s.EliteTroops = 2;
                Harness.Give(s, (ResourceType.Bread, 1000));
                s.Buildings.Add(BuildingType.Lumbermill1);
                s.Operations.Add(new GameOperation { Type = "Collect", Resource = ResourceType.Wood, Duration = 20 });
                s.Operations.Add(new GameOperation { Type = "Build", Building = BuildingType.WoodenHouse, Duration = 4 });
                s.Operations.Add(new GameOperation { Type = "Morale", ActionName = "娱乐", Duration = 4 });
                s.Operations.Add(new GameOperation { Type = "Smelt", Duration = 10, WageCopper = 5, Produced = new List<ResourceEntry> { new ResourceEntry { Type = ResourceType.Iron, Amount = 1 } } });
                s.CoinCopperAmount = 5;

                // One tick to point 400 covers 100 days: January's 31, February's 28 and March's
                // 31 make 90, and 10 more reach 11 April. The 2 elite troops eat one Bread each a
                // day, 200 of the 1000.
                h.RunClockTo(400);
                Assert.Empty(s.Operations);
                // 20 from the collect segments, 100 days of Lumbermill1; the wage doubles the iron.
                Assert.Equal(new[] { 120, 2, 800 }, new[] { s.Resources[ResourceType.Wood], s.Resources[ResourceType.Iron], s.Resources[ResourceType.Bread] });
                // The Smelt wage of 5 comes out of the 5 copper coins, leaving 0.
                Assert.Equal(new[] { 125, 96, 0 }, new[] { s.MaxPopulation, s.Morale, s.CoinCopperAmount });
                // Missed drill (3) and three missed supervisions (9).
                Assert.Equal(88, s.Prestige);
                Assert.Equal(Season.Summer, s.CurrentSeason);
                Assert.Equal("0001-04-11 00:00", s.GetGameDateTimeString());
            }
        }

        [Fact]
        public void CalendarCountsLeapYears()
        {
            // 41 points are 10 whole days and one six-hour point, so 11 January 06:00.
            Assert.Equal("0001-01-11 06:00", new GameState { CurrentTimePoints = 41 }.GetGameDateTimeString());
            // Three 365-day years plus 59 days reach 29 February of year 4, so years 1 to 3 have
            // no leap day and year 4 has one.
            Assert.Equal("0004-02-29 00:00", new GameState { CurrentTimePoints = (3 * 365 + 31 + 28) * 4 }.GetGameDateTimeString());
        }

        [Fact]
        public void PersonalTaxWalksTheBracketsThenTheTopRate()
        {
            using (var h = new Harness())
            {
                var s = new GameState { CivilCopper = 300, CivilAluminum = 200 };
                s.PersonalTaxSettings.TaxOnIncome = true;
                s.PersonalTaxSettings.Progressive = true;
                // The brackets are added highest first, yet the result matches walking them from
                // Min 0 upward.
                s.PersonalTaxSettings.Brackets.Add(new TaxBracket { Min = 100, Max = 300, Rate = 0.2 });
                s.PersonalTaxSettings.Brackets.Add(new TaxBracket { Min = 0, Max = 100, Rate = 0.1 });
                // 500 income: 10 + 40 + 200 at the top rate = 90, split 300:200.
                h.Call("CollectPersonalTax", s);
                // 90 split 300:200 gives 54 copper and 36 aluminium coins, leaving 246 and 164;
                // the copper left becomes last month's holding.
                Assert.Equal(new[] { 246, 164, 54, 36, 246 }, new[] { s.CivilCopper, s.CivilAluminum, s.CoinCopperAmount, s.CoinAluminumAmount, s.LastMonthCivilCopper });

                s.PersonalTaxSettings.TaxOnIncome = false;
                s.CivilCopper += 100;
                h.Call("CollectPersonalTax", s);
                // With TaxOnIncome off, this call takes nothing, but last month's holding still
                // moves to 346.
                Assert.Equal(new[] { 346, 54, 346 }, new[] { s.CivilCopper, s.CoinCopperAmount, s.LastMonthCivilCopper });

                // A month whose holdings shrank pays no tax.
                s.PersonalTaxSettings.TaxOnIncome = true;
                s.PersonalTaxSettings.Progressive = false;
                s.PersonalTaxSettings.LinearRate = 0.5;
                s.CivilCopper -= 100;
                h.Call("CollectPersonalTax", s);
                // 246 is 100 below the 346 recorded, so even the 0.5 linear rate takes nothing.
                Assert.Equal(new[] { 246, 164, 54, 36 }, new[] { s.CivilCopper, s.CivilAluminum, s.CoinCopperAmount, s.CoinAluminumAmount });
            }
        }

        [Fact]
        public void MonthEndTaxesPersonsYearEndTaxesCompanies()
        {
            using (var h = new Harness())
            {
                var s = new GameState();
                s.Companies.Add(new Company { Name = "钢铁公司", MonthlyProfit = 1000 });
                s.CorporateTaxSettings.LinearRate = 0.1;
                s.CivilCopper = 50;
                // 123 to 124 points crosses into 1 February: the holding of 50 is recorded, while
                // company profit is left alone.
                h.Call("CheckAutoTaxAndDividend", s, 123.0, 124.0);   // 01-31 18:00 to 02-01
                Assert.Equal(50, s.LastMonthCivilCopper);
                Assert.Equal(0, s.Companies[0].UndistributedProfit);
                // 1460 points are exactly 365 days, so this step crosses into year 2.
                h.Call("CheckAutoTaxAndDividend", s, 1459.0, 1460.0); // 12-31 18:00 to 0002-01-01
                // The dividend comes from the profit after the 100 of corporate tax: 900, 90% paid.
                Assert.Equal(new[] { 100, 860 }, new[] { s.CoinCopperAmount, s.CivilCopper });
                // 50 held plus the 810 paid out makes 860 civil copper; the remaining 90 is
                // compared to six decimal places.
                Assert.Equal(90, s.Companies[0].UndistributedProfit, 6);
            }
        }

        [Fact]
        public void WagesArePaidOnTheFifteenth()
        {
            using (var h = new Harness())
            {
                var s = new GameState { CoinCopperAmount = 100, Morale = 90, LastAutoWagePaymentTime = 60 };
                s.Buildings.AddRange(new[] { BuildingType.Sawmill, BuildingType.Kiln });
                // Point 180 is 45 days in, 15 February; the last payment at 60 leaves 120 points
                // to pay for.
                h.Call("PayAutoBuildingWages", s, 179.0, 180.0);      // 02-14 18:00 to 02-15
                // 30 a segment for 120 points over February's 112 segments: 32.14, rounded up.
                Assert.Equal(new[] { 67, 91 }, new[] { s.CoinCopperAmount, s.Morale });
                // The stored payment time is what stops the next call on the same day from paying
                // again.
                Assert.Equal(180, s.LastAutoWagePaymentTime);
                h.Call("PayAutoBuildingWages", s, 180.0, 181.0);      // later the same day: nothing more
                Assert.Equal(67, s.CoinCopperAmount);

                // Each running building is paid for its own time: two of them, twice the wage.
                s.Buildings.Add(BuildingType.Lumbermill1);
                s.LastAutoWagePaymentTime = 60;
                h.Call("PayAutoBuildingWages", s, 179.0, 180.0);
                // Two shares of 32.14 are 64.29, rounded up once to 65, so 2 of the 67 remain; the
                // rounding is applied to the total.
                Assert.Equal(2, s.CoinCopperAmount);

                s.CoinCopperAmount = 10;
                s.LastAutoWagePaymentTime = 180 - 120;
                h.Call("PayAutoBuildingWages", s, 179.0, 180.0);
                // When the wage cannot be met, the coin still drops to 0, morale ends at 42 and
                // prestige at 50.
                Assert.Equal(new[] { 0, 42, 50 }, new[] { s.CoinCopperAmount, s.Morale, s.Prestige });
            }
        }

        [Fact]
        public void WarPayComesFromOneCoinTypeOrCostsFifty()
        {
            using (var h = new Harness())
            {
                var s = new GameState { WarDeclarationTime = 0, CurrentTimePoints = 719, TroopsSent = 10, PayPerTroopPromised = 4,
                                        CoinCopperAmount = 30, CoinAluminumAmount = 50, MilitaryMorale = 80, Prestige = 80 };
                // Pay falls due 720 points after the declaration; at 719 nothing moves.
                h.Call("CheckWarPayment", s);
                Assert.Equal(50, s.CoinAluminumAmount);
                s.CurrentTimePoints = 720;
                h.Call("CheckWarPayment", s);
                // 10 troops at 4 each cost 40; the 30 copper coins fall short, so all 40 come from
                // the 50 aluminium coins. Military morale then reaches 100 and prestige 88, and
                // the declaration time is reset to -1.
                Assert.Equal(new[] { 30, 10, 100, 88 }, new[] { s.CoinCopperAmount, s.CoinAluminumAmount, s.MilitaryMorale, s.Prestige });
                Assert.Equal(-1, s.WarDeclarationTime);

                var split = new GameState { WarDeclarationTime = 0, CurrentTimePoints = 720, TroopsSent = 10, PayPerTroopPromised = 4,
                                            CoinCopperAmount = 30, CoinSilverAmount = 30, MilitaryMorale = 80, Prestige = 80 };
                h.Call("CheckWarPayment", split);
                // 30 copper and 30 silver would cover 40 together, but no single coin type can, so
                // nothing is paid and military morale and prestige each lose 50.
                Assert.Equal(new[] { 30, 30, 30, 30 }, new[] { split.CoinCopperAmount, split.CoinSilverAmount, split.MilitaryMorale, split.Prestige });
            }
        }

        [Fact]
        public void ConstructionAndMilitarismPenalties()
        {
            using (var h = new Harness())
            {
                GameState Busy(int actions, int wars, string policy = "")
                {
                    var s = new GameState { CurrentTimePoints = 200, Policy = policy };
                    // One extra start at point 50 sits 150 points before the current 200, older
                    // than the others at 150.
                    s.ActionStartTimes.AddRange(Enumerable.Repeat(150.0, actions).Concat(new[] { 50.0 }));
                    s.WarStartTimes.AddRange(Enumerable.Repeat(150.0, wars));
                    h.Call("CheckConstructionAbuse", s);
                    h.Call("CheckMilitarismAbuse", s);
                    return s;
                }
                var middle = Busy(13, 0);   // 8 past the allowance of 5
                Assert.Equal(new[] { 89, 99 }, new[] { middle.Morale, middle.Prestige });
                // Thirteen entries remain, so the start at point 50 was dropped and only recent
                // starts count toward the allowance.
                Assert.Equal(13, middle.ActionStartTimes.Count);
                var high = Busy(17, 0);     // 12 past
                Assert.Equal(new[] { 77, 91 }, new[] { high.Morale, high.Prestige });
                var wars = Busy(0, 4);      // 2 wars past
                Assert.Equal(new[] { 90, 94, 96 }, new[] { wars.Morale, wars.MilitaryMorale, wars.Prestige });
                var militarist = Busy(0, 4, "军功爵制");
                // Under the 军功爵制 policy the same four wars leave morale untouched; only morale is
                // checked here.
                Assert.Equal(100, militarist.Morale);
            }
        }

        [Fact]
        public void EliteTroopsEatBreadOrAreDismissed()
        {
            using (var h = Stopped(out var nation))
            {
                var s = nation.State;
                s.EliteTroops = 5;
                Harness.Give(s, (ResourceType.Bread, 2));
                // One day with 5 troops and 2 Bread: the 2 fed troops stay, the other 3 are
                // dismissed, and military morale and prestige end at 97.
                h.RunClockTo(4);
                Assert.Equal(new[] { 2, 97, 97, 0 }, new[] { s.EliteTroops, s.MilitaryMorale, s.Prestige, s.Resources[ResourceType.Bread] });
                Harness.Give(s, (ResourceType.Bread, 10));
                h.RunClockTo(8);
                // A second day feeds both troops, 2 of the 10 Bread.
                Assert.Equal(8, s.Resources[ResourceType.Bread]);

                // Troops first counted at point 100 eat from then on, a day at a time.
                s.LastEliteBreadTime = 0;
                s.CurrentTimePoints = 100;
                h.RunClockTo(101);
                h.RunClockTo(104);
                h.RunClockTo(105);
                // Only the tick at 104 completes a day counted from point 100, so just one meal of
                // 2 is taken across the three ticks.
                Assert.Equal(new[] { 2, 6 }, new[] { s.EliteTroops, s.Resources[ResourceType.Bread] });
            }
        }

        [Fact]
        public void CollectPaysItsPatternSegmentBySegment()
        {
            using (var h = new Harness())
            {
                var s = new GameState();
                var op = new GameOperation { Type = "Collect", Resource = ResourceType.Wood, Duration = 12 };
                var odd = new GameOperation { Type = "Collect", Resource = ResourceType.Stone, Duration = 13 };
                s.Operations.AddRange(new[] { op, odd });
                h.Call("ProcessSegmentProductions", s, 0.0, 9.0);
                // Running to point 9 pays 12 Wood and leaves the operation at segment 2, last paid
                // at point 8.
                Assert.Equal(new[] { 12, 2, 8 }, new[] { s.Resources[ResourceType.Wood], op.SegmentIndex, (int)op.LastSegmentTime });
                h.Call("ProcessSegmentProductions", s, 9.0, 40.0);
                // Running on to 40, past both durations, brings Wood to 20 in three Produced
                // entries. The 13-point Stone operation pays nothing, yet its segment index has
                // moved to 10.
                Assert.Equal(20, s.Resources[ResourceType.Wood]);
                Assert.Equal(3, op.Produced.Count);
                Assert.Equal(0, s.Resources[ResourceType.Stone]);
                Assert.Equal(10, odd.SegmentIndex);
            }
        }

        [Fact]
        public void UnpaidWageRefundsTheOperationPaidWageMultipliesIt()
        {
            using (var h = new Harness())
            {
                GameOperation Smelt() => new GameOperation { Type = "Smelt", Duration = 10, WageCopper = 5,
                    Produced = new List<ResourceEntry> { new ResourceEntry { Type = ResourceType.Iron, Amount = 1 } },
                    Consumed = new List<ResourceEntry> { new ResourceEntry { Type = ResourceType.IronOre, Amount = 1 } } };
                var s = new GameState { CoinCopperAmount = 4, Morale = 50, Prestige = 50 };
                s.Operations.Add(Smelt());
                // The 4 copper coins cannot meet the wage of 5, so the operation is dropped, its
                // IronOre given back and no Iron made; morale and prestige each lose 10.
                h.Call("CheckCompletedOperations", s, 0.0, 10.0);
                Assert.Empty(s.Operations);
                Assert.Equal(new[] { 1, 0, 40, 40 }, new[] { s.Resources[ResourceType.IronOre], s.Resources[ResourceType.Iron], s.Morale, s.Prestige });

                s.CoinCopperAmount = 5;
                s.Operations.Add(Smelt());
                h.Call("CheckCompletedOperations", s, 0.0, 10.0);
                // Paid in full, the wage doubles the output to 2 Iron, empties the coin and adds 1
                // morale.
                Assert.Equal(new[] { 2, 0, 41 }, new[] { s.Resources[ResourceType.Iron], s.CoinCopperAmount, s.Morale });
            }
        }

        [Fact]
        public void WeakRulerAndPowerfulMinisters()
        {
            using (var h = new Harness())
            {
                var s = new GameState { Prestige = 40, CurrentTimePoints = 10 };
                // Prestige 40 is low enough to set WeakRuler, which takes 10 prestige and leaves
                // military morale at 95.
                h.Call("CheckWeakRuler", s);
                Assert.True(s.WeakRuler);
                Assert.Equal(new[] { 30, 95 }, new[] { s.Prestige, s.MilitaryMorale });
                s.CurrentTimePoints = 310;   // two 120-point periods
                h.Call("CheckWeakRuler", s);
                // The two periods cost 4 more prestige and 1 more military morale.
                Assert.Equal(new[] { 26, 94 }, new[] { s.Prestige, s.MilitaryMorale });
                s.CurrentTimePoints = 320;   // the same period: nothing more
                h.Call("CheckWeakRuler", s);
                Assert.Equal(new[] { 26, 94 }, new[] { s.Prestige, s.MilitaryMorale });
                s.Prestige = 50;
                h.Call("CheckWeakRuler", s);
                Assert.False(s.WeakRuler);

                s.PowerfulMinisters = true;
                s.Power = 30;
                // Power 30 is enough for CheckPowerfulMinisters to clear the flag.
                h.Call("CheckPowerfulMinisters", s);
                Assert.False(s.PowerfulMinisters);
            }
        }
    }
}
