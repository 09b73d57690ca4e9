using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using EvsaZo.Models;

namespace EvsaZo.Services;

// A driver from the live session info - the raw material this feature
// uses to build its candidate list. CarIdx stays on the record so
// positions can be matched back to it.
public record MvpDriver(
    int CarIdx, int UserId, string Name, string CarNumber,
    bool IsPaceCar, bool IsSpectator);

// One candidate as the voting dialog shows it: "P3 · #12 Jane Smith" when
// a live position is known, plain "#12 Jane Smith" otherwise.
public record MvpCandidate(int UserId, string Name, string CarNumber, int? Position)
{
    /// <summary>
    /// Position is &gt; 0 treats null, zero and negative values alike, so only a real placing gets
    /// the "P" prefix.
    /// </summary>
    public string Display => Position is > 0
        ? $"P{Position}  ·  #{CarNumber}  {Name}"
        : $"#{CarNumber}  {Name}";
}

// Pure rules this feature rests on - no I/O, no UI, no SDK types: when
// voting opens, who shows up as a candidate, and how the results blob
// is unpacked.
public static class MvpVotingRules
{
    // Session state value for "checkered".
    public const int StateCheckered = 5;

    // The session number of the last "Race" type session in the list,
    // or null when there is none.
    public static int? RaceSessionNum(IEnumerable<(int SessionNum, string SessionType)> sessions) =>
        sessions
            .Where(s => string.Equals(s.SessionType, "Race", StringComparison.OrdinalIgnoreCase))
            .Select(s => (int?)s.SessionNum)
            .LastOrDefault();

    // Voting opens once the session has advanced past the race, or once
    // the race session itself goes checkered.
    public static bool IsOpen(int? raceSession, int sessionNum, int sessionState)
    {
        // With no race session, voting never opens, however far the session number has advanced.
        if (raceSession is not int race) return false;
        // Example: with race session 2, session 3 opens voting at once, and session 2 opens it
        // only when the state is 5 or higher.
        return sessionNum > race || (sessionNum == race && sessionState >= StateCheckered);
    }

    // Pace car, spectators, unknown ids, the voter themself and blank names
    // are left out. Deduplicated by UserId: first occurrence wins, so the
    // same driver appears once. Sorted by live position when one is known,
    // then by name.
    public static List<MvpCandidate> Candidates(
        IEnumerable<MvpDriver> drivers,
        IReadOnlyDictionary<int, int> positionByCarIdx,
        int selfUserId) =>
        drivers
            .Where(d => !d.IsPaceCar && !d.IsSpectator && d.UserId > 0
                && d.UserId != selfUserId
                && !string.IsNullOrWhiteSpace(d.Name))
            .GroupBy(d => d.UserId)
            .Select(g => g.First())
            .Select(d =>
            {
                // A position of zero or less counts as unknown, the same as a missing CarIdx.
                var pos = positionByCarIdx.TryGetValue(d.CarIdx, out var p) && p > 0 ? p : (int?)null;
                return new MvpCandidate(d.UserId, d.Name, d.CarNumber, pos);
            })
            .OrderBy(c => c.Position ?? int.MaxValue)
            .ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    // Null/blank/the API client's own "Error: ..." sentinel and invalid
    // JSON all collapse to "no data".
    public static MvpResults ParseResults(string json)
    {
        // This checks the raw "Error:" prefix, so it matches the string returned by
        // IxterelApiService.HandleError.
        if (string.IsNullOrEmpty(json) || json.StartsWith("Error:")) return null;
        // A JSON body of "null" also deserializes to null, and only JsonException is caught, so
        // other exceptions still propagate.
        try { return JsonSerializer.Deserialize<MvpResults>(json); }
        catch (JsonException) { return null; }
    }
}
