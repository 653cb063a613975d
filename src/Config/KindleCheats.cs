// Effective values of Kindle's cheat settings and the crafting time they lead to.
namespace ZalraRia.Kindle.Config
{
    public static class KindleCheats
    {
        /// <summary>A locked cheat has its safe value whatever the file says.</summary>
        public static T Effective<T>(KindleSetting<T> setting, bool locked, T value)
        {
            return locked ? setting.Safe : value;
        }

        /// <summary>
        /// The time a craft takes: none when instant, else the game's own time scaled by the speed
        /// setting, so 0.5 halves it and a lower setting crafts faster.
        /// </summary>
        public static float CraftDuration(float baseline, float speed, bool instant)
        {
            if (instant) return 0f;
            return baseline * speed;
        }
    }
}
