/*
 * Checks the setup pages for roles, regions, portals, portal users and termination reasons;
 * campaigns, aliased to CreateCampaign, join the name-check test. Each create test fills a form,
 * submits until the list address is reached, and reads the saved document back over the API. It
 * then calls EditRenames to reopen a document by id and rename it. The table-driven tests loop
 * over page types with Open, so one body covers list navigation, the duplicate and empty name
 * checks, required fields, and the rule that a portal and user pair has one portal user.
 */
using Bunit;
using UserManagementStaticApp.Pages.Portal;
using UserManagementStaticApp.Pages.PortalUser;
using UserManagementStaticApp.Pages.Region;
using UserManagementStaticApp.Pages.Role;
using UserManagementStaticApp.Pages.TerminationReason;
using UserManagementStaticApp.Pages.TerminationReason;
using Campaign = UserManagementStaticApp.Pages.Campaign.CreateCampaign;

namespace UserManagementStaticApp.Tests;

/// <summary>Roles, regions, portals, portal users and termination reasons: created, edited, listed.</summary>
public class SetupPageTests : PageTest
{
    public SetupPageTests(ApiStandIn api) : base(api) { }

    /// <summary>Opens the edit page of the stored document, checks the form is filled, renames it and saves.</summary>
    private void EditRenames(Type page, string collection, string field, string placeholder, string list)
    {
        // Renames whichever document comes last in the unfiltered search result; each caller runs
        // it right after its own create.
        var document = Find(collection, "{}").Last;
        var name = (string)document[field];
        // Navigating to / first means the list address only returns once the update has been
        // saved.
        Navigate("/");
        var edit = Open(page, (string)document["_id"]);
        // Waits until the form shows the stored name, so the typing below does not race the load.
        edit.WaitForAssertion(() => Assert.Equal(name, edit.Find($"input[placeholder='{placeholder}']").GetAttribute("value")), TimeSpan.FromSeconds(10));
        Type(edit, placeholder, name + " renamed");
        Submit(edit, "Update and Save", () => Location == list);
        Assert.Equal(name + " renamed", (string)Get(collection, (string)document["_id"])[field]);
        // The document is read again to check that the editor's id was stamped as UpdatedBy.
        Assert.Equal(AdminId, (string)Get(collection, (string)document["_id"])["UpdatedBy"]);
    }

    [Fact]
    public void CreateRoleSavesNameDescriptionAndManagerAndEditChangesIt()
    {
        var name = Unique("Role ");
        var cut = Render<CreateRole>();
        Type(cut, "Enter role name", name);
        Type(cut, "Enter description", "Leads a team");
        // The form's only checkbox, which the saved ManagerRole must reflect as true.
        Act(cut, () => cut.Find("input[type=checkbox]").Change(true));
        Submit(cut, "Create and Save", () => Location == "/Role");
        var role = Find("Role", $"{{\"RoleName\":\"{name}\"}}").Single();
        Assert.Equal(("Leads a team", true, AdminId), ((string)role["Description"], (bool)role["ManagerRole"], (string)role["CreatedBy"]));
        EditRenames(typeof(CreateRole), "Role", "RoleName", "Enter role name", "/Role");
    }

    [Fact]
    public void CreateRegionSavesTheNameAndEditChangesIt()
    {
        var name = Unique("Region ");
        var cut = Render<CreateRegion>();
        Type(cut, "Enter region name", name);
        Submit(cut, "Create and Save", () => Location == "/Region");
        Assert.Equal(AdminId, (string)Find("Region", $"{{\"Name\":\"{name}\"}}").Single()["CreatedBy"]);
        EditRenames(typeof(CreateRegion), "Region", "Name", "Enter region name", "/Region");
    }

