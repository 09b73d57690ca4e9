/*
 * Holds an account record read from JSON that links an external type and an iRacing id to a
 * username, contact fields, a profile picture, session counters, role flags and social-media
 * handles. None of the string properties has an initializer, so any field absent from the JSON is
 * left null and should be checked before use.
 */
using System;
using System.Text.Json.Serialization;

namespace EvsaZo.Models
{
    public class UserIxterel
    {
        // OID
        [JsonPropertyName("_id")]
        public string Id { get; set; }

        [JsonPropertyName("externalType")]
        public string ExternalType { get; set; }

        [JsonPropertyName("iracingId")]
        public int IracingId { get; set; }

        [JsonPropertyName("username")]
        public string Username { get; set; }

        [JsonPropertyName("email")]
        public string Email { get; set; }

        [JsonPropertyName("picUrl")]
        public string PicUrl { get; set; }

        /// <summary>
        /// Bound as DateTime, so the JSON value must be a date string the serializer can parse, or
        /// deserialization throws.
        /// </summary>
        [JsonPropertyName("createdAt")]
        public DateTime CreatedAt { get; set; }

        [JsonPropertyName("sessions")]
        public int Sessions { get; set; }

        [JsonPropertyName("lastSession")]
        public DateTime LastSession { get; set; }

        [JsonPropertyName("isAdmin")]
        public bool IsAdmin { get; set; }

        [JsonPropertyName("isCaster")]
        public bool IsCaster { get; set; }

        [JsonPropertyName("city")]
        public string City { get; set; }

        /// <summary>
        /// Kept as raw text with no date parsing, unlike CreatedAt and LastSession, so whatever
        /// format arrives is accepted as is.
        /// </summary>
        [JsonPropertyName("birthdate")]
        public string BirthDate { get; set; }
        /// <summary>
        /// YOUTUBE
        /// </summary>
        [JsonPropertyName("youtube")]
        public string Youtube { get; set; }
        [JsonPropertyName("x")]
        public string X { get; set; }
        [JsonPropertyName("instagram")]
        public string Instagram { get; set; }
        [JsonPropertyName("facebook")]
        public string Facebook { get; set; }
        [JsonPropertyName("discord")]
        public string Discord { get; set; }

        [JsonPropertyName("tiktok")]
        public string Tiktok { get; set; }

        [JsonPropertyName("twitch")]
        public string Twitch { get; set; }
    }
}
