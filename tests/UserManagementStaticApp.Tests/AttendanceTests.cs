/*
 * Drives the attendance configuration list and the CreateAttendanceConfiguration form against the
 * test API. Each test seeds roles and configurations with Add, then reads them back with Find and
 * Get to compare the stored data with what the page shows or saves. The tests cover paging ten
 * rows at a time and how a role access level maps to its stored Features. They also cover how a
 * time entry such as "01:30" becomes FreezeTime in hours, and the refusal of a second
 * configuration for the same role.
 */
using UserManagementStaticApp.Pages.AttendanceConfiguration;

namespace UserManagementStaticApp.Tests;

/// <summary>The attendance configuration list and form.</summary>
public class AttendanceTests : PageTest
{
    public AttendanceTests(ApiStandIn api) : base(api) { }

    /// <summary>
    /// Navigates to "/" first so a later Location check proves the form navigated. It then waits
    /// until the role input shows a value, which means the configuration and its role name have
    /// loaded.
    /// </summary>
    private IRenderedComponent<CreateAttendanceConfiguration> Edit(string id)
    {
        Navigate("/");
        var cut = Render<CreateAttendanceConfiguration>(parameters => parameters.Add(page => page.Id, id));
        cut.WaitForAssertion(() => Assert.NotEmpty(cut.Find("input[placeholder='Select Role']").GetAttribute("value") ?? ""), TimeSpan.FromSeconds(10));
        return cut;
    }

    /// <summary>
    /// Submits with the last button's text as its label, "Create and Save" on a new form and
    /// "Update and Save" when editing.
    /// </summary>
    private static void Save(IRenderedComponent<CreateAttendanceConfiguration> cut, Func<bool> saved) => Submit(cut, cut.FindAll("button").Last().TextContent, saved);

    [Fact]
    public void AttendanceListShowsRoleNamesThroughTheAggregateAndPages()
    {
        // Eleven configurations, one more than a page of ten, each with its own new role and
        // FreezeTime from 1.5 to 11.5.
        for (var i = 0; i < 11; i++)
            Add("AttendanceConfiguration", new { RoleId = Add("Role", new { RoleName = Unique("Shift "), Active = true }), FreezeTime = 1.5 + i, Active = true });
        // Expected names are found by following each RoleId to its Role, in the order the store
        // returns "{}".
        var stored = Find("AttendanceConfiguration", "{}").Select(config => (string)Get("Role", (string)config["RoleId"])["RoleName"]).ToList();
        var cut = Render<AttendanceConfiguration>();
        string[] Names() => cut.FindAll("tr").Skip(1).Select(row => row.Children[0].TextContent.Trim()).ToArray();
        // The first page must show the first ten names, and after Next the following ten.
        cut.WaitForAssertion(() => Assert.Equal(stored.Take(10), Names()), TimeSpan.FromSeconds(10));
        Click(cut, "Next");
        cut.WaitForAssertion(() => Assert.Equal(stored.Skip(10).Take(10), Names()), TimeSpan.FromSeconds(10));
        // Every seeded FreezeTime ends in .5, so the list shows it as hours and minutes, for
        // example 11.5 as "11:30".
        Assert.Matches(@"^\d+:30$", cut.FindAll("tr").Last().Children[1].TextContent.Trim());
        // The expected edit route uses the id of the last document the query returns.
        var edit = $"/AttendanceConfiguration/Edit/{(string)Find("AttendanceConfiguration", "{}").Skip(10).Last()["_id"]}";
        Act(cut, () => cut.FindAll("tr").Last().QuerySelector("button").Click());
        Assert.Equal(edit, Location);
        Click(cut, "Add Attendance Configuration");
        Assert.Equal("/AttendanceConfiguration/Create", Location);
    }

    [Fact]
    public void CreateAttendanceConfigurationSavesRoleAccessAndFreezeTimeAndEditChangesThem()
    {
        var role = Unique("Cashier ");
        var roleId = Add("Role", new { RoleName = role, Active = true });
        var cut = Render<CreateAttendanceConfiguration>();
        // Types the first nine characters of the name, then picks the full name from the matches.
        Choose(cut, "Select Role", role[..9], role);
        Act(cut, () => cut.Find("select").Change("Verify"));
        // "01:30" is stored as 1.5 hours.
        Act(cut, () => cut.Find("input[type=time]").Change("01:30"));
        Save(cut, () => Location == "/AttendanceConfiguration");
        var config = Find("AttendanceConfiguration", $"{{\"RoleId\":\"{roleId}\"}}").Single();
        // The Verify access level stores Verify together with the level below it, Save.
        Assert.Equal(new[] { "Verify", "Save" }, config["Features"].ToObject<string[]>());
        Assert.Equal((1.5, AdminId), ((double)config["FreezeTime"], (string)config["CreatedBy"]));

        var edit = Edit((string)config["_id"]);
        Assert.Equal((role, "Verify", "01:30"), (edit.Find("input[placeholder='Select Role']").GetAttribute("value"), edit.Find("select").GetAttribute("value"), edit.Find("input[type=time]").GetAttribute("value")));
        // "02:15" becomes 2.25, which the save waits for in the store.
        Act(edit, () => edit.Find("input[type=time]").Change("02:15"));
        Save(edit, () => (double)Get("AttendanceConfiguration", (string)config["_id"])["FreezeTime"] == 2.25);
        Assert.Equal(("/AttendanceConfiguration", AdminId), (Location, (string)Get("AttendanceConfiguration", (string)config["_id"])["UpdatedBy"]));
        edit = Edit((string)config["_id"]);
        // A cleared time is stored as 0.
        Act(edit, () => edit.Find("input[type=time]").Change(""));
        Save(edit, () => (double)Get("AttendanceConfiguration", (string)config["_id"])["FreezeTime"] == 0);
    }

    [Fact]
    public void EachRoleAccessSavesItsFeatures()
    {
        var roleId = Add("Role", new { RoleName = Unique("Teller "), Active = true });
        var id = Add("AttendanceConfiguration", new { RoleId = roleId, FreezeTime = 1.0, Features = new string[0], Active = true });
        // Each level stores itself and every level below it, from Admin down to Save; an empty
        // access level stores no features.
        foreach (var (access, features) in new[]
        {
            ("Admin", new[] { "Admin", "Complete", "Verify", "Save" }), ("Complete", new[] { "Complete", "Verify", "Save" }),
            ("Verify", new[] { "Verify", "Save" }), ("Save", new[] { "Save" }), ("", new string[0]),
        })
        {
            // The edit form is reopened for each round, so each save starts from the previously
            // stored features.
            var cut = Edit(id);
            Act(cut, () => cut.Find("select").Change(access));
            Save(cut, () => Location == "/AttendanceConfiguration");
            Assert.Equal(features, Get("AttendanceConfiguration", id)["Features"].ToObject<string[]>());
        }
    }

    [Fact]
    public void ASecondConfigurationForTheSameRoleIsRefused()
    {
        var role = Unique("Greeter ");
        var roleId = Add("Role", new { RoleName = role, Active = true });
        Add("AttendanceConfiguration", new { RoleId = roleId, FreezeTime = 1.0, Active = true });
        Navigate("/");
        var cut = Render<CreateAttendanceConfiguration>();
        Choose(cut, "Select Role", role[..9], role);
        // After the refusal the page stays at "/" and shows "Role name already exists".
        Assert.Equal("/", Refused(cut, "Create and Save", "Role name already exists"));
        // The refused create adds no document, so exactly one configuration remains for that role.
        Assert.Single(Find("AttendanceConfiguration", $"{{\"RoleId\":\"{roleId}\"}}"));
    }
}
