// Stand-in for UnityEngine.ScriptableObject: data objects created in code (Awake and OnEnable on creation).
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Lifecycle.SendMessage(so, "Awake");
            Lifecycle.SendMessage(so, "OnEnable");
            return so;
        }
    }
}
