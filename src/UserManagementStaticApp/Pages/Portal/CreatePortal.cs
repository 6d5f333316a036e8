/*
 * Blazor page that creates a new Portal record or edits an existing one through the API client.
 * The UI is built by hand in BuildRenderTree: a card with a back button, name, description and URL
 * text boxes inside a Blazorise Validations container, a submit button, and a danger Alert.
 * OnInitializedAsync makes sure a user id exists and, when the Id route parameter is set, loads
 * the record into portalViewModel and remembers its name in previousPortalName. The name field's
 * async validator, ValidatePortal, may search the server for a case-insensitive duplicate and sets
 * uniqueCheck. OnSubmit needs both ValidateAll and uniqueCheck before it sends the view model as a
 * property dictionary. Every error ends up in alertmessage and is shown through the captured
 * notificationAlert.
 */
using Blazorise;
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

namespace UserManagementStaticApp.Pages.Portal
{
    /// <summary>
    /// Without an Id the page runs in create mode; /Portal/Edit/{Id} binds Id, which switches the
    /// labels and the submit call to edit mode.
    /// </summary>
    [Authorize]
    [Route("/Portal/Create")]
    [Route("/Portal/Edit/{Id}")]
    public class CreatePortal : ComponentBase
    {
        /// <summary>
        /// Supplies UserId, which gates initialization and is stamped into CreatedBy or UpdatedBy
        /// on submit.
        /// </summary>
        [Inject] IAccountService AccountService { get; set; }
        [Inject] ILocalStorageService LocalStorage { get; set; }
        [Inject] SignOutSessionStateManager SignOutManager { get; set; }
        [Inject] NavigationManager Navigation { get; set; }
        [Inject] AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        [Inject] NavigationManager NavigationManager { get; set; }
        /// <summary>
        /// Every server call goes through this client with the module name "Portal": get by id,
        /// duplicate search, create and update.
        /// </summary>
        [Inject] UserManagementApiServiceClient Client { get; set; }


        /// <summary>
        /// Holds the one error text shared by initialization, search and submit; the AlertMessage
        /// at 219 renders it, and after a render a non-empty value triggers the automatic Show in
        /// OnAfterRenderAsync.
        /// </summary>
        string alertmessage = string.Empty;
        /// <summary>
        /// Keeps OnAfterRenderAsync from showing the alert more than once; later errors in
        /// SearchPortal and OnSubmit call Show themselves.
        /// </summary>
        bool alertShown;
        /// <summary>
        /// Backing object for the form: each TextEdit writes into it through TextChanged, and in
        /// edit mode the loaded record replaces it.
        /// </summary>
        PortalViewModel portalViewModel = new PortalViewModel();
        /// <summary>
        /// Create-mode labels; OnInitializedAsync overwrites both when Id is set.
        /// </summary>
        string header = "Create Portal";
        string buttonText = "Create and Save";
        int pageSize = Constants.DefaultPageSize;
        /// <summary>
        /// Name as loaded in edit mode, so ValidatePortal can skip the duplicate search when the
        /// name is unchanged and the record does not match itself.
        /// </summary>
        string previousPortalName = string.Empty;

        /// <summary>
        /// Captured during rendering by AddComponentReferenceCapture, so these are null until the
        /// first render has finished.
        /// </summary>
        Validations validations;
        Alert notificationAlert;
        AlertDescription notificationAlertDescription;

        /// <summary>
        /// While true, the column shows only the spinner and none of the form, so validations
        /// cannot be used in that state.
        /// </summary>
        bool pageProgressVisible = false;
        [Parameter]
        public string Id { get; set; }
        int pageNo = 0;
        /// <summary>
        /// Set only by ValidatePortal and SearchPortal and starts false; OnSubmit does nothing
        /// until the name validator has passed.
        /// </summary>
        bool uniqueCheck = false;

