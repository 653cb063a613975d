// Stand-in for Crucible's UI plug-in (com.cyribex.crucible.ui): loaded by BepInEx; Active while it is loaded.
using BepInEx;

namespace ZalraRia.Cyribex.Crucible.UI
{
    [BepInPlugin("com.cyribex.crucible.ui", "Crucible UI", "1.0.0")]
    public sealed class CrucibleUiPlugin : BaseUnityPlugin
    {
        public static bool Active { get; private set; }

        private void Awake() => Active = true;
        private void OnDestroy() => Active = false;
    }
}
