using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// Blendet ein Element ein (display: flex) oder aus (display: none); ein fehlendes Element wird übergangen.
/// </summary>
internal static class VisualElementDisplay
{
    public static void SetDisplay(this VisualElement e, bool on)
    {
        // display: none also drops the element from layout, not only from view.
        if (e != null) e.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
    }
}
