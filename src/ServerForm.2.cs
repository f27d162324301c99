/*
 * Builds the server's fixed rule tables inside one method, InitializeData, which assigns a newly
 * created dictionary to each field of the partial ServerForm class. The tables cover collect and
 * smelt times, tool bonuses, morale and policy delegates, crop data, building inputs, tools,
 * population minimums, output, durations and build effects, plus chemistry and taming recipes.
 * Several tables link to each other through names: resource keys that match building kinds, and
 * chemistry recipes that name a building as text. The class constant TimePointsPerRealDay is used
 * both as a key and as a value, so its value shapes several entries.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using Microsoft.VisualBasic.Devices;

using Microsoft.Win32;

namespace CivilizationServer
{
    public partial class ServerForm : Form
    {
        /// <summary>
        /// Each statement replaces a whole field with a fresh dictionary, so calling this again
        /// drops any runtime edits to these tables and rebuilds them in their original state.
        /// Collection initializers call Add for each pair, so a duplicate key in any table throws
        /// ArgumentException here and stops the rest of the assignments.
        /// </summary>
        void InitializeData()
        {
            // Maps a count to a list of segment lengths. Every list sums to 20, and each row is
            // one element longer than the row before. For example, key 24 gives 3+3+3+3+3+5 = 20
            // across six parts, and key 40 gives ten 2s. TimePointsPerRealDay is used as a key
            // next to the literal keys, so it must differ from 8, 12, 16, 20, 24, 28, 36 and 40.
            // Otherwise Add throws on the duplicate key.
            SegmentPatterns = new Dictionary<int, List<int>> {
                {8, new List<int>{10,10}}, {12, new List<int>{6,6,8}}, {16, new List<int>{5,5,5,5}},
                {20, new List<int>{4,4,4,4,4}}, {24, new List<int>{3,3,3,3,3,5}}, {28, new List<int>{3,3,3,3,3,3,2}},
                {TimePointsPerRealDay, new List<int>{3,3,3,3,3,3,1,1}}, {36, new List<int>{2,2,2,2,2,2,2,2,4}}, {40, new List<int>{2,2,2,2,2,2,2,2,2,2}}
            };
            // Holds one base collect time per gatherable resource, 30 entries in all, with literal
            // values from 16 to 40. Six resources (Magnetite, Silicon, Pyrolusite, Linen, Wheat
            // and Cabbage) use TimePointsPerRealDay instead, so their times change with that
            // constant. Derived materials such as Iron or Glass have no key here, so the indexer
            // throws KeyNotFoundException for them.
            BaseCollectTime = new Dictionary<ResourceType, int> {
                {ResourceType.Wood, 20}, {ResourceType.Stone, 20}, {ResourceType.Clay, 16},
                {ResourceType.Coal, 20}, {ResourceType.Sand, 16}, {ResourceType.Lime, 20},
                {ResourceType.IronOre, 24}, {ResourceType.CopperOre, 24}, {ResourceType.AluminumOre, 24},
                {ResourceType.SilverOre, 24}, {ResourceType.TungstenOre, 40}, {ResourceType.Magnetite, TimePointsPerRealDay},
                {ResourceType.Cryolite, 36}, {ResourceType.Monazite, 36}, {ResourceType.Saltpeter, 24},
                {ResourceType.Sulfur, 24}, {ResourceType.Silicon, TimePointsPerRealDay}, {ResourceType.ZincOre, 24},
                {ResourceType.LeadOre, 28}, {ResourceType.Chromite, 28}, {ResourceType.MercuryOre, 28},
                {ResourceType.NickelOre, 28}, {ResourceType.ManganeseOre, 24}, {ResourceType.Pyrolusite, TimePointsPerRealDay},
                {ResourceType.Diamond, 40}, {ResourceType.Chalcanthite, 24}, {ResourceType.Copperas, 24},
                {ResourceType.Linen, TimePointsPerRealDay}, {ResourceType.Wheat, TimePointsPerRealDay}, {ResourceType.Cabbage, TimePointsPerRealDay}
            };
            // Groups tools into three tiers of reduction. Stone tools give 4, iron tools give 8,
            // and Saw and Drill give 12. Each axe and pickaxe pair shares the same value.
            ToolTimeReduction = new Dictionary<ToolType, int> {
                {ToolType.StoneAxe, 4}, {ToolType.StonePickaxe, 4}, {ToolType.IronAxe, 8},
                {ToolType.IronPickaxe, 8}, {ToolType.Saw, 12}, {ToolType.Drill, 12}
            };
            // Keys each smelt recipe by its ore input, and the tuple holds the output resource, a
            // count and a time. The count is 1 in all twelve entries. The time is 10, 16 or
            // TimePointsPerRealDay. Two outputs each come from two ores: Iron from IronOre and
            // Magnetite, and Manganese from ManganeseOre and Pyrolusite. A lookup by output would
            // therefore not be unique.
            SmeltRecipes = new Dictionary<ResourceType, Tuple<ResourceType, int, int>> {
                {ResourceType.IronOre, Tuple.Create(ResourceType.Iron, 1, 10)}, {ResourceType.CopperOre, Tuple.Create(ResourceType.Copper, 1, 10)},
                {ResourceType.Magnetite, Tuple.Create(ResourceType.Iron, 1, 10)}, {ResourceType.SilverOre, Tuple.Create(ResourceType.Silver, 1, 16)},
                {ResourceType.LeadOre, Tuple.Create(ResourceType.Lead, 1, 16)}, {ResourceType.Chromite, Tuple.Create(ResourceType.Chromium, 1, 16)},
                {ResourceType.NickelOre, Tuple.Create(ResourceType.Nickel, 1, 16)}, {ResourceType.MercuryOre, Tuple.Create(ResourceType.Mercury, 1, 16)},
                {ResourceType.TungstenOre, Tuple.Create(ResourceType.Tungsten, 1, TimePointsPerRealDay)}, {ResourceType.ManganeseOre, Tuple.Create(ResourceType.Manganese, 1, 10)},
                {ResourceType.Pyrolusite, Tuple.Create(ResourceType.Manganese, 1, 10)}, {ResourceType.ZincOre, Tuple.Create(ResourceType.Zinc, 1, 10)}
            };
            // Maps an exact string key to a delegate that only calls AdjustMorale on the GameState
            // it is given. The first four keys add 5 and the remaining six add 10. The delegates
            // capture no outer state, so the same instances can run against any game. Keys use the
            // default string comparer and must match exactly.
            MoraleActions = new Dictionary<string, Action<GameState>> {
                {"娱乐", g => { g.AdjustMorale(5); } }, {"演练", g => { g.AdjustMorale(5); } }, {"监督", g => { g.AdjustMorale(5); } }, {"清扫", g => { g.AdjustMorale(5); } },
                {"团结军民", g => { g.AdjustMorale(10); } }, {"阅兵仪式", g => { g.AdjustMorale(10); } }, {"访问民间", g => { g.AdjustMorale(10); } }, {"大赦天下", g => { g.AdjustMorale(10); } }, {"取缔权臣", g => { g.AdjustMorale(10); } }, {"开国大典", g => { g.AdjustMorale(10); } }
            };
            // Maps each policy key to a food cost that scales with the current Population. With
            // Population 50, the first key takes 500 food. The second takes 10 iron and then 400
            // food, and the third takes 600 food. The cost is read from g.Population when the
            // delegate runs, not when the table is built.
            PolicyEffects = new Dictionary<string, Action<GameState>> {
                {"无为而治", g => { g.AdjustFood(-g.Population*10); }},
                {"军功爵制", g => { g.AdjustIron(-10); g.AdjustFood(-g.Population*8); }},
                {"独裁统治", g => { g.AdjustFood(-g.Population*12); }}
            };
            // Keys each crop by a string, and the tuple holds a number, a planting Season and a
            // flag. Only the entry with Season.Autumn has the flag set to true. Its number, 880,
            // is more than twice that of any other crop.
            CropData = new Dictionary<string, Tuple<int, Season, bool>> {
                {"春小麦", Tuple.Create(400, Season.Spring, false)}, {"冬小麦", Tuple.Create(880, Season.Autumn, true)}, {"亚麻", Tuple.Create(360, Season.Spring, false)}, {"白菜", Tuple.Create(320, Season.Spring, false)}
            };
            // Lists the resource inputs for each buildable item, from tools and parts up to whole
            // facilities. Many inputs are ResourceType members named after other BuildingType
            // entries, such as Motor, Tower or StainlessSteel, so one item can depend on others.
            // For example, WindGenerator takes one each of WindWheel, WireSwitch, Motor and Tower.
            // Adding up those four entries gives 10+1+10 = 21 Iron, 1+1 = 2 Copper and 1
            // Magnetite. Changing a part's cost therefore changes the real cost of every item
            // built from it.
            BuildCosts = new Dictionary<BuildingType, Dictionary<ResourceType, int>> {
                {BuildingType.StoneAxe, new Dictionary<ResourceType, int>{{ResourceType.Wood, 1}, {ResourceType.Stone, 1}}},
                {BuildingType.StonePickaxe, new Dictionary<ResourceType, int>{{ResourceType.Wood, 1}, {ResourceType.Stone, 1}}},
                {BuildingType.IronAxe, new Dictionary<ResourceType, int>{{ResourceType.Wood, 1}, {ResourceType.Iron, 1}}},
                {BuildingType.IronPickaxe, new Dictionary<ResourceType, int>{{ResourceType.Wood, 1}, {ResourceType.Iron, 1}}},
                {BuildingType.Saw, new Dictionary<ResourceType, int>{{ResourceType.Iron, 5}, {ResourceType.Wood, 2}}},
                {BuildingType.Drill, new Dictionary<ResourceType, int>{{ResourceType.Diamond, 3}, {ResourceType.Iron, 2}, {ResourceType.Motor, 1}}},
                {BuildingType.WoodenBoat, new Dictionary<ResourceType, int>{{ResourceType.Wood, 4}}},
                {BuildingType.AdvancedWoodenBoat, new Dictionary<ResourceType, int>{{ResourceType.Wood, 7}}},
                {BuildingType.Ironclad, new Dictionary<ResourceType, int>{{ResourceType.Iron, 5}, {ResourceType.Wood, 7}, {ResourceType.SteamEngine, 1}}},
                {BuildingType.WeatherShip, new Dictionary<ResourceType, int>{{ResourceType.WoodenBoat, 1}, {ResourceType.WindCup, 1}, {ResourceType.WindSock, 1}}},
                {BuildingType.Kiln, new Dictionary<ResourceType, int>{{ResourceType.Clay, 5}}},
                {BuildingType.BlastFurnace, new Dictionary<ResourceType, int>{{ResourceType.Clay, 7}}},
                {BuildingType.Smelter, new Dictionary<ResourceType, int>{{ResourceType.Stone, 3}, {ResourceType.Clay, 2}}},
                {BuildingType.Loom, new Dictionary<ResourceType, int>{{ResourceType.Wood, 3}}},
                {BuildingType.WoodenHouse, new Dictionary<ResourceType, int>{{ResourceType.Wood, 4}}},
                {BuildingType.StoneWoodHouse, new Dictionary<ResourceType, int>{{ResourceType.Wood, 1}, {ResourceType.Stone, 3}}},
                {BuildingType.SteamEngine, new Dictionary<ResourceType, int>{{ResourceType.Iron, 1}, {ResourceType.Copper, 1}, {ResourceType.Wood, 1}}},
                {BuildingType.Motor, new Dictionary<ResourceType, int>{{ResourceType.Iron, 1}, {ResourceType.Copper, 1}, {ResourceType.Magnetite, 1}}},
                {BuildingType.WireSwitch, new Dictionary<ResourceType, int>{{ResourceType.Copper, 1}}},
                {BuildingType.WindWheel, new Dictionary<ResourceType, int>{{ResourceType.Iron, 10}}},
                {BuildingType.Tower, new Dictionary<ResourceType, int>{{ResourceType.Iron, 10}}},
                {BuildingType.WindGenerator, new Dictionary<ResourceType, int>{{ResourceType.WindWheel, 1}, {ResourceType.WireSwitch, 1}, {ResourceType.Motor, 1}, {ResourceType.Tower, 1}}},
                {BuildingType.Gunpowder, new Dictionary<ResourceType, int>{{ResourceType.Saltpeter, 7}, {ResourceType.Coal, 2}, {ResourceType.Sulfur, 1}}},
                {BuildingType.WoodenBucket, new Dictionary<ResourceType, int>{{ResourceType.Wood, 1}}},
                {BuildingType.IronBucket, new Dictionary<ResourceType, int>{{ResourceType.Iron, 1}}},
                {BuildingType.LinenCloth, new Dictionary<ResourceType, int>{{ResourceType.Linen, 3}}},
                {BuildingType.WindSock, new Dictionary<ResourceType, int>{{ResourceType.LinenCloth, 2}, {ResourceType.Iron, 3}}},
                {BuildingType.Hub, new Dictionary<ResourceType, int>{{ResourceType.Iron, 2}}},
                {BuildingType.WindCup, new Dictionary<ResourceType, int>{{ResourceType.Iron, 2}}},
                {BuildingType.ThermometerScreen, new Dictionary<ResourceType, int>{{ResourceType.Wood, 2}}},
                {BuildingType.Condenser, new Dictionary<ResourceType, int>{{ResourceType.Glass, 3}}},
                {BuildingType.Glass, new Dictionary<ResourceType, int>{{ResourceType.Sand, 1}}},
                {BuildingType.Thermometer, new Dictionary<ResourceType, int>{{ResourceType.Glass, 1}, {ResourceType.Mercury, 1}}},
                {BuildingType.Millstone, new Dictionary<ResourceType, int>{{ResourceType.Stone, 2}}},
                {BuildingType.FlourProduct, new Dictionary<ResourceType, int>{{ResourceType.Wheat, 1}}},
                {BuildingType.ExplosivePack, new Dictionary<ResourceType, int>{{ResourceType.LinenCloth, 1}, {ResourceType.Gunpowder, 1}}},
                {BuildingType.SolarPanel, new Dictionary<ResourceType, int>{{ResourceType.Aluminum, 5}, {ResourceType.Silicon, 3}}},
                {BuildingType.ManganeseDioxide, new Dictionary<ResourceType, int>{{ResourceType.ManganeseOre, 1}}},
                {BuildingType.ZincManganeseBattery, new Dictionary<ResourceType, int>{{ResourceType.Zinc, 1}, {ResourceType.ManganeseDioxide, 1}}},
                {BuildingType.Accumulator, new Dictionary<ResourceType, int>{{ResourceType.Lead, 2}, {ResourceType.Iron, 1}, {ResourceType.SulfuricAcid, 1}}},
                {BuildingType.StainlessSteel, new Dictionary<ResourceType, int>{{ResourceType.Iron, 1}, {ResourceType.Chromium, 1}, {ResourceType.Nickel, 1}}},
                {BuildingType.Electrolyzer, new Dictionary<ResourceType, int>{{ResourceType.StainlessSteel, 3}, {ResourceType.WireSwitch, 1}, {ResourceType.Motor, 1}}},
                {BuildingType.SmallWaterTank, new Dictionary<ResourceType, int>{{ResourceType.Iron, 2}}},
                {BuildingType.WaterTank, new Dictionary<ResourceType, int>{{ResourceType.Iron, 5}}},
                {BuildingType.LargeWaterTank, new Dictionary<ResourceType, int>{{ResourceType.Iron, 8}}},
                {BuildingType.Hygrometer, new Dictionary<ResourceType, int>{{ResourceType.Thermometer, 2}, {ResourceType.LinenCloth, 1}, {ResourceType.SmallWaterTank, 1}}},
                {BuildingType.RainGauge, new Dictionary<ResourceType, int>{{ResourceType.Iron, 3}}},
                {BuildingType.TungstenFilament, new Dictionary<ResourceType, int>{{ResourceType.Tungsten, 1}}},
                {BuildingType.Bulb, new Dictionary<ResourceType, int>{{ResourceType.TungstenFilament, 1}, {ResourceType.Glass, 2}}},
                {BuildingType.FermentedDough, new Dictionary<ResourceType, int>{{ResourceType.Flour, 1}}},
                {BuildingType.Bread, new Dictionary<ResourceType, int>{{ResourceType.Flour, 1}, {ResourceType.FermentedDough, 1}, {ResourceType.Coal, 1}}},
                {BuildingType.Lumbermill1, new Dictionary<ResourceType, int>{{ResourceType.Iron, 15}}},
                {BuildingType.Quarry1, new Dictionary<ResourceType, int>{{ResourceType.Iron, 15}}},
                {BuildingType.Lumbermill2, new Dictionary<ResourceType, int>{{ResourceType.Iron, 15}}},
                {BuildingType.Quarry2, new Dictionary<ResourceType, int>{{ResourceType.Iron, 15}}},
                {BuildingType.ChemicalPlant1, new Dictionary<ResourceType, int>{{ResourceType.Iron, 15}}},
                {BuildingType.WeatherStationWind, new Dictionary<ResourceType, int>{{ResourceType.Wood, 10}, {ResourceType.Stone, 5}, {ResourceType.Iron, 3}, {ResourceType.WindCup, 1}, {ResourceType.WindSock, 1}}},
                {BuildingType.WeatherStationTempHum, new Dictionary<ResourceType, int>{{ResourceType.Wood, 10}, {ResourceType.Stone, 5}, {ResourceType.Iron, 3}, {ResourceType.Thermometer, 1}, {ResourceType.Hygrometer, 1}}},
                {BuildingType.CoinMold, new Dictionary<ResourceType, int>{{ResourceType.Iron, 1}}},
                {BuildingType.Ranch, new Dictionary<ResourceType, int>{{ResourceType.Wood, 30}, {ResourceType.Stone, 15}}},
                {BuildingType.CharcoalKiln, new Dictionary<ResourceType, int>{{ResourceType.Clay, 10}}},
                {BuildingType.WindTurbine, new Dictionary<ResourceType, int>{{ResourceType.Iron, 20}, {ResourceType.Copper, 5}}},
                {BuildingType.WaterWell, new Dictionary<ResourceType, int>{{ResourceType.Stone, 10}, {ResourceType.Wood, 5}}},
                {BuildingType.Bakery, new Dictionary<ResourceType, int>{{ResourceType.Wood, 10}, {ResourceType.Stone, 5}}},
                {BuildingType.Tannery, new Dictionary<ResourceType, int>{{ResourceType.Wood, 15}, {ResourceType.Iron, 5}}},
                {BuildingType.Apiary, new Dictionary<ResourceType, int>{{ResourceType.Wood, 8}}},
                {BuildingType.Smokehouse, new Dictionary<ResourceType, int>{{ResourceType.Wood, 10}, {ResourceType.Stone, 3}}},
                {BuildingType.CheeseFactory, new Dictionary<ResourceType, int>{{ResourceType.Wood, 12}, {ResourceType.Iron, 3}}},
                {BuildingType.Sawmill, new Dictionary<ResourceType, int>{{ResourceType.Iron, 20}, {ResourceType.Wood, 10}}},
                {BuildingType.StoneCutter, new Dictionary<ResourceType, int>{{ResourceType.Iron, 15}, {ResourceType.Stone, 10}}},
                {BuildingType.OreWasher, new Dictionary<ResourceType, int>{{ResourceType.Iron, 10}, {ResourceType.Wood, 5}}},
                {BuildingType.ChemicalLab, new Dictionary<ResourceType, int>{{ResourceType.Iron, 20}, {ResourceType.Glass, 10}}},
                {BuildingType.BatteryFactory, new Dictionary<ResourceType, int>{{ResourceType.Iron, 15}, {ResourceType.Copper, 5}}},
                {BuildingType.WireMill, new Dictionary<ResourceType, int>{{ResourceType.Iron, 10}, {ResourceType.Copper, 10}}},
                {BuildingType.Foundry, new Dictionary<ResourceType, int>{{ResourceType.Iron, 25}, {ResourceType.Clay, 10}}},
                {BuildingType.RollingMill, new Dictionary<ResourceType, int>{{ResourceType.Iron, 30}, {ResourceType.Stone, 10}}},
                {BuildingType.MachineShop, new Dictionary<ResourceType, int>{{ResourceType.Iron, 40}, {ResourceType.Copper, 10}, {ResourceType.Motor, 2}}},
                {BuildingType.Factory, new Dictionary<ResourceType, int>{{ResourceType.Iron, 100}, {ResourceType.Copper, 20}, {ResourceType.Motor, 5}, {ResourceType.StainlessSteel, 10}}}
            };
            // Lists tools that the four lumbermill and quarry tiers need on top of their resource
            // costs, three of the matching axe or pickaxe each. The stone tools go with tier 1 and
            // the iron tools with tier 2. ChemicalPlant1 costs the same 15 Iron and needs the same
            // population, but it has no tool entry.
            BuildToolCosts = new Dictionary<BuildingType, Dictionary<ToolType, int>> {
                {BuildingType.Lumbermill1, new Dictionary<ToolType, int>{{ToolType.StoneAxe, 3}}},
                {BuildingType.Quarry1, new Dictionary<ToolType, int>{{ToolType.StonePickaxe, 3}}},
                {BuildingType.Lumbermill2, new Dictionary<ToolType, int>{{ToolType.IronAxe, 3}}},
                {BuildingType.Quarry2, new Dictionary<ToolType, int>{{ToolType.IronPickaxe, 3}}}
            };
            // Sets a minimum population of 300 for the five facilities that each cost exactly 15
            // Iron. Buildings not listed here have no population threshold in this table.
            BuildMinPopulation = new Dictionary<BuildingType, int> {
                {BuildingType.Lumbermill1, 300}, {BuildingType.Quarry1, 300}, {BuildingType.Lumbermill2, 300},
                {BuildingType.Quarry2, 300}, {BuildingType.ChemicalPlant1, 300}
            };
            // Pairs each producing building with the resource it yields and an amount. Upgraded
            // tiers double the lower tier: Lumbermill2 and Quarry2 give 2 where Lumbermill1 and
            // Quarry1 give 1. Sawmill and StoneCutter also give 2. Foundry yields Iron and
            // RollingMill yields Steel, 1 each.
            BuildingProduction = new Dictionary<BuildingType, Tuple<ResourceType, int>> {
                {BuildingType.Lumbermill1, Tuple.Create(ResourceType.Wood, 1)}, {BuildingType.Quarry1, Tuple.Create(ResourceType.Stone, 1)},
                {BuildingType.Lumbermill2, Tuple.Create(ResourceType.Wood, 2)}, {BuildingType.Quarry2, Tuple.Create(ResourceType.Stone, 2)},
                {BuildingType.Sawmill, Tuple.Create(ResourceType.Wood, 2)}, {BuildingType.StoneCutter, Tuple.Create(ResourceType.Stone, 2)},
                {BuildingType.Foundry, Tuple.Create(ResourceType.Iron, 1)}, {BuildingType.RollingMill, Tuple.Create(ResourceType.Steel, 1)}
            };
            // Gives the build duration for each building kind, from 1 up to 28. FermentedDough has
            // the 28, while Ironclad and Factory take 24 and the simple tools take 1. The tier 1
            // and tier 2 lumbermills and quarries all take 4, so upgrading does not take longer.
            BuildDurations = new Dictionary<BuildingType, int> {
                {BuildingType.StoneAxe, 1}, {BuildingType.StonePickaxe, 1}, {BuildingType.WoodenBoat, 8}, {BuildingType.AdvancedWoodenBoat, 16},
                {BuildingType.Kiln, 4}, {BuildingType.BlastFurnace, 8}, {BuildingType.Smelter, 4}, {BuildingType.IronAxe, 2},
                {BuildingType.IronPickaxe, 2}, {BuildingType.WoodenHouse, 4}, {BuildingType.StoneWoodHouse, 4}, {BuildingType.SteamEngine, 3},
                {BuildingType.Motor, 4}, {BuildingType.WireSwitch, 2}, {BuildingType.WindWheel, 8}, {BuildingType.Tower, 8},
                {BuildingType.WindGenerator, 16}, {BuildingType.Gunpowder, 1}, {BuildingType.WoodenBucket, 1}, {BuildingType.IronBucket, 1},
                {BuildingType.Loom, 2}, {BuildingType.LinenCloth, 3}, {BuildingType.WindSock, 1}, {BuildingType.Hub, 1},
                {BuildingType.WindCup, 2}, {BuildingType.ThermometerScreen, 2}, {BuildingType.Condenser, 2}, {BuildingType.Glass, 2},
                {BuildingType.Thermometer, 2}, {BuildingType.Millstone, 1}, {BuildingType.FlourProduct, 1}, {BuildingType.ExplosivePack, 2},
                {BuildingType.Ironclad, 24}, {BuildingType.WeatherShip, 8}, {BuildingType.SolarPanel, 20}, {BuildingType.ManganeseDioxide, 1},
                {BuildingType.ZincManganeseBattery, 1}, {BuildingType.Drill, 2}, {BuildingType.Accumulator, 1}, {BuildingType.StainlessSteel, 4},
                {BuildingType.Electrolyzer, 8}, {BuildingType.SmallWaterTank, 1}, {BuildingType.WaterTank, 1}, {BuildingType.LargeWaterTank, 1},
                {BuildingType.Hygrometer, 2}, {BuildingType.RainGauge, 1}, {BuildingType.TungstenFilament, 2}, {BuildingType.Bulb, 1},
                {BuildingType.FermentedDough, 28}, {BuildingType.Bread, 5}, {BuildingType.Lumbermill1, 4}, {BuildingType.Quarry1, 4},
                {BuildingType.Lumbermill2, 4}, {BuildingType.Quarry2, 4}, {BuildingType.ChemicalPlant1, 4}, {BuildingType.WeatherStationWind, 4},
                {BuildingType.WeatherStationTempHum, 4}, {BuildingType.CoinMold, 2}, {BuildingType.Ranch, 12}, {BuildingType.CharcoalKiln, 2},
                {BuildingType.WindTurbine, 8}, {BuildingType.WaterWell, 4}, {BuildingType.Bakery, 6}, {BuildingType.Tannery, 8},
                {BuildingType.Apiary, 2}, {BuildingType.Smokehouse, 4}, {BuildingType.CheeseFactory, 6}, {BuildingType.Sawmill, 8},
                {BuildingType.StoneCutter, 8}, {BuildingType.OreWasher, 4}, {BuildingType.ChemicalLab, 10}, {BuildingType.BatteryFactory, 8},
                {BuildingType.WireMill, 6}, {BuildingType.Foundry, 12}, {BuildingType.RollingMill, 12}, {BuildingType.MachineShop, 16},
                {BuildingType.Factory, 24}
            };
            // Attaches an extra effect to 11 building kinds. Each value is a method group
            // converted to Action<GameState>, so every named handler must take one GameState and
            // return void. Building kinds without a key here get no delegate from this table. That
            // includes the producing buildings Sawmill, StoneCutter, Foundry and RollingMill,
            // which appear in the production table.
            BuildEffects = new Dictionary<BuildingType, Action<GameState>> {
                {BuildingType.WoodenHouse, ApplyWoodenHouseEffect}, {BuildingType.StoneWoodHouse, ApplyStoneWoodHouseEffect},
                {BuildingType.Lumbermill1, ImmediateEffect_EXPAND_LOG1}, {BuildingType.Quarry1, ImmediateEffect_EXPAND_QUARRY1},
                {BuildingType.Lumbermill2, ImmediateEffect_EXPAND_LOG2}, {BuildingType.Quarry2, ImmediateEffect_EXPAND_QUARRY2},
                {BuildingType.ChemicalPlant1, ApplyChemicalPlant1Effect}, {BuildingType.WeatherStationWind, ApplyWeatherStationWindEffect},
                {BuildingType.WeatherStationTempHum, ApplyWeatherStationTempHumEffect}, {BuildingType.CoinMold, ImmediateEffect_EXPAND_CoinMold},
                {BuildingType.Ranch, ApplyRanchEffect}
            };
            // Keys each chemistry recipe by a name, and the tuple holds input lists, output lists,
            // a duration and a building given as plain text. That text spells BuildingType member
            // names, so renaming the enum member will not update it. Recipes chain together.
            // Tracing one TNT back through the table gives 4 Copperas (for 4 SulfuricAcid), 3
            // Saltpeter, 10 Seawater, 1 Coal, 2 Water and 1 Benzene, leaving 4 IronOxide and 1
            // Oxygen as side outputs. No recipe here produces Benzene.
            ChemicalRecipes = new Dictionary<string, Tuple<List<ResourceEntry>, List<ResourceEntry>, int, string>> {
                {"硫酸", Tuple.Create(
                    new List<ResourceEntry>{ new ResourceEntry{Type = ResourceType.Copperas, Amount = 1} },
                    new List<ResourceEntry>{ new ResourceEntry{Type = ResourceType.SulfuricAcid, Amount = 1}, new ResourceEntry{Type = ResourceType.IronOxide, Amount = 1} },
                    4, "Kiln")},
                {"硝酸", Tuple.Create(
                    new List<ResourceEntry>{ new ResourceEntry{Type = ResourceType.Saltpeter, Amount = 1}, new ResourceEntry{Type = ResourceType.SulfuricAcid, Amount = 1} },
                    new List<ResourceEntry>{ new ResourceEntry{Type = ResourceType.NitricAcid, Amount = 1} },
                    4, "ChemicalPlant1")},
                {"氢气", Tuple.Create(
                    new List<ResourceEntry>{ new ResourceEntry{Type = ResourceType.Water, Amount = 2} },
                    new List<ResourceEntry>{ new ResourceEntry{Type = ResourceType.Hydrogen, Amount = 2}, new ResourceEntry{Type = ResourceType.Oxygen, Amount = 1} },
                    8, "Electrolyzer")},
                {"溴", Tuple.Create(
                    new List<ResourceEntry>{ new ResourceEntry{Type = ResourceType.Seawater, Amount = 10} },
                    new List<ResourceEntry>{ new ResourceEntry{Type = ResourceType.Bromine, Amount = 1} },
                    4, "ChemicalPlant1")},
                {"甲烷", Tuple.Create(
                    new List<ResourceEntry>{ new ResourceEntry{Type = ResourceType.Coal, Amount = 1}, new ResourceEntry{Type = ResourceType.Hydrogen, Amount = 2} },
                    new List<ResourceEntry>{ new ResourceEntry{Type = ResourceType.Methane, Amount = 1} },
                    4, "ChemicalPlant1")},
                {"一溴甲烷", Tuple.Create(
                    new List<ResourceEntry>{ new ResourceEntry{Type = ResourceType.Methane, Amount = 1}, new ResourceEntry{Type = ResourceType.Bromine, Amount = 1} },
                    new List<ResourceEntry>{ new ResourceEntry{Type = ResourceType.Bromomethane, Amount = 1} },
                    2, "ChemicalPlant1")},
                {"甲苯", Tuple.Create(
                    new List<ResourceEntry>{ new ResourceEntry{Type = ResourceType.Benzene, Amount = 1}, new ResourceEntry{Type = ResourceType.Bromomethane, Amount = 1} },
                    new List<ResourceEntry>{ new ResourceEntry{Type = ResourceType.Toluene, Amount = 1} },
                    4, "ChemicalPlant1")},
                {"TNT", Tuple.Create(
                    new List<ResourceEntry>{ new ResourceEntry{Type = ResourceType.Toluene, Amount = 1}, new ResourceEntry{Type = ResourceType.NitricAcid, Amount = 3}, new ResourceEntry{Type = ResourceType.SulfuricAcid, Amount = 1} },
                    new List<ResourceEntry>{ new ResourceEntry{Type = ResourceType.TNT, Amount = 1} },
                    8, "ChemicalPlant1")}
            };
            // Keys each tameable animal by a string, paired with the resource and count listed for
            // it. One needs 5 Meat and the other 3 Fish.
            TamingRecipes = new Dictionary<string, Tuple<ResourceType, int>> {
                {"狼", Tuple.Create(ResourceType.Meat, 5)}, {"野猫", Tuple.Create(ResourceType.Fish, 3)}
            };
        }
    }
}
