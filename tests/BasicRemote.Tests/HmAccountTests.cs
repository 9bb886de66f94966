/*
 * Drives HmAccount against the local service that the StandIn fixture runs. SignIn completes the
 * approval flow over plain HTTP, and Get fetches a computer record with the account's bearer
 * token. The tests cover saving and signing out, a refresh that the server refuses, and a retry
 * after a 401, reading account.json from the sandboxed settings folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Xunit;

namespace BasicRemote.Tests;

[Collection("settings folder")]
public class HmAccountTests : Sandboxed
{
    /// <summary>
    /// One client is shared by all tests and used only against Server.
    /// </summary>
    static readonly HttpClient Http = new();
    static string AccountFile => Path.Combine(ConfigManager.Dir, "account.json");

    // What a person does on the stand-in's page: the letters, an email, Approve.
    static async Task<HmAccount> SignIn(string email)
    {
        var request = await HmAccount.StartAsync();
        var account = new HmAccount();
        Assert.Equal("waiting", await account.PollAsync(request));
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
            { ["qr"] = request.Id, ["letters"] = request.Letters, ["email"] = email, ["decision"] = "approve" });
        (await Http.PostAsync(Server + "/", form)).EnsureSuccessStatusCode();
        // The approval turns the next poll into done, and the poll after that reports expired.
        Assert.Equal("done", await account.PollAsync(request));
        Assert.Equal("expired", await account.PollAsync(request));
        return account;
    }

    static async Task<HttpStatusCode> Get(HmAccount account, string computerId)
    {
        // The object path puts each computer under the signed-in account's UserId.
        var req = new HttpRequestMessage(HttpMethod.Get, Server + "/storage/v1/object/authenticated/" + HmAccount.Bucket
            + "/users/" + account.UserId + "/basicremote/computers/" + computerId + ".json");
        req.Headers.Add("Authorization", "Bearer " + await account.TokenAsync());
        return (await Http.SendAsync(req)).StatusCode;
    }

    [Fact]
    public async Task SignInSaveThisComputerAndSignOut()
    {
        var account = await SignIn("ann@example.org");
        Assert.True(account.SignedIn);
        Assert.True(await account.SaveComputerAsync("pc-one", "desk", "ABCDEFGHJKMNPQRS", "1.0.0"), account.LastError);
        Assert.Equal(HttpStatusCode.OK, await Get(account, "pc-one"));

        await account.SignOutAsync("pc-one");
        Assert.False(account.SignedIn);
        Assert.False(File.Exists(AccountFile));
        // A fresh sign-in expects 404 for pc-one, so signing out with that computer id removes its
        // record on the server as well as deleting account.json.
        Assert.Equal(HttpStatusCode.NotFound, await Get(await SignIn("ann@example.org"), "pc-one"));
    }

    [Fact]
    public async Task ARefreshAnswered400ForgetsTheAccount()
    {
        var account = await SignIn("bob@example.org");
        bool changed = false;
        account.Changed += () => changed = true;
        // Spends the stored refresh token directly at the token endpoint, so the account's own
        // next refresh uses a token the server has already exchanged.
        var spend = new StringContent(new JsonObject { ["refresh_token"] = (string)JsonNode.Parse(File.ReadAllText(AccountFile))!["refresh_token"] }.ToJsonString(), Encoding.UTF8, "application/json");
        (await Http.PostAsync(Server + "/auth/v1/token?grant_type=refresh_token", spend)).EnsureSuccessStatusCode();

        // With force, TokenAsync refreshes instead of using the held access token, and the 400
        // answer makes it return null, raise Changed and delete account.json.
        Assert.Null(await account.TokenAsync(force: true));
        Assert.StartsWith("refresh 400", account.LastError);
        Assert.True(changed);
        Assert.False(account.SignedIn);
        Assert.False(File.Exists(AccountFile));
    }

    [Fact]
    public async Task A401OnASendRefreshesOnceAndRetries()
    {
        await SignIn("cid@example.org");
        var stored = JsonNode.Parse(File.ReadAllText(AccountFile))!;
        // The server will refuse this saved access token, so the first send from the loaded
        // account is answered 401.
        stored["access_token"] = "refused-by-the-server";
        File.WriteAllText(AccountFile, stored.ToJsonString());

        var account = HmAccount.Load();
        Assert.True(await account.SaveComputerAsync("pc-two", "desk", "ABCDEFGHJKMNPQRS", "1.0.0"), account.LastError);
        // The refreshed access token was written back to account.json.
        Assert.NotEqual("refused-by-the-server", (string)JsonNode.Parse(File.ReadAllText(AccountFile))!["access_token"]);
    }
}
