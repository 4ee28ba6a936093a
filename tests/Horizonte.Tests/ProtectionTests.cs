/*
 * Runs the bundled filter engine end to end through FilterProcess and checks blocking, cosmetic
 * CSS, list refresh and error reporting. The constructor copies the built filters folder into Dir
 * and links the first node on PATH as node.exe in a folder of its own, then puts that folder first
 * on PATH. Dispose stops every started engine, closes the list server and restores PATH. Start
 * records each FilterProcess so that none outlives its test. Serve starts a loopback HTTP server
 * whose status, delay and body the tests change between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// The filter engine (filters/, bundled by the build) driven through FilterProcess, with node found
/// as node.exe on PATH through a link in a temporary folder, as the app finds it.
/// </summary>
[Collection("Environment")]
public class ProtectionTests : TempFolder, IDisposable
{
    /// <summary>
    /// Advert is blocked by the rules shipped with the engine; Remote is blocked only after the
    /// lists are downloaded from the local server.
    /// </summary>
    const string Advert = "https://pagead2.googlesyndication.com/pagead/js/adsbygoogle.js", Remote = "https://anuncio-remoto.example/x.js";
    /// <summary>
    /// PATH is captured at construction so that Dispose can restore it even after a test overwrites
    /// it.
    /// </summary>
    readonly string filters, cache, savedPath = Environment.GetEnvironmentVariable("PATH");
    readonly List<FilterProcess> engines = new List<FilterProcess>();
    HttpListener server;
    int requests;
    /// <summary>
    /// These fields are volatile because the server handlers read them on thread-pool threads while
    /// the test thread changes them.
    /// </summary>
    volatile int status = 200, delay;
    /// <summary>
    /// Served for both list URLs: a title line, a domain rule for Remote's host and a rule limited
    /// to third-party requests.
    /// </summary>
    volatile string body = "! Title: Lista de teste\n||anuncio-remoto.example^\n||rastreio.example^$third-party\n";
    /// <summary>
    /// Completed by the first request the server receives, so a test can wait until a refresh has
    /// really started downloading.
    /// </summary>
    readonly TaskCompletionSource<bool> requested = new TaskCompletionSource<bool>();

    /// <summary>
    /// The import targets libc, so the link is made with the C library's symlink call.
    /// </summary>
    [DllImport("libc", SetLastError = true)] static extern int symlink(string target, string link);

    public ProtectionTests()
    {
        filters = Path.Combine(Dir, "filters");
        cache = Path.Combine(Dir, "cache");
        Directory.CreateDirectory(filters);
        Directory.CreateDirectory(cache);
        // Copying the engine lets Serve rewrite listas.json without touching the build output.
        foreach (string file in Directory.GetFiles(BuiltFilters())) File.Copy(file, Path.Combine(filters, Path.GetFileName(file)));
        string linkFolder = Path.Combine(Dir, "node");
        Directory.CreateDirectory(linkFolder);
        // Takes the first PATH folder holding a file named node; First throws when there is none,
        // which fails the test before any engine starts.
        string node = savedPath.Split(Path.PathSeparator).Select(folder => Path.Combine(folder, "node")).First(File.Exists);
        // symlink returns 0 on success.
        Assert.Equal(0, symlink(node, Path.Combine(linkFolder, "node.exe")));
        // The link folder comes before the saved PATH, so its node.exe is the one found.
        Environment.SetEnvironmentVariable("PATH", linkFolder + Path.PathSeparator + savedPath);
    }

    /// <summary>
    /// The class names IDisposable again, so disposal through the interface reaches this method
    /// rather than TempFolder's. Engines stop before base.Dispose deletes the folder they run from.
    /// </summary>
    public new void Dispose()
    {
        foreach (FilterProcess engine in engines) engine.Dispose();
        if (server != null) server.Close();
        Environment.SetEnvironmentVariable("PATH", savedPath);
        base.Dispose();
    }

    /// <summary>bin/&lt;configuration&gt;/net48/filters of Horizonte.csproj, the configuration of this test build.</summary>
    static string BuiltFilters()
    {
        // Trimming the trailing separator makes output.Name the framework folder and
        // output.Parent.Name the configuration.
        var output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = output;
        while (!File.Exists(Path.Combine(root.FullName, "Horizonte.csproj"))) root = root.Parent;
        return Path.Combine(root.FullName, "bin", output.Parent.Name, output.Name, "filters");
    }

    FilterProcess Start(bool test = false, string folder = null)
    {
        // With test true the engine loads the self-test rules, and folder lets a test point at
        // another filters folder.
        var engine = new FilterProcess(folder ?? filters, cache, test);
        engines.Add(engine);
        return engine;
    }

    static Dictionary<string, object> Call(FilterProcess engine, string operation, int timeout = 30000, params object[] fields)
    {
        var message = new Dictionary<string, object> { { "operation", operation } };
        // fields alternate name and value: ("url", u, "source", s) sets message["url"] = u and
        // message["source"] = s. With an odd count, the last name has no value and indexing
        // throws.
        for (int i = 0; i < fields.Length; i += 2) message[(string)fields[i]] = fields[i + 1];
        // GetResult rethrows the task's exception unwrapped, so tests catch IOException rather
        // than AggregateException.
        return engine.Call(message, timeout).GetAwaiter().GetResult();
    }

    static bool Blocked(FilterProcess engine, string url, string source = "https://example.org") =>
        Equals(Call(engine, "match", 30000, "type", "script", "url", url, "source", source)["blocked"], true);

    static string Css(FilterProcess engine, string operation, string url, params string[] classes) =>
        (string)Call(engine, operation, 30000, "url", url, "classes", classes, "ids", new string[0], "hrefs", new string[0])["css"];

    /// <summary>A loopback server for the two lists; listas.json of the copy points at it.</summary>
    void Serve()
    {
        // Port 0 lets the system choose a free port, which is read and released for HttpListener
        // to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = new HttpListener();
        server.Prefixes.Add("http://127.0.0.1:" + port + "/");
        server.Start();
        Task.Run(async () =>
        {
            while (server.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, and returning ends the
                // accept loop.
                try { context = await server.GetContextAsync(); } catch (Exception) { return; }
                Interlocked.Increment(ref requests);
                requested.TrySetResult(true);
                // Each reply runs on its own task, so a delayed response does not hold up the next
                // request.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(delay);
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    // The body is written even with status 500. Errors from a client that has
                    // already gone are swallowed.
                    try { context.Response.OutputStream.Write(data, 0, data.Length); context.Response.Close(); } catch (Exception) { }
                });
            }
        });
        // Both lists point at this server; every path gets the same body.
        File.WriteAllText(Path.Combine(filters, "listas.json"), "[{\"nome\":\"a.txt\",\"url\":\"http://127.0.0.1:" + port + "/a.txt\"},{\"nome\":\"b.txt\",\"url\":\"http://127.0.0.1:" + port + "/b.txt\"}]");
    }

    /// <summary>
    /// Reads the two downloaded lists and estado.json; ReadAllText throws if any of them is
    /// missing.
    /// </summary>
    string[] CacheFiles() => new[] { "a.txt", "b.txt", "estado.json" }.Select(name => File.ReadAllText(Path.Combine(cache, name))).ToArray();

    [Fact]
    public void StatusHasNoDateWithAnEmptyCache()
    {
        // A PATH entry in double quotes, as Windows writes folders with spaces, still finds node.
        Environment.SetEnvironmentVariable("PATH", "\"" + Path.Combine(Dir, "node") + "\"");
        // Only the quoted link folder is on PATH, so a reply shows that the quotes are stripped.
        var reply = Call(Start(), "status");
        Assert.False(reply.ContainsKey("error"));
        // updatedAt is null while no list has been downloaded.
        Assert.Null(reply["updatedAt"]);
    }

    [Fact]
    public void SeedBlocksKnownAdvertsAndTrackers()
    {
        var engine = Start();
        Assert.True(Blocked(engine, Advert));
        Assert.True(Blocked(engine, "https://www.googletagmanager.com/gtm.js"));
        Assert.False(Blocked(engine, "https://example.org/app.js"));
    }

    [Fact]
    public void TestRulesMatchTheSelfTestFixtureOnly()
    {
        var test = Start(true);
        Assert.True(Blocked(test, "http://localhost:8080/anuncio-teste.js"));
        // The cosmetic rule applies to localhost but not 127.0.0.1. The last check shows that an
        // engine not in test mode leaves the fixture script alone.
        Assert.Contains(".publicidade-teste-horizonte", Css(test, "cosmetic", "http://localhost:8080/"));
        Assert.DoesNotContain(".publicidade-teste-horizonte", Css(test, "cosmetic", "http://127.0.0.1:8080/"));
        Assert.False(Blocked(Start(), "http://localhost:8080/anuncio-teste.js"));
    }

    [Fact]
    public void CssMatchesGenericRulesByClass()
    {
        var engine = Start();
        Assert.Contains(".adsbygoogle", Css(engine, "css", "https://example.org/", "adsbygoogle"));
        Assert.Equal("", Css(engine, "css", "https://example.org/", "nada"));
    }

    [Fact]
    public void RefreshDownloadsTheListsAndKeepsThemInTheCache()
    {
        Serve();
        var engine = Start();
        // force true downloads both lists and returns the new date, which must parse as a date and
        // time.
        string date = (string)Call(engine, "refresh", 30000, "force", true)["updatedAt"];
        Assert.True(DateTimeOffset.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out _));
        Assert.True(Blocked(engine, Remote));
        Assert.Equal(3, CacheFiles().Length);
        // force false with fresh lists returns the same date and makes no request, so the count
        // stays at 2, one per list.
        Assert.Equal(date, Call(engine, "refresh", 30000, "force", false)["updatedAt"]);
        Assert.Equal(2, requests);
        // A new engine on the same cache reports the stored date and blocks Remote without
        // downloading.
        var again = Start();
        Assert.Equal(date, Call(again, "status")["updatedAt"]);
        Assert.True(Blocked(again, Remote));
    }

    [Fact]
    public void ThirdPartyRuleBlocksOnlyRequestsFromAnotherSite()
    {
        Serve();
        var engine = Start();
        Call(engine, "refresh", 30000, "force", true);
        // A request from a subdomain of the same site passes, while the same script requested from
        // example.org is blocked.
        Assert.False(Blocked(engine, "https://rastreio.example/r.js", "https://www.rastreio.example"));
        Assert.True(Blocked(engine, "https://rastreio.example/r.js"));
    }

    [Fact]
    public void FailedRefreshKeepsTheLastLists()
    {
        Serve();
        var engine = Start();
        Call(engine, "refresh", 30000, "force", true);
        string[] before = CacheFiles();
        status = 500;
        // A 500 reply fails the refresh. So does an HTML body with status 200, with a message
        // beginning with fixed text.
        Assert.Throws<IOException>(() => Call(engine, "refresh", 30000, "force", true));
        status = 200;
        body = "<html>nada</html>";
        var error = Assert.Throws<IOException>(() => Call(engine, "refresh", 30000, "force", true));
        Assert.StartsWith("Não foi possível transferir", error.Message);
        Assert.True(Blocked(engine, Remote));
        // After both failures the engine still blocks Remote, and the cache files are unchanged
        // byte for byte.
        Assert.Equal(before, CacheFiles());
    }

    [Fact]
    public void MatchIsAnsweredWhileARefreshDownloads()
    {
        Serve();
        // Each list reply waits 10 s, so the refresh stays in progress.
        delay = 10000;
        var engine = Start();
        // A status call first makes sure the engine is running before the refresh starts.
        Call(engine, "status");
        Task<Dictionary<string, object>> refresh = engine.Call(new Dictionary<string, object> { { "operation", "refresh" }, { "force", true } }, 30000);
        Assert.True(requested.Task.Wait(10000));
        // The match must answer within 8 s, less than the server delay, while the refresh is still
        // pending. Matching is therefore not queued behind the download.
        Assert.Equal(true, Call(engine, "match", 8000, "type", "script", "url", Advert, "source", "https://example.org")["blocked"]);
        Assert.False(refresh.IsCompleted);
    }

    [Fact]
    public void EngineErrorsReachTheCaller()
    {
        var error = Assert.Throws<IOException>(() => Call(Start(), "nada"));
        // The engine's error text for an unknown operation arrives verbatim as the exception
        // message.
        Assert.Equal("Operação desconhecida: nada", error.Message);
        string empty = Path.Combine(Dir, "vazia");
        Directory.CreateDirectory(empty);
        // This folder holds no engine, so the process exits. The loop polls for up to 10 s, 100
        // times 100 ms.
        var missing = Start(false, empty);
        for (int i = 0; i < 100 && missing.IsRunning; i++) Thread.Sleep(100);
        Assert.False(missing.IsRunning);
        Assert.Throws<IOException>(() => Call(missing, "status"));
        Environment.SetEnvironmentVariable("PATH", empty);
        // With only the empty folder on PATH no node.exe is found, and the constructor itself
        // throws FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => new FilterProcess(filters, cache, false));
    }
}

/// <summary>These tests change the process environment (PATH, variables): they run alone, after the others.</summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public class EnvironmentCollection { }
