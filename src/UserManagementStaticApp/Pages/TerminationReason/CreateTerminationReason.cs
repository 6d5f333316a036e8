/*
 * Runs a Blazor page that creates a new termination reason, or edits an existing one when the
 * route supplies an Id. On initialization it makes sure the account service has a user id. In edit
 * mode it then loads the record through the API client into the view model that the two text edits
 * bind to. The markup is built by hand in BuildRenderTree, which shows only a spinner while the
 * record loads. Errors from loading or saving are put into alertmessage and shown through the
 * captured Alert reference. OnSubmit validates the form, stamps the audit fields, sends every
 * public view-model property to the create or update call and then returns to the list.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Claims;
using System.Threading.Tasks;

using Blazorise;
using Blazorise.SpinKit;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using UserManagementStaticApp.Services;
using UserManagementStaticApp.ViewModel;

namespace UserManagementStaticApp.Pages.TerminationReason
{
    /// <summary>
    /// Two routes map to this component: the Edit route fills Id, and a null or empty Id means
    /// create mode everywhere in the class.
    /// </summary>
    [Authorize]
    [Route("/TerminationReason/Create")]
    [Route("/TerminationReason/Edit/{Id}")]
    public class CreateTerminationReason : ComponentBase
    {
        #region PROPERTIES

        /// <summary>
        /// Bound from the {Id} route segment and tested with string.IsNullOrEmpty in both
        /// OnInitializedAsync and OnSubmit to choose between edit and create.
        /// </summary>
        [Parameter]
        public string Id { get; set; }

        [Inject]
        private IAccountService AccountService { get; set; }
        [Inject]
        private ILocalStorageService LocalStorage { get; set; }
        [Inject]
        private SignOutSessionStateManager SignOutManager { get; set; }
        [Inject]
        private NavigationManager Navigation { get; set; }
        [Inject]
        private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        [Inject]
        private NavigationManager NavigationManager { get; set; }
        /// <summary>
        /// API client whose module calls all receive "TerminationReason" as the module name,
        /// together with the record Id where one is needed.
        /// </summary>
        [Inject]
        private UserManagementApiServiceClient Client { get; set; }

        #endregion

        #region PRIVATE PROPERTIES

        /// <summary>
        /// Filled by a component reference capture when the Validations component renders, so it
        /// stays null while only the spinner is shown; OnSubmit depends on the form having
        /// rendered.
        /// </summary>
        Validations validations;
        /// <summary>
        /// Captured on the top-level Alert; OnAfterRenderAsync shows it for initialization errors
        /// and OnSubmit shows it for save errors.
        /// </summary>
        Alert notificationAlert;
        AlertDescription notificationAlertDescription;
        /// <summary>
        /// An empty string means no error; any non-empty value is rendered in the AlertMessage and
        /// also triggers showing the alert after a render.
        /// </summary>
        private string alertmessage = string.Empty;
        /// <summary>
        /// Makes OnAfterRenderAsync show the alert at most once, even though that method runs after
        /// every render.
        /// </summary>
        private bool alertShown;
        /// <summary>
        /// Starts as an empty model for create mode; in edit mode it is replaced whole by the
        /// loaded record, so the text edits show that record's values.
        /// </summary>
        private TerminationReasonViewModel terminationReasonViewModel = new TerminationReasonViewModel();
        /// <summary>
        /// Defaults are the create-mode texts; OnInitializedAsync overwrites both header and
        /// buttonText when an Id is present.
        /// </summary>
        private string header = "Create Termination Reason";
        private string buttonText = "Create and Save";
        /// <summary>
        /// True only while the edit-mode record is being fetched; BuildRenderTree then renders the
        /// spinner instead of the card.
        /// </summary>
        private bool pageProgressVisible = false;
        #endregion

        #region RENDERING

        /// <summary>
        /// Sequence numbers are fixed literals at each call site so that render diffing can match
        /// the same frames across renders; keep them constant when reordering code.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Row>(0);
            builder.AddAttribute(1, "ChildContent", new RenderFragment(row =>
            {
                row.OpenComponent<Column>(2);
                row.AddAttribute(3, "ChildContent", new RenderFragment(column =>
                {
                    // The return only leaves the column fragment, so the Row, the Column and the
                    // Alert below are still built, while the Card and its Validations are not.
                    if (pageProgressVisible)
                    {
                        column.OpenElement(4, "div");
                        column.AddAttribute(5, "class", "loader");
                        column.OpenComponent<SpinKit>(6);
                        column.AddAttribute(7, "Type", SpinKitType.CircleFade);
                        column.AddAttribute(8, "Centered", true);
                        column.AddAttribute(9, "Size", "100px");
                        column.AddAttribute(10, "Color", "#0288d1");
                        column.CloseComponent();
                        column.CloseElement();
                        return;
                    }

                    column.OpenComponent<Card>(11);
                    column.AddAttribute(12, "Margin", Margin.Is4.OnY);
                    column.AddAttribute(13, "ChildContent", new RenderFragment(card =>
                    {
                        card.OpenComponent<CardHeader>(14);
                        card.AddAttribute(15, "ChildContent", new RenderFragment(cardHeader =>
                        {
                            cardHeader.OpenComponent<CardTitle>(16);
                            cardHeader.AddAttribute(17, "ChildContent", new RenderFragment(title =>
                            {
                                title.AddContent(18, header);
                            }));
                            cardHeader.CloseComponent();

                            // A second CardTitle holds only the Back button, floated right, which
                            // calls OnBack.
                            cardHeader.OpenComponent<CardTitle>(20);
                            cardHeader.AddAttribute(21, "ChildContent", new RenderFragment(title =>
                            {
                                title.OpenComponent<Button>(22);
                                title.AddAttribute(23, "Clicked", EventCallback.Factory.Create(this, OnBack));
                                title.AddAttribute(24, "Style", "float: right;");
                                title.AddAttribute(25, "Color", Color.Success);
                                title.AddAttribute(26, "ChildContent", new RenderFragment(button =>
                                {
                                    button.AddContent(27, "Back");
                                }));
                                title.CloseComponent();
                            }));
                            cardHeader.CloseComponent();
                        }));
                        card.CloseComponent();

                        card.OpenComponent<CardBody>(29);
                        card.AddAttribute(30, "ChildContent", new RenderFragment(cardBody =>
                        {
                            // Manual mode with ValidateOnLoad false means no field is checked
                            // until OnSubmit calls ValidateAll, so a fresh form shows no errors.
                            cardBody.OpenComponent<Validations>(31);
                            cardBody.AddAttribute(32, "Mode", ValidationMode.Manual);
                            cardBody.AddAttribute(33, "ValidateOnLoad", false);
                            cardBody.AddAttribute(34, "ChildContent", new RenderFragment(validationsContent =>
                            {
                                // Only the Name field is wrapped in a Validation using IsNotEmpty;
                                // the Description Field below has no Validation, so an empty
                                // description passes ValidateAll.
                                validationsContent.OpenComponent<Validation>(35);
                                validationsContent.AddAttribute(36, "Validator", new Action<ValidatorEventArgs>(ValidationRule.IsNotEmpty));
                                validationsContent.AddAttribute(37, "ChildContent", new RenderFragment(validation =>
                                {
                                    validation.OpenComponent<Field>(38);
                                    validation.AddAttribute(39, "Horizontal", true);
                                    validation.AddAttribute(40, "ChildContent", new RenderFragment(field =>
                                    {
                                        field.OpenComponent<FieldLabel>(41);
                                        field.AddAttribute(42, "ColumnSize", ColumnSize.IsFull.OnTablet.Is2.OnDesktop);
                                        field.AddAttribute(43, "ChildContent", new RenderFragment(label =>
                                        {
                                            label.AddContent(44, "Name");
                                        }));
                                        field.CloseComponent();

                                        field.OpenComponent<FieldBody>(46);
                                        field.AddAttribute(47, "ColumnSize", ColumnSize.IsFull.OnTablet.Is10.OnDesktop);
                                        field.AddAttribute(48, "ChildContent", new RenderFragment(RenderNameEdit));
                                        field.CloseComponent();
                                    }));
                                    validation.CloseComponent();
                                }));
                                validationsContent.CloseComponent();

                                validationsContent.OpenComponent<Field>(60);
                                validationsContent.AddAttribute(61, "Horizontal", true);
                                validationsContent.AddAttribute(62, "ChildContent", new RenderFragment(field =>
                                {
                                    field.OpenComponent<FieldLabel>(63);
                                    field.AddAttribute(64, "ColumnSize", ColumnSize.IsFull.OnTablet.Is2.OnDesktop);
                                    field.AddAttribute(65, "ChildContent", new RenderFragment(label =>
                                    {
                                        label.AddContent(66, "Description");
                                    }));
                                    field.CloseComponent();

                                    field.OpenComponent<FieldBody>(68);
                                    field.AddAttribute(69, "ColumnSize", ColumnSize.IsFull.OnTablet.Is10.OnDesktop);
                                    field.AddAttribute(70, "ChildContent", new RenderFragment(RenderDescriptionEdit));
                                    field.CloseComponent();
                                }));
                                validationsContent.CloseComponent();
                            }));
                            // Stores the Validations instance that OnSubmit uses to validate and
                            // clear the form.
                            cardBody.AddComponentReferenceCapture(80, value => validations = (Validations)value);
                            cardBody.CloseComponent();

                            cardBody.OpenComponent<Button>(82);
                            cardBody.AddAttribute(83, "Color", Color.Success);
                            cardBody.AddAttribute(84, "Clicked", EventCallback.Factory.Create(this, OnSubmit));
                            cardBody.AddAttribute(85, "ChildContent", new RenderFragment(button =>
                            {
                                button.AddContent(86, buttonText);
                            }));
                            cardBody.CloseComponent();
                        }));
                        card.CloseComponent();
                    }));
                    column.CloseComponent();
                }));
                row.CloseComponent();
            }));
            builder.CloseComponent();

            // Placed at the top level after the Row, so the Alert exists both while the spinner
            // shows and once the form shows, and can be shown at either time.
            builder.OpenComponent<Alert>(88);
            builder.AddAttribute(89, "Color", Color.Danger);
            builder.AddAttribute(90, "ChildContent", new RenderFragment(alert =>
            {
                alert.OpenComponent<AlertDescription>(91);
                alert.AddAttribute(92, "ChildContent", new RenderFragment(description =>
                {
                    // Fixed heading text; the actual error appears in the AlertMessage below it.
                    description.AddMarkupContent(93, "\n        An Error Occurred\n    ");
                }));
                alert.AddComponentReferenceCapture(94, value => notificationAlertDescription = (AlertDescription)value);
                alert.CloseComponent();

                alert.OpenComponent<AlertMessage>(96);
                alert.AddAttribute(97, "ChildContent", new RenderFragment(message =>
                {
                    // Reads alertmessage on every render, so the alert shows the latest error text
                    // set by initialization or submit.
                    message.AddContent(98, alertmessage);
                }));
                alert.CloseComponent();

                alert.OpenComponent<CloseButton>(100);
                alert.CloseComponent();
            }));
            builder.AddComponentReferenceCapture(101, value => notificationAlert = (Alert)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Binds a TextEdit to Name by hand: Text supplies the current value, TextChanged writes
        /// edits back, and TextExpression identifies the bound property for the surrounding
        /// Validation.
        /// </summary>
        private void RenderNameEdit(RenderTreeBuilder builder)
        {
            Expression<Func<string>> nameExpression = () => terminationReasonViewModel.Name;

            builder.OpenComponent<TextEdit>(49);
            builder.AddAttribute(50, "Autofocus", true);
            builder.AddAttribute(51, "Placeholder", "Enter name");
            builder.AddAttribute(52, "Text", terminationReasonViewModel.Name);
            // Because the callback is created with this as its receiver, the component re-renders
            // after each change, so the model and the displayed text stay in step.
            builder.AddAttribute(53, "TextChanged", EventCallback.Factory.Create<string>(this, value => terminationReasonViewModel.Name = value));
            builder.AddAttribute(54, "TextExpression", nameExpression);
            builder.AddAttribute(55, "Feedback", new RenderFragment(feedback =>
            {
                feedback.OpenComponent<ValidationError>(56);
                feedback.AddAttribute(57, "ChildContent", new RenderFragment(error =>
                {
                    error.AddContent(58, "Enter name");
                }));
                feedback.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Same manual binding as RenderNameEdit, applied to Description and without Autofocus.
        /// </summary>
        private void RenderDescriptionEdit(RenderTreeBuilder builder)
        {
            Expression<Func<string>> descriptionExpression = () => terminationReasonViewModel.Description;

            builder.OpenComponent<TextEdit>(71);
            builder.AddAttribute(72, "Placeholder", "Enter description");
            builder.AddAttribute(73, "Text", terminationReasonViewModel.Description);
            builder.AddAttribute(74, "TextChanged", EventCallback.Factory.Create<string>(this, value => terminationReasonViewModel.Description = value));
            builder.AddAttribute(75, "TextExpression", descriptionExpression);
            builder.AddAttribute(76, "Feedback", new RenderFragment(feedback =>
            {
                feedback.OpenComponent<ValidationError>(77);
                feedback.AddAttribute(78, "ChildContent", new RenderFragment(error =>
                {
                    error.AddContent(79, "Enter description");
                }));
                feedback.CloseComponent();
            }));
            builder.CloseComponent();
        }
        #endregion

        #region OVERRIDE METHOD

        /// <summary>
        /// The order matters: the user check comes first, and only then the edit-mode load; in
        /// create mode nothing is fetched after the user check.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                // Initialize is called only when no user id is present yet, so an already loaded
                // id is reused.
                if (string.IsNullOrEmpty(AccountService?.UserId))
                {
                    await AccountService.Initialize();
                }

                // If the id is still missing after Initialize, the method stops with "User not
                // found". The form still renders with the create texts, and the alert appears
                // after the first render.
                if (AccountService.UserId == null || string.IsNullOrEmpty(AccountService?.UserId))
                {
                    this.alertmessage = "User not found";
                    return;
                }

                if (!string.IsNullOrEmpty(this.Id))
                {
                    header = "Edit Termination Reason";
                    buttonText = "Update and Save";

                    // Set before the awaited call; Blazor renders once at the first incomplete
                    // await in OnInitializedAsync, so the spinner is visible during the fetch.
                    pageProgressVisible = true;

                    var response = await Client.GetModuleAsync("TerminationReason", this.Id);

                    // Any status other than 200 shows the server's message and leaves the empty
                    // model in place, so the form opens blank.
                    if (response.StatusCode != 200)
                    {
                        this.alertmessage = response.Result.Message;
                    }
                    else
                    {
                        // The payload in response.Result.Result is converted to a string and
                        // parsed again into the view model; a record counts as found only when it
                        // carries a non-empty _id.
                        var result = JsonConvert.DeserializeObject<TerminationReasonViewModel>(response.Result.Result.ToString());

                        if (result != null && !string.IsNullOrEmpty(result._id))
                        {
                            this.terminationReasonViewModel = result;
                        }
                        else
                        {
                            this.alertmessage = "No Data Found";
                        }
                    }

                    // Cleared after either branch so that the next render shows the form, or the
                    // form together with the error alert.
                    pageProgressVisible = false;
                }
            }
            catch (Exception ex)
            {
                // The catch also clears the spinner flag, so a failed fetch does not leave the
                // page stuck on the loader.
                this.alertmessage = ex.Message;
                pageProgressVisible = false;
            }
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // The alert opens only when an error text exists and it has not been shown before; for
            // example, "No Data Found" set during load is shown after the first render that
            // follows.
            if (!alertShown && !string.IsNullOrEmpty(this.alertmessage))
            {
                alertShown = true;
                await Task.Run(() => { this.notificationAlert.Show(); });
            }
        }
        #endregion

        #region PRIVATE METHOD

        /// <summary>
        /// Validates the form, fills in the audit fields, posts the model and navigates to the list
        /// only when the call returns 200.
        /// </summary>
        async Task OnSubmit()
        {
            try
            {
                // When ValidateAll returns false, nothing is sent and the field errors stay
                // visible.
                if (validations.ValidateAll())
                {
                    // Resets the validation state once the input has passed, before the request is
                    // sent.
                    validations.ClearAll();

                    if (!string.IsNullOrEmpty(this.Id))
                    {
                        // Edit stamps UpdatedBy and UpdatedDate, while create stamps CreatedBy and
                        // CreateDate; both use the current user id and DateTime.Now.
                        terminationReasonViewModel.UpdatedBy = this.AccountService.UserId;
                        terminationReasonViewModel.UpdatedDate = DateTime.Now;

                        // Reflection turns every public instance property into an entry keyed by
                        // its property name, including _id and the audit fields; null properties
                        // go in as null values. For example, Name "Retired" becomes the entry
                        // "Name" mapped to "Retired".
                        var keyValuePairs = terminationReasonViewModel.GetType()
                                          .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                          .ToDictionary(prop => prop.Name, prop => prop.GetValue(terminationReasonViewModel));

                        var response = await Client.UpdateModuleCollectionAsync("TerminationReason", this.Id, keyValuePairs);
                        // On a non-200 status the server message is shown at once and the method
                        // returns, so the user stays on the page with the input intact.
                        if (response.StatusCode != 200)
                        {
                            this.alertmessage = response.Result.Message;
                            notificationAlert.Show();
                            return;
                        }
                    }
                    else
                    {
                        terminationReasonViewModel.CreatedBy = this.AccountService.UserId;
                        terminationReasonViewModel.CreateDate = DateTime.Now;

                        var keyValuePairs = terminationReasonViewModel.GetType()
                                          .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                          .ToDictionary(prop => prop.Name, prop => prop.GetValue(terminationReasonViewModel));

                        var response = await Client.CreateModuleCollectionAsync("TerminationReason", keyValuePairs);
                        if (response.StatusCode != 200)
                        {
                            this.alertmessage = response.Result.Message;
                            notificationAlert.Show();
                            return;
                        }
                    }

                    // Reached only after a successful create or update; it moves to the list page
                    // without forcing a full reload.
                    NavigationManager.NavigateTo("/TerminationReason", false);
                }
            }
            catch (Exception ex)
            {
                // Any thrown exception, including one from ValidateAll, is reported through the
                // same alert, and the page stays open.
                this.alertmessage = ex.Message;
                notificationAlert.Show();
                return;
            }            
        }

        /// <summary>
        /// Leaves for the list without saving, so unsaved edits in the model are dropped.
        /// </summary>
        Task OnBack()
        {
            NavigationManager.NavigateTo("/TerminationReason", false);
            return Task.CompletedTask;
        }
        #endregion
    }
}
