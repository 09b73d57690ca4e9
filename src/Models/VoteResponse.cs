/*
 * Defines the shapes of an MVP vote exchange. MvpResults reads a subsession's total, the
 * per-driver vote counts and the my_vote entry, while MvpVoteRequest is the body that names the
 * series, the subsession, the voter and the chosen driver. Every JSON name is snake_case and is
 * mapped explicitly on each property.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;


namespace EvsaZo.Models
{
    public class Votes
    {
        [JsonPropertyName("driver_id")]
        public int DriverId { get; set; }

        [JsonPropertyName("display_name")]
        public string DriverName { get; set; } = string.Empty;

        [JsonPropertyName("votes")]
        public int NumVotes { get; set; }
    }

    public class MvpMyVote
    {
        [JsonPropertyName("driver_id")]
        public int DriverId { get; set; }

        [JsonPropertyName("display_name")]
        public string DriverName { get; set; } = string.Empty;
    }

    public class MvpResults
    {
        [JsonPropertyName("subsession_id")]
        public int SubsessionId { get; set; }

        [JsonPropertyName("total_votes")]
        public int TotalVotes { get; set; }

        /// <summary>
        /// Starts as an empty list, so a response that omits "votes" still yields no entries rather
        /// than null.
        /// </summary>
        [JsonPropertyName("votes")]
        public List<Votes> Votes { get; set; } = new();

        /// <summary>
        /// Nullable, and stays null when the response has no my_vote entry.
        /// </summary>
        [JsonPropertyName("my_vote")]
        public MvpMyVote? MyVote { get; set; }
    }

    public class MvpVoteRequest
    {
        [JsonPropertyName("series_id")]
        public int SeriesId { get; set; }

        [JsonPropertyName("subsession_id")]
        public int SubsessionId { get; set; }

        [JsonPropertyName("voter_id")]
        public int VoterId { get; set; }

        [JsonPropertyName("driver_id")]
        public int DriverId { get; set; }

        [JsonPropertyName("voter_name")]
        public string VoterName { get; set; } = string.Empty;

        [JsonPropertyName("driver_name")]
        public string DriverName { get; set; } = string.Empty;
    }
}
