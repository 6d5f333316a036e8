/*
 * A routed Blazor page renders a one-field form for creating or editing a region, with a back
 * button, a submit button and a dismissable error alert. On startup it makes sure the account
 * service has a user. When an Id route value is present, it switches to edit labels and loads the
 * existing region from the API. The name field's async validator checks for an empty value and,
 * through a case-insensitive search of active regions, for a duplicate name, and stores the result
 * in a flag that submit reads along with the form validation. Submit copies the view model's
 * public properties into a dictionary, posts a create or an update, and on success returns to the
 * region list; any error text goes into the alert.
 */
using Blazorise;
using Blazorise.SpinKit;
using Microsoft.AspNetCore.Authorization;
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

namespace UserManagementStaticApp.Pages.Region
{
    [Authorize]
    [Route("/Region/Create")]
    [Route("/Region/Edit/{Id}")]
    public class CreateRegion : ComponentBase
    {
        /// <summary>
        /// Text shown inside the alert. Loading, submitting and searching all write their failure
        /// messages here; startup messages are displayed later by OnAfterRenderAsync.
        /// </summary>
        private string alertmessage = string.Empty;
        /// <summary>
        /// Ensures OnAfterRenderAsync shows the alert at most once; the submit and search paths
        /// call Show directly instead of using this flag.
        /// </summary>
        private bool alertShown;
        /// <summary>
        /// Captured from the render tree when the form is rendered, so it stays null until the
        /// first render that includes the form; OnSubmit dereferences it.
        /// </summary>
        private Validations validations;
        /// <summary>
        /// Bound to the name text box, replaced by the loaded record in edit mode, and read
        /// property by property to build the request body on submit.
        /// </summary>
        RegionViewModel regionViewModel = new RegionViewModel();
        private Alert notificationAlert;
        private AlertDescription notificationAlertDescription;
        /// <summary>
        /// While true, the render tree shows only the spinner and skips the card, so the form and
        /// its captured references are not rendered during loading or posting.
        /// </summary>
        private bool pageProgressVisible;
        private string header = "Create Region";
        private string buttonText = "Create and Save";
        /// <summary>
        /// Name as loaded in edit mode; the validator skips the uniqueness search when the typed
        /// name matches it, ignoring case and surrounding whitespace.
        /// </summary>
        private string previousRegion = string.Empty;
        /// <summary>
        /// Result of the last uniqueness decision, written only by ValidateRegion and SearchRegion;
        /// it starts false, so submit does nothing until the validator has accepted a name.
        /// </summary>
        private bool uniqueCheck;