    [Fact]
    public void CreatePortalSavesNameDescriptionAndUrlAndEditChangesIt()
    {
        var name = Unique("Portal ");
        var cut = Render<CreatePortal>();
        Type(cut, "Enter portal name", name);
        Type(cut, "Enter description", "Claims");
        Type(cut, "Enter URL", "https://claims.example");
        Submit(cut, "Create and Save", () => Location == "/Portal");
        var portal = Find("Portal", $"{{\"PortalName\":\"{name}\"}}").Single();
        Assert.Equal(("Claims", "https://claims.example"), ((string)portal["Description"], (string)portal["Url"]));
        EditRenames(typeof(CreatePortal), "Portal", "PortalName", "Enter portal name", "/Portal");
    }

    [Fact]
    public void CreateTerminationReasonSavesNameAndDescriptionAndEditChangesIt()
    {
        var name = Unique("Resigned ");
        var cut = Render<CreateTerminationReason>();
        Type(cut, "Enter name", name);
        Type(cut, "Enter description", "Left by choice");
        Submit(cut, "Create and Save", () => Location == "/TerminationReason");
        Assert.Equal("Left by choice", (string)Find("TerminationReason", $"{{\"Name\":\"{name}\"}}").Single()["Description"]);
        EditRenames(typeof(CreateTerminationReason), "TerminationReason", "Name", "Enter name", "/TerminationReason");
    }

    [Fact]
    public void CreatePortalUserSavesPortalUserNameAndOtpAndEditChangesIt()
    {
        var portal = Unique("Payroll ");
        Add("Portal", new { PortalName = portal, Active = true });
        var name = Unique("puser");
        var cut = Render<CreatePortalUser>();
        // Typing the first six characters, Payrol, is enough for the portal to appear in the
        // autocomplete.
        Choose(cut, "Select portal", portal[..6], portal);
        // The user autocomplete shows name and email; picking the seeded administrator means
        // UserId must equal AdminId.
        Choose(cut, "Select user", "Sys", "System Administrator (admin@usermanagement.local)");
        Type(cut, "Enter name", name);
        Type(cut, "Enter description", "Payroll login");
        Type(cut, "Enter otp cell number", "0821234567");
        Submit(cut, "Create and Save", () => Location == "/PortalUser");
        // Read back from PortalUserDataGrid, which carries PortalName beside the ids.
        var stored = Find("PortalUserDataGrid", $"{{\"UserName\":\"{name}\"}}").Single();
        Assert.Equal((portal, AdminId, "0821234567"), ((string)stored["PortalName"], (string)stored["UserId"], (string)stored["OTPCellNumber"]));
        EditRenames(typeof(CreatePortalUser), "PortalUser", "UserName", "Enter name", "/PortalUser");
    }

    [Fact]
    public void EachListShowsItsActiveDocumentsAndSendsToEditAddAndBackFromItsPages()
    {
        // Each tuple pairs a list page with its form page, its collection and the field that holds
        // the name.
        foreach (var (list, page, collection, field) in new[]
        {
            (typeof(Role), typeof(CreateRole), "Role", "RoleName"), (typeof(Region), typeof(CreateRegion), "Region", "Name"),
            (typeof(Portal), typeof(CreatePortal), "Portal", "PortalName"), (typeof(PortalUser), typeof(CreatePortalUser), "PortalUser", "UserName"),
            (typeof(TerminationReason), typeof(CreateTerminationReason), "TerminationReason", "Name"),
        })
        {
            var name = Unique("Listed ");
            // A dictionary is used because the name field differs per collection; an active
            // document and an inactive one share the name.
            var id = Add(collection, new Dictionary<string, object> { [field] = name, ["Active"] = true });
            Add(collection, new Dictionary<string, object> { [field] = name + " deleted", ["Active"] = false });
            var cut = Open(list);
            Shows(cut, name);
            // The list must show the active document only.
            Assert.DoesNotContain(name + " deleted", cut.Markup);
            // The first button in the document's row must lead to the edit address carrying its
            // id.
            Act(cut, () => cut.FindAll("tr").Single(row => row.TextContent.Contains(name)).QuerySelector("button").Click());
            Assert.Equal($"/{collection}/Edit/{id}", Location);
            // The list stays rendered after that navigation, so its Add button can still be
            // clicked.
            Click(cut, "Add");
            Assert.Equal($"/{collection}/Create", Location);
            // The form is rendered on its own to check that Back returns to the list address.
            var create = Open(page);
            Click(create, "Back");
            Assert.Equal($"/{collection}", Location);
        }
    }

