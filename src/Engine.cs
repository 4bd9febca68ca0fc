using UnityEngine;

namespace AFEngine
{
    // engine, holding the root object for all components
    public class Engine
    {
        /// <summary>
        /// Lazily created on first access and never reset, so every caller shares one Engine; there
        /// is no locking, so the first access is expected on the main thread.
        /// </summary>
        private static Engine the_engine;                   // singleton instance
        private GameObject the_gameobject;                  // root for holding all objects

        /// <summary>
        /// singleton instance
        /// </summary>
        public static Engine Instance 
        {
            get
            {
                if (the_engine == null) { the_engine = new Engine(); }
                return the_engine;
            }
        }

        /// <summary>
        /// get the_gameobject
        /// </summary>
        /// <returns></returns>
        public GameObject GetGameObject() { return the_gameobject; }

        private bool mInitialed; // whether engine initialized
        /// <summary>
        /// whether engine initialized
        /// </summary>
        public bool IsInitialed { get { return mInitialed; } }

        /// <summary>
        /// initialize
        /// </summary>
        public void Init()
        {
            // A second Init would create a second root GameObject and orphan the first, so repeat
            // calls are logged and ignored.
            if (mInitialed) {
                Debug.LogError("!!! Engine already Init");
                return;
            }

            // create the root object
            the_gameobject = new GameObject("AFEngine");
            mInitialed = true;
        }
    }
}
