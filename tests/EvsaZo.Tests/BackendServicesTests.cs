using System.Text;
using EvsaZo.Models;
using EvsaZo.Providers;
using EvsaZo.Repositories;
using EvsaZo.Services;
using EvsaZo.Tests.Support;
using HerboldRacing;

namespace EvsaZo.Tests;

[Collection("Simulator")]
public class UserServiceTests
{
    [Fact]
    public async Task SessionFromTheSimulatorCreatesAndPingsTheUser()
    {
        SimulatorStandIn.Reset();
        // The user-info reply for customer 1001; the asserts below expect the user loaded from the
        // session to be this one, named and with its club taken from this JSON.
        Backend.Server.Put("iracing/userInfo/1001", """{"custId":1001,"displayName":"Ana López","clubName":"Iberia"}""");
        var session = new IRacingSession();
        var users = new UserService(new IxterelApiService(), session);
        // TrySetResult in the handler means a second OnUserLoaded does not throw; only the first
        // user loaded is checked.
        var loaded = new TaskCompletionSource<(UserIxterel, UserIracing)>();
        users.OnUserLoaded += (user, irUser) => loaded.TrySetResult((user!, irUser!));
        session.Activate();
        try
        {
            SimulatorStandIn.SetSessionInfo(Wait.SessionYaml(official: 1, leagueId: 0));
            SimulatorStandIn.Connected = true;
            // WaitAsync throws TimeoutException after 10 s, so a user that never loads fails the
            // test instead of hanging it.
            var (user, irUser) = await loaded.Task.WaitAsync(TimeSpan.FromSeconds(10));

            Assert.Equal(1001, user.IracingId);
            Assert.Equal("Ana López", user.Username);
            // A user created from its first session starts with a session count of 1.
            Assert.Equal(1, user.Sessions);
            Assert.Equal("Iberia", irUser.ClubName);
            Assert.Contains($"POST users/{user.Id}/ping", Backend.Server.Requests);
        }
        finally
        {
            session.Deactivate();
        }
    }

    [Fact]
    public async Task AKnownUserIsRenamedAndAFailedLookUpIsRetriedWhileItsDriverIsInSession()
    {
        // A stored user record for customer 2002 with 4 sessions, so the load below finds an
        // existing user rather than creating one.
        Backend.Server.Add("users", """{"_id":"u2002","iracingId":2002,"username":"Old name","sessions":4}""");
        var api = new IxterelApiService();
        // Built from a repository instead of a simulator session, with one 50 ms entry in the
        // delay list so the retries asserted below come quickly.
        var users = new UserService(api, new UserRepository(api), [TimeSpan.FromMilliseconds(50)]);

        var load = users.LoadAsync(2002);
        // No reply is set yet for 2002, so two or more GETs mean the failed look-up was repeated;
        // Wait.Until returns false if that never happens in time.
        Assert.True(Wait.Until(() => Backend.Server.Requests.Count(r => r == "GET iracing/userInfo/2002") >= 2));
        // Once this reply exists the next retry succeeds and the pending load can finish.
        Backend.Server.Put("iracing/userInfo/2002", """{"custId":2002,"displayName":"New name"}""");
        await load.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal("u2002", users.User!.Id);
        Assert.Equal("New name", users.User.Username);
        // The known user is renamed from "Old name" and its session count goes from 4 to 5.
        Assert.Equal(5, users.User.Sessions);
        Assert.DoesNotContain("POST users", Backend.Server.Requests.Where(r => r.Contains("2002")));

        // Another driver's load is retrying when the session goes back to the loaded driver.
        var other = users.LoadAsync(2003);
        Assert.True(Wait.Until(() => Backend.Server.Requests.Contains("GET iracing/userInfo/2003")));
        // The current user goes back to 2002 while the load for 2003 is still retrying.
        await users.LoadAsync(2002);
        Backend.Server.Put("iracing/userInfo/2003", """{"custId":2003,"displayName":"Otro"}""");
        await other.WaitAsync(TimeSpan.FromSeconds(10));
        // When the late 2003 load completes, the current user is still u2002: that result does not
        // replace the user loaded after it.
        Assert.Equal("u2002", users.User.Id);
    }
}

