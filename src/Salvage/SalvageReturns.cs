using System.Collections.Generic;
using ZalraRia.Kindle.Config;
using UnityEngine;

namespace ZalraRia.Kindle.Runtime.Salvage
{
    public static class SalvageReturns
    {
        /// <summary>
        /// A null recipe or item yields an empty list, never null.
        /// </summary>
        public static List<SalvageReturn> Compute(Recipe recipe, ItemDrop.ItemData item)
        {
            var returns = new List<SalvageReturn>();
            if (recipe == null || item == null) { return returns; }

            float fraction = SalvageRules.Fraction(item);

            // Sum the full build cost per material name, so a stack that needs the same material
            // twice comes back as one tidy line instead of two.
            var costs = new List<KeyValuePair<ItemDrop, float>>();

            foreach (var requirement in recipe.m_resources)
            {
                // Lines without a resource item, or flagged as upgrader resources, add nothing.
                if (requirement.m_resItem == null || requirement.m_upgraderResource) { continue; }

                Accumulate(costs, requirement.m_resItem, FullCost(recipe, requirement, item));
            }

            foreach (var pair in costs)
            {
                int amount = Shrink(pair.Value, fraction);
                // Materials that shrink to zero are left out, so a valid recipe can still return
                // an empty list.
                if (amount > 0)
                {
                    returns.Add(new SalvageReturn(pair.Key, amount));
                }
            }

            return returns;
        }

        // Vanilla crafts m_amount pieces per recipe use, so one craft action builds
        // 1 item when m_amount is 0, and `m_amount` items otherwise. A stack of 5 made with 2x
        // Wood therefore used 10 Wood, not 2. Scale the cost down by how many of that stack
        // one use actually makes.
        private static float FullCost(Recipe recipe, Piece.Requirement requirement, ItemDrop.ItemData item)
        {
            int per = Mathf.Max(1, recipe.m_amount);
            // With m_amount 10, a stack of 20 and a requirement of 2, this gives 20 / 10 * 2 = 4.
            float cost = (float)item.m_stack / per * Mathf.Max(0, requirement.m_amount);

            if (SalvageSettings.UpgradeMaterials.Value)
            {
                // Quality 1 adds nothing; each level from 2 up to the item's quality adds its own
                // amount for every item in the stack.
                for (int quality = 2; quality <= item.m_quality; quality++)
                {
                    cost += item.m_stack * Mathf.Max(0, requirement.GetAmount(quality));
                }
            }

            return cost;
        }

        /// <summary>
        /// Matches on the shared name and keeps the first ItemDrop seen for that name; the list
        /// keeps recipe order.
        /// </summary>
        private static void Accumulate(List<KeyValuePair<ItemDrop, float>> costs, ItemDrop drop, float cost)
        {
            string key = drop.m_itemData.m_shared.m_name;
            for (int i = 0; i < costs.Count; i++)
            {
                if (costs[i].Key.m_itemData.m_shared.m_name == key)
                {
                    costs[i] = new KeyValuePair<ItemDrop, float>(costs[i].Key, costs[i].Value + cost);
                    return;
                }
            }

            costs.Add(new KeyValuePair<ItemDrop, float>(drop, cost));
        }

        /// <summary>
        /// Example: cost 10 at 0.5 returns 5. Cost 4 at 1.5 gives 6, capped to 4.
        /// </summary>
        public static int Shrink(float fullCost, float fraction)
        {
            if (fullCost <= 0f) { return 0; }

            float raw = fullCost * fraction;
            int amount = RoundBy(raw, SalvageSettings.Rounding.Value);

            // Never hand back more than the build cost, whatever the rounding says.
            amount = Mathf.Min(amount, Mathf.CeilToInt(fullCost - 0.0001f));

            // Comes after the cap, so a floored 0.3 still returns 1.
            if (SalvageSettings.AtLeastOne.Value && raw > 0f && amount < 1)
            {
                amount = 1;
            }

            // A negative fraction gives a negative amount, which ends up as 0.
            return amount >= 0 ? amount : 0;
        }

        private static int RoundBy(float value, RoundingMode mode)
        {
            switch (mode)
            {
                // The 0.0001 nudges absorb float noise, so 2.99999 floors to 3 and 3.00001 ceils
                // to 3.
                case RoundingMode.Floor: return Mathf.FloorToInt(value + 0.0001f);
                case RoundingMode.Ceil:  return Mathf.CeilToInt(value - 0.0001f);
                // Halves round up, so 2.5 gives 3, not the banker's 2 of Mathf.RoundToInt.
                default:                 return (int)System.Math.Floor(value + 0.5f);
            }
        }
    }
}
