// Stand-in for REPOLib (REPOLib.Modules, REPOLib.Objects.Sdk): registering an enemy makes its prefabs loadable and
// adds its setup to the enemy director's pool for the prefab's difficulty.
using System.Collections.Generic;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : ScriptableObject
    {
        private EnemySetup _setup;
        private List<GameObject> _spawnObjects;
        public EnemySetup Setup => _setup;
        public List<GameObject> SpawnObjects => _spawnObjects;
    }
}

namespace REPOLib.Modules
{
    public static class Enemies
    {
        public static void RegisterEnemy(EnemyContent content)
        {
            foreach (var prefab in content.SpawnObjects)
            {
                Resources.table["Enemies/" + prefab.name] = prefab;
                content.Setup.spawnObjects.Add(new PrefabRef { PrefabName = prefab.name, ResourcePath = "Enemies/" + prefab.name });
            }
            var director = Object.FindObjectOfType<EnemyDirector>();
            var pool = content.SpawnObjects[0].GetComponent<EnemyParent>().difficulty switch
            {
                EnemyParent.Difficulty.Difficulty1 => director.enemiesDifficulty1,
                EnemyParent.Difficulty.Difficulty2 => director.enemiesDifficulty2,
                _ => director.enemiesDifficulty3,
            };
            pool.Add(content.Setup);
        }
    }
}
