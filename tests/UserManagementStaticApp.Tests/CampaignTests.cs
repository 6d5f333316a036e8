/*
 * Drives the campaign list and campaign form pages through bUnit against the running API. Each
 * test first seeds campaigns with uniquely prefixed names through Add, then renders a page and
 * types and clicks as a user would. Afterwards it either waits for the rendered table or reads the
 * stored document back. The list tests walk pages of ten rows forward and back and check which
 * paging buttons are hidden. The form test creates a campaign, then reopens it by id and edits it,
 * checking the saved fields and the CreatedBy and UpdatedBy stamps.
 */
using UserManagementStaticApp.Pages.Campaign;

namespace UserManagementStaticApp.Tests;

/// <summary>The campaign list and the campaign form.</summary>
public class CampaignTests : PageTest
{
    /// <summary>
    /// Ids the form is expected to store as ProviderId when the options shown as Vodacom and Telkom
    /// are chosen; the create test compares them in click order.
    /// </summary>
    private const string Vodacom = "6570a0000000000000000101", Telkom = "6570a0000000000000000102";

    public CampaignTests(ApiStandIn api) : base(api) { }

    /// <summary>
    /// Returns the trimmed text of every table cell that starts with prefix, in page order, so
    /// campaigns left by other tests stay out of the comparison.
    /// </summary>
    private static string[] Rows(IRenderedComponent<Campaign> cut, string prefix)
        => cut.FindAll("td").Select(cell => cell.TextContent.Trim()).Where(text => text.StartsWith(prefix)).ToArray();

    /// <summary>
    /// True when the one button whose untrimmed text equals button carries the hidden attribute;
    /// Single throws if the page renders no such button or several.
    /// </summary>
    private static bool Hidden(IRenderedComponent<Campaign> cut, string button) => cut.FindAll("button").Single(b => b.TextContent == button).HasAttribute("hidden");

