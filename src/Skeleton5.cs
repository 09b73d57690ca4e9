// TEMPORARY (issue 5 removes this file): empty types so the full build gets past the XAML pass.
namespace EvsaZo.Clips { public class VideoExporter {} }
