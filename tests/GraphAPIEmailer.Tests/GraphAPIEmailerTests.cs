using System.Diagnostics;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json.Nodes;
using Xunit;
using Emailer = GraphAPIEmailer.GraphAPIEmailer;

namespace GraphAPIEmailer.Tests;

/// <summary>Runs the stand-in with a mail folder of its own, then starts the emailer against it.</summary>
public sealed class StandIn : IDisposable
{
    public readonly string MailFolder = Directory.CreateTempSubdirectory().FullName;
    public readonly List<string> StartLog;
    public readonly Exception? StartException;
    readonly Process _process;

    public StandIn()
    {
        string project = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/GraphStandIn");
        _process = Process.Start(new ProcessStartInfo("dotnet", $"run --project {project} -- --MailFolder={MailFolder}") { RedirectStandardOutput = true })!;
        while (_process.StandardOutput.ReadLine() is string line && !line.Contains("Application started")) { }
        // The config path must be set before the next line first touches the emailer's static
        // members: that first touch runs its start-up, which reads the config and fetches a token.
        AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", typeof(StandIn).Assembly.Location + ".config");
        StartLog = Emailer.LogMessages!;
        StartException = Emailer.Exception;
    }

    public void Dispose() => _process.Kill(true);
}

/// <summary>Loads the emailer with a ConfigurationManager of its own, so that it starts again from another config.</summary>
sealed class FreshContext() : AssemblyLoadContext(true)
{
    /// <summary>
    /// Only ConfigurationManager gets a fresh copy. Returning null for any other name lets the
    /// default context supply it, so exception types match those the test compares against.
    /// </summary>
    protected override Assembly? Load(AssemblyName name) => name.Name == "System.Configuration.ConfigurationManager"
        ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
}

public class GraphAPIEmailerTests(StandIn standIn) : IClassFixture<StandIn>
{
    JsonNode[] Mails(string address, string folder)
    {
        string path = Path.Combine(standIn.MailFolder, address, folder);
        // An absent folder gives an empty array, so an address that received nothing passes
        // Assert.Empty.
        return Directory.Exists(path) ? Directory.GetFiles(path).Select(file => JsonNode.Parse(File.ReadAllText(file))!).ToArray() : [];
    }

    [Fact]
    public void Start_ReadsSettingsAndFetchesToken()
    {
        Assert.Null(standIn.StartException);
        Assert.Equal("Reading config file to get Azure Settings", standIn.StartLog[0]);
        Assert.Equal("Completing Class Constructor", standIn.StartLog[^1]);
    }

    [Fact]
    public async Task Start_RecordsRefusalAndSendMailSendsNothing()
    {
        string config = Path.Combine(standIn.MailFolder, "wrong.config");
        File.WriteAllText(config, File.ReadAllText(typeof(StandIn).Assembly.Location + ".config").Replace("stand-in-secret", "wrong-secret"));
        AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", config);
        // This copy of the emailer has its own statics, so its start-up reads wrong.config, while
        // the default copy stays started.
        Type emailer = new FreshContext().LoadFromAssemblyPath(typeof(Emailer).Assembly.Location).GetType(typeof(Emailer).FullName!)!;
        // Reflection passes no defaults, so every parameter is given, the optional ones included.
        Assert.Equal(-1, await (Task<int>)emailer.GetMethod("SendMail")!.Invoke(null, ["Lost", "text", "Hi", "lost@example.com", new List<string> { "to6@example.com" }, null, null, true])!);
        Assert.IsType<Azure.Identity.AuthenticationFailedException>(emailer.GetProperty("Exception")!.GetValue(null));
        Assert.Contains("Erroring Class Constructor", (List<string>)emailer.GetProperty("LogMessages")!.GetValue(null)!);
        Assert.Empty(Mails("to6@example.com", "Inbox"));
    }

    [Fact]
    public async Task SendMail_DeliversToRecipientsAndSentItems()
    {
        Assert.Equal(0, await Emailer.SendMail("Hello", "html", "<b>Hi</b>", "html@example.com", ["to1@example.com", "to2@example.com"], ["cc@example.com"]));
        foreach (string address in new[] { "to1@example.com", "to2@example.com", "cc@example.com" })
        {
            JsonNode mail = Assert.Single(Mails(address, "Inbox"));
            Assert.Equal("Hello", (string?)mail["subject"]);
            Assert.Equal("<b>Hi</b>", (string?)mail["body"]!["content"]);
            Assert.Equal("html", (string?)mail["body"]!["contentType"]);
        }
        Assert.Single(Mails("html@example.com", "SentItems"));

        Assert.Equal(0, await Emailer.SendMail("Plain", "text", "Hi", "text@example.com", ["to3@example.com"], saveToSentItems: false));
        Assert.Equal("text", (string?)Assert.Single(Mails("to3@example.com", "Inbox"))["body"]!["contentType"]);
        Assert.Empty(Mails("text@example.com", "SentItems"));
    }

    [Fact]
    public async Task SendMail_AttachesFilesAndFailsOnMissingOne()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        byte[] text = [104, 105], image = [137, 80, 78, 71];
        File.WriteAllBytes(Path.Combine(folder, "note.txt"), text);
        File.WriteAllBytes(Path.Combine(folder, "logo.png"), image);
        Assert.Equal(0, await Emailer.SendMail("Files", "text", "See", "files@example.com", ["to4@example.com"], null,
            [Path.Combine(folder, "note.txt"), Path.Combine(folder, "logo.png")]));
        JsonArray attachments = Mails("to4@example.com", "Inbox").Single()["attachments"]!.AsArray();
        // Attachments arrive in the order of the given paths, and each content type follows from
        // the file's extension.
        Assert.Equal(["note.txt", "text/plain", Convert.ToBase64String(text)],
            new[] { "name", "contentType", "contentBytes" }.Select(key => (string?)attachments[0]![key]));
        Assert.Equal(["logo.png", "image/png", Convert.ToBase64String(image)],
            new[] { "name", "contentType", "contentBytes" }.Select(key => (string?)attachments[1]![key]));

        Assert.Equal(-1, await Emailer.SendMail("Missing", "text", "See", "files@example.com", ["to5@example.com"], null, [Path.Combine(folder, "none.txt")]));
        Assert.IsType<FileNotFoundException>(Emailer.Exception);
        Assert.Contains("Erroring SendMail", Emailer.LogMessages!);
        Assert.Empty(Mails("to5@example.com", "Inbox"));
    }

    [Fact]
    public void ClearLog_StartsNewListAndKeepsOldOne()
    {
        List<string> before = Emailer.LogMessages!;
        int count = before.Count;
        // ClearLog puts in a new list rather than emptying the old one, so an earlier reference
        // such as before keeps its entries.
        Emailer.ClearLog();
        Assert.Empty(Emailer.LogMessages!);
        Assert.NotEqual(0, count);
        Assert.Equal(count, before.Count);
    }
}
