// What the recipe list's buttons last showed, so they are redrawn only on a change.
namespace ZalraRia.Kindle.Recipes
{
    /// <summary>What the search row's buttons last showed; a change redraws them.</summary>
    public readonly record struct SearchButtonsState(object Search, bool Only, int View, bool ViewLocked, int Sort,
        long Revision);

    /// <summary>What the Track button last showed; a change relabels it.</summary>
    public readonly record struct TrackLabelState(object Button, bool Tracked, long Revision);
}
