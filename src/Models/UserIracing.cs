/*
 * Holds a member profile read from JSON, with an id, a display name, club names and a join date.
 * ClanId and ClanName are nullable, so they stay null when the JSON omits them or sends null.
 */
using System;
using System.Text.Json.Serialization;

namespace EvsaZo.Models
{
    // cust/get
    public class UserIracing
    {
        [JsonPropertyName("custId")]
        public int Id { get; set; }

        [JsonPropertyName("displayName")]
        public string DisplayName { get; set; } = string.Empty;

        [JsonPropertyName("clubShortName")]
        public string ClubShortName { get; set; } = string.Empty;

        [JsonPropertyName("clubName")]
        public string ClubName {  get; set; } = string.Empty;

        [JsonPropertyName("memberSince")]
        public DateTime MemberSince { get; set; }
        [JsonPropertyName("clanId")]
        public int? ClanId { get; set; }
        [JsonPropertyName("clanName")]
        public string? ClanName { get; set; }
    }
}
