/*
 * Defines the data model for one nation's game: enums for buildings, resources, seasons and tools,
 * and classes for a nation, its queued operations, scheduled changes, tax settings and the
 * GameState that holds all counters, stocks and timestamps. GameState stores resources as a list
 * of ResourceEntry, and the Resources property turns that list into a full dictionary and back.
 * AdjustIron and AdjustFood go through AdjustStock, which reads, changes and reassigns the
 * dictionary. ScheduledModification keeps a string-keyed copy of its enum-keyed dictionary for the
 * JavaScriptSerializer. Static tables list the auto-producing buildings and give a display name
 * for each resource, and Company sits in the Shared namespace and is held in GameState.Companies.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using CivilizationServer.Shared;

namespace CivilizationServer
{
    /// <summary>
    /// Buildings and craftable items a nation can own. Many names also appear in ResourceType, but
    /// the two enums number their members independently: BuildingType.StoneAxe is 0 while
    /// ResourceType.StoneAxe is far later. Converting between them must therefore go by name, never
    /// by cast.
    /// </summary>
    public enum BuildingType
    {
        StoneAxe, StonePickaxe, IronAxe, IronPickaxe, Saw, Drill,
        WoodenBoat, AdvancedWoodenBoat, Ironclad, WeatherShip,
        Kiln, BlastFurnace, Smelter, Loom, WoodenHouse, StoneWoodHouse,
        SteamEngine, Motor, WireSwitch, WindWheel, Tower, WindGenerator,
        Gunpowder, WoodenBucket, IronBucket, LinenCloth, WindSock, Hub,
        WindCup, ThermometerScreen, Condenser, Glass, Thermometer,
        Millstone, FlourProduct, ExplosivePack, SolarPanel,
        ManganeseDioxide, ZincManganeseBattery, Accumulator,
        StainlessSteel, Electrolyzer, SmallWaterTank, WaterTank,
        LargeWaterTank, Hygrometer, RainGauge, TungstenFilament, Bulb,
        FermentedDough, Bread, Lumbermill1, Quarry1, Lumbermill2, Quarry2,
        ChemicalPlant1, WeatherStationWind, WeatherStationTempHum, CoinMold,
        Ranch, CharcoalKiln, WindTurbine, WaterWell, Bakery, Tannery, Apiary,
        Smokehouse, CheeseFactory, Sawmill, StoneCutter, OreWasher,
        ChemicalLab, BatteryFactory, WireMill, Foundry, RollingMill,
        MachineShop, Factory
    }

    /// <summary>
    /// Every stock a nation can hold, from ores and refined metals to products, coins, seeds,
    /// animals and Population. Each member's value is its position, so inserting a member in the
    /// middle renumbers every later one. GameState.Resources makes one slot per member, so a new
    /// member adds a zero entry to every copy it returns.
    /// </summary>
    public enum ResourceType
    {
        Wood, Stone, Clay, Coal, Sand, Lime,
        IronOre, CopperOre, AluminumOre, SilverOre, TungstenOre,
        Magnetite, Cryolite, Monazite, Saltpeter, Sulfur, Silicon,
        ZincOre, LeadOre, Chromite, MercuryOre, NickelOre,
        ManganeseOre, Pyrolusite, Diamond, Chalcanthite, Copperas,
        Iron, Copper, Aluminum, Silver, Lead, Chromium, Nickel,
        Mercury, Tungsten, Manganese, Zinc, SulfuricAcid, NitricAcid,
        Hydrogen, Bromine, Methane, Bromomethane, Toluene, TNT,
        Linen, Wheat, Cabbage, Flour, Dough, Bread, LinenCloth,
        Glass, Gunpowder, ExplosivePack, SteamEngine, Motor, WireSwitch,
        WindWheel, Tower, WindGenerator, WoodenBucket, IronBucket,
        WindSock, Hub, WindCup, ThermometerScreen, Condenser, Thermometer,
        Millstone, FlourProduct, ManganeseDioxide, ZincManganeseBattery,
        Drill, Accumulator, StainlessSteel, Electrolyzer,
        SmallWaterTank, WaterTank, LargeWaterTank, Hygrometer, RainGauge,
        TungstenFilament, Bulb, FermentedDough, BreadProduct,
        WoodenBoat, AdvancedWoodenBoat, Ironclad, WeatherShip,
        SolarPanel, StoneAxe, StonePickaxe, IronAxe, IronPickaxe, Saw,
        CoinCopper, CoinAluminum, CoinSilver, CoinMold,
        SeedLinen, SeedWheatSpring, SeedWheatWinter, SeedCabbage,
        Pork, Beef, Milk, Leather, Population, IronOxide, Quicklime, Charcoal,
        Wolf, WildBoar, WildBison, WildCat, Rat,
        Snake, Mosquito, Cockroach, Fly, Water, Oxygen, Seawater,
        Benzene, Meat, Fish, Steel, Cannon, Cannonball
    }

    /// <summary>
    /// Four seasons numbered 0 to 3 in calendar order, starting with Spring.
    /// </summary>
    public enum Season { Spring, Summer, Autumn, Winter }
    /// <summary>
    /// None is member 0, so an unset ToolType reads as None, as with a new GameOperation.ToolUsed.
    /// GetBestToolForResource also returns None when no suitable tool is held.
    /// </summary>
    public enum ToolType { None, StoneAxe, StonePickaxe, IronAxe, IronPickaxe, Saw, Drill,
        Hammer, Chisel, File, Wrench, Pliers, SolderingIron, Multimeter, Oscilloscope, WeldingMachine, Lathe, MillingMachine, CNC, ThreeDPrinter }

    /// <summary>
    /// Binds a name, map colour, owning player id and territory cells to the GameState that holds
    /// the nation's counters and stocks.
    /// </summary>
    public class Nation
    {
        public string Name { get; set; }
        public Color Color { get; set; }
        public string PlayerId { get; set; }
        public List<Point> Territory { get; set; }
        public GameState State { get; set; }
    }

    /// <summary>
    /// One stock line in GameState.ResourceList. The list may hold several entries of the same
    /// type, which the Resources getter adds together, and the setter never writes an entry whose
    /// Amount is 0.
    /// </summary>
    public class ResourceEntry
    {
        public ResourceType Type { get; set; }
        public int Amount { get; set; }
    }

    public class TaxBracket
    {
        public double Min { get; set; }
        public double Max { get; set; }
        public double Rate { get; set; }
    }

    /// <summary>
    /// 个人所得税与企业所得税共用的设置。
    /// </summary>
    public class TaxSettings
    {
        public bool Progressive { get; set; }
        public bool TaxOnIncome { get; set; }
        public double LinearRate { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so a new settings object can be iterated
        /// without a null check.
        /// </summary>
        public List<TaxBracket> Brackets { get; set; } = new List<TaxBracket>();
    }

    /// <summary>
    /// One player action on a nation's Operations list: what it acts on, when it starts and how
    /// long it lasts, wage terms, and what it produced and consumed.
    /// </summary>
    public class GameOperation
    {
        public string Type { get; set; }
        public string ActionName { get; set; }
        public string CropType { get; set; }
        public string ChemicalRecipe { get; set; }
        public string EnemyNation { get; set; }
        public ResourceType Resource { get; set; }
        public ResourceType WageCurrency { get; set; }
        public BuildingType Building { get; set; }
        public ToolType ToolUsed { get; set; }
        public double StartTime { get; set; }
        public double Duration { get; set; }
        public double LastSegmentTime { get; set; }
        public int SegmentIndex { get; set; }
        public int Amount { get; set; }
        public int WageCopper { get; set; }
        public int WageAluminum { get; set; }
        public int WageSilver { get; set; }
        public int WageAmount { get; set; }
        /// <summary>
        /// Produced and Consumed have no initializer and can be null; HandleDelete refunds Consumed
        /// only when it is set.
        /// </summary>
        public List<ResourceEntry> Produced { get; set; }
        public List<ResourceEntry> Consumed { get; set; }
        /// <summary>
        /// Computed on each read, not stored: StartTime 10 with Duration 2.5 gives 12.5, and
        /// changing either property moves it.
        /// </summary>
        public double CompletionTime => StartTime + Duration;
    }

    /// <summary>
    /// A change to one nation's resources and coin counts, with a description and a target time in
    /// points.
    /// </summary>
    public class ScheduledModification
    {
        public string NationName { get; set; }
        public string Description { get; set; }
        public double TargetTimePoints { get; set; }

        /// <summary>
        /// JavaScriptSerializer refuses dictionaries whose keys are not strings, so the save file
        /// carries these changes in ResourceChangesByName instead.
        /// </summary>
        [ScriptIgnore]
        public Dictionary<ResourceType, int> ResourceChanges { get; set; }

        /// <summary>
        /// Name-keyed copy of ResourceChanges. The getter turns the key Wood into "Wood", and the
        /// setter parses each key back with Enum.Parse, which throws on a name that is not a
        /// ResourceType member. Null stays null both ways. The getter builds a new dictionary on
        /// every read, so editing the returned dictionary does not change ResourceChanges.
        /// </summary>
        public Dictionary<string, int> ResourceChangesByName
        {
            get { return ResourceChanges?.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value); }
            set { ResourceChanges = value?.ToDictionary(kv => (ResourceType)Enum.Parse(typeof(ResourceType), kv.Key), kv => kv.Value); }
        }

        /// <summary>
        /// Nullable, so a change that is not set can be told apart from a change of zero.
        /// </summary>
        public int? CoinCopperChange { get; set; }
        public int? CoinAluminumChange { get; set; }
        public int? CoinSilverChange { get; set; }
        public int? CivilCopperChange { get; set; }
        public int? CivilAluminumChange { get; set; }
        public int? CivilSilverChange { get; set; }
    }

    /// <summary>
    /// Everything the server tracks for one nation: ratings that start at 100, coin and civil money
    /// counts, war and troop counters, action quotas, many last-time stamps in time points, the
    /// resource stock, buildings, tools, companies, queued operations and tax settings.
    /// </summary>
    public class GameState
    {
        public int Population { get; set; } = 100;
        public int MaxPopulation { get; set; } = 100;
        public int Morale { get; set; } = 100;
        public int MilitaryMorale { get; set; } = 100;
        public int Prestige { get; set; } = 100;
        public int Power { get; set; } = 100;
        /// <summary>
        /// The nation's clock in time points. HandleDelete compares operation start times against
        /// it with a 0.001 tolerance.
        /// </summary>
        public double CurrentTimePoints { get; set; }
        public Season CurrentSeason { get; set; }
        public string Policy { get; set; } = "";

        public int CoinCopperAmount { get; set; }
        public int CoinAluminumAmount { get; set; }
        public int CoinSilverAmount { get; set; }
        public int CivilCopper { get; set; }
        public int CivilAluminum { get; set; }
        public int CivilSilver { get; set; }
        public int LastMonthCivilCopper { get; set; }
        public int LastMonthCivilAluminum { get; set; }
        public int LastMonthCivilSilver { get; set; }

        public bool HasCoinMold { get; set; }
        public bool WeakRuler { get; set; }
        public bool PowerfulMinisters { get; set; }
        public string CurrentEnemy { get; set; }
        public double SurrenderProgress { get; set; }

        public int Pigs { get; set; }
        public int Cows { get; set; }
        public int Dogs { get; set; }
        public int Cats { get; set; }
        public int TroopsAvailable { get; set; }
        public int TroopsSent { get; set; }
        public int PayPerTroopPromised { get; set; }
        public int NormalTroops { get; set; }
        public int EliteTroops { get; set; }
        /// <summary>
        /// HandleDelete lowers both this count and ActionsUsedThisRound when it removes an
        /// operation.
        /// </summary>
        public int TimeSlotActionsUsed { get; set; }
        public int ActionsUsedThisRound { get; set; }
        /// <summary>
        /// Both quotas are set by UpdateMaxActions, which the constructor calls with the default
        /// population.
        /// </summary>
        public int MaxActionsPerTimeSlot { get; set; }
        public int MaxActionsPerRound { get; set; }
        public int LastEventDay { get; set; }

        /// <summary>
        /// Negative means no war pay is pending (see CheckWarPayment).
        /// </summary>
        public double WarDeclarationTime { get; set; } = -1;
        /// <summary>
        /// A full real day (32 points) before time 0, so the first attack is never refused.
        /// </summary>
        public double LastAttackTime { get; set; } = -32;
        public double RoundResetTime { get; set; }
        public double LastEliteBreadTime { get; set; }
        public double LastAutoWagePaymentTime { get; set; }
        public double LastConstructionCheckTime { get; set; }
        public double LastMilitarismCheckTime { get; set; }
        public double LastDrillTime { get; set; }
        public double LastSupervisionTime { get; set; }
        public double WeakRulerStartTime { get; set; }
        public int WeakRulerPeriodsCharged { get; set; }

        /// <summary>
        /// The stored form of the stock. Reading through Resources gives the summed view with a
        /// zero for every type; writing through it rebuilds this list.
        /// </summary>
        public List<ResourceEntry> ResourceList { get; set; } = new List<ResourceEntry>();
        public List<BuildingType> Buildings { get; set; } = new List<BuildingType>();
        /// <summary>
        /// Count per tool. A missing key means none is held, and GetBestToolForResource checks for
        /// the key before it reads a count.
        /// </summary>
        public Dictionary<ToolType, int> Tools { get; set; } = new Dictionary<ToolType, int>();
        public Dictionary<BuildingType, bool> BuildingShutdown { get; set; } = new Dictionary<BuildingType, bool>();
        /// <summary>
        /// Keyed by building. The EXPAND effects add a key only when it is absent, so a repeated
        /// expansion keeps the first timestamp.
        /// </summary>
        public Dictionary<BuildingType, double> LastBuildingOutputTime { get; set; } = new Dictionary<BuildingType, double>();
        public List<Company> Companies { get; set; } = new List<Company>();
        public List<GameOperation> Operations { get; set; } = new List<GameOperation>();
        public List<double> ActionStartTimes { get; set; } = new List<double>();
        public List<double> WarStartTimes { get; set; } = new List<double>();
        public List<string> PreparedNations { get; set; } = new List<string>();
        public List<string> DeclaredNations { get; set; } = new List<string>();
        public TaxSettings PersonalTaxSettings { get; set; } = new TaxSettings();
        public TaxSettings CorporateTaxSettings { get; set; } = new TaxSettings();

        /// <summary>
        /// Fills the quotas from the default population of 100: 5 actions per round and 2 per time
        /// slot. A later change to Population needs another UpdateMaxActions call, because nothing
        /// here reacts to the setter.
        /// </summary>
        public GameState()
        {
            UpdateMaxActions();
        }

        /// <summary>
        /// A copy of ResourceList that holds every ResourceType (0 where there is none), so callers
        /// can index it directly. Changes reach the stock only when the dictionary is assigned back.
        /// </summary>
        public Dictionary<ResourceType, int> Resources
        {
            get
            {
                // The getter returns a new dictionary on every read, so two reads never share
                // changes.
                var res = Enum.GetValues(typeof(ResourceType)).Cast<ResourceType>().ToDictionary(t => t, t => 0);
                // Entries of the same type add up: Wood 3 and Wood 4 in the list give res[Wood] =
                // 7.
                foreach (var entry in ResourceList) res[entry.Type] += entry.Amount;
                return res;
            }
            set
            {
                // Writes a fresh list with one entry per nonzero type. Zeros are dropped, negative
                // amounts are kept, and the previous list, including any duplicate entries, is
                // replaced.
                ResourceList = value.Where(kv => kv.Value != 0)
                    .Select(kv => new ResourceEntry { Type = kv.Key, Amount = kv.Value }).ToList();
            }
        }

        // 每20人口一次行动（与 CheckConstructionAbuse 的额度一致），至少1次
        public void UpdateMaxActions()
        {
            // Integer division with a floor of 1: Population 100 gives 5, 59 gives 2, and 15 gives
            // 0, which becomes 1. The per-slot limit stays 2 whatever the population.
            MaxActionsPerRound = Math.Max(1, Population / 20);
            MaxActionsPerTimeSlot = 2;
        }

        public void AdjustMorale(int delta)
        {
            // Clamps to 0..100: Morale 97 with delta +10 ends at 100, and Morale 3 with delta -10
            // ends at 0.
            Morale = Math.Max(0, Math.Min(100, Morale + delta));
        }

        public void AdjustIron(int delta)
        {
            AdjustStock(ResourceType.Iron, delta);
        }

        public void AdjustFood(int delta)
        {
            // Food is kept as ResourceType.Bread, not BreadProduct.
            AdjustStock(ResourceType.Bread, delta);
        }

        private void AdjustStock(ResourceType type, int delta)
        {
            // Works on a full copy, so the change is stored only by the assignment back to
            // Resources; without that assignment the update would be lost.
            var res = Resources;
            // The floor of 0 means Bread 3 with delta -5 ends at 0, not -2. A result of 0 then
            // removes the entry from ResourceList.
            res[type] = Math.Max(0, res[type] + delta);
            Resources = res;
        }

        public string GetGameDateTimeString()
        {
            // Converts points to a date through ServerForm.GetGameDateTimeFromPoints and formats
            // it with the invariant culture, so the text does not change with the server's locale.
            return ServerForm.GetGameDateTimeFromPoints(CurrentTimePoints).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// 自动生产的建筑：ServerForm.BuildingProduction 的八个键。
    /// </summary>
    public static class AutoProductionBuildings
    {
        /// <summary>
        /// A plain list, so membership tests scan all eight entries in the order shown.
        /// </summary>
        public static readonly List<BuildingType> List = new List<BuildingType>
        {
            BuildingType.Lumbermill1, BuildingType.Quarry1, BuildingType.Lumbermill2, BuildingType.Quarry2,
            BuildingType.Sawmill, BuildingType.StoneCutter, BuildingType.Foundry, BuildingType.RollingMill
        };
    }

    public static class ResourceChineseNames
    {
        /// <summary>
        /// Display names for each ResourceType. Reading with the indexer throws for any type that
        /// has no entry; TryGetValue is the form that tolerates gaps.
        /// </summary>
        public static readonly Dictionary<ResourceType, string> Map = new Dictionary<ResourceType, string>
        {
            {ResourceType.Wood, "木材"}, {ResourceType.Stone, "石头"}, {ResourceType.Clay, "黏土"}, {ResourceType.Coal, "煤炭"},
            {ResourceType.Sand, "沙子"}, {ResourceType.Lime, "石灰"}, {ResourceType.IronOre, "铁矿石"}, {ResourceType.CopperOre, "铜矿石"},
            {ResourceType.AluminumOre, "铝土矿"}, {ResourceType.SilverOre, "银矿石"}, {ResourceType.TungstenOre, "钨矿石"},
            {ResourceType.Magnetite, "磁铁矿"}, {ResourceType.Cryolite, "冰晶石"}, {ResourceType.Monazite, "独居石"},
            {ResourceType.Saltpeter, "硝石"}, {ResourceType.Sulfur, "硫磺"}, {ResourceType.Silicon, "硅"}, {ResourceType.ZincOre, "锌矿石"},
            {ResourceType.LeadOre, "铅矿石"}, {ResourceType.Chromite, "铬铁矿"}, {ResourceType.MercuryOre, "汞矿石"},
            {ResourceType.NickelOre, "镍矿石"}, {ResourceType.ManganeseOre, "锰矿石"}, {ResourceType.Pyrolusite, "软锰矿"},
            {ResourceType.Diamond, "金刚石"}, {ResourceType.Chalcanthite, "胆矾"}, {ResourceType.Copperas, "绿矾"},
            {ResourceType.Iron, "铁"}, {ResourceType.Copper, "铜"}, {ResourceType.Aluminum, "铝"}, {ResourceType.Silver, "银"},
            {ResourceType.Lead, "铅"}, {ResourceType.Chromium, "铬"}, {ResourceType.Nickel, "镍"}, {ResourceType.Mercury, "汞"},
            {ResourceType.Tungsten, "钨"}, {ResourceType.Manganese, "锰"}, {ResourceType.Zinc, "锌"},
            {ResourceType.SulfuricAcid, "硫酸"}, {ResourceType.NitricAcid, "硝酸"}, {ResourceType.Hydrogen, "氢气"},
            {ResourceType.Bromine, "溴"}, {ResourceType.Methane, "甲烷"}, {ResourceType.Bromomethane, "一溴甲烷"},
            {ResourceType.Toluene, "甲苯"}, {ResourceType.TNT, "TNT"}, {ResourceType.Linen, "亚麻"}, {ResourceType.Wheat, "小麦"},
            {ResourceType.Cabbage, "白菜"}, {ResourceType.Flour, "面粉"}, {ResourceType.Dough, "面团"}, {ResourceType.Bread, "面包"},
            {ResourceType.LinenCloth, "亚麻布"}, {ResourceType.Glass, "玻璃"}, {ResourceType.Gunpowder, "黑火药"},
            {ResourceType.ExplosivePack, "炸药包"}, {ResourceType.SteamEngine, "蒸汽机"}, {ResourceType.Motor, "电动机"},
            {ResourceType.WireSwitch, "电线开关"}, {ResourceType.WindWheel, "风轮"}, {ResourceType.Tower, "塔架"},
            {ResourceType.WindGenerator, "风力发电机"}, {ResourceType.WoodenBucket, "木桶"}, {ResourceType.IronBucket, "铁桶"},
            {ResourceType.WindSock, "风向袋"}, {ResourceType.Hub, "轮毂"}, {ResourceType.WindCup, "风杯"},
            {ResourceType.ThermometerScreen, "百叶箱"}, {ResourceType.Condenser, "冷凝管"}, {ResourceType.Thermometer, "温度计"},
            {ResourceType.Millstone, "石磨"}, {ResourceType.FlourProduct, "面粉制品"}, {ResourceType.ManganeseDioxide, "二氧化锰"},
            {ResourceType.ZincManganeseBattery, "锌锰电池"}, {ResourceType.Drill, "钻头"}, {ResourceType.Accumulator, "蓄电池"},
            {ResourceType.StainlessSteel, "不锈钢"}, {ResourceType.Electrolyzer, "电解池"}, {ResourceType.SmallWaterTank, "小水箱"},
            {ResourceType.WaterTank, "水箱"}, {ResourceType.LargeWaterTank, "大水箱"}, {ResourceType.Hygrometer, "湿度计"},
            {ResourceType.RainGauge, "雨量计"}, {ResourceType.TungstenFilament, "钨丝"}, {ResourceType.Bulb, "灯泡"},
            {ResourceType.FermentedDough, "发酵面团"}, {ResourceType.BreadProduct, "面包制品"}, {ResourceType.WoodenBoat, "木船"},
            {ResourceType.AdvancedWoodenBoat, "高级木船"}, {ResourceType.Ironclad, "铁甲舰"}, {ResourceType.WeatherShip, "气象船"},
            {ResourceType.SolarPanel, "太阳能板"}, {ResourceType.StoneAxe, "石斧"}, {ResourceType.StonePickaxe, "石镐"},
            {ResourceType.IronAxe, "铁斧"}, {ResourceType.IronPickaxe, "铁镐"}, {ResourceType.Saw, "锯"},
            {ResourceType.CoinCopper, "铜币"}, {ResourceType.CoinAluminum, "铝币"}, {ResourceType.CoinSilver, "银币"},
            {ResourceType.CoinMold, "铸币模具"}, {ResourceType.SeedLinen, "亚麻种子"}, {ResourceType.SeedWheatSpring, "春小麦种子"},
            {ResourceType.SeedWheatWinter, "冬小麦种子"}, {ResourceType.SeedCabbage, "白菜种子"}, {ResourceType.Pork, "猪肉"},
            {ResourceType.Beef, "牛肉"}, {ResourceType.Milk, "牛奶"}, {ResourceType.Leather, "皮革"}, {ResourceType.Population, "人口"},
            {ResourceType.IronOxide, "氧化铁"}, {ResourceType.Quicklime, "生石灰"}, {ResourceType.Charcoal, "木炭"},
            {ResourceType.Wolf, "狼"}, {ResourceType.WildBoar, "野猪"}, {ResourceType.WildBison, "野牛"}, {ResourceType.WildCat, "野猫"},
            {ResourceType.Rat, "老鼠"}, {ResourceType.Snake, "蛇"}, {ResourceType.Mosquito, "蚊子"}, {ResourceType.Cockroach, "蟑螂"},
            {ResourceType.Fly, "苍蝇"}, {ResourceType.Water, "水"}, {ResourceType.Oxygen, "氧气"}, {ResourceType.Seawater, "海水"},
            {ResourceType.Benzene, "苯"}, {ResourceType.Meat, "肉"}, {ResourceType.Fish, "鱼"}, {ResourceType.Steel, "钢"},
            {ResourceType.Cannon, "火炮"}, {ResourceType.Cannonball, "炮弹"}
        };
    }
}

namespace CivilizationServer.Shared
{
    /// <summary>
    /// A company held in a nation's GameState.Companies, with profit figures and a founding year.
    /// OwnerNation records the owner by nation name, not by reference.
    /// </summary>
    public class Company
    {
        public string Name { get; set; }
        public string OwnerNation { get; set; }
        public double MonthlyProfit { get; set; }
        public double UndistributedProfit { get; set; }
        public double TotalProfit { get; set; }
        public int FoundedYear { get; set; }
    }
}
