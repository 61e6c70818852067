// Stand-in for UnityEngine.ScriptableObject (Unity engine): CreateInstance sends Awake and OnEnable.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        internal bool m_Awoken, m_EnableCalled;

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            Engine.FillSerializedFields(so, 0);
            Engine.s_ScriptableObjects.Add(so);
            Engine.AwakeScriptableObject(so);
            return so;
        }
    }
}