public class IracingRepositoryTests
{
    [Fact]
    public async Task AchievementsAndCountsAreReadAndMissingOnesAreEmpty()
    {
        // Replies use snake_case keys, as the repository is expected to map them.
        Backend.Server.Put("iracing/achievements/3001",
            """[{"cust_id":3001,"achievement_type":"clean","medal":"gold","series_name":"GT3","week_start":"2026-11-30"}]""");
        Backend.Server.Put("iracing/achievements/3001/counts", """{"cust_id":3001,"trophy_gold":2,"bronze":5}""");
        var repo = new IracingRepository(new IxterelApiService());

        var achievement = Assert.Single(await repo.GetAchievements(3001));
        // The type "clean" and the medal "gold" are expected to give these two icons.
        Assert.Equal(("🧹", "🥇"), (achievement.TypeIcon, achievement.MedalIcon));
        var counts = await repo.GetAchievementCounts(3001);
        // The counts JSON has no silver key, so Silver stays 0 while trophy_gold and bronze come
        // through as 2 and 5.
        Assert.Equal((2, 5, 0), (counts!.TrophyGold, counts.Bronze, counts.Silver));

        // No reply is set for 3999: achievements come back as an empty list, counts as null.
        Assert.Empty(await repo.GetAchievements(3999));
        Assert.Null(await repo.GetAchievementCounts(3999));
    }

    [Fact]
    public async Task MvpVotesAreTalliedWithOneVotePerVoter()
    {
        var repo = new IracingRepository(new IxterelApiService());
        // Every vote is for the same series and subsession 555001; only voter and driver change.
        MvpVoteRequest Vote(int voter, int driver) => new()
        {
            SeriesId = 1, SubsessionId = 555001, VoterId = voter, DriverId = driver, DriverName = "Driver " + driver,
        };

        await repo.AddMvpVote(Vote(1, 10));
        await repo.AddMvpVote(Vote(2, 20));
        // Voter 1 votes again, now for driver 20: the earlier vote for 10 is replaced, so the
        // total stays 2 and driver 20 leads with both votes.
        var results = await repo.AddMvpVote(Vote(1, 20));

        Assert.Equal(2, results!.TotalVotes);
        Assert.Equal((20, 2), (results.Votes[0].DriverId, results.Votes[0].NumVotes));
        // The results returned by AddMvpVote carry the caller's own vote, here voter 1's latest
        // choice.
        Assert.Equal(20, results.MyVote!.DriverId);
        // Voter 3 never voted, so MyVote is null.
        Assert.Null((await repo.GetMvpResults(555001, voterId: 3))!.MyVote);
    }
}

public class CommunityServiceTests
{
    /// <summary>
    /// Apart from twitch, every link argument is blank, so a blank twitch leaves the form with no
    /// link at all, as the check at the end of the second test relies on.
    /// </summary>
    private static CommunityRequestForm Form(string name, string twitch = "https://twitch.tv/canal", string logo = "") =>
        new(name, "Carreras los jueves", "", twitch, "", "", "correo@ejemplo.es", logo);

    [Fact]
    public async Task ARequestIsSentWithItsLogoAndListedAsMine()
    {
        // A unique temp file name keeps runs from reusing or clashing over the same logo.
        var logo = Path.Combine(Path.GetTempPath(), $"logo-{Guid.NewGuid():N}.png");
        await File.WriteAllBytesAsync(logo, [0x89, 0x50, 0x4E, 0x47, 1, 2, 3]);
        var service = new CommunityService();

        // 4001 and "Ana" are the requester's id and name; the request is then looked up by that
        // id.
        var result = await service.SendRequestAsync(Form("Liga del Norte", logo: logo), 4001, "Ana");

        Assert.True(result.Ok, result.Message);
        var mine = Assert.Single(await service.GetMyRequestsAsync(4001));
        Assert.Equal(("Liga del Norte", "pending", "Ana"), (mine.Name, mine.Status, mine.RequesterName));
        // The logo is fetched back from LogoUri and must match the written bytes exactly.
        Assert.Equal(await File.ReadAllBytesAsync(logo), await new HttpClient().GetByteArrayAsync(mine.LogoUri));
        // A pending request is not in the public list; a null list is treated as empty.
        Assert.DoesNotContain(await service.GetCommunitiesAsync() ?? [], c => c.Name == "Liga del Norte");
        File.Delete(logo);
    }

