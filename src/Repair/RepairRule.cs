// Which worn items the open station may repair, and the size of the panel behind the repair button.
namespace ZalraRia.Kindle.Repair
{
    public struct RepairFacts
    {
        public bool CanBeRepaired;
        public bool NoCost;
        /// <summary>The open station's name; null without one.</summary>
        public string Station;
        public int StationLevel;
        public bool HasRecipe;
        public string CraftingStation;
        public string RepairStation;
        public int MinStationLevel;
        public int ItemWorldLevel;
        public int GameWorldLevel;
    }

    public static class RepairRule
    {
        /// <summary>
        /// Under the no-cost cheat any repairable item qualifies. Otherwise the open station must be
        /// the one the recipe makes it at or repairs it at (any station for an item made at an
        /// earlier world level), at the recipe's level or higher.
        /// </summary>
        public static bool Qualifies(ref RepairFacts facts)
        {
            if (!facts.CanBeRepaired) return false;
            if (facts.NoCost) return true;
            if (!facts.HasRecipe || string.IsNullOrEmpty(facts.Station)) return false;
            return (facts.Station == facts.CraftingStation || facts.Station == facts.RepairStation
                    || facts.ItemWorldLevel < facts.GameWorldLevel)
                && facts.StationLevel >= facts.MinStationLevel;
        }
    }

    public static class StationStack
    {
        private const float Padding = 12f;

        /// <summary>The backing panel: the button's size with a 6 unit margin on each side.</summary>
        public static (float, float) Backing(float width, float height)
        {
            return (width + Padding, height + Padding);
        }
    }
}
