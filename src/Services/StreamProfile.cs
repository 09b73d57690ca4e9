using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using EvsaZo.Models;

namespace EvsaZo.Services
{
    /// <summary>El piloto en el directo: nombre, redes sociales y licencias por categoría.</summary>
    public sealed class StreamProfile
    {
        public string Name { get; set; } = "";

        /// <summary>Red ("youtube", "x", …) → usuario; vacío si no la tiene.</summary>
        public Dictionary<string, string> Social { get; set; } = new Dictionary<string, string>();

        /// <summary>Categoría ("oval", "sports_car", "formula_car", …) → licencia.</summary>
        public Dictionary<string, StreamLicense> Licenses { get; set; } = new Dictionary<string, StreamLicense>();

        /// <summary>Las redes del usuario, todas presentes aunque estén vacías, para que cada texto de OBS exista.</summary>
        public static Dictionary<string, string> SocialOf(UserIxterel? user) => new Dictionary<string, string>
        {
            ["youtube"] = user?.Youtube ?? "",
            ["x"] = user?.X ?? "",
            ["instagram"] = user?.Instagram ?? "",
            ["facebook"] = user?.Facebook ?? "",
            ["discord"] = user?.Discord ?? "",
            ["tiktok"] = user?.Tiktok ?? "",
            ["twitch"] = user?.Twitch ?? "",
        };

        /// <summary>
        /// Las licencias de la respuesta de iracing/userinfo/{id}: el objeto "licenses" va por
        /// categoría (oval, sports_car, formula_car…) con irating, safety_rating y group_name.
        /// </summary>
        public static Dictionary<string, StreamLicense> LicensesOf(string json)
        {
            Dictionary<string, StreamLicense> licenses = new Dictionary<string, StreamLicense>();
            using JsonDocument doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("licenses", out JsonElement byCategory) || byCategory.ValueKind != JsonValueKind.Object)
            {
                return licenses;
            }

            foreach (JsonProperty category in byCategory.EnumerateObject())
            {
                JsonElement l = category.Value;
                int iRating = l.TryGetProperty("irating", out JsonElement ir) && ir.TryGetInt32(out int value) ? value : 0;
                double safety = l.TryGetProperty("safety_rating", out JsonElement sr) && sr.TryGetDouble(out double rating) ? rating : 0;
                // "Class A" → "A", "Rookie" → "R", "Pro/WC" → "P".
                string group = l.TryGetProperty("group_name", out JsonElement g) ? g.GetString() ?? "" : "";
                string letter = group.Length > 0 ? group.Split(' ')[^1][..1] : "";
                licenses[category.Name] = new StreamLicense
                {
                    IRating = iRating,
                    Text = $"{letter} {safety.ToString("0.00", CultureInfo.InvariantCulture)}".Trim(),
                };
            }

            return licenses;
        }
    }

    /// <summary>Una licencia: iRating y el texto de clase y seguridad ("A 3.45").</summary>
    public sealed class StreamLicense
    {
        public int IRating { get; set; }
        public string Text { get; set; } = "";
    }
}
