/*
 * Loads per-language JSON text embedded in the assembly and registers it as a translation catalog.
 * It also serves key lookups and shows HUD notices. Initialize must run first. Before that, and
 * after Shutdown, Text and Format return the key unchanged and Revision is -1. Tick forwards
 * per-frame updates to the catalog, and Shutdown disposes it.
 */
using BepInEx;
using BepInEx.Logging;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace ZalraRia.Kindle.Runtime
{
    public static class KindleText
    {
        private static CyribexTranslations catalog;

        public static void Initialize(BepInPlugin metadata, ManualLogSource log)
        {
            // Keys ignore case, so two supported names that differ only in case make Add throw.
            Dictionary<string, string> texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Assembly assembly = typeof(KindleText).Assembly;
            // Resource names follow "Kindle.localization." + language + ".json"; a language
            // without an embedded file is skipped.
            foreach (string language in CyribexLanguages.Supported)
                using (Stream resource = assembly.GetManifestResourceStream("Kindle.localization." + language + ".json"))
                {
                    if (resource == null) continue;
                    using (StreamReader reader = new StreamReader(resource)) texts.Add(language, reader.ReadToEnd());
                }
            catalog = CyribexTranslations.Register(metadata, new ProductTranslations("kindle", texts), null, log);
        }

        /// <summary>
        /// top selects both the Failure kind in the kit notice and the TopLeft slot in the fallback
        /// HUD message; false means Success and Center.
        /// </summary>
        public static void Notice(string text, bool top = false)
        {
            if (MessageHud.instance == null) return;
            ProductRegistration source = Plugin.Source;
            // The kit notice is used only while the registration exists and is active and the UI
            // plugin is active; otherwise the game's own MessageHud shows the text.
            if (source != null && source.IsActive && CrucibleUiPlugin.Active)
                KitNotices.Show(
                    source,
                    new KitNotice(
                        text,
                        top ? KitNoticeKind.Failure : KitNoticeKind.Success));
            else
                MessageHud.instance.ShowMessage(
                    top ? MessageHud.MessageType.TopLeft : MessageHud.MessageType.Center,
                    text);
        }

        public static string Text(string key) { return catalog?.Text(key) ?? key; }

        public static string Format(string key, params object[] arguments)
        {
            return catalog?.Format(key, arguments) ?? key;
        }

        public static long Revision { get { return catalog == null ? -1L : catalog.Translations.Revision; } }

        /// <summary>
        /// Example: Token("step_aside") gives "$cyribex_kindle_step_aside".
        /// </summary>
        public static string Token(string key) { return "$cyribex_kindle_" + key; }

        public static void Tick() { if (catalog != null) catalog.Update(); }

        public static void Shutdown()
        {
            if (catalog != null) catalog.Dispose();
            catalog = null;
        }
    }
}
