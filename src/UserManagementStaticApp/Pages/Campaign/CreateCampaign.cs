/*
 * Blazor page that creates a campaign, or edits one when the route supplies an Id.
 * OnInitializedAsync makes sure a user is known, loads active providers and regions into option
 * lists and, in edit mode, loads the campaign, preselecting its providers and region text.
 * BuildRenderTree draws a spinner while pageProgressVisible is set; otherwise it draws a form with
 * name, providers, description and region, and an alert that sits outside the form. The name
 * field's async validator sets uniqueCheck through a server lookup, and OnSubmit needs both that
 * flag and ValidateAll before it turns campaignDetails into a key/value request and sends it. Each
 * step reports failures by writing alertmessage and showing the captured alert.
 */
using Blazorise;
using Blazorise.Components;
using KeudellCoding.Blazor.AdvancedBlazorSelect2;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UserManagementStaticApp.Helper;
using UserManagementStaticApp.Services;
using UserManagementStaticApp.ViewModel;

namespace UserManagementStaticApp.Pages.Campaign
{
    /// <summary>
    /// Both routes map to this component: without an Id segment the page runs in create mode, with
    /// one it runs in edit mode.
    /// </summary>
    [Microsoft.AspNetCore.Authorization.Authorize]
    [Route("/Campaign/Create")]
    [Route("/Campaign/Edit/{Id}")]
    public class CreateCampaign : ComponentBase
    {
        [Inject]
        private IAccountService AccountService { get; set; }

        [Inject]
        private ILocalStorageService LocalStorage { get; set; }

        [Inject] SignOutSessionStateManager SignOutManager { get; set; }
        [Inject] NavigationManager Navigation { get; set; }

        [Inject]
        private AuthenticationStateProvider AuthenticationStateProvider { get; set; }

        /// <summary>
        /// Used by OnSubmit and OnBack to return to the campaign list.
        /// </summary>
        [Inject]
        private NavigationManager NavigationManager { get; set; }

        /// <summary>
        /// Every data call in this page goes through this client: the provider, region and campaign
        /// searches, the single-campaign load and the save.
        /// </summary>
        [Inject] private UserManagementApiServiceClient Client { get; set; }

        /// <summary>
        /// Set by the reference capture on the Validations component. It stays null until the form
        /// itself has rendered, because the spinner branch skips the form.
        /// </summary>
        private Validations validations;

        /// <summary>
        /// Captured from the Alert rendered after the Row. The alert is built even while the
        /// spinner shows, so it is available after the first render.
        /// </summary>
        private Alert notificationAlert;
        /// <summary>
        /// Shared error text shown inside the alert. A later failing step overwrites an earlier
        /// message. OnAfterRenderAsync also checks this field to decide whether to show the alert.
        /// </summary>
        private string alertmessage = string.Empty;
        /// <summary>
        /// Keeps OnAfterRenderAsync from calling Show on every render; once set, that method never
        /// shows the alert again.
        /// </summary>
        private bool alertShown;
        private AlertDescription notificationAlertDescription;

        /// <summary>
        /// Route parameter from /Campaign/Edit/{Id}. When it is null or empty the page is in create
        /// mode. The mode decides the header and button text, which audit fields OnSubmit fills,
        /// and whether ValidateCampaign can skip the uniqueness query.
        /// </summary>
        [Parameter]
        public string Id { get; set; }

        /// <summary>
        /// Model behind the inputs. In edit mode it is replaced by the loaded campaign, so the form
        /// shows the stored values.
        /// </summary>
        private CampaignViewModel campaignDetails = new CampaignViewModel();
        /// <summary>
        /// Text shown in the region autocomplete, kept separate from the region id. In edit mode it
        /// starts as the name of the campaign's region.
        /// </summary>
        private string selectedRegionAutoCompleteText { get; set; }
        private string header = "Create Campaign";
        private string buttonText = "Create and Save";
        private string campaignError = string.Empty;
        /// <summary>
        /// Name as loaded in edit mode. ValidateCampaign compares against it so that an unchanged
        /// name is not looked up again. Otherwise the campaign being edited would match itself and
        /// be rejected.
        /// </summary>
        private string previousCampaignName = string.Empty;

