/*
 * Implements IUserRepository over the Ixterel user endpoints through the injected
 * IxterelApiService. Request bodies are UTF-8 JSON. Most methods treat an empty reply, or one
 * starting with "Error:", as failure and return null or false. The lookup by iRacing id instead
 * relies on GetOrNullAsync and checks only for a blank reply.
 */
using EvsaZo.Models;
using EvsaZo.Services;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace EvsaZo.Repositories
{
    internal class UserRepository : IUserRepository
    {
        private readonly IxterelApiService _api;

        public UserRepository(IxterelApiService api)
        {
            _api = api;
        }

        public async Task<UserIracing?> GetIracingUserAsync(int userId)
        {
            var result = await _api.GetAsync($"iracing/userInfo/{userId}");
            if (
                string.IsNullOrEmpty(result)
                || result.StartsWith("Error:")
                )
            {
                return null;
            }
            // Text that passes the prefix check but is not valid JSON makes Deserialize throw to
            // the caller.
            return JsonSerializer.Deserialize<UserIracing>(result);
        }

        /// <summary>
        /// Consulta el usuario de Ixterel ligado a un iracingId, o null si no existe aún o la
        /// respuesta llega vacía.
        /// </summary>
        public async Task<UserIxterel?> GetIxterelUserAsync(int iracingId)
        {
            // Only a null, empty or whitespace result maps to null; any other text goes to the
            // deserializer.
            var result = await _api.GetOrNullAsync($"users/{iracingId}");
            return string.IsNullOrWhiteSpace(result)
                ? null
                : JsonSerializer.Deserialize<UserIxterel>(result);
        }

        public async Task<UserIxterel?> CreateIxterelUserFromIracingAsync(int userId, string driverName)
        {
            // The anonymous object serializes with the C# names as they are, giving "userId" and
            // "driverName" in the body.
            var request = new { userId, driverName };
            var jsonRequest = JsonSerializer.Serialize(request);
            var content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");

            var newIxterelResult = await _api.PostAsync("users/", content);
            if (
                string.IsNullOrEmpty(newIxterelResult)
                || newIxterelResult.StartsWith("Error:")
                )
            {
                return null;
            }

            return JsonSerializer.Deserialize<UserIxterel>(newIxterelResult);
        }

        // Actualiza el nombre del usuario identificado por su mongoId
        public async Task<bool> UpdateUsernameAsync(string mongoId, string username)
        {
            var body = new { username };
            var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            // The mongoId is appended to the path as given. Success only means a non-empty reply
            // without the error prefix; the reply body is not read.
            var result = await _api.PatchAsync("users/" + mongoId, content);
            return !string.IsNullOrEmpty(result) && !result.StartsWith("Error:");
        }

        // Ping de sesión con la versión de la app; devuelve el usuario actualizado
        public async Task<UserIxterel?> PingSessionAsync(string mongoId)
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            var appVersion = version == null
                ? "?"
                : version.Revision > 0 ? version.ToString(4) : version.ToString(3);
            // The JSON is built by hand. appVersion only holds digits, dots or "?", so no escaping
            // is needed.
            var body = new StringContent(
                $"{{\"appVersion\": \"{appVersion}\"}}", Encoding.UTF8, "application/json");
            var result = await _api.PostAsync("users/" + mongoId + "/ping", body);
            if (string.IsNullOrEmpty(result) || result.StartsWith("Error:"))
            {
                return null;
            }
            // The returned user is the server's reply to the ping, not the object the caller
            // already had.
            return JsonSerializer.Deserialize<UserIxterel>(result);
        }
    }
}