    [Fact]
    public void CampaignListSearchesShowsDeletedAndPages()
    {
        // Range(10, 21) yields suffixes 10 to 30, so 21 names: the pages hold 10 to 19, then 20 to
        // 29, then 30 alone.
        var prefix = Unique("Drive");
        var names = Enumerable.Range(10, 21).Select(i => $"{prefix} {i}").ToList();
        names.ForEach(name => Add("Campaign", new { CampaignName = name, Active = true }));
        // An inactive campaign with the same prefix, which must stay out of the results until the
        // checkbox is ticked.
        Add("Campaign", new { CampaignName = prefix + " closed", Active = false });
        var cut = Render<Campaign>();
        Shows(cut, "Campaign Details");
        // The prefix is typed in lower case, so the search is expected to match without regard to
        // case.
        Type(cut, "Search Campaign", prefix.ToLowerInvariant());
        Click(cut, "Search");
        // WaitForAssertion retries for up to ten seconds, until the asynchronous search has
        // rendered the expected rows.
        cut.WaitForAssertion(() => Assert.Equal(names.Take(10), Rows(cut, prefix)), TimeSpan.FromSeconds(10));
        // On the first page Previous is hidden and Next is shown; on the last page below the
        // reverse holds.
        Assert.Equal((true, false), (Hidden(cut, "Previous"), Hidden(cut, "Next")));
        Click(cut, "Next");
        cut.WaitForAssertion(() => Assert.Equal(names.Skip(10).Take(10), Rows(cut, prefix)), TimeSpan.FromSeconds(10));
        Click(cut, "Next");
        cut.WaitForAssertion(() => Assert.Equal(names.Skip(20), Rows(cut, prefix)), TimeSpan.FromSeconds(10));
        Assert.Equal((false, true), (Hidden(cut, "Previous"), Hidden(cut, "Next")));
        Click(cut, "Previous");
        cut.WaitForAssertion(() => Assert.Equal(names.Skip(10).Take(10), Rows(cut, prefix)), TimeSpan.FromSeconds(10));
        Click(cut, "Next");
        cut.WaitForAssertion(() => Assert.Equal(names.Skip(20), Rows(cut, prefix)), TimeSpan.FromSeconds(10));
        // Ticking the checkbox and searching again must list only the inactive campaign, so the
        // active ones drop out of the results rather than staying beside it.
        Act(cut, () => cut.Find("input[type=checkbox]").Change(true));
        Click(cut, "Search");
        cut.WaitForAssertion(() => Assert.Equal(new[] { prefix + " closed" }, Rows(cut, prefix)), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void CampaignListOffersNoNextPageWhenTheFirstPageHoldsTheLastMatch()
    {
        // Exactly ten matches fill one page with nothing left over, and Next must still be hidden
        // even though the page is full.
        var prefix = Unique("Ten");
        for (var i = 0; i < 10; i++)
            Add("Campaign", new { CampaignName = $"{prefix} {i}", Active = true });
        var cut = Render<Campaign>();
        Type(cut, "Search Campaign", prefix);
        Click(cut, "Search");
        cut.WaitForAssertion(() => Assert.Equal(10, Rows(cut, prefix).Length), TimeSpan.FromSeconds(10));
        Assert.True(Hidden(cut, "Next"));
    }

    [Fact]
    public void CreateCampaignSavesNameProvidersDescriptionAndRegionAndEditChangesThem()
    {
        var region = Unique("Gauteng");
        // Its id is what the saved campaign's RegionId must equal.
        var regionId = Add("Region", new { Name = region, Active = true });
        var name = Unique("Campaign ");
        var cut = Render<CreateCampaign>();
        Type(cut, "Enter campaign name", name);
        // Waits for the provider multi-select to list its two options before clicking them.
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll(".select2-option").Count), TimeSpan.FromSeconds(10));
        Act(cut, () => cut.FindAll(".select2-option").First(option => option.TextContent == "Vodacom").Click());
        Act(cut, () => cut.FindAll(".select2-option").First(option => option.TextContent == "Telkom").Click());
        Type(cut, "Enter description", "Outbound sales");
        // The first eight characters are typed to open the autocomplete; for Unique("Gauteng")
        // that is Gauteng plus one character of the guid.
        Choose(cut, "Select region", region[..8], region);
        // Submit keeps clicking until the page navigates to the list, since the name check runs
        // against the API before anything is saved.
        Submit(cut, "Create and Save", () => Location == "/Campaign");
        // The doubled braces in the interpolated string produce the query
        // {"CampaignName":"<name>"}.
        var campaign = Find("Campaign", $"{{\"CampaignName\":\"{name}\"}}").Single();
        Assert.Equal(new[] { Vodacom, Telkom }, campaign["ProviderId"].ToObject<string[]>());
        Assert.Equal(("Outbound sales", regionId, AdminId), ((string)campaign["Description"], (string)campaign["RegionId"], (string)campaign["CreatedBy"]));

        // Moving to / first means Location only becomes /Campaign again once the update has been
        // saved.
        Navigate("/");
        var id = (string)campaign["_id"];
        var edit = Render<CreateCampaign>(parameters => parameters.Add(page => page.Id, id));
        edit.WaitForAssertion(() => Assert.Equal(name, edit.Find("input[placeholder='Enter campaign name']").GetAttribute("value")), TimeSpan.FromSeconds(10));
        Assert.Equal((region, "Outbound sales"), (edit.Find("input[placeholder='Select region']").GetAttribute("value"), edit.Find("input[placeholder='Enter description']").GetAttribute("value")));
        // Removes Vodacom by clicking the button inside its chosen entry, leaving only Telkom.
        Act(edit, () => edit.FindAll(".select2-choice").First(choice => choice.TextContent == "Vodacom").QuerySelector("button").Click());
        Type(edit, "Enter description", "Inbound sales");
        Submit(edit, "Update and Save", () => Location == "/Campaign");
        var changed = Get("Campaign", id);
        Assert.Equal(new[] { Telkom }, changed["ProviderId"].ToObject<string[]>());
        Assert.Equal(("Inbound sales", AdminId), ((string)changed["Description"], (string)changed["UpdatedBy"]));
        // Still exactly one campaign has this name, so the edit updated the document instead of
        // adding another.
        Assert.Single(Find("Campaign", $"{{\"CampaignName\":\"{name}\"}}"));
    }
}