    [Fact]
    public void EachNameCheckRefusesADuplicateAndAnEmptyNameAndSavesNothing()
    {
        // Each entry gives the form, its collection and name field, and the errors expected for a
        // duplicate and an empty name; here the empty-name error repeats the placeholder.
        foreach (var (page, collection, field, placeholder, duplicate, empty) in new[]
        {
            (typeof(CreateRole), "Role", "RoleName", "Enter role name", "Role name already exists", "Enter role name"),
            (typeof(CreateRegion), "Region", "Name", "Enter region name", "Region name already exists", "Enter region name"),
            (typeof(CreatePortal), "Portal", "PortalName", "Enter portal name", "Portal name already exists.", "Enter portal name"),
            (typeof(Campaign), "Campaign", "CampaignName", "Enter campaign name", "Campaign name already exists", "Enter campaign name"),
        })
        {
            var name = Unique("Taken ");
            // Url goes into every seeded document; of these forms only the portal form asks for
            // one.
            Add(collection, new Dictionary<string, object> { [field] = name, ["Active"] = true, ["Url"] = "u" });
            Navigate("/");
            var cut = Open(page);
            // The taken name is typed in upper case, so the duplicate check must ignore case.
            Type(cut, placeholder, name.ToUpperInvariant());
            // The address stays /, so the clicks never navigated to the list.
            Assert.Equal("/", Refused(cut, "Create and Save", duplicate));
            Type(cut, placeholder, "");
            Assert.Equal("/", Refused(cut, "Create and Save", empty));
            // The regex query matches the name in any case, and only the seeded document may
            // match.
            Assert.Single(Find(collection, $"{{\"{field}\":/^{name}$/i}}"));
        }
    }

    [Fact]
    public void RequiredTerminationReasonNameAndPortalUrlAreRefusedWhenEmpty()
    {
        // Starting from / means any navigation by the refused saves would show up in the returned
        // address.
        Navigate("/");
        var reason = Render<CreateTerminationReason>();
        // An untouched form must refuse the empty termination reason name.
        Assert.Equal("/", Refused(reason, "Create and Save", "Enter name"));
        var portal = Render<CreatePortal>();
        // The portal gets a name but no URL, so only the URL error should stop the save.
        Type(portal, "Enter portal name", Unique("No url "));
        Assert.Equal("/", Refused(portal, "Create and Save", "Enter URL"));
    }

    [Fact]
    public void APortalUserIsRefusedForAPortalAndUserThatAlreadyHaveOne()
    {
        var portal = Unique("Leave ");
        var portalId = Add("Portal", new { PortalName = portal, Active = true });
        // Seeds a portal user for this portal and the administrator, so a second one for the same
        // pair must be refused.
        Add("PortalUser", new { PortalId = portalId, UserId = AdminId, UserName = "first", Active = true });
        Navigate("/");
        var cut = Render<CreatePortalUser>();
        Choose(cut, "Select portal", portal[..5], portal);
        Choose(cut, "Select user", "Sys", "System Administrator (admin@usermanagement.local)");
        Type(cut, "Enter name", "second");
        Assert.Equal("/", Refused(cut, "Create and Save", "Portal username for given user already exist!"));
        var other = Unique("Other ");
        // A portal user on a different portal; editing it to point at the first portal must be
        // refused in the same way.
        var otherId = Add("PortalUser", new { PortalId = Add("Portal", new { PortalName = other, Active = true }), UserId = AdminId, UserName = "other", Active = true });
        var edit = Open(typeof(CreatePortalUser), otherId);
        Choose(edit, "Select portal", portal[..5], portal);
        Assert.Equal("/", Refused(edit, "Update and Save", "Portal username for given user already exist!"));
        // Only the seeded portal user refers to the first portal, so neither refused form saved
        // anything.
        Assert.Single(Find("PortalUser", $"{{\"PortalId\":\"{portalId}\"}}"));
    }
}
