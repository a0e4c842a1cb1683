// Stand-in for Unity's SceneManagement: the active scene and the sceneLoaded event. The start loads a
// scene with StandInLoadScene, which clears the old scene, builds the new one and raises sceneLoaded.
using System;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal Scene(string name) => this.name = name;

        public string name { get; }
    }

    public static class SceneManager
    {
        private static Scene _active = new Scene("");

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => _active;

        /// <summary>Destroys the objects not kept by DontDestroyOnLoad, runs build to make the new scene's objects, then raises sceneLoaded.</summary>
        public static void StandInLoadScene(string name, Action build)
        {
            Engine.UnloadScene();
            _active = new Scene(name);
            build?.Invoke();
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }
    }
}
