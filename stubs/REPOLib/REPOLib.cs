// Stand-in for REPOLib's level registration, written from the plugin's calls: LevelContent holds the
// private fields that the plugin fills by name, and registering adds the level to the game's run.
using System.Collections.Generic;
using UnityEngine;

// The plugin names this namespace in a using directive.
namespace REPOLib
{
}

namespace REPOLib.Objects.Sdk
{
    public sealed class LevelContent : ScriptableObject
    {
        private Level _level;
        private List<GameObject> _startRooms;
        private List<GameObject> _modulesNormal1;
        private List<GameObject> _modulesNormal2;
        private List<GameObject> _modulesNormal3;
        private List<GameObject> _modulesPassage1;
        private List<GameObject> _modulesPassage2;
        private List<GameObject> _modulesPassage3;
        private List<GameObject> _modulesDeadEnd1;
        private List<GameObject> _modulesDeadEnd2;
        private List<GameObject> _modulesDeadEnd3;
        private List<GameObject> _modulesExtraction1;
        private List<GameObject> _modulesExtraction2;
        private List<GameObject> _modulesExtraction3;
        private GameObject _connectObject;
        private GameObject _blockObject;

        public Level Level => _level;
    }
}

namespace REPOLib.Modules
{
    public static class Levels
    {
        private static readonly List<Level> RegisteredLevels = new List<Level>();

        // The level joins the run's levels, so that the game's own pick (and the plugin's) can choose it.
        public static void RegisterLevel(REPOLib.Objects.Sdk.LevelContent levelContent)
        {
            Level level = levelContent.Level;
            if (level == null || RegisteredLevels.Contains(level))
            {
                return;
            }

            RegisteredLevels.Add(level);
            if (RunManager.instance != null)
            {
                RunManager.instance.levels.Add(level);
            }

            Debug.Log("[REPOLib] Registered level " + level.name);
        }
    }
}
