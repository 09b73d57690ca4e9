// TEMPORARY (issue 3 removes this file): empty types so the full build gets past the XAML pass.
namespace EvsaZo.Views.Widgets { public class UndercutCar {} public class DriverTiming {} public class SectorRecordRow {} public class DriverSectorTiming {} public class SectorTiming {} public class SessionSectorRecord {} public class TimeSpanToStringConverter {} }
