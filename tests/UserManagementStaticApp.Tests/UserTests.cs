/*
 * Tests the user list and the CreateUser form, which creates a user when rendered without Id and
 * edits one when given an Id. StoreUser seeds a complete user with a fresh role, region and
 * campaign. Edit navigates to /, renders the form for an id and waits until the stored name
 * appears, and Save submits until the address is /User. The tests then read the user and its
 * UserAuditEntry documents back over the API. They check the saved fields, the CreatedBy and
 * UpdatedBy stamps, audits of role and type changes, the termination rules and refused values.
 */
using Newtonsoft.Json.Linq;
using UserManagementStaticApp.Pages.User;

namespace UserManagementStaticApp.Tests;

/// <summary>The user list, the user form in create and edit mode, and the rules the form keeps.</summary>
public class UserTests : PageTest
{
    /// <summary>
    /// Ids the form is expected to store for the Reports feature, the Permanent status and the
    /// Agent and Staff types, which the tests pick by their shown text.
    /// </summary>
    private const string Reports = "6570a0000000000000000201", Permanent = "6570a0000000000000000301", Agent = "6570a0000000000000000401", Staff = "6570a0000000000000000402";
    /// <summary>
    /// One shared generator for RsaId.
    /// </summary>
    private static readonly Random Digits = new Random();

    public UserTests(ApiStandIn api) : base(api) { }

    /// <summary>
    /// Joins thirteen random digits, so users stored in different calls are unlikely to share an
    /// IdNumber.
    /// </summary>
    private static string RsaId() => string.Concat(Enumerable.Range(0, 13).Select(_ => Digits.Next(10)));

    /// <summary>Stores a complete user, with a role, campaign and region of its own, and returns its id.</summary>
    private string StoreUser(Dictionary<string, object> changes = null)
    {
        // IdNumber, AD, EmployeeCode and Surname get fresh values per call; the refusal test
        // depends on two stored users differing in AD, IdNumber and EmployeeCode.
        var user = new Dictionary<string, object>
        {
            ["Name"] = "Thabo", ["Surname"] = Unique("Surname"), ["IdType"] = "RSA ID", ["IdNumber"] = RsaId(), ["AD"] = Unique("thabo") + "@corp.local",
            ["ContactNumber"] = "0821234567", ["EmployeeCode"] = Unique("E"), ["JobTitle"] = "Agent", ["JoinDate"] = "2024-03-01T00:00:00",
            ["RoleId"] = Add("Role", new { RoleName = Unique("Role "), Active = true }), ["ManagerUserId"] = AdminId,
            ["RegionId"] = Add("Region", new { Name = Unique("Region "), Active = true }),
            ["CampaignId"] = Add("Campaign", new { CampaignName = Unique("Campaign "), Active = true }),
            ["UserFeatureIds"] = new[] { Reports }, ["UserStatusId"] = Permanent, ["UserTypeId"] = Agent, ["Active"] = true,
        };
        // changes overrides or adds fields after the defaults are set, and null means no changes.
        foreach (var change in changes ?? new Dictionary<string, object>())
            user[change.Key] = change.Value;
        return Add("User", user);
    }

    private IRenderedComponent<CreateUser> Edit(string id)
    {
        // Leaving /User first lets Save detect completion by the address becoming /User again.
        Navigate("/");
        var cut = Render<CreateUser>(parameters => parameters.Add(page => page.Id, id));
        // The form counts as loaded once its name input holds the stored Name.
        cut.WaitForAssertion(() => Assert.Equal((string)Get("User", id)["Name"], cut.Find("input[placeholder='Enter Name']").GetAttribute("value")), TimeSpan.FromSeconds(10));
        return cut;
    }

    private void Save(IRenderedComponent<CreateUser> cut, string button = "Update and Save") => Submit(cut, button, () => Location == "/User");

    private JArray AuditOf(string id) => Find("UserAuditEntry", $"{{\"UserId\":\"{id}\"}}");

