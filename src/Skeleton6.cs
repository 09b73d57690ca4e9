// TEMPORARY (issue 6 removes this file): empty types so the full build gets past the XAML pass.
namespace IRacingData.Models { public class LeagueSummary {} public class UpcomingEvent {} public class UserLeagueParticipation {} }
