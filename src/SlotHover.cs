using UnityEngine;
using UnityEngine.EventSystems;

namespace ValheimLocalCoop;

// Shows a glow over a slot while the pointer is on it.
class SlotHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public GameObject Glow;

    public void OnPointerEnter(PointerEventData e)
    {
        if (Glow != null)
        {
            Glow.SetActive(true);
            Glow.transform.SetAsLastSibling();
        }
    }

    public void OnPointerExit(PointerEventData e)
    {
        if (Glow != null) Glow.SetActive(false);
    }

    /// <summary>
    /// Hides the glow when the slot is disabled, since no exit event arrives then and it would stay
    /// lit.
    /// </summary>
    private void OnDisable()
    {
        if (Glow != null) Glow.SetActive(false);
    }
}
