/*
 * Pairs a key with a fraction and an optional item matcher; while no matcher is set, Matches
 * returns false and IsExact is false.
 */
namespace ZalraRia.Kindle.Runtime.Salvage;

public sealed class FractionOverride
{
    public FractionOverride(string key, float fraction)
    {
        Key = key;
        Fraction = fraction;
    }

    public string Key { get; }

    public float Fraction { get; }

    public ItemMatcher Matcher { get; set; }

    public bool IsExact => Matcher is { IsExactName: true };

    public bool Matches(ItemDrop.ItemData item)
    {
        return Matcher is { } matcher && matcher.Matches(item);
    }
}
