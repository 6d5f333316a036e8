/*
 * Renders the app's pages with bUnit against the test API. The first class checks that signing in
 * stores the user's id and name and that logging out clears them. It also checks three ways an API
 * error reaches a page's alert: a not-found answer, a query the server cannot parse, and a
 * non-JSON error body. The second class opens every routed page while the browser storage reports
 * no user.
 */
using System.Net;
using System.Security.Claims;
using Bunit.TestDoubles;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.Extensions.DependencyInjection;
using UserManagementStaticApp.Pages;
using UserManagementStaticApp.Pages.Region;
using UserManagementStaticApp.Pages.Role;
using UserManagementStaticApp.Services;
using UserManagementStaticApp.Shared;

namespace UserManagementStaticApp.Tests;

/// <summary>Sign-in and sign-out, and the API's error answers shown in the page's alert.</summary>
public class AppTests : PageTest
{
    public AppTests(ApiStandIn api) : base(api) { }

    /// <summary>
    /// Waits up to ten seconds because API answers reach the page after its first render, and only
    /// then reads the span's text.
    /// </summary>
    private static string Alert<T>(IRenderedComponent<T> cut) where T : IComponent
    {
        cut.WaitForAssertion(() => cut.Find(".alert"), TimeSpan.FromSeconds(10));
        return cut.Find(".alert span").TextContent;
    }

    [Fact]
    public void SignInStoresTheUserIdAndNameAndLogOutSignsOut()
    {
        // Stubbing the view keeps any real sign-in flow out of the test; the test then calls the
        // view's OnLogInSucceeded callback itself, as if sign-in had just finished.
        ComponentFactories.AddStub<RemoteAuthenticatorView>();
        // The "sub" and "name" claims are the values the assertions below expect as the user id
        // and the agent name.
        AddAuthorization().SetAuthorized("Jane Doe").SetClaims(new Claim("sub", "6570a00000000000000000aa"), new Claim("name", "Jane Doe"));
        var cut = Render<Authentication>(parameters => parameters.Add(page => page.Action, "login-callback"));
        var view = cut.FindComponent<Stub<RemoteAuthenticatorView>>();
        // Runs on the renderer's dispatcher and blocks until the handler finishes, so the stored
        // account is complete before the checks.
        cut.InvokeAsync(() => view.Instance.Parameters.Get(p => p.OnLogInSucceeded).InvokeAsync(new RemoteAuthenticationState())).Wait();
        var account = Services.GetRequiredService<IAccountService>();
        Assert.Equal(("6570a00000000000000000aa", "Jane Doe"), (account.UserId, account.AgentName));
        JSInterop.VerifyInvoke("localStorage.setItem", 2);
        // The user id is stored JSON-encoded, which is why the expected argument carries its own
        // quotes.
        Assert.Contains(JSInterop.Invocations["localStorage.setItem"], call => call.Arguments.SequenceEqual(new object[] { "userId", "\"6570a00000000000000000aa\"" }));

        var layout = Render<MainLayout>(parameters => parameters.Add(p => p.Body, (RenderFragment)(body => body.AddContent(0, "page"))));
        Assert.Contains("Jane Doe", layout.Markup);
        Click(layout, "Log out");
        // Logging out navigates to the logout route and leaves both account fields as empty
        // strings rather than null.
        Assert.Equal(("/authentication/logout", "", ""), (Location, account.AgentName, account.UserId));
        // Both keys are removed in this order: agentName first, then userId.
        Assert.Equal(new[] { "agentName", "userId" }, JSInterop.Invocations["localStorage.removeItem"].Select(call => (string)call.Arguments[0]));
    }

    [Fact]
    public void ANotFoundAnswerIsShownInTheAlert()
    {
        // The page is opened with an id whose update the test expects the API to answer with "No
        // Data Found".
        var role = Render<CreateRole>(parameters => parameters.Add(page => page.Id, "6570a0ffffffffffffffffff"));
        Type(role, "Enter role name", Unique("Ghost "));
        Submit(role, "Update and Save", () => role.FindAll(".alert").Any());
        Assert.Equal("No Data Found", Alert(role));
    }

    [Fact]
    public void AnUnreadableQueryAnswerIsShownInTheAlert()
    {
        var users = Render<Pages.User.User>();
        Shows(users, "Administrator");
        // The search text contains the line separator U+2028, and the test expects the server's
        // parse error for it in the alert.
        Type(users, "Search User", "a\u2028b");
        Click(users, "Search");
        Assert.StartsWith("Unterminated regular expression", Alert(users));
    }

    [Fact]
    public void AnErrorAnswerThatIsNotJsonIsShownInTheAlert()
    {
        // Registered after the base setup, so this client is the one the page gets. Its handler
        // answers every call with 502 and plain text, which sends the Region page's load down
        // SendAsync's non-JSON error path.
        Services.AddScoped(sp => new UserManagementApiServiceClient(new HttpClient(new PlainTextAnswer()) { BaseAddress = new Uri("http://localhost/") }));
        var regions = Render<Region>();
        Assert.Equal("Bad Gateway", Alert(regions));
    }

    /// <summary>Answers every request 502 with a plain-text body, later than at once as a network does, so after the page's first render.</summary>
    private sealed class PlainTextAnswer : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            await Task.Delay(10, cancellationToken);
            return new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("Bad Gateway") };
        }
    }
}

/// <summary>Every page refuses, and calls no API, while no user is stored: the browser's storage answers after the first render.</summary>
public class NoUserTests : PageTest
{
    /// <summary>
    /// No stored user id, and the API address is a loopback port other than the test API's, so no
    /// call could reach its data.
    /// </summary>
    public NoUserTests(ApiStandIn api) : base(api, storedUserId: null, apiAddress: new Uri("http://127.0.0.1:9/")) { }

    [Fact]
    public void EveryPageShowsUserNotFoundAndCallsNoApi()
    {
        // Collects every type in the app assembly that has a route attribute, except the
        // Authentication page.
        foreach (var page in typeof(Program).Assembly.GetTypes().Where(type => type.GetCustomAttributes(typeof(RouteAttribute), false).Any() && type != typeof(Authentication)))
        {
            // Each page gets a fresh pending getItem("userId"). It is answered with null only
            // after the render, as a browser's storage answers late.
            var storage = JSInterop.Setup<string>("localStorage.getItem", call => (string)call.Arguments[0] == "userId");
            // Pages whose type name starts with "Create" get an id; the rest get none.
            var cut = Open(page, page.Name.StartsWith("Create") ? "6570a0000000000000000001" : null);
            cut.InvokeAsync(() => storage.SetResult(null)).Wait();
            cut.WaitForAssertion(() => Assert.Equal("User not found", cut.Find(".alert span").TextContent), TimeSpan.FromSeconds(5));
            // No element with class loader remains, meaning the page is not left waiting on a
            // call.
            Assert.Empty(cut.FindAll(".loader"));
        }
    }
}