    [Fact]
    public async Task ErrorRepliesAndLocalChecksGiveTheirMessages()
    {
        var service = new CommunityService();
        Assert.True((await service.SendRequestAsync(Form("Club Sur"), 4002, "Luis")).Ok);

        // The name differs only in case from the request already sent, and the expected reply is
        // the duplicate message.
        var duplicate = await service.SendRequestAsync(Form("club sur"), 4002, "Luis");
        // A twitch link on another host is refused with its own message.
        var badLink = await service.SendRequestAsync(Form("Club Este", twitch: "https://example.org/x"), 4002, "Luis");
        // A twitch link of one space counts as no link, since the other links are blank too.
        var noLinks = await service.SendRequestAsync(Form("Club Oeste", twitch: " "), 4002, "Luis");

        Assert.Equal("Esa comunidad ya está en el listado o pendiente de revisar.", duplicate.Message);
        Assert.Equal("El enlace de Twitch no es válido.", badLink.Message);
        Assert.Equal("Pon al menos un enlace (Discord, Twitch, YouTube o web).", noLinks.Message);
        // The form without links is refused before any call: no request names it.
        Assert.DoesNotContain(Backend.Server.Requests, r => r.Contains("Oeste"));
    }

    [Fact]
    public async Task AdminCallsWithoutTheKeyAreRefused()
    {
        // The key is kept with Windows' DPAPI, so here no key is ever read and the header goes empty.
        var service = new CommunityService();
        Assert.False(CommunityService.HasAdminKey);

        var (pending, result) = await service.GetPendingAsync();
        var approve = await service.ApproveAsync("any");
        var remove = await service.RemoveAsync("any");

        Assert.Empty(pending);
        // All three admin calls report Unauthorized instead of failing in another way.
        Assert.True(result.Unauthorized && approve.Unauthorized && remove.Unauthorized);
        Assert.Equal("La clave de administrador no es correcta.", approve.Message);
    }
}

public class DriverCountriesTests
{
    [Fact]
    public void CountriesAreFetchedInBatchesOfAHundredAndAskedOnce()
    {
        // 250 ids, so batches of at most 100 give 100, 100 and 50.
        var ids = Enumerable.Range(770001, 250).ToList();
        // 770002 answers "xyz", which the test expects to be dropped rather than stored as a code.
        foreach (var id in ids) Backend.Server.Put($"iracing/countries/{id}", id == 770002 ? "\"xyz\"" : "\"ES\"");
        var api = new IxterelApiService();
        var updated = 0;
        // Interlocked because the Updated event may be raised from another thread than the test's.
        Action onUpdated = () => Interlocked.Increment(ref updated);
        DriverCountries.Updated += onUpdated;
        try
        {
            DriverCountries.Request(api, ids);
            // One Updated for the whole request, even though it took three batches.
            Assert.True(Wait.Until(() => updated == 1));
            // These ten ids were already asked for, so no new batch should go out; the pause
            // leaves time for one to show if it did.
            DriverCountries.Request(api, ids.Take(10));
            Thread.Sleep(200);

            var batches = Backend.Server.Requests.Where(r => r.Contains("custIds=770")).ToList();
            // Ids in a query are separated by a comma, raw or encoded as %2C, so a batch of 100
            // ids has 99 separators and splits into 100 parts.
            Assert.Equal(new[] { 100, 100, 50 }, batches.Select(b => b.Split(["%2C", ","], StringSplitOptions.None).Length));
            // "ES" from the server is kept lower-case.
            Assert.Equal("es", DriverCountries.CodeOf(770001));
            Assert.Null(DriverCountries.CodeOf(770002));
            Assert.Equal(1, updated);
        }
        finally
        {
            // Updated is static, so the handler is removed even when an assertion fails.
            DriverCountries.Updated -= onUpdated;
        }
    }

    [Fact]
    public void RatingsHaveTheirIcons()
    {
        // Icon maps each rating; a value that is neither rating gets the bullet.
        Assert.Equal(new[] { "✔", "⚠", "•" },
            new[] { DriverRatings.Clean, DriverRatings.Careful, "other" }.Select(DriverRatings.Icon));
    }
}
