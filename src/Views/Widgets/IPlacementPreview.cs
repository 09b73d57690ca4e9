namespace EvsaZo.Views.Widgets;

/// <summary>
/// Implemented by widgets that expose a fixed corner (WidgetHost). Lets the
/// Layout editor pin a widget wherever the pin selector is pointing while it
/// is open — the grid clipping and the expandable side switch use a widget's
/// real fixed edges. WidgetHost injects the behavior; other widgets
/// (Event, Tab, SummaryDriver) never implement this interface.
/// </summary>
public interface IPlacementPreview
{
  /// <summary>Enter preview mode: pin to the editor's pin without animation or persistence.</summary>
  void BeginPlacementPreview();

  /// <summary>Leave preview mode and restore the widget's real anchor and edge side.</summary>
  void EndPlacementPreview();
}
