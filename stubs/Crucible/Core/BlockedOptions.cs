// Stand-in for Crucible's blocked options: refuses edits and uses the session does not allow, and marks such entries read-only.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible
{
    public static class CyribexBlockedOptions
    {
        private sealed class Tracked
        {
            internal string ProductId;
            internal ConfigScope Scope;
        }

        private static readonly Dictionary<ConfigEntryBase, Tracked> tracked = new Dictionary<ConfigEntryBase, Tracked>();

        /// <summary>Follows an entry: while this machine may not change it, config managers show it read-only.</summary>
        public static void Track(string productId, ConfigEntryBase entry, ConfigScope scope, bool gamepadAccessible)
        {
            var item = new Tracked { ProductId = productId, Scope = scope };
            lock (tracked) tracked[entry] = item;
            Mark(entry, item);
        }

        public static void Untrack(ConfigEntryBase entry)
        {
            lock (tracked)
                if (!tracked.Remove(entry)) return;
            foreach (ConfigurationManagerAttributes tag in Tags(entry)) tag.ReadOnly = null;
        }

        /// <summary>Re-marks every tracked entry; runs when the session changes.</summary>
        internal static void Refresh()
        {
            KeyValuePair<ConfigEntryBase, Tracked>[] all;
            lock (tracked) all = tracked.ToArray();
            foreach (var pair in all) Mark(pair.Key, pair.Value);
        }

        private static void Mark(ConfigEntryBase entry, Tracked item)
        {
            AuthorityDecision decision = CyribexAuthority.Decide(item.ProductId, item.Scope);
            bool editable = decision.Allowed && !decision.RequiresServerAmendment;
            foreach (ConfigurationManagerAttributes tag in Tags(entry)) tag.ReadOnly = editable ? (bool?)null : true;
        }

        private static IEnumerable<ConfigurationManagerAttributes> Tags(ConfigEntryBase entry) =>
            (entry.Description.Tags ?? new object[0]).OfType<ConfigurationManagerAttributes>();

        /// <summary>Whether a setting may be changed here; a refusal is shown as a notice.</summary>
        public static bool TryEdit(string productId, string settingId, ConfigScope scope, string label, bool gamepadAccessible)
        {
            AuthorityDecision decision = CyribexAuthority.Decide(productId, scope);
            if (decision.Allowed && !decision.RequiresServerAmendment) return true;
            Refuse(label ?? settingId, decision, gamepadAccessible);
            return false;
        }

        /// <summary>Whether a setting's effect may be used here (a cheat only where cheats are allowed); a refusal is shown as a notice.</summary>
        public static bool TryUse(string productId, string settingId, ConfigScope scope, string label, bool gamepadAccessible)
        {
            AuthorityDecision decision = CyribexAuthority.Decide(productId, scope);
            bool usable = scope == ConfigScope.Cheat ? decision.Allowed : decision.Source != ConfigValueSource.Refused;
            if (usable) return true;
            Refuse(label ?? settingId, decision, gamepadAccessible);
            return false;
        }

        /// <summary>A gamepad player has no pointer tooltip, so a refusal they can reach shows in the centre.</summary>
        internal static void Refuse(string label, AuthorityDecision decision, bool gamepadAccessible)
        {
            if (!CyribexHeadless.AllowsUi || MessageHud.instance == null) return;
            string reason;
            switch (decision.Source)
            {
                case ConfigValueSource.CheatLocked: reason = " needs a session that allows cheats."; break;
                case ConfigValueSource.Refused: reason = " is not available right now."; break;
                default: reason = " is set by the server."; break;
            }
            MessageHud.instance.ShowMessage(gamepadAccessible ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft,
                label + reason);
        }
    }
}
