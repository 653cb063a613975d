// Value kinds of Kindle's enum settings.
namespace ZalraRia.Kindle.Config
{
    /// <summary>Tracker panel fonts, in the order of the game's font names.</summary>
    public enum TrackerFont
    {
        AveriaSansLibre,
        AveriaSerifLibre,
        Norsebold
    }

    /// <summary>How a returned share of a material becomes whole items.</summary>
    public enum RoundingMode
    {
        Round,
        Floor,
        Ceil
    }
}
