/*
 * Holds the arena's tunable rules as typed config entries in one section of the plugin's config
 * file: enemy numbers and strength, chase range, whether teleporting enemies and bosses appear,
 * and the wait before the level change. The constructor binds every entry once, so an instance
 * must be built from the plugin's ConfigFile before any Value is read. Other code keeps the
 * instance and reads an entry's Value when it needs it.
 */
using BepInEx.Configuration;

namespace Alranix.REPO.SuperHotArena
{
    /// <summary>
    /// The plugin's config entries. BepInEx reads each from the plugin's .cfg file, or writes it there
    /// with its default when it is missing.
    /// </summary>
    internal sealed class ArenaSettings
    {
        /// <summary>
        /// Stored values are matched by section and key, so renaming this section or any key below
        /// leaves existing values unread and the entries back on their defaults.
        /// </summary>
        private const string Section = "Arena";

        public ArenaSettings(ConfigFile config)
        {
            ForceArenaLevel = config.Bind(Section, "ForceArenaLevel", true,
                "Play the arena on every level instead of the game's own pick.");
            EnemyBaseCount = config.Bind(Section, "EnemyBaseCount", 6,
                "Standard enemies on the first floor; one more joins on each later floor (at most 25).");
            // Each default's type sets the entry's type: 3 makes an int entry, so a file value
            // such as 2.5 can't be read into it.
            EnemyHealth = config.Bind(Section, "EnemyHealth", 3,
                "Enemy health on the first floor; one more every two floors, and ten times as much for a boss.");
            EnemyTouchDamage = config.Bind(Section, "EnemyTouchDamage", 10,
                "Damage an enemy deals to the player it touches (at least 1).");
            // Enemies look for players within twice this range, so 18 covers the 36-unit arena.
            EnemyRange = config.Bind(Section, "EnemyRange", 18f,
                "Enemies chase players within twice this distance and patrol near their spawn otherwise.");
            EnableTeleporters = config.Bind(Section, "EnableTeleporters", true,
                "From floor 2 on, add one teleporting enemy per floor (at most 5).");
            EnableBosses = config.Bind(Section, "EnableBosses", true,
                "From floor 4 on, add a boss every third floor (at most 3); each replaces two standard enemies.");
            ExitDelaySeconds = config.Bind(Section, "ExitDelaySeconds", 3f,
                "Seconds between clearing the arena and the level change (at least 0.5).");
        }

        public ConfigEntry<bool> ForceArenaLevel { get; }
        public ConfigEntry<int> EnemyBaseCount { get; }
        public ConfigEntry<int> EnemyHealth { get; }
        public ConfigEntry<int> EnemyTouchDamage { get; }
        public ConfigEntry<float> EnemyRange { get; }
        public ConfigEntry<bool> EnableTeleporters { get; }
        public ConfigEntry<bool> EnableBosses { get; }
        public ConfigEntry<float> ExitDelaySeconds { get; }
    }
}
