/*
 * Names the text lines that salvage shows. Each property looks up its string by a fixed key
 * through KindleText.Text on every get, so nothing is cached here and a later change in the
 * looked-up text shows on the next read.
 */
namespace ZalraRia.Kindle.Runtime.Salvage
{
    public static class SalvageWords
    {
        /// <summary>
        /// Salvage uses the bare key salvage; every other key here starts with salvage_.
        /// </summary>
        public static string Salvage { get { return KindleText.Text("salvage"); } }
        public static string Ask { get { return KindleText.Text("salvage_ask"); } }
        public static string Empty { get { return KindleText.Text("salvage_empty"); } }
        public static string Nothing { get { return KindleText.Text("salvage_nothing"); } }
        public static string NoFit { get { return KindleText.Text("salvage_nofit"); } }
        public static string Off { get { return KindleText.Text("salvage_off"); } }
        public static string Cannot { get { return KindleText.Text("salvage_cannot"); } }
        public static string NoRecipe { get { return KindleText.Text("salvage_norecipe"); } }
        /// <summary>
        /// Spelled Favourite in code but the key is salvage_favorite, so searching for the key
        /// under the property's spelling will miss it.
        /// </summary>
        public static string Favourite { get { return KindleText.Text("salvage_favorite"); } }
        public static string Excluded { get { return KindleText.Text("salvage_excluded"); } }
        public static string ModData { get { return KindleText.Text("salvage_moddata"); } }
        public static string Equipped { get { return KindleText.Text("salvage_equipped"); } }
        public static string Unknown { get { return KindleText.Text("salvage_unknown"); } }
        public static string NoStation { get { return KindleText.Text("salvage_nostation"); } }
        public static string Done { get { return KindleText.Text("salvage_done"); } }
        /// <summary>
        /// FromChest reads salvage_from_chest, while the next three use the salvage_chest_ prefix,
        /// so the property names don't map to keys by one simple rule.
        /// </summary>
        public static string FromChest { get { return KindleText.Text("salvage_from_chest"); } }
        public static string ChestWait { get { return KindleText.Text("salvage_chest_wait"); } }
        public static string ChestChanged { get { return KindleText.Text("salvage_chest_changed"); } }
        public static string ChestBusy { get { return KindleText.Text("salvage_chest_busy"); } }
        public static string Dropped { get { return KindleText.Text("salvage_dropped"); } }
    }
}
