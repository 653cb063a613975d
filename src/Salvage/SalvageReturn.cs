/*
 * Holds one material that salvage hands back: the item, how many, and the chance of getting it,
 * which defaults to certain.
 */
namespace ZalraRia.Kindle.Runtime.Salvage
{
    public readonly struct SalvageReturn
    {
        public SalvageReturn(ItemDrop item, int amount, float chance = 1f)
        {
            Item = item;
            Amount = amount;
            Chance = chance;
        }

        public float Chance { get; }

        public bool IsCertain => Chance >= 1f;

        public ItemDrop Item { get; }

        public int Amount { get; }

        public string Name => Item.m_itemData.m_shared.m_name;

        /// <summary>
        /// A max stack size below 1 is read as 1, so this value is always at least 1.
        /// </summary>
        public int MaxStack => Item.m_itemData.m_shared.m_maxStackSize >= 1 ? Item.m_itemData.m_shared.m_maxStackSize : 1;
    }
}