        /// <summary>
        /// Blazor's diff matches frames by these fixed sequence numbers, so each call site keeps a
        /// constant, unique number; the gaps at 48→57, 68→78 and 92→102 are filled by the
        /// Build*Edit helpers.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Row>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(rowBuilder =>
            {
                rowBuilder.OpenComponent<Column>(2);
                rowBuilder.AddAttribute(3, "ChildContent", (RenderFragment)(columnBuilder =>
                {
                    // The return leaves only this column lambda, so the Row still closes and the
                    // Alert outside it is rendered even while loading.
                    if(pageProgressVisible)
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
                            headerBuilder.AddMarkupContent(19, "\n                    ");
                            headerBuilder.OpenComponent<CardTitle>(20);
                            headerBuilder.AddAttribute(21, "ChildContent", (RenderFragment)(titleBuilder =>
                            {
                                titleBuilder.OpenComponent<Button>(22);
                                // Creating the callback against this component makes it re-render
                                // after OnBack completes.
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
                            // Auto mode checks fields as the user edits them, and ValidateOnLoad
                            // false keeps a new, empty form from showing errors at once.
                            bodyBuilder.OpenComponent<Validations>(31);
                            bodyBuilder.AddAttribute(32, "Mode", ValidationMode.Auto);
                            bodyBuilder.AddAttribute(33, "ValidateOnLoad", false);
                            bodyBuilder.AddAttribute(34, "ChildContent", (RenderFragment)(validationsBuilder =>
                            {
                                validationsBuilder.OpenComponent<Validation>(35);
                                // Only the portal name uses the async validator, because it may
                                // have to call the server for a uniqueness check.
                                validationsBuilder.AddAttribute(36, "AsyncValidator", new Func<ValidatorEventArgs, CancellationToken, Task>(ValidatePortal));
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
                                            labelBuilder.AddContent(44, "Portal Name");
                                        }));
                                        fieldBuilder.CloseComponent();
                                        fieldBuilder.AddMarkupContent(45, "\n                                ");
                                        fieldBuilder.OpenComponent<FieldBody>(46);
                                        fieldBuilder.AddAttribute(47, "ColumnSize", ColumnSize.IsFull.OnTablet.Is10.OnDesktop);
                                        fieldBuilder.AddAttribute(48, "ChildContent", (RenderFragment)BuildPortalNameEdit);
                                        fieldBuilder.CloseComponent();
                                    }));
                                    validationBuilder.CloseComponent();
                                }));
                                validationsBuilder.CloseComponent();
                                validationsBuilder.AddMarkupContent(57, "\n\n                        ");
                                // The description Field sits outside any Validation wrapper, so no
                                // rule is applied to it.
                                validationsBuilder.OpenComponent<Field>(58);
                                validationsBuilder.AddAttribute(59, "Horizontal", true);
                                validationsBuilder.AddAttribute(60, "ChildContent", (RenderFragment)(fieldBuilder =>
                                {
                                    fieldBuilder.OpenComponent<FieldLabel>(61);
                                    fieldBuilder.AddAttribute(62, "ColumnSize", ColumnSize.IsFull.OnTablet.Is2.OnDesktop);
                                    fieldBuilder.AddAttribute(63, "ChildContent", (RenderFragment)(labelBuilder =>
                                    {
                                        labelBuilder.AddContent(64, "Description");
                                    }));
                                    fieldBuilder.CloseComponent();
                                    fieldBuilder.AddMarkupContent(65, "\n                            ");
                                    fieldBuilder.OpenComponent<FieldBody>(66);
                                    fieldBuilder.AddAttribute(67, "ColumnSize", ColumnSize.IsFull.OnTablet.Is10.OnDesktop);
                                    fieldBuilder.AddAttribute(68, "ChildContent", (RenderFragment)BuildDescriptionEdit);
                                    fieldBuilder.CloseComponent();
                                }));
                                validationsBuilder.CloseComponent();
                                validationsBuilder.AddMarkupContent(78, "\n\n                        ");
                                validationsBuilder.OpenComponent<Validation>(79);
                                // The URL only needs to be non-empty, using Blazorise's built-in
                                // rule.
                                validationsBuilder.AddAttribute(80, "Validator", new Action<ValidatorEventArgs>(ValidationRule.IsNotEmpty));
                                validationsBuilder.AddAttribute(81, "ChildContent", (RenderFragment)(validationBuilder =>
                                {
                                    validationBuilder.OpenComponent<Field>(82);
                                    validationBuilder.AddAttribute(83, "Horizontal", true);
                                    validationBuilder.AddAttribute(84, "ChildContent", (RenderFragment)(fieldBuilder =>
                                    {
                                        fieldBuilder.OpenComponent<FieldLabel>(85);
                                        fieldBuilder.AddAttribute(86, "ColumnSize", ColumnSize.IsFull.OnTablet.Is2.OnDesktop);
                                        fieldBuilder.AddAttribute(87, "ChildContent", (RenderFragment)(labelBuilder =>
                                        {
                                            labelBuilder.AddContent(88, "URL");
                                        }));
                                        fieldBuilder.CloseComponent();
                                        fieldBuilder.AddMarkupContent(89, "\n                                ");
                                        fieldBuilder.OpenComponent<FieldBody>(90);
                                        fieldBuilder.AddAttribute(91, "ColumnSize", ColumnSize.IsFull.OnTablet.Is10.OnDesktop);
                                        fieldBuilder.AddAttribute(92, "ChildContent", (RenderFragment)BuildUrlEdit);
                                        fieldBuilder.CloseComponent();
                                    }));
                                    validationBuilder.CloseComponent();
                                }));
                                validationsBuilder.CloseComponent();
                            }));
                            // Stores the Validations instance that OnSubmit uses for ValidateAll
                            // and ClearAll.
                            bodyBuilder.AddComponentReferenceCapture(102, value => validations = (Validations)value);
                            bodyBuilder.CloseComponent();
                            bodyBuilder.AddMarkupContent(103, "\n                    ");
                            bodyBuilder.OpenComponent<Button>(104);
                            bodyBuilder.AddAttribute(105, "Color", Color.Success);
                            // Submit label comes from buttonText, so it reads "Update and Save" in
                            // edit mode.
                            bodyBuilder.AddAttribute(106, "Clicked", EventCallback.Factory.Create(this, OnSubmit));
                            bodyBuilder.AddAttribute(107, "ChildContent", (RenderFragment)(buttonBuilder =>
                            {
                                buttonBuilder.AddContent(108, buttonText);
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
            builder.AddMarkupContent(109, "\n");
            // Error panel outside the spinner branch, so it is always in the tree and its
            // reference can be captured on the first render.
            builder.OpenComponent<Alert>(110);
            builder.AddAttribute(111, "Color", Color.Danger);
            builder.AddAttribute(112, "ChildContent", (RenderFragment)(alertBuilder =>
            {
                alertBuilder.OpenComponent<AlertDescription>(113);
                alertBuilder.AddAttribute(114, "ChildContent", (RenderFragment)(descriptionBuilder =>
                {
                    // Fixed heading; the specific text comes from alertmessage below.
                    descriptionBuilder.AddMarkupContent(115, "\n        An Error Occurred\n    ");
                }));
                alertBuilder.AddComponentReferenceCapture(116, value => notificationAlertDescription = (AlertDescription)value);
                alertBuilder.CloseComponent();
                alertBuilder.AddMarkupContent(117, "\n    ");
                alertBuilder.OpenComponent<AlertMessage>(118);
                alertBuilder.AddAttribute(119, "ChildContent", (RenderFragment)(messageBuilder =>
                {
                    messageBuilder.AddContent(120, alertmessage);
                }));
                alertBuilder.CloseComponent();
                alertBuilder.AddMarkupContent(121, "\n    ");
                alertBuilder.OpenComponent<CloseButton>(122);
                alertBuilder.CloseComponent();
            }));
            // notificationAlert is what every error path calls Show on.
            builder.AddComponentReferenceCapture(123, value => notificationAlert = (Alert)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Runs once before the first meaningful render; the spinner is turned on first and turned
        /// off on every exit path, including the exception path.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                pageProgressVisible = true;
                // The account service is initialized only when no user id is loaded yet.
                if(string.IsNullOrEmpty(AccountService?.UserId))
                {
                    await AccountService.Initialize();
                }
                // If initialization still leaves no user id, the page stops with an error and
                // stays in create mode with an empty form.
                if(AccountService.UserId == null || string.IsNullOrEmpty(AccountService?.UserId))
                {
                    alertmessage = "User not found";
                    pageProgressVisible = false;
                    return;
                }

                if(!string.IsNullOrEmpty(Id))
                {
                    header = "Edit Portal";
                    buttonText = "Update and Save";
                    // Fetches the single Portal record by its Id.
                    SwaggerResponse<GetModuleResponse> getResponse = await Client.GetModuleAsync("Portal", Id);
                    if(getResponse.StatusCode != 200)
                    {
                        // On a non-200 status the server's message becomes the alert and the form
                        // stays empty.
                        alertmessage = getResponse.Result.Message;
                        pageProgressVisible = false;
                    }
                    else
                    {
                        // The untyped Result payload goes through ToString and is deserialized
                        // into the view model; a record without _id counts as not found.
                        var portal = JsonConvert.DeserializeObject<PortalViewModel>(getResponse.Result.Result.ToString());
                        if(portal != null && !string.IsNullOrEmpty(portal._id))
                        {
                            portalViewModel = portal;
                            // Recorded so that resaving under the same name does not fail the
                            // duplicate check.
                            previousPortalName = portal.PortalName;
                        }
                        else
                        {
                            alertmessage = "No Data Found";
                        }
                        pageProgressVisible = false;
                    }
                }
                // Also covers create mode, where no fetch happens.
                pageProgressVisible = false;
            }
            catch(Exception ex)
            {
                // Any failure here, such as a network or JSON error, is shown as the alert text
                // after the first render.
                alertmessage = ex.Message;
                pageProgressVisible = false;
            }

        }

        /// <summary>
        /// Runs after every render; only the first render that finds a non-empty alertmessage shows
        /// the alert, because alertShown is then set.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if(!alertShown && !string.IsNullOrEmpty(alertmessage))
            {
                alertShown = true;
                await Task.Run(() =>
                {
                    notificationAlert.Show();
                });
            }
        }
        /// <summary>
        /// Saves the form; if validation or the uniqueness flag fails it returns with no message,
        /// leaving the field feedback to explain why.
        /// </summary>
        async Task OnSubmit()
        {
            try
            {
                // ValidateAll covers the name and URL rules; uniqueCheck holds the outcome of the
                // last completed name check.
                if(validations.ValidateAll() && uniqueCheck)
                {
                    // Clears the field validation states before the request is sent.
                    validations.ClearAll();
                    SwaggerResponse<GenericResponse> response;
                    // An Id means the record is updated; without one a new record is created.
                    if(!string.IsNullOrEmpty(Id))
                    {
                        portalViewModel.UpdatedBy = AccountService.UserId;
                        portalViewModel.UpdatedDate = DateTime.Now;
                        // Reflection turns every public instance property into a name/value pair,
                        // including the audit fields just set; for example PortalName "Sales"
                        // becomes the key "PortalName" with the value "Sales".
                        var dictionary = portalViewModel.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).ToDictionary(prop => prop.Name, prop => prop.GetValue(portalViewModel, null));
                        // The spinner only starts once the payload is ready, right before the
                        // request.
                        pageProgressVisible = true;
                        response = await Client.UpdateModuleCollectionAsync("Portal", Id, dictionary);
                    }
                    else
                    {
                        portalViewModel.CreatedBy = AccountService.UserId;
                        portalViewModel.CreateDate = DateTime.Now;
                        var dictionary = portalViewModel.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).ToDictionary(prop => prop.Name, prop => prop.GetValue(portalViewModel, null));
                        pageProgressVisible = true;
                        response = await Client.CreateModuleCollectionAsync("Portal", dictionary);
                    }
                    // On a non-200 status the page stays open with the server's message; on 200 it
                    // returns to the portal list.
                    if(response.StatusCode != 200)
                    {
                        alertmessage = response.Result.Message;
                        notificationAlert.Show();
                    }
                    else
                    {
                        NavigationManager.NavigateTo("/Portal", false);
                    }

                    pageProgressVisible = false;
                }
            }
            catch(Exception ex)
            {
                // Exceptions from validation, reflection or the request become the alert text, and
                // the spinner is turned off.
                alertmessage = ex.Message;
                notificationAlert.Show();
                pageProgressVisible = false;
            }
        }
        /// <summary>
        /// Leaves without saving; false means normal client-side navigation with no forced reload.
        /// </summary>
        async Task OnBack()
        {
            NavigationManager.NavigateTo("/Portal", false);
        }
        /// <summary>
        /// Async name validator: empty input gives an error; in edit mode a name equal to the
        /// loaded one (after trim and lowercase) counts as unique without a server call; any other
        /// name goes to SearchPortal. Example: loaded "Sales" and typed " sales " compare equal, so
        /// there is no search.
        /// </summary>
        private async Task ValidatePortal(ValidatorEventArgs e, CancellationToken cancellationToken)
        {
            // Stops early if Blazorise has cancelled this run because of newer input.
            cancellationToken.ThrowIfCancellationRequested();
            if(string.IsNullOrEmpty(Convert.ToString(e.Value)))
            {
                e.ErrorText = "Enter portal name";
                e.Status = ValidationStatus.Error;
            }
            else if(!string.IsNullOrEmpty(Id))
            {
                if(!string.Equals(previousPortalName.Trim().ToLower(), portalViewModel.PortalName.Trim().ToLower()))
                {
                    await SearchPortal(e, cancellationToken);
                }
                else
                {
                    uniqueCheck = true;
                }
            }
            else
            {
                await SearchPortal(e, cancellationToken);
            }
        }
        /// <summary>
        /// Asks the server for active portals whose name matches the trimmed name exactly, ignoring
        /// case, then checks the result again on the client.
        /// </summary>
        private async Task SearchPortal(ValidatorEventArgs e, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Regex.Escape does not escape "/", but the query wraps the pattern in /.../
            // delimiters, so slashes are escaped here too; "Sales.EU/West" becomes
            // "Sales\.EU\/West".
            string escapedPortalName = Regex.Escape(portalViewModel.PortalName.Trim()).Replace("/", "\\/");
            // The ^…$ anchors and the i flag make this an exact, case-insensitive match, limited
            // to records with Active true.
            string searchQuery = "{\"Active\":true,\"PortalName\":/^" + escapedPortalName + "$/i}";
            // Requests the first page at the largest allowed size, so a match can be found in one
            // call.
            SwaggerResponse<GetModuleListResponse> searchResponse = await Client.SearchWithMongoQueryAsync("Portal", Constants.DefaultPageNo, Constants.DefaultMaxPageSize, searchQuery);
            if(searchResponse.StatusCode != 200)
            {
                // A failed search counts as not unique, so submit stays blocked until a later
                // check succeeds.
                alertmessage = searchResponse.Result.Message;
                notificationAlert.Show();
                uniqueCheck = false;
            }
            else
            {
                // Returned names are lowercased but not trimmed, and then compared with the
                // trimmed, lowercased input.
                List<string> portalNames = JsonConvert.DeserializeObject<List<PortalViewModel>>(searchResponse.Result.Result.ToString()).Select(x => x.PortalName.ToLower()).ToList();
                if(portalNames.Contains(portalViewModel.PortalName.Trim().ToLower()))
                {
                    // This error shows in the field's ValidationError and keeps uniqueCheck false,
                    // which blocks OnSubmit.
                    e.ErrorText = "Portal name already exists.";
                    e.Status = ValidationStatus.Error;
                    uniqueCheck = false;
                }
                else
                {
                    uniqueCheck = true;
                }
            }
        }

        /// <summary>
        /// Name box with two-way binding: Text shows the model value, TextChanged writes it back,
        /// and TextExpression identifies the bound field; its numbers 49–56 fill the parent's gap.
        /// </summary>
        private void BuildPortalNameEdit(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TextEdit>(49);
            builder.AddAttribute(50, "Autofocus", true);
            builder.AddAttribute(51, "Placeholder", "Enter portal name");
            builder.AddAttribute(52, "Text", portalViewModel.PortalName);
            builder.AddAttribute(53, "TextChanged", EventCallback.Factory.Create<string>(this, value => portalViewModel.PortalName = value));
            builder.AddAttribute(54, "TextExpression", (Expression<Func<string>>)(() => portalViewModel.PortalName));
            // No child content is given, so the validator's ErrorText ("Enter portal name" or the
            // duplicate message) is what gets shown.
            builder.AddAttribute(55, "Feedback", (RenderFragment)(feedbackBuilder =>
            {
                feedbackBuilder.OpenComponent<ValidationError>(56);
                feedbackBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Description box bound the same way, numbered 69–77 to fill the parent's gap.
        /// </summary>
        private void BuildDescriptionEdit(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TextEdit>(69);
            builder.AddAttribute(70, "Placeholder", "Enter description");
            builder.AddAttribute(71, "Text", portalViewModel.Description);
            builder.AddAttribute(72, "TextChanged", EventCallback.Factory.Create<string>(this, value => portalViewModel.Description = value));
            builder.AddAttribute(73, "TextExpression", (Expression<Func<string>>)(() => portalViewModel.Description));
            builder.AddAttribute(74, "Feedback", (RenderFragment)(feedbackBuilder =>
            {
                feedbackBuilder.OpenComponent<ValidationError>(75);
                feedbackBuilder.AddAttribute(76, "ChildContent", (RenderFragment)(errorBuilder =>
                {
                    errorBuilder.AddContent(77, "Enter description name");
                }));
                feedbackBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// URL box bound the same way, numbered 93–101; its fixed text shows when the IsNotEmpty
        /// rule at 160 fails.
        /// </summary>
        private void BuildUrlEdit(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TextEdit>(93);
            builder.AddAttribute(94, "Placeholder", "Enter URL");
            builder.AddAttribute(95, "Text", portalViewModel.Url);
            builder.AddAttribute(96, "TextChanged", EventCallback.Factory.Create<string>(this, value => portalViewModel.Url = value));
            builder.AddAttribute(97, "TextExpression", (Expression<Func<string>>)(() => portalViewModel.Url));
            builder.AddAttribute(98, "Feedback", (RenderFragment)(feedbackBuilder =>
            {
                feedbackBuilder.OpenComponent<ValidationError>(99);
                feedbackBuilder.AddAttribute(100, "ChildContent", (RenderFragment)(errorBuilder =>
                {
                    errorBuilder.AddContent(101, "Enter URL");
                }));
                feedbackBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
