// TEMPORARY (issue 4 removes this file): empty types so the full build gets past the XAML pass.
namespace EvsaZo.Services { public class StreamSession {} public class StreamProfile {} public class StreamDay {} }