        [Inject] private IAccountService AccountService { get; set; }
        [Inject] private ILocalStorageService LocalStorage { get; set; }
        [Inject] private SignOutSessionStateManager SignOutManager { get; set; }
        [Inject] private NavigationManager Navigation { get; set; }
        [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        [Inject] private NavigationManager NavigationManager { get; set; }
        [Inject] private UserManagementApiServiceClient Client { get; set; }
        /// <summary>
        /// Supplied only by the edit route; an empty value means create mode, and this choice
        /// drives the labels, the initial load, the validator branch and the submit branch.
        /// </summary>
        [Parameter]
        public string Id { get; set; }

        /// <summary>
        /// Render tree written by hand with literal sequence numbers; the numbers must stay fixed
        /// per position so that Blazor's diffing matches elements between renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Row>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(rowBuilder =>
            {
                rowBuilder.OpenComponent<Column>(2);
                rowBuilder.AddAttribute(3, "ChildContent", (RenderFragment)(columnBuilder =>
                {
                    // Returning from inside the column fragment renders only the spinner, leaving
                    // the card, the form and the Validations reference out of this render.
                    if (pageProgressVisible)
                    {
                        columnBuilder.OpenElement(4, "div");
                        columnBuilder.AddAttribute(5, "class", "loader");
                        columnBuilder.OpenComponent<SpinKit>(6);
                        columnBuilder.AddAttribute(7, "Type", SpinKitType.CircleFade);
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
                            headerBuilder.AddMarkupContent(19, "\n                    ");
                            headerBuilder.OpenComponent<CardTitle>(20);
                            headerBuilder.AddAttribute(21, "ChildContent", (RenderFragment)(titleBuilder =>
                            {
                                titleBuilder.OpenComponent<Button>(22);
                                titleBuilder.AddAttribute(23, "Clicked", EventCallback.Factory.Create(this, OnBack));
                                titleBuilder.AddAttribute(24, "Style", "float: right;");
                                titleBuilder.AddAttribute(25, "Color", Color.Success);
                                titleBuilder.AddAttribute(26, "ChildContent", (RenderFragment)(buttonBuilder =>
                                {
                                    buttonBuilder.AddContent(27, "Back");
                                }));
                                titleBuilder.CloseComponent();
                            }));
                            headerBuilder.CloseComponent();
                        }));
                        cardBuilder.CloseComponent();
                        cardBuilder.AddMarkupContent(28, "\n                ");
                        cardBuilder.OpenComponent<CardBody>(29);
                        cardBuilder.AddAttribute(30, "ChildContent", (RenderFragment)(bodyBuilder =>
                        {
                            bodyBuilder.OpenComponent<Validations>(31);
                            bodyBuilder.AddAttribute(32, "Mode", ValidationMode.Auto);
                            bodyBuilder.AddAttribute(33, "ValidateOnLoad", false);
                            bodyBuilder.AddAttribute(34, "ChildContent", (RenderFragment)(validationsBuilder =>
                            {
                                validationsBuilder.OpenComponent<Validation>(35);
                                // The async validator runs ValidateRegion for the name field; in
                                // Auto mode it runs as the value changes, which keeps uniqueCheck
                                // up to date before submit.
                                validationsBuilder.AddAttribute(36, "AsyncValidator", new Func<ValidatorEventArgs, CancellationToken, Task>(ValidateRegion));
                                validationsBuilder.AddAttribute(37, "ChildContent", (RenderFragment)(validationBuilder =>
                                {
                                    validationBuilder.OpenComponent<Field>(38);
                                    validationBuilder.AddAttribute(39, "Horizontal", true);
                                    validationBuilder.AddAttribute(40, "ChildContent", (RenderFragment)(fieldBuilder =>
                                    {
                                        fieldBuilder.OpenComponent<FieldLabel>(41);
                                        fieldBuilder.AddAttribute(42, "ColumnSize", ColumnSize.IsFull.OnTablet.Is2.OnDesktop);
                                        fieldBuilder.AddAttribute(43, "ChildContent", (RenderFragment)(labelBuilder =>
                                        {
                                            labelBuilder.AddContent(44, "Region Name");
                                        }));
                                        fieldBuilder.CloseComponent();
                                        fieldBuilder.AddMarkupContent(45, "\n                                ");
                                        fieldBuilder.OpenComponent<FieldBody>(46);
                                        fieldBuilder.AddAttribute(47, "ColumnSize", ColumnSize.IsFull.OnTablet.Is10.OnDesktop);
                                        fieldBuilder.AddAttribute(48, "ChildContent", (RenderFragment)(fieldBodyBuilder =>
                                        {
                                            fieldBodyBuilder.OpenComponent<TextEdit>(49);
                                            fieldBodyBuilder.AddAttribute(50, "Autofocus", true);
                                            fieldBodyBuilder.AddAttribute(51, "Placeholder", "Enter region name");
                                            fieldBodyBuilder.AddAttribute(52, "Text", regionViewModel.Name);
                                            // Writing the typed value straight into the view model
                                            // lets ValidateRegion and SearchRegion read
                                            // regionViewModel.Name rather than the validator
                                            // argument.
                                            fieldBodyBuilder.AddAttribute(53, "TextChanged", EventCallback.Factory.Create<string>(this, value => { regionViewModel.Name = value; }));
                                            fieldBodyBuilder.AddAttribute(54, "TextExpression", (Expression<Func<string>>)(() => regionViewModel.Name));
                                            fieldBodyBuilder.AddAttribute(55, "Feedback", (RenderFragment)(feedbackBuilder =>
                                            {
                                                feedbackBuilder.OpenComponent<ValidationError>(56);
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
                            // Stores the Validations instance so OnSubmit can call ValidateAll and
                            // ClearAll on it.
                            bodyBuilder.AddComponentReferenceCapture(57, value => validations = (Validations)value);
                            bodyBuilder.CloseComponent();
                            bodyBuilder.AddMarkupContent(58, "\n                    ");
                            bodyBuilder.OpenComponent<Button>(59);
                            bodyBuilder.AddAttribute(60, "Color", Color.Success);
                            bodyBuilder.AddAttribute(61, "Clicked", EventCallback.Factory.Create(this, OnSubmit));
                            bodyBuilder.AddAttribute(62, "ChildContent", (RenderFragment)(buttonBuilder =>
                            {
                                buttonBuilder.AddContent(63, buttonText);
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
            builder.AddMarkupContent(64, "\n\n");
            // The alert is always part of the tree but hidden until Show is called; its message
            // text is alertmessage as of the latest render.
            builder.OpenComponent<Alert>(65);
            builder.AddAttribute(66, "Color", Color.Danger);
            builder.AddAttribute(67, "ChildContent", (RenderFragment)(alertBuilder =>
            {
                alertBuilder.OpenComponent<AlertDescription>(68);
                alertBuilder.AddAttribute(69, "ChildContent", (RenderFragment)(descriptionBuilder =>
                {
                    descriptionBuilder.AddMarkupContent(70, "\n        An Error Occurred\n    ");
                }));
                alertBuilder.AddComponentReferenceCapture(71, value => notificationAlertDescription = (AlertDescription)value);
                alertBuilder.CloseComponent();
                alertBuilder.AddMarkupContent(72, "\n    ");
                alertBuilder.OpenComponent<AlertMessage>(73);
                alertBuilder.AddAttribute(74, "ChildContent", (RenderFragment)(messageBuilder =>
                {
                    messageBuilder.AddContent(75, alertmessage);
                }));
                alertBuilder.CloseComponent();
                alertBuilder.AddMarkupContent(76, "\n    ");
                alertBuilder.OpenComponent<CloseButton>(77);
                alertBuilder.CloseComponent();
            }));
            // Captures the alert so OnAfterRenderAsync and the failure paths can call Show on it.
            builder.AddComponentReferenceCapture(78, value => notificationAlert = (Alert)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Runs before the first render, so it can only set alertmessage; the alert itself is shown
        /// after rendering, once its reference exists.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                // Initialize is called only when no user id is present yet, which avoids
                // reinitialising on every visit.
                if (string.IsNullOrEmpty(AccountService?.UserId))
                {
                    await AccountService.Initialize();
                }
                // Without a user, the page stops here and the edit record is never loaded; the
                // message surfaces through OnAfterRenderAsync.
                if (AccountService.UserId == null || string.IsNullOrEmpty(AccountService?.UserId))
                {
                    alertmessage = "User not found";
                    return;
                }

                if (!string.IsNullOrEmpty(Id))
                {
                    header = "Edit Region";
                    buttonText = "Update and Save";
                    // The spinner replaces the form until the load finishes or fails.
                    pageProgressVisible = true;
                    var getResponse = await Client.GetModuleAsync("Region", Id);
                    if (getResponse.StatusCode != 200)
                    {
                        alertmessage = getResponse.Result.Message;
                    }
                    else
                    {
                        // The untyped result payload is turned back into JSON text with ToString
                        // and deserialized, and it is accepted only if it carries a non-empty _id.
                        var getContent = JsonConvert.DeserializeObject<RegionViewModel>(getResponse.Result.Result.ToString());
                        if (getContent != null && !string.IsNullOrEmpty(getContent._id))
                        {
                            regionViewModel = getContent;
                            // Keeps the loaded name so that an unchanged name in edit mode is not
                            // reported as a duplicate of its own record.
                            previousRegion = getContent.Name;
                        }
                        else
                        {
                            alertmessage = "No Data Found";
                        }
                    }
                    pageProgressVisible = false;
                }
            }
            catch (Exception ex)
            {
                // Any exception during startup becomes the alert text, and the spinner is cleared
                // so the form can render.
                alertmessage = ex.Message;
                pageProgressVisible = false;
            }
        }

        /// <summary>
        /// Runs after every render, but shows the alert only the first time a message is present,
        /// such as "User not found" set during startup.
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
        /// Posts only when every field validates and the last uniqueness check passed; otherwise
        /// the click has no effect and shows no message.
        /// </summary>
        private async Task OnSubmit()
        {
            try
            {
                if (validations.ValidateAll() && uniqueCheck)
                {
                    // Clears validation state before the request goes out.
                    validations.ClearAll();
                    if (!string.IsNullOrEmpty(Id))
                    {
                        // Edit mode stamps the updater and the local time before the properties
                        // are copied.
                        regionViewModel.UpdatedBy = AccountService.UserId;
                        regionViewModel.UpdatedDate = DateTime.Now;

                        // Reflection builds a name-to-value map of every public instance property,
                        // so the update body carries all fields, unchanged ones included, under
                        // their C# property names.
                        var postData = regionViewModel.GetType().GetProperties(bindingAttr: BindingFlags.Public | BindingFlags.Instance)
                        .ToDictionary(prop => prop.Name, prop => prop.GetValue(regionViewModel, null));

                        pageProgressVisible = true;
                        var postResponse = await Client.UpdateModuleCollectionAsync("Region", Id, postData);
                        if (postResponse.StatusCode != 200)
                        {
                            alertmessage = postResponse.Result.Message;
                            notificationAlert.Show();
                        }
                        else
                        {
                            // A successful update returns to the region list without reloading the
                            // app.
                            NavigationManager.NavigateTo("/Region", forceLoad: false);
                        }
                    }
                    else
                    {
                        // Create mode stamps the creator and the local time instead of the update
                        // fields.
                        regionViewModel.CreatedBy = AccountService.UserId;
                        regionViewModel.CreateDate = DateTime.Now;

                        var postData = regionViewModel.GetType().GetProperties(bindingAttr: BindingFlags.Public | BindingFlags.Instance)
                        .ToDictionary(prop => prop.Name, prop => prop.GetValue(regionViewModel, null));

                        pageProgressVisible = true;
                        // The create request has no id; it sends the same reflection-built map as
                        // the update.
                        var postResponse = await Client.CreateModuleCollectionAsync("Region", postData);
                        if (postResponse.StatusCode != 200)
                        {
                            alertmessage = postResponse.Result.Message;
                            notificationAlert.Show();
                        }
                        else
                        {
                            NavigationManager.NavigateTo("/Region", forceLoad: false);
                        }
                    }
                    // Runs after either outcome, so after a failed post the form is shown again
                    // beside the alert.
                    pageProgressVisible = false;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from validation, reflection or the client end up in the alert, and
                // the spinner is cleared.
                alertmessage = ex.Message;
                notificationAlert.Show();
                pageProgressVisible = false;
            }
        }

        /// <summary>
        /// Leaves without saving; it contains no await, so it completes synchronously.
        /// </summary>
        private async Task OnBack()
        {
            NavigationManager.NavigateTo("/Region", forceLoad: false);
        }

        /// <summary>
        /// An empty value is rejected at once. In edit mode an unchanged name passes without a
        /// search. For example, a loaded "North" and a typed " north " compare equal after trimming
        /// and lowering, so uniqueCheck becomes true. Every other non-empty name is checked by
        /// SearchRegion.
        /// </summary>
        async Task ValidateRegion(ValidatorEventArgs e, CancellationToken cancellationToken)
        {
            // Stops early if Blazorise has cancelled this validation because a newer value
            // arrived.
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(Convert.ToString(e.Value)))
            {
                e.ErrorText = "Enter region name";
                e.Status = ValidationStatus.Error;
            }
            else
            {
                if (!string.IsNullOrEmpty(Id))
                {
                    if (!string.Equals(previousRegion.Trim().ToLower(), regionViewModel.Name.Trim().ToLower()))
                    {
                        await SearchRegion(e, cancellationToken);
                    }
                    else
                    {
                        uniqueCheck = true;
                    }
                }
                else
                {
                    await SearchRegion(e, cancellationToken);
                }
            }
        }

        /// <summary>
        /// The name is trimmed and regex-escaped, and slashes are also escaped because they delimit
        /// the regex literal in the query. For example, "A.B/C" becomes A\.B\/C, which gives
        /// {"Active":true,"Name":/^A\.B\/C$/i}, an anchored, case-insensitive exact match among
        /// active regions.
        /// </summary>
        async Task SearchRegion(ValidatorEventArgs e, CancellationToken cancellationToken)
        {
            string escapedName = Regex.Escape(regionViewModel.Name.Trim()).Replace("/", "\\/");
            string filter = "{\"Active\":true,\"Name\":/^" + escapedName + "$/i}";

            // Only the first page, at the default maximum page size, is searched.
            var getResponse = await Client.SearchWithMongoQueryAsync("Region", Constants.DefaultPageNo, Constants.DefaultMaxPageSize, filter);
            // When the search request fails, the name is not accepted, but only the alert reports
            // the failure; the field itself is not marked invalid.
            if (getResponse.StatusCode != 200)
            {
                alertmessage = getResponse.Result.Message;
                notificationAlert.Show();
                uniqueCheck = false;
            }
            else
            {
                // Returned names are lowercased and compared with the trimmed, lowercased input,
                // so a match reported by the server regex counts only if it also matches exactly
                // here.
                var resultContent = JsonConvert.DeserializeObject<List<RegionViewModel>>(getResponse.Result.Result.ToString());
                var regionNames = resultContent.Select(x => x.Name.ToLower()).ToList();
                if (regionNames.Contains(regionViewModel.Name.Trim().ToLower()))
                {
                    // A duplicate marks the field invalid with a message and blocks submit through
                    // uniqueCheck.
                    e.ErrorText = "Region name already exists";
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
