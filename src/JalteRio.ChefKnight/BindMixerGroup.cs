/*
 * Routes child AudioSources to a mixer group once. OnValidate collects them in the editor, and
 * Awake assigns the first group in the settings mixer that matches the name. The component is then
 * destroyed whether or not a group matched.
 */
using System.Linq;
using JalteRio.ChefKnight.IO;
using UnityEngine;
using UnityEngine.Audio;

namespace JalteRio.ChefKnight
{
    public class BindMixerGroup : MonoBehaviour
    {
        [SerializeField] private string _mixerGroupName;
        [SerializeField] private AudioSource[] _toBind;

        private void OnValidate() => _toBind = GetComponentsInChildren<AudioSource>();

        void Awake()
        {
            if (SettingsDataHandler.Instance.AudioMixer.FindMatchingGroups(_mixerGroupName).FirstOrDefault() is { } match)
            {
                foreach (var source in _toBind)
                {
                    source.outputAudioMixerGroup = match;
                }
            }
            
            Destroy(this);
        }
    }
}
