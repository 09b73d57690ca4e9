using EvsaZo.Models;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace EvsaZo.Repositories
{
  /// <summary>
  /// Null means "not there": a missing asset, or a 404 for an unlinked account. Failures throw
  /// instead. Int ids are iRacing ids; string ids are Ixterel mongo ids.
  /// </summary>
  public interface IUserRepository
  {
    /// <summary>
    /// Gets the iRacing user from IxterelAssets/drivers/userid/{userId}.json.
    /// Throws on network/HTTP errors; returns null when the asset is missing or empty.
    /// </summary>
    Task<UserIracing?> GetIracingUserAsync(int userId);

    /// <summary>
    /// Finds the Ixterel user linked to an iRacing id via the .NET backend
    /// (GET {ServerUrl}/user?userId={iracingId}). Returns null when there is no
    /// linked Ixterel account yet (404). Throws on unexpected HTTP errors.
    /// </summary>
    Task<UserIxterel?> GetIxterelUserAsync(int iracingId);

    /// <summary>
    /// Creates a Ixterel user from an iRacing account: status 'validated',
    /// nickname = iRacing displayName.
    /// </summary>
    Task<UserIxterel?> CreateIxterelUserFromIracingAsync(int userId, string? driverName);

    /// <summary>
    /// Renames the Ixterel account: PATCH {ServerUrl}/user/info/{mongoId} with { nickname }.
    /// Returns true when the server reports success.
    /// </summary>
    Task<bool> UpdateUsernameAsync(string mongoId, string username);

    /// <summary>
    /// Refreshes sessionDate (and re-reads nickname) for the given Ixterel mongo
    /// id — /user/ping.
    /// </summary>
    Task<UserIxterel?> PingSessionAsync(string mongoId);
  }
}
