// Stand-in for the game: its singleton component bases. Instance is set when the component awakes
// and cleared when it is destroyed.
using Bounce.Singletons;
using UnityEngine;

namespace Bounce.Singletons
{
    public abstract class SimpleSingletonBehaviour<T> : MonoBehaviour where T : SimpleSingletonBehaviour<T>
    {
        public static T Instance { get; private set; }
        public static bool HasInstance => Instance != null;

        protected virtual void Awake() => Instance = (T)this;

        protected virtual void OnDestroy()
        {
            if (ReferenceEquals(Instance, this)) Instance = null;
        }
    }
}

// The game's other singleton bases behave the same way.
public abstract class SingletonBehaviour<T> : SimpleSingletonBehaviour<T> where T : SingletonBehaviour<T> { }

public abstract class PhotonSimpleSingletonBehaviour<T> : SimpleSingletonBehaviour<T> where T : PhotonSimpleSingletonBehaviour<T> { }
