namespace CivilizationServer
{
    /// <summary>
    /// Buildings and craftable items share one enum. Lumbermill1 and Quarry1 through Quarry2 key
    /// LastBuildingOutputTime. Several names also appear in ResourceType and ToolType, but the
    /// three enums are separate types with unrelated numeric values, so convert between them by
    /// name, not by cast.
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
    /// Covers raw materials, products, seeds, animals and even Population as countable stocks. Wood
    /// and Stone are the only types that GetBestToolForResource distinguishes.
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

    public enum Season { Spring, Summer, Autumn, Winter }
    /// <summary>
    /// None is first, so it is the default value 0 and means no tool. Entries after Drill are never
    /// chosen for mining.
    /// </summary>
    public enum ToolType { None, StoneAxe, StonePickaxe, IronAxe, IronPickaxe, Saw, Drill,
        Hammer, Chisel, File, Wrench, Pliers, SolderingIron, Multimeter, Oscilloscope, WeldingMachine, Lathe, MillingMachine, CNC, ThreeDPrinter }
}
