// Stand-in for the Microsoft identity platform's token endpoint and Microsoft Graph's sendMail, so
// that the library runs on this machine; not the real services. sendMail checks no bearer token:
// Graph's client sends none to 127.0.0.1, its allowed hosts being Graph's own.
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var settings = app.Configuration;

app.MapPost("/{tenant}/oauth2/v2.0/token", async (string tenant, HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (tenant != settings["TenantId"] || form["client_id"] != settings["ClientId"] || form["client_secret"] != settings["ClientSecret"])
    {
        return Results.Json(new { error = "invalid_client", error_description = "Invalid tenant, client id or client secret." }, statusCode: 401);
    }
    return Results.Json(new { token_type = "Bearer", expires_in = 3599, access_token = Guid.NewGuid().ToString("N") });
});

app.MapPost("/v1.0/users/{user}/sendMail", async (string user, HttpRequest request) =>
{
    var body = (await JsonNode.ParseAsync(request.Body))!;
    var message = body["Message"]!;
    var text = message.ToJsonString();
    string id = Guid.NewGuid().ToString("N");
    void Deliver(string address, string folder)
    {
        string path = Path.Combine(settings["MailFolder"]!, address, folder);
        Directory.CreateDirectory(path);
        File.WriteAllText(Path.Combine(path, id + ".json"), text);
    }
    foreach (var field in new[] { "toRecipients", "ccRecipients" })
    {
        foreach (var recipient in message[field]?.AsArray() ?? new JsonArray())
        {
            Deliver(recipient!["emailAddress"]!["address"]!.GetValue<string>(), "Inbox");
        }
    }
    if (body["SaveToSentItems"]?.GetValue<bool>() != false)
    {
        Deliver(user, "SentItems");
    }
    return Results.Accepted();
});

app.Run();
