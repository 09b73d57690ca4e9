/*
 * Wraps the Ixterel API's iRacing endpoints. Each method builds a relative path or a JSON body,
 * sends it through the injected IxterelApiService, and turns the response text into models. The
 * MVP reads and votes both hand the raw reply to MvpVotingRules.ParseResults. The achievement
 * calls treat an empty reply, or one starting with "Error:", as a failed request.
 */
using EvsaZo.Models;
using EvsaZo.Services;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace EvsaZo.Repositories
{
    class IracingRepository
    {
        private readonly IxterelApiService _api;

        public IracingRepository(IxterelApiService api)
        {
            _api = api;
        }

        public async Task<MvpResults?> GetMvpResults(int subsessionId, int voterId)
        {
            // The voter goes in the query string next to the subsession. Failure handling for this
            // reply is whatever ParseResults applies.
            var response = await _api.GetAsync($"iracing/votes/mvp/{subsessionId}?voterId={voterId}");
            return MvpVotingRules.ParseResults(response);
        }

        /// <summary>Logros de iRacing del piloto; lista vacía si la petición falla.</summary>
        public async Task<List<Achievement>> GetAchievements(int custId)
        {
            var response = await _api.GetAsync($"iracing/achievements/{custId}");
            // The "Error:" prefix marks the service's error text, so that text never reaches the
            // JSON deserializer.
            if (string.IsNullOrEmpty(response) || response.StartsWith("Error:"))
            {
                return [];
            }

            // A literal JSON null also becomes an empty list, so callers always receive a list.
            return JsonSerializer.Deserialize<List<Achievement>>(response) ?? [];
        }

        /// <summary>Contadores totales de logros; null si la petición falla.</summary>
        public async Task<AchievementCounts?> GetAchievementCounts(int custId)
        {
            var response = await _api.GetAsync($"iracing/achievements/{custId}/counts");
            if (string.IsNullOrEmpty(response) || response.StartsWith("Error:"))
            {
                return null;
            }

            // Unlike GetAchievements, a JSON null body comes back as null here.
            return JsonSerializer.Deserialize<AchievementCounts>(response);
        }

        public async Task<MvpResults?> AddMvpVote(MvpVoteRequest vote)
        {
            var json = JsonSerializer.Serialize(vote);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            // The POST reply is parsed the same way as GetMvpResults, so a vote returns results
            // built from that reply.
            var responseResult = await _api.PostAsync("iracing/votes/mvp", content);
            return MvpVotingRules.ParseResults(responseResult);
        }
    }
}
