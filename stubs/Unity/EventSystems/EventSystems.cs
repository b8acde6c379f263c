// Stand-in for UnityEngine.EventSystems: only the component types; the plug-in imports the namespace and drives no events.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }
    public abstract class BaseInputModule : UIBehaviour { }
    public class EventSystem : UIBehaviour { }
}
