/*
 * Shared test plumbing for the api collection. ApiStandIn starts the Node server once and hands
 * its address to the test classes. PageTest registers the app's services against that address,
 * answers the localStorage lookup for the stored user id, and authorizes renders as System
 * Administrator. Tests seed and read data directly over HTTP with Call, Add, Get and Find. They
 * drive pages with Type, Click, Choose, Submit and Refused, which wait for elements or errors
 * before acting because the pages load and check data asynchronously.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Bunit;
using Bunit.Rendering;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UserManagementStaticApp.Services;

namespace UserManagementStaticApp.Tests;

/// <summary>Starts the UserManagement API stand-in from stubs/ on a free port for all tests, and stops it afterwards.</summary>
public sealed class ApiStandIn : IDisposable
{
    private readonly Process process;

    public ApiStandIn()
    {
        // Walks up from the build output directory until it reaches the folder holding the
        // solution file, so the server script is found wherever the test binaries run.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "UserManagementStaticApp.slnx")))
            root = Path.GetDirectoryName(root);
        // Binding to port 0 lets the OS pick a free port; the listener is stopped straight away so
        // the server can take it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var start = new ProcessStartInfo("node", Path.Combine(root, "stubs", "user-management-api", "server.js")) { RedirectStandardOutput = true };
        start.Environment["API_PORT"] = port.ToString();
        process = Process.Start(start);
        // Reading one line blocks until the server prints its first output, so no test sends a
        // request before the server has started.
        process.StandardOutput.ReadLine();
        Address = new Uri($"http://127.0.0.1:{port}/");
    }

    public Uri Address { get; }

    /// <summary>
    /// Ends the node process when the collection's tests are finished.
    /// </summary>
    public void Dispose() => process.Kill();
}

/// <summary>
/// Test classes marked [Collection("api")] share this one ApiStandIn, and xUnit does not run tests
/// in the same collection in parallel.
/// </summary>
[CollectionDefinition("api")]
public class ApiCollection : ICollectionFixture<ApiStandIn> { }

/// <summary>Renders the real pages with the services as Program.cs registers them, signed in as the seeded administrator.</summary>
[Collection("api")]
public abstract class PageTest : BunitContext
{
    protected const string AdminId = "6570a0000000000000000001";
    private readonly HttpClient http;

    /// <summary>
    /// storedUserId lets a subclass sign in as another user, and null makes localStorage return
    /// null; apiAddress points only the page's client at another server.
    /// </summary>
    protected PageTest(ApiStandIn api, string storedUserId = AdminId, Uri apiAddress = null)
    {
        // This client serves only the tests' own seeding and reading; the page gets a separate
        // client registered below.
        http = new HttpClient { BaseAddress = api.Address };
        JSInterop.Mode = JSRuntimeMode.Loose;
        // The id is JSON-serialized, so the page receives a quoted string, as it would when
        // reading a JSON value from localStorage.
        JSInterop.Setup<string>("localStorage.getItem", call => (string)call.Arguments[0] == "userId")
            .SetResult(storedUserId == null ? null : JsonConvert.SerializeObject(storedUserId));
        Services.AddOidcAuthentication(options => options.ProviderOptions.Authority = "http://localhost");
        Services.AddScoped<ILocalStorageService, LocalStorageService>();
        Services.AddScoped<IAccountService, AccountService>();
        Services.AddScoped(sp => new UserManagementApiServiceClient(new HttpClient { BaseAddress = apiAddress ?? api.Address }));
        AddAuthorization().SetAuthorized("System Administrator");
    }

    protected string Location => Services.GetRequiredService<NavigationManager>().Uri.Replace("http://localhost/", "/");

    /// <summary>
    /// Appends the first 8 hex digits of a new GUID, so that Unique("Role ") gives "Role " plus 8
    /// characters and names from different tests and runs do not collide.
    /// </summary>
    protected static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    protected JToken Call(HttpMethod method, string path, object body = null)
    {
        // Paths are relative to api/modules/; a string body is sent as is, and any other object is
        // serialized to JSON.
        var request = new HttpRequestMessage(method, "api/modules/" + path);
        if (body != null)
            request.Content = new StringContent(body as string ?? JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        // Send is synchronous and .Result blocks, so these helpers can be called from plain test
        // code; only the response's Result property is returned.
        return JObject.Parse(http.Send(request).Content.ReadAsStringAsync().Result)["Result"];
    }

    /// <summary>
    /// The Result of a POST to a collection is read as the new document's id.
    /// </summary>
    protected string Add(string collection, object document) => (string)Call(HttpMethod.Post, collection, document);

    protected JToken Get(string collection, string id) => Call(HttpMethod.Get, $"{collection}/{id}");

    /// <summary>
    /// query is sent unchanged, so callers may pass JSON or regex literals; casting to JArray
    /// throws if Result is not an array.
    /// </summary>
    protected JArray Find(string collection, string query) => (JArray)Call(HttpMethod.Post, $"{collection}/search", query);

    protected static void Type<T>(IRenderedComponent<T> cut, string placeholder, string text) where T : IComponent
    {
        // Waiting for the input first covers forms that render their fields only after loading.
        cut.WaitForElement($"input[placeholder='{placeholder}']", TimeSpan.FromSeconds(10));
        Act(cut, () => cut.Find($"input[placeholder='{placeholder}']").Input(text));
    }

    /// <summary>Finds and acts on the rendered page in one go, so that no render comes in between.</summary>
    protected static void Act<T>(IRenderedComponent<T> cut, Action action) where T : IComponent => cut.InvokeAsync(action).Wait();

    protected static void Click<T>(IRenderedComponent<T> cut, string text) where T : IComponent
    {
        // Waits until a button with this trimmed text exists, then clicks the first one found.
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("button"), button => button.TextContent.Trim() == text), TimeSpan.FromSeconds(10));
        Act(cut, () => cut.FindAll("button").First(button => button.TextContent.Trim() == text).Click());
    }

    /// <summary>Types into an autocomplete and chooses the item shown with that text.</summary>
    protected static void Choose<T>(IRenderedComponent<T> cut, string placeholder, string typed, string item) where T : IComponent
    {
        Type(cut, placeholder, typed);
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll(".dropdown-item"), a => a.TextContent == item), TimeSpan.FromSeconds(10));
        Act(cut, () => cut.FindAll(".dropdown-item").First(a => a.TextContent == item).Click());
    }

    /// <summary>Clicks the button until done() holds: the uniqueness checks behind it run against the API, so a click
    /// may only start them; after each click the save gets time to finish before the next.</summary>
    protected static void Submit<T>(IRenderedComponent<T> cut, string button, Func<bool> done) where T : IComponent
    {
        // Makes at most ten clicks, each followed by up to 30 polls 50 ms apart, about 1.5
        // seconds, before the next click. FirstOrDefault with ?. lets a click pass when the button
        // is already gone during navigation.
        for (var clicks = 0; !done(); clicks++)
        {
            Assert.True(clicks < 10, "not saved: " + cut.Markup);
            Act(cut, () => cut.FindAll("button").FirstOrDefault(element => element.TextContent.Trim() == button)?.Click());
            for (var wait = 0; wait < 30 && !done(); wait++)
                Thread.Sleep(50);
        }
    }

    /// <summary>Lets the page's checks of what was typed finish, clicks the button a few times, and returns the page's
    /// address then, once the error is shown.</summary>
    protected string Refused<T>(IRenderedComponent<T> cut, string button, string error) where T : IComponent
    {
        // This first wait may time out on purpose: it only gives the asynchronous checks up to two
        // seconds to show the error before clicking.
        try { cut.WaitForAssertion(() => Assert.Contains(error, Errors(cut)), TimeSpan.FromSeconds(2)); }
        catch (Exception) { }
        // Three clicks 300 ms apart; the sleep sits in the increment part of the loop, so it runs
        // after each click.
        for (var i = 0; i < 3; i++, Thread.Sleep(300))
            Click(cut, button);
        cut.WaitForAssertion(() => Assert.Contains(error, Errors(cut)), TimeSpan.FromSeconds(10));
        // Callers compare this with the address they navigated to beforehand, so an unchanged
        // address shows that the save did not navigate.
        return Location;
    }

    /// <summary>
    /// Renders a page given only as a Type, passing id as its Id parameter when present, for tests
    /// that loop over several page types.
    /// </summary>
    protected IRenderedComponent<ContainerFragment> Open(Type page, string id = null) => Render(builder =>
    {
        builder.OpenComponent(0, page);
        if (id != null)
            builder.AddAttribute(1, "Id", id);
        builder.CloseComponent();
    });

    protected void Navigate(string address) => Services.GetRequiredService<NavigationManager>().NavigateTo(address);

    protected static string[] Errors<T>(IRenderedComponent<T> cut) where T : IComponent
        => cut.FindAll(".invalid-feedback").Select(error => error.TextContent.Trim()).ToArray();

    protected static void Shows<T>(IRenderedComponent<T> cut, string text) where T : IComponent
        => cut.WaitForAssertion(() => Assert.Contains(text, cut.Markup), TimeSpan.FromSeconds(10));
}
