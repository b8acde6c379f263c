// Stand-in for the game's element types that the plug-in recognises only by their type name; each is a plain
// VisualElement (or, for the lists, a StreamedListView) so a host-built screen can carry the real type names.
using UnityEngine.UIElements;

namespace SI.UI
{
    public class SIImage : VisualElement { }
    public class SIAspectRatioFitter : VisualElement { }
    public class SelectionCell : VisualElement { }
    public class GridLayoutElement : VisualElement { }
    public class FixedAspectGridLayoutElement : GridLayoutElement { }
    public class ScalableBindableGridLayoutElement : GridLayoutElement { }
    public class VirtualisedList : VisualElement { }
    public class StreamedObjectList : SI.Bindable.StreamedListView { }
    public class StreamedTable : SI.Bindable.StreamedListView { }
}

namespace SI.Bindable
{
    public class BindingRoot : VisualElement { }
    public class BindingSetter : VisualElement { }
    public class BindableSwitchElement : VisualElement { }
    public class PluginContextMenuBindings : VisualElement { }
}

namespace FM.UI
{
    public class FMTacticsPanel : VisualElement { }
    public class FMTacticsWithPhases : VisualElement { }
    public class FMTacticsShirt : VisualElement { }
    public class FMPitchPosition : VisualElement { }
    public class FMPitchIndicator : VisualElement { }
    public class FMStarRatingTemp : VisualElement { }
    public class FantasyDraftScalableBindableGridLayoutElement : SI.UI.ScalableBindableGridLayoutElement { }
}
