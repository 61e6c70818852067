// Stand-in for UnityEngine.InputSystem.UI.InputSystemUIInputModule (Unity Input System package): the UI input module as the callers use it, holding the actions asset that the host assigns.
namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : MonoBehaviour
    {
        [SerializeField] InputActionAsset m_ActionsAsset;

        public InputActionAsset actionsAsset { get => m_ActionsAsset; set => m_ActionsAsset = value; }
    }
}
