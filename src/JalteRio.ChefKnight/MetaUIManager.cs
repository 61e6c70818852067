/*
 * Declares an empty MonoBehaviour with no fields or behaviour.
 */
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Events;

namespace JalteRio.ChefKnight
{
    public class MetaUIManager : MonoBehaviour
    {

    }
}
