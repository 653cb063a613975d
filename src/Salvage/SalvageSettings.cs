/*
 * Exposes the salvage options as live values: each SalvageValue wraps a delegate that reads the
 * setting again on every access to Value, so a changed setting takes effect without rebuilding
 * these fields. When Plugin.Settings is null, a read falls back to the setting's own default,
 * except Rounding, which falls back to RoundingMode.Round.
 */
using ZalraRia.Kindle.Config;

namespace ZalraRia.Kindle.Runtime.Salvage
{
    /// <summary>
    /// Caches nothing: Value calls the delegate on every access, so two reads of the same field can
    /// give different results.
    /// </summary>
    internal sealed class SalvageValue<T>
    {
        private readonly System.Func<T> read;

        internal SalvageValue(System.Func<T> read)
        {
            this.read = read;
        }

        public T Value => read();
    }

    internal static class SalvageSettings
    {
        private static SalvageValue<T> Read<T>(KindleSetting<T> setting)
        {
            // The null check runs inside the lambda at each read, not once when the field is set
            // up, so a read made before Plugin.Settings exists gets the default and later reads
            // get the stored setting.
            return new SalvageValue<T>(() => Plugin.Settings != null ? Plugin.Settings.Get(setting) : setting.Default);
        }

        internal static readonly SalvageValue<bool> Enabled   = Read(KindleSettings.Salvage.Enabled);
        internal static readonly SalvageValue<float> ReturnFraction = Read(KindleSettings.Salvage.ReturnFraction);
        /// <summary>
        /// Built by hand instead of through Read, so its fallback is fixed to RoundingMode.Round
        /// and not taken from the setting's default.
        /// </summary>
        internal static readonly SalvageValue<RoundingMode> Rounding = new SalvageValue<RoundingMode>(() =>
        {
            return Plugin.Settings != null ? Plugin.Settings.Get(KindleSettings.Salvage.Rounding) : RoundingMode.Round;
        });
        internal static readonly SalvageValue<bool> AtLeastOne = Read(KindleSettings.Salvage.AtLeastOne);
        internal static readonly SalvageValue<bool> UpgradeMaterials = Read(KindleSettings.Salvage.UpgradeMaterials);
        internal static readonly SalvageValue<bool> RequireKnownRecipe = Read(KindleSettings.Salvage.RequireKnownRecipe);
        internal static readonly SalvageValue<bool> RequireStation = Read(KindleSettings.Salvage.RequireStation);
        internal static readonly SalvageValue<bool> SkipModData = Read(KindleSettings.Salvage.SkipItemsWithModData);
        internal static readonly SalvageValue<string> ModDataPrefixes = Read(KindleSettings.Salvage.ModDataPrefixes);
        internal static readonly SalvageValue<bool> NearbyChests = Read(KindleSettings.Salvage.NearbyChests);
    }
}
