/*
 * Immutable description of one bottom-menu tab, with its type, label, icon and width all fixed at
 * construction and the width defaulting to 60 when omitted.
 */
namespace EvsaZo.Models
{
    /// <summary>
    /// Define una pestaña del menú inferior
    /// </summary>
    public class TabDefinition
    {
        public TabType Type { get; }
        public string Label { get; }
        public string Icon { get; }
        public double Width { get; }

        public TabDefinition(TabType type, string label, string icon, double width = 60.0)
        {
            Type = type;
            Label = label;
            Icon = icon;
            Width = width;
        }
    }
}