    [Fact]
    public void UserListShowsActiveUsersSearchesShowsDeletedAndPages()
    {
        var surname = Unique("Pager");
        // Adds 21 users with one unique surname, named Page0 to Page20, so the pages hold Page0 to
        // Page9, then Page10 to Page19, then Page20 alone.
        var ids = Enumerable.Range(0, 21).Select(i => Add("User", new { Name = $"Page{i}", Surname = surname, IdNumber = $"{i}", Active = true })).ToList();
        Add("User", new { Name = "Deleted", Surname = surname, Active = false });
        var cut = Render<User>();
        Shows(cut, "Administrator");
        Type(cut, "Search User", surname);
        Click(cut, "Search");
        cut.WaitForAssertion(() => Assert.Equal(10, cut.FindAll("tr").Count(row => row.TextContent.Contains(surname))), TimeSpan.FromSeconds(10));
        // On the first page the first hidden button found is Previous, and Next is not hidden.
        Assert.Equal((true, false), (cut.Find("button[hidden]").TextContent == "Previous", cut.FindAll("button").Single(b => b.TextContent == "Next").HasAttribute("hidden")));
        Click(cut, "Next");
        cut.WaitForAssertion(() => Assert.Equal("Page10", cut.FindAll("tr").First(row => row.TextContent.Contains(surname)).Children[0].TextContent.Trim()), TimeSpan.FromSeconds(10));
        Click(cut, "Next");
        cut.WaitForAssertion(() => Assert.Equal("Page20", cut.FindAll("tr").Single(row => row.TextContent.Contains(surname)).Children[0].TextContent.Trim()), TimeSpan.FromSeconds(10));
        Assert.True(cut.FindAll("button").Single(b => b.TextContent == "Next").HasAttribute("hidden"));
        Click(cut, "Previous");
        cut.WaitForAssertion(() => Assert.Equal("Page10", cut.FindAll("tr").First(row => row.TextContent.Contains(surname)).Children[0].TextContent.Trim()), TimeSpan.FromSeconds(10));
        Click(cut, "Next");
        // Back on the last page, only Page20 matches.
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll("tr"), row => row.TextContent.Contains(surname)), TimeSpan.FromSeconds(10));
        Act(cut, () => cut.Find("input[type=checkbox]").Change(true));
        Click(cut, "Search");
        // With the checkbox ticked, only the inactive user is listed.
        cut.WaitForAssertion(() => Assert.Equal("Deleted", cut.FindAll("tr").Single(row => row.TextContent.Contains(surname)).Children[0].TextContent.Trim()), TimeSpan.FromSeconds(10));
        Act(cut, () => cut.Find("input[type=checkbox]").Change(false));
        // Among Page0 to Page20, the text page3 matches only Page3, once case is ignored.
        Type(cut, "Search User", "page3");
        Click(cut, "Search");
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll("tr"), row => row.TextContent.Contains(surname)), TimeSpan.FromSeconds(10));
        Act(cut, () => cut.FindAll("tr").Single(row => row.TextContent.Contains(surname)).QuerySelector("button").Click());
        // ids[3] belongs to Page3, so the row's first button must open that user's edit address.
        Assert.Equal($"/User/Edit/{ids[3]}", Location);
        Click(cut, "Add User");
        Assert.Equal("/User/Create", Location);
    }

    [Fact]
    public void CreateUserSavesEveryFieldAndGoesBackToTheList()
    {
        var role = Unique("Rolename");
        var roleId = Add("Role", new { RoleName = role, Active = true });
        var region = Unique("Regionname");
        var regionId = Add("Region", new { Name = region, Active = true });
        var campaign = Unique("Campaignname");
        var campaignId = Add("Campaign", new { CampaignName = campaign, Active = true });
        var (idNumber, ad, code) = (RsaId(), Unique("new") + "@corp.local", Unique("C"));
        var cut = Render<CreateUser>();
        // The name is typed with surrounding spaces and must be saved as Lerato, so the form trims
        // it.
        Type(cut, "Enter Name", " Lerato ");
        Type(cut, "Enter Surname", "Mokoena");
        Type(cut, "Please enter RSA ID", idNumber);
        Type(cut, "Enter AD", ad);
        Type(cut, "Enter Contact Number", "0831112222");
        Type(cut, "Enter Employee Code", code);
        // Each autocomplete is opened by a prefix of its unique name; role[..10] is Rolename plus
        // two characters of the guid.
        Choose(cut, "Select Role", role[..10], role);
        Choose(cut, "Select Manager", "Sys", "System Administrator");
        Choose(cut, "Select region", region[..12], region);
        // Picks the Reports feature from the multi-select, which must be saved as the Reports id.
        Act(cut, () => cut.FindAll(".select2-option").First(option => option.TextContent == "Reports").Click());
        Choose(cut, "Select Campaign", campaign[..14], campaign);
        Type(cut, "Wave", "W1");
        Type(cut, "Client", "Acme");
        Type(cut, "Enter Job Title", "Team Leader");
        Type(cut, "Enter External AD", "lerato@acme.example");
        Choose(cut, "Select Status", "Perm", "Permanent");
        Choose(cut, "Select Type", "Sta", "Staff");
        Save(cut, "Create and Save");

        var user = Find("User", $"{{\"AD\":\"{ad}\"}}").Single();
        Assert.Equal(
            ("Lerato", "Mokoena", idNumber, code, "0831112222", roleId, AdminId, regionId, campaignId, "W1", "Acme", "Team Leader", "lerato@acme.example", Permanent, Staff),
            ((string)user["Name"], (string)user["Surname"], (string)user["IdNumber"], (string)user["EmployeeCode"], (string)user["ContactNumber"], (string)user["RoleId"],
             (string)user["ManagerUserId"], (string)user["RegionId"], (string)user["CampaignId"], (string)user["Wave"], (string)user["Client"], (string)user["JobTitle"],
             (string)user["ExternalAD"], (string)user["UserStatusId"], (string)user["UserTypeId"]));
        Assert.Equal(new[] { Reports }, user["UserFeatureIds"].ToObject<string[]>());
        // No join date was entered, so the saved JoinDate is expected to fall on today.
        Assert.Equal((true, AdminId, DateTime.Today), ((bool)user["Active"], (string)user["CreatedBy"], ((DateTime)user["JoinDate"]).Date));
    }

    [Fact]
    public void EditUserOpensFilledSavesChangesAndAuditsTheRoleChange()
    {
        var id = StoreUser();
        var stored = Get("User", id);
        var cut = Edit(id);
        // The edit form shows names looked up from the stored ids, not the ids themselves.
        Assert.Equal((string)Get("Role", (string)stored["RoleId"])["RoleName"], cut.Find("input[placeholder='Select Role']").GetAttribute("value"));
        Assert.Equal((string)Get("Campaign", (string)stored["CampaignId"])["CampaignName"], cut.Find("input[placeholder='Select Campaign']").GetAttribute("value"));
        Assert.Equal(("System Administrator", "Permanent", "Agent"), (cut.Find("input[placeholder='Select Manager']").GetAttribute("value"),
            cut.Find("input[placeholder='Select Status']").GetAttribute("value"), cut.Find("input[placeholder='Select Type']").GetAttribute("value")));
        Assert.Equal("Reports", cut.Find(".select2-choice").TextContent);
        // StoreUser's JoinDate 2024-03-01T00:00:00 appears as 2024-03-01 in the first date input.
        Assert.Equal("2024-03-01", cut.Find("input[type=date]").GetAttribute("value"));

        var newRole = Unique("Promoted");
        var newRoleId = Add("Role", new { RoleName = newRole, Active = true });
        Choose(cut, "Select Role", newRole[..10], newRole);
        Type(cut, "Enter Job Title", "Supervisor");
        Save(cut);
        var user = Get("User", id);
        // AD was not edited, so the stored value must survive the save.
        Assert.Equal((newRoleId, "Supervisor", AdminId, (string)stored["AD"]), ((string)user["RoleId"], (string)user["JobTitle"], (string)user["UpdatedBy"], (string)user["AD"]));
        var audit = AuditOf(id).Single();
        // The audit entry records the old and new role under PreviousValue and CurrentValue,
        // stamped with the editor's id.
        Assert.Equal(((string)stored["RoleId"], newRoleId, AdminId), ((string)audit["RoleId"]["PreviousValue"], (string)audit["RoleId"]["CurrentValue"], (string)audit["UpdatedBy"]));
    }

    [Fact]
    public void AnAuditEntryIsWrittenOnlyWhenRoleCampaignOrTypeChanges()
    {
        var id = StoreUser();
        // Saving without any change must write no audit entry.
        Save(Edit(id));
        Assert.Empty(AuditOf(id));

        var cut = Edit(id);
        Choose(cut, "Select Type", "Sta", "Staff");
        Save(cut);
        var audit = AuditOf(id).Single();
        Assert.Equal((Agent, Staff), ((string)audit["UserTypeId"]["PreviousValue"], (string)audit["UserTypeId"]["CurrentValue"]));
        // Fields that did not change are present in the entry with a JSON null value.
        Assert.Equal(JTokenType.Null, audit["RoleId"].Type);
        Assert.Equal(JTokenType.Null, audit["CampaignId"].Type);
    }

    [Fact]
    public void EditUserOpensAUserWhoseStatusAndTypeAreNoLongerActive()
    {
        // The user's status and type point at inactive documents, yet the form must still load.
        var id = StoreUser(new Dictionary<string, object>
        {
            ["UserStatusId"] = Add("UserStatus", new { Name = "Retired", Active = false }), ["UserTypeId"] = Add("UserType", new { Name = "Contractor", Active = false }),
        });
        var cut = Edit(id);
        cut.WaitForAssertion(() => Assert.Equal("Reports", cut.Find(".select2-choice").TextContent), TimeSpan.FromSeconds(10));
        // No alert is shown after loading.
        Assert.Empty(cut.FindAll(".alert"));
    }

    [Fact]
    public void ATerminationDateMakesTheUserInactiveWithReasonAndNotesAndNoDateClearsThem()
    {
        var reason = Unique("Dismissed");
        var reasonId = Add("TerminationReason", new { Name = reason, Active = true });
        var id = StoreUser();
        var cut = Edit(id);
        // The second date input holds the termination date; the first holds the join date.
        Act(cut, () => cut.FindAll("input[type=date]")[1].Change("2025-06-30"));
        Choose(cut, "Select Termination Reason", reason[..9], reason);
        Type(cut, "Termination Notes", "Misconduct");
        Save(cut);
        var user = Get("User", id);
        // Setting a termination date makes the user inactive and stores the reason and notes with
        // it.
        Assert.Equal((false, reasonId, "Misconduct", new DateTime(2025, 6, 30)), ((bool)user["Active"], (string)user["TerminationReasonId"], (string)user["TerminationNotes"], (DateTime)user["TerminationDate"]));

        cut = Edit(id);
        Assert.Equal(reason, cut.Find("input[placeholder='Select Termination Reason']").GetAttribute("value"));
        // Clearing the date must make the user active again and null the reason, notes and date.
        Act(cut, () => cut.FindAll("input[type=date]")[1].Change(""));
        Save(cut);
        user = Get("User", id);
        Assert.Equal(true, (bool)user["Active"]);
        Assert.All(new[] { "TerminationReasonId", "TerminationNotes", "TerminationDate" }, field => Assert.Equal(JTokenType.Null, user[field].Type));
    }

    [Fact]
    public void TheUserFormRefusesBadOrTakenValuesAndSavesNothing()
    {
        var taken = Get("User", StoreUser());
        var id = StoreUser();
        var cut = Edit(id);
        // For each case a bad value is typed, the named error must appear without navigation, and
        // the previous value is restored so the next case starts from a valid form. A taken
        // employee code is refused with the same text as an empty one.
        foreach (var (placeholder, value, error) in new[]
        {
            ("Enter Name", "", "Enter Name"), ("Enter Surname", "", "Enter Surname"), ("Enter Job Title", "", "Enter Job Title"),
            ("Enter AD", "not-an-address", "AD is not in proper format"), ("Enter AD", (string)taken["AD"], "AD already exists"),
            ("Please enter RSA ID", "123456789012", "Enter valid RSA ID number"), ("Please enter RSA ID", (string)taken["IdNumber"], "ID Number already exists"),
            ("Enter Employee Code", (string)taken["EmployeeCode"], "Enter Employee Code"), ("Enter Contact Number", "", "Enter Contact Number"),
        })
        {
            var before = cut.Find($"input[placeholder='{placeholder}']").GetAttribute("value");
            Type(cut, placeholder, value);
            Assert.Equal("/", Refused(cut, "Update and Save", error));
            Type(cut, placeholder, before);
        }
        // 2024-02-01 is earlier than the 2024-03-01 join date StoreUser sets, so it must be
        // refused.
        Act(cut, () => cut.FindAll("input[type=date]")[1].Change("2024-02-01"));
        Assert.Equal("/", Refused(cut, "Update and Save", "Termination Date should be greater than joining date"));
        // The stored user still has no UpdatedBy, so none of the refused attempts saved.
        Assert.Null(Get("User", id)["UpdatedBy"]);
    }
}
