// Stand-in for UnityEngine.Rendering's volume framework (Unity SRP Core package): Volume (profile is an instance copy of sharedProfile), VolumeProfile with its components, VolumeComponent and the parameters; they keep the values set and render nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        public VolumeProfile sharedProfile;
        VolumeProfile m_InternalProfile;

        // As in Unity, reading profile makes this volume its own copy of the shared profile and its components.
        public VolumeProfile profile
        {
            get
            {
                if (m_InternalProfile == null)
                {
                    m_InternalProfile = ScriptableObject.CreateInstance<VolumeProfile>();
                    if (sharedProfile != null)
                    {
                        m_InternalProfile.name = sharedProfile.name;
                        foreach (var component in sharedProfile.components) m_InternalProfile.components.Add(Instantiate(component));
                    }
                }
                return m_InternalProfile;
            }
        }
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new();

        public T Add<T>() where T : VolumeComponent
        {
            var component = CreateInstance<T>();
            components.Add(component);
            return component;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components)
                if (c is T match) { component = match; return true; }
            component = null;
            return false;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    [Serializable]
    public class VolumeParameter<T>
    {
        [SerializeField] protected T m_Value;

        public VolumeParameter(T value) => m_Value = value;

        public virtual T value { get => m_Value; set => m_Value = value; }
    }

    [Serializable]
    public class MinFloatParameter : VolumeParameter<float>
    {
        public float min;

        public MinFloatParameter(float value, float min) : base(value) => this.min = min;

        public override float value { get => m_Value; set => m_Value = Mathf.Max(value, min); }
    }
}
