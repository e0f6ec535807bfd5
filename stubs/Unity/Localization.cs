// Stand-in for Unity Localization (UnityEngine.Localization.Components): the string event component.
namespace UnityEngine.Localization.Components;

public class LocalizeStringEvent : MonoBehaviour
{
}