        /// <summary>
        /// Null until OnInitializedAsync reaches the provider search, then holds one option per
        /// active provider.
        /// </summary>
        private List<SelectViewModel> providers;
        /// <summary>
        /// Current provider selection. OnSubmit reads it to build ProviderId, and edit mode
        /// preloads it from the stored campaign.
        /// </summary>
        private List<SelectViewModel> SelectedProvider = new List<SelectViewModel>();
        private List<SelectViewModel> regions;

        /// <summary>
        /// While true, the column renders only the spinner and the card with the form is left out.
        /// </summary>
        private bool pageProgressVisible = false;
        /// <summary>
        /// Starts false, so OnSubmit refuses to save until the name validator has marked the name
        /// as unique.
        /// </summary>
        private bool uniqueCheck = false;

        /// <summary>
        /// The render tree is built by hand. Each sequence number is a fixed literal that the
        /// renderer uses to match frames between renders, so the numbers must stay constant per
        /// source position and must not be computed. Every Open call needs its matching Close.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Row>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(rowBuilder =>
            {
                rowBuilder.OpenComponent<Column>(2);
                rowBuilder.AddAttribute(3, "ChildContent", (RenderFragment)(columnBuilder =>
                {
                    // Returning here ends only the column's fragment. The card is skipped, but the
                    // Alert built after the Row still renders.
                    if (pageProgressVisible)
                    {
                        columnBuilder.OpenElement(4, "div");
                        columnBuilder.AddAttribute(5, "class", "loader");
                        columnBuilder.OpenComponent<Blazorise.SpinKit.SpinKit>(6);
                        columnBuilder.AddAttribute(7, "Type", Blazorise.SpinKit.SpinKitType.CircleFade);
                        columnBuilder.AddAttribute(8, "Centered", true);
                        columnBuilder.AddAttribute(9, "Size", "100px");
                        columnBuilder.AddAttribute(10, "Color", "#0288d1");
                        columnBuilder.CloseComponent();
                        columnBuilder.CloseElement();
                        return;
                    }

                    columnBuilder.OpenComponent<Card>(11);
                    columnBuilder.AddAttribute(12, "Margin", Margin.Is4.OnY);
                    columnBuilder.AddAttribute(13, "ChildContent", (RenderFragment)(cardBuilder =>
                    {
                        cardBuilder.OpenComponent<CardHeader>(14);
                        cardBuilder.AddAttribute(15, "ChildContent", (RenderFragment)(headerBuilder =>
                        {
                            headerBuilder.OpenComponent<CardTitle>(16);
                            headerBuilder.AddAttribute(17, "ChildContent", (RenderFragment)(titleBuilder =>
                            {
                                titleBuilder.AddContent(18, header);
                            }));
                            headerBuilder.CloseComponent();

                            headerBuilder.OpenComponent<CardTitle>(19);
                            headerBuilder.AddAttribute(20, "ChildContent", (RenderFragment)(titleBuilder =>
                            {
                                titleBuilder.OpenComponent<Button>(21);
                                // The Back button sits in a second CardTitle and is floated right,
                                // opposite the page header.
                                titleBuilder.AddAttribute(22, "Clicked", EventCallback.Factory.Create(this, OnBack));
                                titleBuilder.AddAttribute(23, "Style", "float: right;");
                                titleBuilder.AddAttribute(24, "Color", Color.Success);
                                titleBuilder.AddAttribute(25, "ChildContent", (RenderFragment)(buttonBuilder =>
                                {
                                    buttonBuilder.AddContent(26, "Back");
                                }));
                                titleBuilder.CloseComponent();
                            }));
                            headerBuilder.CloseComponent();
                        }));
                        cardBuilder.CloseComponent();

                        cardBuilder.OpenComponent<CardBody>(27);
                        cardBuilder.AddAttribute(28, "ChildContent", (RenderFragment)(bodyBuilder =>
                        {
                            bodyBuilder.OpenComponent<Validations>(29);
                            // Auto mode validates fields as they change. Turning off
                            // ValidateOnLoad keeps an empty name from showing an error when the
                            // page first opens.
                            bodyBuilder.AddAttribute(30, "Mode", ValidationMode.Auto);
                            bodyBuilder.AddAttribute(31, "ValidateOnLoad", false);
                            bodyBuilder.AddAttribute(32, "ChildContent", (RenderFragment)(validationsBuilder =>
                            {
                                validationsBuilder.OpenComponent<Validation>(33);
                                // ValidateCampaign runs for this one field. The status and text it
                                // sets on the event args feed the ValidationError placed in
                                // Feedback.
                                validationsBuilder.AddAttribute(34, "AsyncValidator", new Func<ValidatorEventArgs, CancellationToken, Task>(ValidateCampaign));
                                validationsBuilder.AddAttribute(35, "ChildContent", (RenderFragment)(validationBuilder =>
                                {
                                    validationBuilder.OpenComponent<Field>(36);
                                    validationBuilder.AddAttribute(37, "Horizontal", true);
                                    validationBuilder.AddAttribute(38, "ChildContent", (RenderFragment)(fieldBuilder =>
                                    {
                                        fieldBuilder.OpenComponent<FieldLabel>(39);
                                        fieldBuilder.AddAttribute(40, "ColumnSize", ColumnSize.IsFull.OnTablet.Is2.OnDesktop);
                                        fieldBuilder.AddAttribute(41, "ChildContent", (RenderFragment)(labelBuilder =>
                                        {
                                            labelBuilder.AddContent(42, "Campaign Name");
                                        }));
                                        fieldBuilder.CloseComponent();

                                        fieldBuilder.OpenComponent<FieldBody>(43);
                                        fieldBuilder.AddAttribute(44, "ColumnSize", ColumnSize.IsFull.OnTablet.Is10.OnDesktop);
                                        fieldBuilder.AddAttribute(45, "ChildContent", (RenderFragment)(fieldBodyBuilder =>
                                        {
                                            fieldBodyBuilder.OpenComponent<TextEdit>(46);
                                            fieldBodyBuilder.AddAttribute(47, "Autofocus", true);
                                            fieldBodyBuilder.AddAttribute(48, "Placeholder", "Enter campaign name");
                                            // Text, TextChanged and TextExpression together form a
                                            // hand-written two-way binding. The expression tells
                                            // the validation components which model member the
                                            // field edits.
                                            fieldBodyBuilder.AddAttribute(49, "Text", campaignDetails.CampaignName);
                                            fieldBodyBuilder.AddAttribute(50, "TextChanged", EventCallback.Factory.Create<string>(this, (string value) =>
                                            {
                                                campaignDetails.CampaignName = value;
                                            }));
                                            fieldBodyBuilder.AddAttribute(51, "TextExpression", (Expression<Func<string>>)(() => campaignDetails.CampaignName));
                                            fieldBodyBuilder.AddAttribute(52, "Feedback", (RenderFragment)(feedbackBuilder =>
                                            {
                                                feedbackBuilder.OpenComponent<ValidationError>(53);
                                                feedbackBuilder.CloseComponent();
                                            }));
                                            fieldBodyBuilder.CloseComponent();
                                        }));
                                        fieldBuilder.CloseComponent();
                                    }));
                                    validationBuilder.CloseComponent();
                                }));
                                validationsBuilder.CloseComponent();
                            }));
                            // The capture is added to the Validations frame before it closes,
                            // which is what fills the validations field used by OnSubmit.
                            bodyBuilder.AddComponentReferenceCapture(54, value => validations = (Validations)value);
                            bodyBuilder.CloseComponent();

                            bodyBuilder.OpenComponent<Field>(55);
                            bodyBuilder.AddAttribute(56, "Horizontal", true);
                            bodyBuilder.AddAttribute(57, "ChildContent", (RenderFragment)(fieldBuilder =>
                            {
                                fieldBuilder.OpenComponent<FieldLabel>(58);
                                fieldBuilder.AddAttribute(59, "ColumnSize", ColumnSize.IsFull.OnTablet.Is2.OnDesktop);
                                fieldBuilder.AddAttribute(60, "ChildContent", (RenderFragment)(labelBuilder =>
                                {
                                    labelBuilder.AddContent(61, "Provider");
                                }));
                                fieldBuilder.CloseComponent();

                                fieldBuilder.OpenComponent<FieldBody>(62);
                                fieldBuilder.AddAttribute(63, "ColumnSize", ColumnSize.IsFull.OnTablet.Is10.OnDesktop);
                                fieldBuilder.AddAttribute(64, "ChildContent", (RenderFragment)(fieldBodyBuilder =>
                                {
                                    // Multi-select whose option id is SelectViewModel.Value (the
                                    // provider _id) and whose label is Text.
                                    fieldBodyBuilder.OpenComponent<Select2<SelectViewModel, List<SelectViewModel>>>(65);
                                    fieldBodyBuilder.AddAttribute(66, "IdSelector", new Func<SelectViewModel, string>(c => c.Value));
                                    fieldBodyBuilder.AddAttribute(67, "TextSelector", new Func<SelectViewModel, string>(c => c.Text));
                                    // Filtering is a case-sensitive prefix test on the label:
                                    // typing "Ac" keeps "Acme" but not "acme".
                                    fieldBodyBuilder.AddAttribute(68, "FilterFunction", new Func<List<SelectViewModel>, string, CancellationToken, Task<List<SelectViewModel>>>(
                                        (items, filter, token) => Task.FromResult(items.Where(i => i.Text.StartsWith(filter)).ToList())));
                                    // Looks an option up by id. SingleOrDefault returns null when
                                    // no option has that id and throws when two options share it.
                                    fieldBodyBuilder.AddAttribute(69, "GetElementById", new Func<List<SelectViewModel>, string, CancellationToken, Task<SelectViewModel>>(
                                        (items, filter, token) => Task.FromResult(items.SingleOrDefault(i => i.Value.Equals(filter)))));
                                    fieldBodyBuilder.AddAttribute(70, "Datasource", providers);
                                    fieldBodyBuilder.AddAttribute(71, "Value", SelectedProvider);
                                    fieldBodyBuilder.AddAttribute(72, "Multiselect", true);
                                    fieldBodyBuilder.CloseComponent();
                                }));
                                fieldBuilder.CloseComponent();
                            }));
                            bodyBuilder.CloseComponent();

                            bodyBuilder.OpenComponent<Field>(73);
                            bodyBuilder.AddAttribute(74, "Horizontal", true);
                            bodyBuilder.AddAttribute(75, "ChildContent", (RenderFragment)(fieldBuilder =>
                            {
                                fieldBuilder.OpenComponent<FieldLabel>(76);
                                fieldBuilder.AddAttribute(77, "ColumnSize", ColumnSize.IsFull.OnTablet.Is2.OnDesktop);
                                fieldBuilder.AddAttribute(78, "ChildContent", (RenderFragment)(labelBuilder =>
                                {
                                    labelBuilder.AddContent(79, "Description");
                                }));
                                fieldBuilder.CloseComponent();

                                fieldBuilder.OpenComponent<FieldBody>(80);
                                fieldBuilder.AddAttribute(81, "ColumnSize", ColumnSize.IsFull.OnTablet.Is10.OnDesktop);
                                fieldBuilder.AddAttribute(82, "ChildContent", (RenderFragment)(fieldBodyBuilder =>
                                {
                                    fieldBodyBuilder.OpenComponent<TextEdit>(83);
                                    fieldBodyBuilder.AddAttribute(84, "Placeholder", "Enter description");
                                    fieldBodyBuilder.AddAttribute(85, "Text", campaignDetails.Description);
                                    fieldBodyBuilder.AddAttribute(86, "TextChanged", EventCallback.Factory.Create<string>(this, (string value) =>
                                    {
                                        campaignDetails.Description = value;
                                    }));
                                    fieldBodyBuilder.AddAttribute(87, "TextExpression", (Expression<Func<string>>)(() => campaignDetails.Description));
                                    fieldBodyBuilder.CloseComponent();
                                }));
                                fieldBuilder.CloseComponent();
                            }));
                            bodyBuilder.CloseComponent();

                            bodyBuilder.OpenComponent<Field>(88);
                            bodyBuilder.AddAttribute(89, "Horizontal", true);
                            bodyBuilder.AddAttribute(90, "ChildContent", (RenderFragment)(fieldBuilder =>
                            {
                                fieldBuilder.OpenComponent<FieldLabel>(91);
                                fieldBuilder.AddAttribute(92, "ColumnSize", ColumnSize.IsFull.OnTablet.Is2.OnDesktop);
                                fieldBuilder.AddAttribute(93, "ChildContent", (RenderFragment)(labelBuilder =>
                                {
                                    labelBuilder.AddContent(94, "Region");
                                }));
                                fieldBuilder.CloseComponent();

                                fieldBuilder.OpenComponent<FieldBody>(95);
                                fieldBuilder.AddAttribute(96, "ColumnSize", ColumnSize.IsFull.OnTablet.Is10.OnDesktop);
                                fieldBuilder.AddAttribute(97, "ChildContent", (RenderFragment)(fieldBodyBuilder =>
                                {
                                    // SelectedValue carries the region id into campaignDetails
                                    // through RegionSearchHandler, while SelectedText only tracks
                                    // the displayed name.
                                    fieldBodyBuilder.OpenComponent<Autocomplete<SelectViewModel, string>>(98);
                                    fieldBodyBuilder.AddAttribute(99, "Data", regions);
                                    fieldBodyBuilder.AddAttribute(100, "TextField", new Func<SelectViewModel, string>(item => item.Text));
                                    fieldBodyBuilder.AddAttribute(101, "ValueField", new Func<SelectViewModel, string>(item => item.Value));
                                    fieldBodyBuilder.AddAttribute(102, "SelectedValue", campaignDetails.RegionId);
                                    fieldBodyBuilder.AddAttribute(103, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, RegionSearchHandler));
                                    // Region suggestions are those whose text begins with what was
                                    // typed.
                                    fieldBodyBuilder.AddAttribute(104, "Filter", AutocompleteFilter.StartsWith);
                                    fieldBodyBuilder.AddAttribute(105, "Placeholder", "Select region");
                                    fieldBodyBuilder.AddAttribute(106, "SelectedText", selectedRegionAutoCompleteText);
                                    fieldBodyBuilder.AddAttribute(107, "SelectedTextChanged", EventCallback.Factory.Create<string>(this, (string value) =>
                                    {
                                        selectedRegionAutoCompleteText = value;
                                    }));
                                    fieldBodyBuilder.CloseComponent();
                                }));
                                fieldBuilder.CloseComponent();
                            }));
                            bodyBuilder.CloseComponent();

                            bodyBuilder.OpenComponent<Button>(108);
                            bodyBuilder.AddAttribute(109, "Color", Color.Success);
                            // Both create and edit save through OnSubmit; only the label from
                            // buttonText differs.
                            bodyBuilder.AddAttribute(110, "Clicked", EventCallback.Factory.Create(this, OnSubmit));
                            bodyBuilder.AddAttribute(111, "ChildContent", (RenderFragment)(buttonBuilder =>
                            {
                                buttonBuilder.AddContent(112, buttonText);
                            }));
                            bodyBuilder.CloseComponent();
                        }));
                        cardBuilder.CloseComponent();
                    }));
                    columnBuilder.CloseComponent();
                }));
                rowBuilder.CloseComponent();
            }));
            builder.CloseComponent();

            // The alert lives outside the Row so that it exists in every render state, including
            // while the spinner shows. It pairs a fixed description with the current alertmessage.
            builder.OpenComponent<Alert>(113);
            builder.AddAttribute(114, "Color", Color.Danger);
            builder.AddAttribute(115, "ChildContent", (RenderFragment)(alertBuilder =>
            {
                alertBuilder.OpenComponent<AlertDescription>(116);
                alertBuilder.AddAttribute(117, "ChildContent", (RenderFragment)(descriptionBuilder =>
                {
                    // Added as markup rather than text, so the string is not HTML-encoded.
                    descriptionBuilder.AddMarkupContent(118, "An Error Occurred");
                }));
                alertBuilder.AddComponentReferenceCapture(119, value => notificationAlertDescription = (AlertDescription)value);
                alertBuilder.CloseComponent();

                alertBuilder.OpenComponent<AlertMessage>(120);
                alertBuilder.AddAttribute(121, "ChildContent", (RenderFragment)(messageBuilder =>
                {
                    messageBuilder.AddContent(122, alertmessage);
                }));
                alertBuilder.CloseComponent();

                alertBuilder.OpenComponent<CloseButton>(123);
                alertBuilder.CloseComponent();
            }));
            // Captures the Alert so that OnAfterRenderAsync, OnSubmit and SearchCampaign can call
            // Show on it.
            builder.AddComponentReferenceCapture(124, value => notificationAlert = (Alert)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Steps run in a fixed order: spinner on, make sure a user is known, load providers, load
        /// regions, then in edit mode load the campaign. The campaign must come last because its
        /// ProviderId and RegionId are matched against the two option lists. A failed step only
        /// records a message and later steps still run, so the message of the last failing step is
        /// the one shown.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                pageProgressVisible = true;

                // Asks the account service to load the user only when no UserId is present yet.
                if (string.IsNullOrEmpty(AccountService?.UserId))
                {
                    await AccountService.Initialize();
                }

                // With still no user, initialization stops here; providers and regions stay null
                // and the message is shown after render.
                if (AccountService.UserId == null || string.IsNullOrEmpty(AccountService?.UserId))
                {
                    alertmessage = "User not found";
                    pageProgressVisible = false;
                    return;
                }

                providers = new List<SelectViewModel>();
                // The same active-only filter is reused for the region search below.
                string searchFilter = "{\"Active\":true}";
                // Only a 200 status counts as success. The payload in Result.Result is turned back
                // into a string and then deserialized into typed view models.
                var providerResponse = await Client.SearchWithMongoQueryAsync("Provider", Constants.DefaultPageNo, Constants.DefaultMaxPageSize, searchFilter);
                if (providerResponse.StatusCode != 200)
                {
                    alertmessage = providerResponse.Result.Message;
                    pageProgressVisible = false;
                }
                else
                {
                    var providerlist = JsonConvert.DeserializeObject<List<ProviderViewModel>>(providerResponse.Result.Result.ToString());
                    // An empty provider list only sets a message; loading carries on with the
                    // regions.
                    if (providerlist.Any())
                    {
                        foreach (var item in providerlist)
                        {
                            // Value holds the provider _id, which is what OnSubmit stores in
                            // ProviderId; Text holds only the display name.
                            SelectViewModel viewmodel = new SelectViewModel()
                            {
                                Text = item.ProviderName,
                                Value = item._id,
                            };
                            providers.Add(viewmodel);
                        }
                    }
                    else
                    {
                        alertmessage = "No Data Found";
                    }
                    pageProgressVisible = false;
                }

                regions = new List<SelectViewModel>();
                var regionResponse = await Client.SearchWithMongoQueryAsync("Region", Constants.DefaultPageNo, Constants.DefaultMaxPageSize, searchFilter);
                if (regionResponse.StatusCode != 200)
                {
                    alertmessage = regionResponse.Result.Message;
                }
                else
                {
                    // Regions are mapped the same way as providers: the display name goes to Text
                    // and the _id to Value.
                    var regionList = JsonConvert.DeserializeObject<List<RegionViewModel>>(regionResponse.Result.Result.ToString());
                    if (regionList.Any())
                    {
                        foreach (var item in regionList)
                        {
                            SelectViewModel viewmodel = new SelectViewModel()
                            {
                                Text = item.Name,
                                Value = item._id,
                            };
                            regions.Add(viewmodel);
                        }
                    }
                    else
                    {
                        alertmessage = "No Data Found";
                    }
                }

                if (!string.IsNullOrEmpty(Id))
                {
                    header = "Edit Campaign";
                    buttonText = "Update and Save";
                    // The campaign is fetched by the route Id only after the header and button
                    // text have been switched to edit wording.
                    var response = await Client.GetModuleAsync("Campaign", Id);

                    if (response.StatusCode != 200)
                    {
                        alertmessage = response.Result.Message;
                    }
                    else
                    {
                        var campaign = JsonConvert.DeserializeObject<CampaignViewModel>(response.Result.Result.ToString());
                        // A response whose campaign has no _id is treated as not found, and the
                        // default empty model stays in place.
                        if (campaign != null && !string.IsNullOrEmpty(campaign._id))
                        {
                            campaignDetails = campaign;
                            previousCampaignName = campaign.CampaignName;
                            // Preselects each loaded provider whose id appears in the campaign's
                            // ProviderId. Ids that are not among the active providers are not
                            // selected, and because OnSubmit rebuilds ProviderId from the
                            // selection, they are not written back on save.
                            SelectedProvider = providers.Where(x => campaignDetails.ProviderId.Contains(x.Value)).ToList();
                            // Yields null when the stored region is not among the active regions,
                            // which leaves the autocomplete text empty.
                            selectedRegionAutoCompleteText = regions.Where(i => i.Value == campaign.RegionId).Select(x => x.Text).FirstOrDefault();
                        }
                        else
                        {
                            alertmessage = "No Data Found";
                        }
                    }
                }
                pageProgressVisible = false;
            }
            catch (Exception ex)
            {
                alertmessage = ex.Message;
                pageProgressVisible = false;
            }
        }


        /// <summary>
        /// Runs after every render. The first render that finds a non-empty message shows the
        /// alert; alertShown then stops later renders from showing it again. Failures during submit
        /// and validation call Show directly instead.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!alertShown && !string.IsNullOrEmpty(alertmessage))
            {
                alertShown = true;
                await Task.Run(() => { notificationAlert.Show(); });
            }
        }

        /// <summary>
        /// Nothing happens unless all fields validate and the latest name lookup found the name
        /// unused.
        /// </summary>
        private async Task OnSubmit()
        {
            try
            {
                if (validations.ValidateAll() && uniqueCheck)
                {
                    validations.ClearAll();
                    // ProviderId is rebuilt from the current selection, replacing whatever list
                    // the loaded campaign carried.
                    campaignDetails.ProviderId = SelectedProvider.Select(x => x.Value).ToList();
                    // Edit mode stamps the Updated fields and create mode the Created fields, both
                    // with the current user and local time.
                    if (!string.IsNullOrEmpty(Id))
                    {
                        campaignDetails.UpdatedBy = AccountService.UserId;
                        campaignDetails.UpdatedDate = DateTime.Now;
                    }
                    else
                    {
                        campaignDetails.CreatedBy = AccountService.UserId;
                        campaignDetails.CreateDate = DateTime.Now;
                    }

                    // Reflection turns every public instance property of campaignDetails into a
                    // key named exactly as the C# property. Renaming a property in the view model
                    // therefore changes the field name sent to the server.
                    var Json = campaignDetails.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                     .ToDictionary(prop => prop.Name, prop => prop.GetValue(campaignDetails, null));
                    AddModuleRequest model = new AddModuleRequest();
                    foreach (var item in Json)
                    {
                        model.Add(item.Key, item.Value);
                    }
                    // The save endpoint takes a collection, so the single campaign is wrapped in a
                    // one-element list.
                    List<AddModuleRequest> list = new List<AddModuleRequest>();
                    list.Add(model);
                    // The spinner hides the form while the request is pending and is turned off
                    // again whatever the status.
                    pageProgressVisible = true;
                    var campaignResponse = await Client.CreateorUpdateModuleCollectionAsync("Campaign", list);
                    if (campaignResponse.StatusCode != 200)
                    {
                        alertmessage = campaignResponse.Result.Message;
                        notificationAlert.Show();
                    }
                    else
                    {
                        // On success the page leaves for the campaign list without a full reload.
                        NavigationManager.NavigateTo("/Campaign", false);
                    }
                    pageProgressVisible = false;
                }
            }
            catch (Exception ex)
            {
                // Errors during save are shown at once, because OnAfterRenderAsync shows the alert
                // only once.
                alertmessage = ex.Message;
                notificationAlert.Show();
                pageProgressVisible = false;
            }
        }

        /// <summary>
        /// Stores the chosen region's id, the Value of its option, as the campaign's RegionId.
        /// </summary>
        private void RegionSearchHandler(string newValue)
        {
            campaignDetails.RegionId = newValue;
        }

        /// <summary>
        /// Returns to the campaign list without saving anything.
        /// </summary>
        private async Task OnBack()
        {
            NavigationManager.NavigateTo("/Campaign", false);
        }

        /// <summary>
        /// An empty name fails at once and leaves uniqueCheck unchanged; the error status is enough
        /// to make ValidateAll fail. In create mode every non-empty name is looked up. In edit mode
        /// the lookup runs only if the trimmed, lower-cased name differs from the loaded one. For
        /// example, "Summer Sale" typed as " summer sale " counts as unchanged and is accepted
        /// without a query.
        /// </summary>
        private async Task ValidateCampaign(ValidatorEventArgs e, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(Convert.ToString(e.Value)))
            {
                e.ErrorText = "Enter campaign name";
                e.Status = ValidationStatus.Error;
            }
            else if (!string.IsNullOrEmpty(Id))
            {
                if (!string.Equals(previousCampaignName.Trim().ToLower(), campaignDetails.CampaignName.Trim().ToLower()))
                {
                    await SearchCampaign(e, cancellationToken);
                }
                else
                {
                    uniqueCheck = true;
                }
            }
            else
            {
                await SearchCampaign(e, cancellationToken);
            }
        }


        /// <summary>
        /// Builds a query filter for active campaigns whose name equals the input as a whole,
        /// ignoring case. Regex.Escape makes metacharacters literal, and each "/" becomes "\/" so
        /// it cannot end the pattern early. For example, "A.B/C" becomes /^A\.B\/C$/i, giving
        /// {"Active":true,"CampaignName":/^A\.B\/C$/i}. Only active campaigns are searched, so a
        /// name held only by an inactive campaign passes.
        /// </summary>
        private async Task SearchCampaign(ValidatorEventArgs e, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string filter = "\"Active\":true,";
            filter += "\"CampaignName\":/^" + Regex.Escape(campaignDetails.CampaignName.Trim()).Replace("/", "\\/") + "$/i";
            filter = "{" + filter + "}";
            var campaignResponse = await Client.SearchWithMongoQueryAsync("Campaign", Constants.DefaultPageNo, Constants.DefaultMaxPageSize, filter);
            // A failed lookup blocks saving by clearing uniqueCheck and shows the server message.
            // The field itself is not marked as an error.
            if (campaignResponse.StatusCode != 200)
            {
                alertmessage = campaignResponse.Result.Message;
                notificationAlert.Show();
                uniqueCheck = false;

            }
            else
            {
                // The returned names are checked again locally: only a name equal to the trimmed
                // input after lower-casing both counts as a duplicate, which marks the field as an
                // error and blocks submit.
                if (JsonConvert.DeserializeObject<List<CampaignViewModel>>(campaignResponse.Result.Result.ToString()).Select(x => x.CampaignName.ToLower()).ToList().Contains(campaignDetails.CampaignName.Trim().ToLower()))
                {
                    e.ErrorText = "Campaign name already exists";
                    e.Status = ValidationStatus.Error;
                    uniqueCheck = false;
                }
                else
                {
                    uniqueCheck = true;
                }
            }
        }
    }
}
