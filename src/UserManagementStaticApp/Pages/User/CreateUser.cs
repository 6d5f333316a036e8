/*
 * A Blazor page, routed at /User/Create and /User/Edit/{Id}, that builds a user-details form in
 * code from Blazorise components and saves it through UserManagementApiServiceClient as a record
 * of the "User" module collection. OnInitializedAsync makes sure AccountService has a user id,
 * loads the user feature, status and type lists, and, when Id is set, fetches the existing user
 * and fills the autocomplete captions through BindAutoCompleteInEditMode. Region, role, manager,
 * termination reason and campaign lists are filled on demand by server prefix searches as the user
 * types. The async validators for ID number, AD and employee code query the server for duplicates
 * and record the result in three unique*Check flags. OnSubmit needs those flags plus
 * Validations.ValidateAll before it flattens userDetails by reflection and posts it, with errors
 * reported through alertmessage and the captured notificationAlert.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using UserManagementStaticApp.Helper;
using UserManagementStaticApp.Services;
using Blazorise;
using Blazorise.Components;
using UserManagementStaticApp.ViewModel;
using System.Text.RegularExpressions;
using System.Threading;
using KeudellCoding.Blazor.AdvancedBlazorSelect2;

namespace UserManagementStaticApp.Pages.User
{
    [Authorize]
    [Route("/User/Create")]
    [Route("/User/Edit/{Id}")]
    public partial class CreateUser : ComponentBase
    {

        /// <summary>
        /// Supplies UserId, which gates page loading and is stamped into CreatedBy, UpdatedBy and
        /// audit entries; Initialize is awaited only while UserId is still empty.
        /// </summary>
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

        /// <summary>
        /// Route value from /User/Edit/{Id}. Null or empty means create mode, and each
        /// create-versus-edit branch in this page tests it with string.IsNullOrEmpty.
        /// </summary>
        [Parameter]
        public string Id { get; set; }

        /// <summary>
        /// Used by OnSubmit and OnBack to return to the /User list without a full page reload.
        /// </summary>
        [Inject]
        private NavigationManager NavigationManager { get; set; }

        /// <summary>
        /// Every request to the module API in this page goes through this client, naming a
        /// collection such as "User", "Region" or "Campaign" and reading the payload from
        /// Result.Result.
        /// </summary>
        [Inject]
        private UserManagementApiServiceClient Client { get; set; }

        //Page Variables
        DateTime? joinDate = DateTime.Now;
        /// <summary>
        /// Text of the danger alert. Failing loads, searches and saves set it; some paths call
        /// notificationAlert.Show at once, others rely on OnAfterRenderAsync to show it after the
        /// next render.
        /// </summary>
        string alertmessage;
        /// <summary>
        /// Makes OnAfterRenderAsync show a pending message at most once for the lifetime of this
        /// component instance.
        /// </summary>
        bool alertShown;
        /// <summary>
        /// Bound to the termination date picker and copied into userDetails only on submit, where
        /// having a value marks the user inactive.
        /// </summary>
        DateTime? terminationDate;
        /// <summary>
        /// Header and button caption start with create wording and are switched to edit wording in
        /// OnInitializedAsync when Id is set.
        /// </summary>
        string header = "Create User";
        string buttonText = "Create and Save";
        /// <summary>
        /// Captured Blazorise Validations wrapper around the form fields; it is assigned only once
        /// the form itself has rendered, which does not happen while the spinner is showing.
        /// </summary>
        Validations validations;
        /// <summary>
        /// Model that every form field reads and writes. In edit mode it is replaced by the fetched
        /// record, and the next render hands the new instance to Validations as its Model.
        /// </summary>
        UserViewModel userDetails = new UserViewModel();
        /// <summary>
        /// Captured reference to the danger alert rendered by BuildRenderTree; Show is called on it
        /// to display alertmessage.
        /// </summary>
        Alert notificationAlert;
        AlertDescription notificationAlertDescription;
        /// <summary>
        /// Baseline user type id from the loaded record, kept as an empty string rather than null
        /// so that calling Equals on it in OnSubmit and UserAuditEntryLog cannot fail.
        /// </summary>
        string previousUserTypeId = string.Empty;
        /// <summary>
        /// Pattern for the current IdType: digits only for "RSA ID", letters and digits for any
        /// other value.
        /// </summary>
        string idNumberRegEx = "";
        /// <summary>
        /// While true, BuildPageContent renders only the spinner and returns, so no form field,
        /// Validations or submit button exists during loading.
        /// </summary>
        bool pageProgressVisible = false;
        /// <summary>
        /// Autocomplete data source for regions; starts empty, is replaced by search results while
        /// typing, and in edit mode receives the assigned region so its caption and validator can
        /// find it.
        /// </summary>
        List<RegionViewModel> regions = new List<RegionViewModel>();
        /// <summary>
        /// Termination reason source, filled the same way as regions, with the assigned reason
        /// added in edit mode only when the user has one.
        /// </summary>
        List<TerminationReasonViewModel> terminationReasons = new List<TerminationReasonViewModel>();
        /// <summary>
        /// Campaign source, filled by OnCampaignInputChanged and, in edit mode, by the campaign
        /// lookup in BindAutoCompleteInEditMode.
        /// </summary>
        List<CampaignViewModel> campaigns = new List<CampaignViewModel>();
        /// <summary>
        /// Manager candidates, which are user records found by a Name prefix search in the "User"
        /// collection.
        /// </summary>
        List<UserViewModel> managers = new List<UserViewModel>();
        List<RoleViewModel> roles = new List<RoleViewModel>();
        /// <summary>
        /// Status and type lists are loaded once from active records in OnInitializedAsync and are
        /// never searched while typing.
        /// </summary>
        List<UserStatusViewModel> userStatus = new List<UserStatusViewModel>();
        List<UserTypeViewModel> userTypes = new List<UserTypeViewModel>();
        /// <summary>
        /// Caption shown in each autocomplete box; written back through SelectedTextChanged and
        /// preset from the looked-up records in edit mode.
        /// </summary>
        string selectedRegionAutoCompleteText { get; set; }
        string selectedCampaignAutoCompleteText { get; set; }
        string selectedTerminationReasonAutoCompleteText { get; set; }
        string selectedManagerAutoCompleteText { get; set; }
        string selectedRoleAutoCompleteText { get; set; }
        string selectedStatusAutoCompleteText { get; set; }
        string selectedTypeAutoCompleteText { get; set; }

        /// <summary>
        /// Set only by the ID number, AD and employee code validators. OnSubmit refuses to save
        /// unless all three are true, so a new user cannot be saved until each of those validators
        /// has reached a passing check.
        /// </summary>
        bool uniqueIdNumberCheck = false;
        bool uniqueADCheck = false;
        bool uniqueEmployeeCodeCheck = false;

        /// <summary>
        /// Values loaded in edit mode. A validator skips the duplicate search when the trimmed,
        /// lower-cased input still equals its baseline, because the search would otherwise find the
        /// record being edited; for example baseline "jo@x" and input "JO@X" compare equal and
        /// uniqueADCheck turns true with no request.
        /// </summary>
        string previousIdNumber = string.Empty;
        string previousAD = string.Empty;
        string previousEmployeeCode = string.Empty;
        /// <summary>
        /// SelectedUserFeatures holds the items chosen in the Select2 box; OnSubmit stores their
        /// Value ids in UserFeatureIds, and edit mode rebuilds it from those ids.
        /// </summary>
        List<SelectViewModel> SelectedUserFeatures = new List<SelectViewModel>();
        /// <summary>
        /// Select2 data source of active user features, each mapped to Text = Name and Value = _id.
        /// </summary>
        List<SelectViewModel> userFeatures = new List<SelectViewModel>();
        /// <summary>
        /// Baselines for role and campaign ids, compared on submit to decide whether an audit entry
        /// is written.
        /// </summary>
        string previousRoleId = string.Empty;
        string previousCampaignId = string.Empty;

        /// <summary>
        /// Builds the page by hand: a Row and Column around BuildPageContent, then the danger Alert
        /// captured as notificationAlert, then a style block. Each sequence number is fixed per
        /// call site so Blazor's diff can match frames from one render to the next.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Row>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(rowBuilder =>
            {
                rowBuilder.OpenComponent<Column>(2);
                rowBuilder.AddAttribute(3, "ChildContent", (RenderFragment)BuildPageContent);
                rowBuilder.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<Alert>(4);
            builder.AddAttribute(5, "Color", Color.Danger);
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(alertBuilder =>
            {
                alertBuilder.OpenComponent<AlertDescription>(7);
                // The description is fixed text; the variable part of the alert is the
                // AlertMessage below.
                alertBuilder.AddAttribute(8, "ChildContent", (RenderFragment)(descriptionBuilder => descriptionBuilder.AddMarkupContent(9, "An Error Occurred")));
                alertBuilder.AddComponentReferenceCapture(10, value => notificationAlertDescription = (AlertDescription)value);
                alertBuilder.CloseComponent();

                alertBuilder.OpenComponent<AlertMessage>(11);
                // alertmessage is read again on every render, so setting it and re-rendering is
                // enough to change the text.
                alertBuilder.AddAttribute(12, "ChildContent", (RenderFragment)(messageBuilder => messageBuilder.AddContent(13, alertmessage)));
                alertBuilder.CloseComponent();

                alertBuilder.OpenComponent<CloseButton>(14);
                alertBuilder.CloseComponent();
            }));
            builder.AddComponentReferenceCapture(15, value => notificationAlert = (Alert)value);
            builder.CloseComponent();

            // Emits a style block giving .select2-container elements pointer-events: none.
            builder.AddMarkupContent(16, "<style>\n    ::deep .select2-container {\n        pointer-events: none !important;\n    }\n</style>");
        }

        /// <summary>
        /// Renders either the loading spinner alone or the card holding the header, Back button,
        /// validated form and submit button.
        /// </summary>
        private void BuildPageContent(RenderTreeBuilder builder)
        {
            // Early return keeps the form out of the tree entirely while loading, so its component
            // state is rebuilt once loading finishes.
            if (pageProgressVisible)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "loader");
                builder.OpenComponent<Blazorise.SpinKit.SpinKit>(2);
                builder.AddAttribute(3, "Type", Blazorise.SpinKit.SpinKitType.CircleFade);
                builder.AddAttribute(4, "Centered", true);
                builder.AddAttribute(5, "Size", "100px");
                builder.AddAttribute(6, "Color", "#0288d1");
                builder.CloseComponent();
                builder.CloseElement();
                return;
            }

            builder.OpenComponent<Card>(7);
            builder.AddAttribute(8, "Margin", Margin.Is4.OnY);
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(cardBuilder =>
            {
                cardBuilder.OpenComponent<CardHeader>(10);
                cardBuilder.AddAttribute(11, "ChildContent", (RenderFragment)(headerBuilder =>
                {
                    headerBuilder.OpenComponent<CardTitle>(12);
                    headerBuilder.AddAttribute(13, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(14, header)));
                    headerBuilder.CloseComponent();

                    headerBuilder.OpenComponent<CardTitle>(15);
                    headerBuilder.AddAttribute(16, "ChildContent", (RenderFragment)(titleBuilder =>
                    {
                        titleBuilder.OpenComponent<Button>(17);
                        // Back leaves through OnBack without saving or validating.
                        titleBuilder.AddAttribute(18, "Clicked", EventCallback.Factory.Create(this, OnBack));
                        titleBuilder.AddAttribute(19, "Style", "float: right;");
                        titleBuilder.AddAttribute(20, "Color", Color.Success);
                        titleBuilder.AddAttribute(21, "ChildContent", (RenderFragment)(buttonBuilder => buttonBuilder.AddContent(22, "Back")));
                        titleBuilder.CloseComponent();
                    }));
                    headerBuilder.CloseComponent();
                }));
                cardBuilder.CloseComponent();

                cardBuilder.OpenComponent<CardBody>(23);
                cardBuilder.AddAttribute(24, "ChildContent", (RenderFragment)(bodyBuilder =>
                {
                    bodyBuilder.OpenComponent<Validations>(25);
                    // Auto mode validates fields as they change, while ValidateOnLoad false keeps
                    // a fresh form from showing errors before the user touches it.
                    bodyBuilder.AddAttribute(26, "Mode", ValidationMode.Auto);
                    bodyBuilder.AddAttribute(27, "ValidateOnLoad", false);
                    bodyBuilder.AddAttribute(28, "Model", userDetails);
                    bodyBuilder.AddAttribute(29, "ChildContent", (RenderFragment)BuildFormFields);
                    // Reference used by OnSubmit for ValidateAll and ClearAll.
                    bodyBuilder.AddComponentReferenceCapture(30, value => validations = (Validations)value);
                    bodyBuilder.CloseComponent();

                    bodyBuilder.OpenComponent<Button>(31);
                    bodyBuilder.AddAttribute(32, "Color", Color.Success);
                    // Submit runs OnSubmit; the caption comes from buttonText, which reads
                    // differently in create and edit mode.
                    bodyBuilder.AddAttribute(33, "Clicked", EventCallback.Factory.Create(this, OnSubmit));
                    bodyBuilder.AddAttribute(34, "ChildContent", (RenderFragment)(buttonBuilder => buttonBuilder.AddContent(35, buttonText)));
                    bodyBuilder.CloseComponent();
                }));
                cardBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Lays out the fields in display order, each with its own sequence number. Fields wrapped
        /// in Validated get a Blazorise Validation; the autocompletes receive a Validator attribute
        /// directly instead. Name, Surname and Job Title are wrapped with no validator argument.
        /// </summary>
        private void BuildFormFields(RenderTreeBuilder builder)
        {
            builder.AddContent(0, Validated(HorizontalField("Name", BuildNameEdit)));
            builder.AddContent(1, Validated(HorizontalField("Surname", BuildSurnameEdit)));
            // Not wrapped here because BuildIdNumberField wraps only the text box, leaving the ID
            // type radio group outside validation.
            builder.AddContent(2, HorizontalField("ID Number", BuildIdNumberField));
            // AD uses an async validator because the duplicate check needs a server search.
            builder.AddContent(3, Validated(HorizontalField("AD", BuildADEdit), asyncValidator: ValidateAD));
            // Contact number only has to be non-empty; its digits-only rule comes from the edit
            // mask.
            builder.AddContent(4, Validated(HorizontalField("Contact Number", BuildContactNumberEdit), validator: ValidationRule.IsNotEmpty));
            builder.AddContent(5, Validated(HorizontalField("Employee Code", BuildEmployeeCodeEdit), asyncValidator: ValidateEmployeeCode));
            // Each autocomplete writes the chosen id into userDetails and keeps its caption in a
            // separate field; onInput refreshes the list from the server as the user types.
            builder.AddContent(6, HorizontalField("Role", AutocompleteField(roles, item => item.RoleName, item => item._id, "Select Role",
                userDetails.RoleId, value => userDetails.RoleId = value,
                selectedRoleAutoCompleteText, value => selectedRoleAutoCompleteText = value,
                onInput: OnRoleInputChanged, validator: IsValidRoleValue)));
            // The caption joins Name and Surname, matching the text set for the assigned manager
            // in BindAutoCompleteInEditMode.
            builder.AddContent(7, HorizontalField("Manager", AutocompleteField(managers, item => item.Name + " " + item.Surname, item => item._id, "Select Manager",
                userDetails.ManagerUserId, value => userDetails.ManagerUserId = value,
                selectedManagerAutoCompleteText, value => selectedManagerAutoCompleteText = value,
                onInput: OnManagerInputChanged, validator: IsValidManagerValue)));
            builder.AddContent(8, HorizontalField("User Region", AutocompleteField(regions, item => item.Name, item => item._id, "Select region",
                userDetails.RegionId, value => userDetails.RegionId = value,
                selectedRegionAutoCompleteText, value => selectedRegionAutoCompleteText = value,
                onInput: OnRegionInputChanged, validator: IsValidRegionValue)));
            builder.AddContent(9, HorizontalField("User Features", BuildUserFeaturesSelect));
            builder.AddContent(10, HorizontalField("Campaign", AutocompleteField(campaigns, item => item.CampaignName, item => item._id, "Select Campaign",
                userDetails.CampaignId, value => userDetails.CampaignId = value,
                selectedCampaignAutoCompleteText, value => selectedCampaignAutoCompleteText = value,
                onInput: OnCampaignInputChanged, validator: IsValidCampaignValue)));
            builder.AddContent(11, Validated(HorizontalField("Join Date", BuildJoinDatePicker), asyncValidator: ValidateJoinDate));
            builder.AddContent(12, Validated(HorizontalField("Termination Date", BuildTerminationDatePicker), asyncValidator: ValidateTerminationDate));
            // Termination reason has no validator, so it may stay empty; OnSubmit clears it anyway
            // when no termination date is set.
            builder.AddContent(13, HorizontalField("Termination Reason", AutocompleteField(terminationReasons, item => item.Name, item => item._id, "Select Termination Reason",
                userDetails.TerminationReasonId, value => userDetails.TerminationReasonId = value,
                selectedTerminationReasonAutoCompleteText, value => selectedTerminationReasonAutoCompleteText = value,
                onInput: OnTerminationReasonInputChanged)));
            builder.AddContent(14, HorizontalField("Termination Notes", BuildTerminationNotesEdit));
            builder.AddContent(15, HorizontalField("Wave", BuildWaveEdit));
            builder.AddContent(16, HorizontalField("Client", BuildClientEdit));
            builder.AddContent(17, Validated(HorizontalField("Job Title", BuildJobTitleEdit)));
            builder.AddContent(18, HorizontalField("External AD", BuildExternalADEdit));
            // Status and type use only the preloaded lists, so neither gets an onInput search.
            builder.AddContent(19, HorizontalField("Status", AutocompleteField(userStatus, item => item.Name, item => item._id, "Select Status",
                userDetails.UserStatusId, value => userDetails.UserStatusId = value,
                selectedStatusAutoCompleteText, value => selectedStatusAutoCompleteText = value,
                validator: IsValidStatusValue)));
            builder.AddContent(20, HorizontalField("Type", AutocompleteField(userTypes, item => item.Name, item => item._id, "Select Type",
                userDetails.UserTypeId, value => userDetails.UserTypeId = value,
                selectedTypeAutoCompleteText, value => selectedTypeAutoCompleteText = value,
                validator: IsValidTypeValue)));
        }

        /// <summary>
        /// Wraps a control in a horizontal Field whose label takes 2 of 12 columns and body 10 on
        /// desktop, with both full width on tablet.
        /// </summary>
        private static RenderFragment HorizontalField(string label, RenderFragment body) => builder =>
        {
            builder.OpenComponent<Field>(0);
            builder.AddAttribute(1, "Horizontal", true);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(fieldBuilder =>
            {
                fieldBuilder.OpenComponent<FieldLabel>(3);
                fieldBuilder.AddAttribute(4, "ColumnSize", ColumnSize.IsFull.OnTablet.Is2.OnDesktop);
                fieldBuilder.AddAttribute(5, "ChildContent", (RenderFragment)(labelBuilder => labelBuilder.AddContent(6, label)));
                fieldBuilder.CloseComponent();

                fieldBuilder.OpenComponent<FieldBody>(7);
                fieldBuilder.AddAttribute(8, "ColumnSize", ColumnSize.IsFull.OnTablet.Is10.OnDesktop);
                fieldBuilder.AddAttribute(9, "ChildContent", body);
                fieldBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        };

        /// <summary>
        /// Wraps content in a Blazorise Validation and adds only the validator kinds that were
        /// supplied. Skipped attributes leave gaps in the sequence numbers, which the diff allows
        /// because each number stays tied to the same attribute.
        /// </summary>
        private static RenderFragment Validated(RenderFragment content, Action<ValidatorEventArgs> validator = null, Func<ValidatorEventArgs, CancellationToken, Task> asyncValidator = null, bool usePattern = false) => builder =>
        {
            builder.OpenComponent<Validation>(0);
            if (validator != null)
                builder.AddAttribute(1, "Validator", validator);
            if (asyncValidator != null)
                builder.AddAttribute(2, "AsyncValidator", asyncValidator);
            if (usePattern)
                builder.AddAttribute(3, "UsePattern", true);
            builder.AddAttribute(4, "ChildContent", content);
            builder.CloseComponent();
        };

        /// <summary>
        /// Builds a generic Autocomplete whose text and value come from the supplied selectors. The
        /// Contains filter narrows only the items already in data; onInput is how the page swaps
        /// data for fresh server results while typing.
        /// </summary>
        private RenderFragment AutocompleteField<TItem>(IEnumerable<TItem> data, Func<TItem, string> textField, Func<TItem, string> valueField, string placeholder,
            string selectedValue, Action<string> selectedValueChanged, string selectedText, Action<string> selectedTextChanged,
            Func<ChangeEventArgs, Task> onInput = null, Action<ValidatorEventArgs> validator = null) => builder =>
        {
            builder.OpenComponent<Autocomplete<TItem, string>>(0);
            builder.AddAttribute(1, "Data", data);
            builder.AddAttribute(2, "TextField", textField);
            builder.AddAttribute(3, "ValueField", valueField);
            builder.AddAttribute(4, "Filter", AutocompleteFilter.Contains);
            // Attached only when supplied, so the status and type boxes never raise a search.
            if (onInput != null)
                builder.AddAttribute(5, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, onInput));
            if (validator != null)
                builder.AddAttribute(6, "Validator", validator);
            builder.AddAttribute(7, "Placeholder", placeholder);
            builder.AddAttribute(8, "SelectedValue", selectedValue);
            // Two-way binding is done by hand: the current value is passed in, and the callback
            // writes the new one back to userDetails or the caption field.
            builder.AddAttribute(9, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, selectedValueChanged));
            builder.AddAttribute(10, "SelectedText", selectedText);
            builder.AddAttribute(11, "SelectedTextChanged", EventCallback.Factory.Create<string>(this, selectedTextChanged));
            builder.CloseComponent();
        };

        /// <summary>
        /// A ValidationError with no content, which shows whatever ErrorText the validator set.
        /// </summary>
        private static void BuildValidationError(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ValidationError>(0);
            builder.CloseComponent();
        }

        /// <summary>
        /// A ValidationError with fixed text, used where a field shows the same message for any
        /// failure.
        /// </summary>
        private static RenderFragment ValidationErrorWithText(string text) => builder =>
        {
            builder.OpenComponent<ValidationError>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(errorBuilder => errorBuilder.AddContent(2, text)));
            builder.CloseComponent();
        };

        /// <summary>
        /// Text and TextChanged form a hand-written two-way binding to userDetails.Name;
        /// TextExpression lets the enclosing Validation identify the bound property. The other text
        /// edits below follow the same pattern.
        /// </summary>
        private void BuildNameEdit(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TextEdit>(0);
            builder.AddAttribute(1, "Autofocus", true);
            builder.AddAttribute(2, "Placeholder", "Enter Name");
            builder.AddAttribute(3, "Text", userDetails.Name);
            builder.AddAttribute(4, "TextChanged", EventCallback.Factory.Create<string>(this, value => userDetails.Name = value));
            builder.AddAttribute(5, "TextExpression", (Expression<Func<string>>)(() => userDetails.Name));
            builder.AddAttribute(6, "Feedback", (RenderFragment)BuildValidationError);
            builder.CloseComponent();
        }

        private void BuildSurnameEdit(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TextEdit>(0);
            builder.AddAttribute(1, "Placeholder", "Enter Surname");
            builder.AddAttribute(2, "Text", userDetails.Surname);
            builder.AddAttribute(3, "TextChanged", EventCallback.Factory.Create<string>(this, value => userDetails.Surname = value));
            builder.AddAttribute(4, "TextExpression", (Expression<Func<string>>)(() => userDetails.Surname));
            builder.AddAttribute(5, "Feedback", (RenderFragment)BuildValidationError);
            builder.CloseComponent();
        }

        /// <summary>
        /// The radio group sets IdType through OnCheckedValueChanged, and the text box below it
        /// depends on the choice. Both branches use ValidateIdNumber with UsePattern, but their
        /// sequence numbers differ (13 and 14), so changing the type replaces the Validation and
        /// edit components rather than reusing them.
        /// </summary>
        private void BuildIdNumberField(RenderTreeBuilder builder)
        {
            builder.OpenComponent<RadioGroup<string>>(0);
            builder.AddAttribute(1, "Name", "idType");
            builder.AddAttribute(2, "CheckedValue", userDetails.IdType);
            builder.AddAttribute(3, "CheckedValueChanged", EventCallback.Factory.Create<string>(this, OnCheckedValueChanged));
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(groupBuilder =>
            {
                groupBuilder.OpenComponent<Radio<string>>(5);
                groupBuilder.AddAttribute(6, "Value", "RSA ID");
                groupBuilder.AddAttribute(7, "ChildContent", (RenderFragment)(radioBuilder => radioBuilder.AddContent(8, "RSA ID")));
                groupBuilder.CloseComponent();

                groupBuilder.OpenComponent<Radio<string>>(9);
                groupBuilder.AddAttribute(10, "Value", "Passport");
                groupBuilder.AddAttribute(11, "ChildContent", (RenderFragment)(radioBuilder => radioBuilder.AddContent(12, "Passport")));
                groupBuilder.CloseComponent();
            }));
            builder.CloseComponent();

            // Only the exact string "RSA ID" picks the numeric edit; any other IdType value shows
            // the passport edit.
            if (userDetails.IdType == "RSA ID")
                builder.AddContent(13, Validated(BuildRsaIdEdit, asyncValidator: ValidateIdNumber, usePattern: true));
            else
                builder.AddContent(14, Validated(BuildPassportEdit, asyncValidator: ValidateIdNumber, usePattern: true));
        }

        /// <summary>
        /// The mask lets typing stop anywhere from 0 to 13 digits; ValidateIdNumber then requires
        /// exactly 13.
        /// </summary>
        private void BuildRsaIdEdit(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TextEdit>(0);
            builder.AddAttribute(1, "Placeholder", "Please enter RSA ID");
            builder.AddAttribute(2, "MaskType", MaskType.RegEx);
            builder.AddAttribute(3, "EditMask", "^[0-9]{0,13}$");
            builder.AddAttribute(4, "Text", userDetails.IdNumber);
            builder.AddAttribute(5, "TextChanged", EventCallback.Factory.Create<string>(this, value => userDetails.IdNumber = value));
            builder.AddAttribute(6, "TextExpression", (Expression<Func<string>>)(() => userDetails.IdNumber));
            builder.AddAttribute(7, "Feedback", (RenderFragment)BuildValidationError);
            builder.CloseComponent();
        }

        /// <summary>
        /// The passport mask allows letters and digits of any length, so validation only requires
        /// the value to be non-empty and unique.
        /// </summary>
        private void BuildPassportEdit(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TextEdit>(0);
            builder.AddAttribute(1, "Placeholder", "Please enter Passport");
            builder.AddAttribute(2, "MaskType", MaskType.RegEx);
            builder.AddAttribute(3, "EditMask", "^[a-zA-Z0-9]*$");
            builder.AddAttribute(4, "Text", userDetails.IdNumber);
            builder.AddAttribute(5, "TextChanged", EventCallback.Factory.Create<string>(this, value => userDetails.IdNumber = value));
            builder.AddAttribute(6, "TextExpression", (Expression<Func<string>>)(() => userDetails.IdNumber));
            builder.AddAttribute(7, "Feedback", (RenderFragment)BuildValidationError);
            builder.CloseComponent();
        }

        private void BuildADEdit(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TextEdit>(0);
            builder.AddAttribute(1, "Placeholder", "Enter AD");
            builder.AddAttribute(2, "Text", userDetails.AD);
            builder.AddAttribute(3, "TextChanged", EventCallback.Factory.Create<string>(this, value => userDetails.AD = value));
            builder.AddAttribute(4, "TextExpression", (Expression<Func<string>>)(() => userDetails.AD));
            builder.AddAttribute(5, "Feedback", (RenderFragment)BuildValidationError);
            builder.CloseComponent();
        }

        /// <summary>
        /// The mask allows digits only; the fixed feedback text is shown whenever the not-empty
        /// validator fails.
        /// </summary>
        private void BuildContactNumberEdit(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TextEdit>(0);
            builder.AddAttribute(1, "MaskType", MaskType.RegEx);
            builder.AddAttribute(2, "EditMask", "^[0-9]*$");
            builder.AddAttribute(3, "Placeholder", "Enter Contact Number");
            builder.AddAttribute(4, "Text", userDetails.ContactNumber);
            builder.AddAttribute(5, "TextChanged", EventCallback.Factory.Create<string>(this, value => userDetails.ContactNumber = value));
            builder.AddAttribute(6, "TextExpression", (Expression<Func<string>>)(() => userDetails.ContactNumber));
            builder.AddAttribute(7, "Feedback", ValidationErrorWithText("Enter Contact Number"));
            builder.CloseComponent();
        }

        /// <summary>
        /// Employee code has no mask, so any text is accepted and uniqueness is checked by
        /// ValidateEmployeeCode.
        /// </summary>
        private void BuildEmployeeCodeEdit(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TextEdit>(0);
            builder.AddAttribute(1, "Placeholder", "Enter Employee Code");
            builder.AddAttribute(2, "Text", userDetails.EmployeeCode);
            builder.AddAttribute(3, "TextChanged", EventCallback.Factory.Create<string>(this, value => userDetails.EmployeeCode = value));
            builder.AddAttribute(4, "TextExpression", (Expression<Func<string>>)(() => userDetails.EmployeeCode));
            builder.AddAttribute(5, "Feedback", ValidationErrorWithText("Enter Employee Code"));
            builder.CloseComponent();
        }

        /// <summary>
        /// Multi-select Select2 over userFeatures, keyed by Value and captioned by Text. The filter
        /// is a case-sensitive prefix match on Text, for example "Rep" matches "Reports" but "rep"
        /// does not. GetElementById uses SingleOrDefault, which throws when two items share a
        /// Value.
        /// </summary>
        private void BuildUserFeaturesSelect(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Select2<SelectViewModel, List<SelectViewModel>>>(0);
            builder.AddAttribute(1, "IdSelector", (Func<SelectViewModel, string>)(c => c.Value));
            builder.AddAttribute(2, "TextSelector", (Func<SelectViewModel, string>)(c => c.Text));
            builder.AddAttribute(3, "FilterFunction", (Func<List<SelectViewModel>, string, CancellationToken, Task<List<SelectViewModel>>>)((items, filter, token) =>
                Task.FromResult(items.Where(i => i.Text.StartsWith(filter)).ToList())));
            builder.AddAttribute(4, "GetElementById", (Func<List<SelectViewModel>, string, CancellationToken, Task<SelectViewModel>>)((items, filter, token) =>
                Task.FromResult(items.SingleOrDefault(i => i.Value.Equals(filter)))));
            builder.AddAttribute(5, "Datasource", userFeatures);
            builder.AddAttribute(6, "Value", SelectedUserFeatures);
            builder.AddAttribute(7, "Multiselect", true);
            builder.CloseComponent();
        }

        /// <summary>
        /// The picker is bound to the joinDate field rather than to userDetails; OnSubmit copies
        /// the date across.
        /// </summary>
        private void BuildJoinDatePicker(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DatePicker<DateTime?>>(0);
            builder.AddAttribute(1, "Date", joinDate);
            builder.AddAttribute(2, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, OnDateChanged));
            builder.AddAttribute(3, "Feedback", (RenderFragment)BuildValidationError);
            builder.CloseComponent();
        }

        /// <summary>
        /// Termination date picker, bound to terminationDate through OnTerminationDateChanged.
        /// </summary>
        private void BuildTerminationDatePicker(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DatePicker<DateTime?>>(0);
            builder.AddAttribute(1, "Date", terminationDate);
            builder.AddAttribute(2, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, OnTerminationDateChanged));
            builder.AddAttribute(3, "Feedback", (RenderFragment)BuildValidationError);
            builder.CloseComponent();
        }

        /// <summary>
        /// Termination notes carry no validation and are cleared on submit when no termination date
        /// is set.
        /// </summary>
        private void BuildTerminationNotesEdit(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TextEdit>(0);
            builder.AddAttribute(1, "Placeholder", "Termination Notes");
            builder.AddAttribute(2, "Text", userDetails.TerminationNotes);
            builder.AddAttribute(3, "TextChanged", EventCallback.Factory.Create<string>(this, value => userDetails.TerminationNotes = value));
            builder.AddAttribute(4, "TextExpression", (Expression<Func<string>>)(() => userDetails.TerminationNotes));
            builder.CloseComponent();
        }

        private void BuildWaveEdit(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TextEdit>(0);
            builder.AddAttribute(1, "Placeholder", "Wave");
            builder.AddAttribute(2, "Text", userDetails.Wave);
            builder.AddAttribute(3, "TextChanged", EventCallback.Factory.Create<string>(this, value => userDetails.Wave = value));
            builder.AddAttribute(4, "TextExpression", (Expression<Func<string>>)(() => userDetails.Wave));
            builder.CloseComponent();
        }

        private void BuildClientEdit(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TextEdit>(0);
            builder.AddAttribute(1, "Placeholder", "Client");
            builder.AddAttribute(2, "Text", userDetails.Client);
            builder.AddAttribute(3, "TextChanged", EventCallback.Factory.Create<string>(this, value => userDetails.Client = value));
            builder.AddAttribute(4, "TextExpression", (Expression<Func<string>>)(() => userDetails.Client));
            builder.CloseComponent();
        }

        /// <summary>
        /// Job title is trimmed on submit, with whitespace-only input saved as an empty string.
        /// </summary>
        private void BuildJobTitleEdit(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TextEdit>(0);
            builder.AddAttribute(1, "Placeholder", "Enter Job Title");
            builder.AddAttribute(2, "Text", userDetails.JobTitle);
            builder.AddAttribute(3, "TextChanged", EventCallback.Factory.Create<string>(this, value => userDetails.JobTitle = value));
            builder.AddAttribute(4, "TextExpression", (Expression<Func<string>>)(() => userDetails.JobTitle));
            builder.AddAttribute(5, "Feedback", (RenderFragment)BuildValidationError);
            builder.CloseComponent();
        }

        /// <summary>
        /// External AD is trimmed on submit like the name fields; it has no format or uniqueness
        /// check.
        /// </summary>
        private void BuildExternalADEdit(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TextEdit>(0);
            builder.AddAttribute(1, "Placeholder", "Enter External AD");
            builder.AddAttribute(2, "Text", userDetails.ExternalAD);
            builder.AddAttribute(3, "TextChanged", EventCallback.Factory.Create<string>(this, value => userDetails.ExternalAD = value));
            builder.AddAttribute(4, "TextExpression", (Expression<Func<string>>)(() => userDetails.ExternalAD));
            builder.CloseComponent();
        }

        /// <summary>
        /// Loads everything the form needs. The user id check comes first, then the status, type
        /// and feature lists, and only then the edit-mode record, because
        /// BindAutoCompleteInEditMode resolves status, type and feature selections from those
        /// lists.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {

                // Initialize is awaited only when no user id is cached yet.
                if (string.IsNullOrEmpty(AccountService?.UserId))
                {
                    await AccountService.Initialize();
                }

                // Without a user id the page stops here with a message that OnAfterRenderAsync
                // will show, and every list stays empty.
                if (AccountService.UserId == null || string.IsNullOrEmpty(AccountService?.UserId))
                {
                    alertmessage = "User not found";
                    return;
                }

                pageProgressVisible = true;
                // Set from the still-blank model, then set again after an edit-mode load.
                idNumberRegEx = userDetails.IdType == "RSA ID" ? "^[0-9]*$" : "^[a-zA-Z0-9]*$";

                // These loads run one after another; a failure only sets alertmessage, so later
                // loads still run and the last message set is the one shown.
                await LoadUserFeatures();
                await LoadUserStatus();
                await LoadUserType();

                pageProgressVisible = false;

                // Edit mode: switch the wording, show the spinner again and fetch the user by Id.
                if (!string.IsNullOrEmpty(Id))
                {
                    header = "Edit User";
                    buttonText = "Update and Save";
                    pageProgressVisible = true;

                    var _response = await Client.GetModuleAsync("User", Id);

                    // On a non-200 status only the message is set; the form keeps the blank model
                    // under the edit header.
                    if (_response.StatusCode != 200)
                    {
                        alertmessage = _response.Result.Message;
                    }
                    else
                    {
                        // The payload is turned back into JSON text and read as a UserViewModel; a
                        // record without an _id is ignored.
                        var userViewModel = JsonConvert.DeserializeObject<UserViewModel>(_response.Result.Result.ToString());
                        if (userViewModel != null && !string.IsNullOrEmpty(userViewModel._id))
                        {
                            userDetails = userViewModel;

                            // Baselines for the duplicate checks and the audit comparison; only
                            // the employee code and the three audited ids are defaulted to an
                            // empty string.
                            previousIdNumber = userViewModel.IdNumber;
                            previousAD = userViewModel.AD;
                            previousEmployeeCode = userViewModel.EmployeeCode ?? string.Empty;
                            // The date pickers bind to joinDate and terminationDate, so they are
                            // copied out of the record here.
                            joinDate = userDetails.JoinDate;
                            terminationDate = userDetails.TerminationDate;
                            
                            idNumberRegEx = userDetails.IdType == "RSA ID" ? "^[0-9]*$" : "^[a-zA-Z0-9]*$";
                            previousRoleId = userDetails.RoleId ?? string.Empty;
                            previousCampaignId = userDetails.CampaignId ?? string.Empty;
                            previousUserTypeId = userDetails.UserTypeId ?? string.Empty;

                            // Fills autocomplete captions and list entries for the ids the record
                            // already holds.
                            await BindAutoCompleteInEditMode(userViewModel);
                        }
                    }

                    pageProgressVisible = false;
                }
            }
            catch (Exception ex)
            {
                // Any exception is shown in the alert and the spinner is hidden so the page does
                // not stay stuck loading.
                alertmessage = ex.Message;
                notificationAlert.Show();
                pageProgressVisible = false;
            }
        }

        /// <summary>
        /// Runs after every render and shows the first non-empty alertmessage once. Messages set
        /// later by paths that do not call Show themselves are not shown by this method, because
        /// alertShown stays true.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!alertShown)
                if (!string.IsNullOrEmpty(alertmessage))
                {
                    alertShown = true;
                    await Task.Run(() => notificationAlert.Show());
                }
        }

        /// <summary>
        /// Saves the form. The synchronous ValidateAll must pass and all three uniqueness flags
        /// must already be true from the async validators; otherwise nothing happens and no message
        /// is set.
        /// </summary>
        private async Task OnSubmit()
        {
            try
            {
                if (validations.ValidateAll() && uniqueIdNumberCheck && uniqueADCheck && uniqueEmployeeCodeCheck)
                {
                    // Clears the validation state before the spinner replaces the form.
                    validations.ClearAll();
                    pageProgressVisible = true;

                    // joinDate.Value throws InvalidOperationException when no join date is set;
                    // the catch below shows that as the alert.
                    userDetails.JoinDate = joinDate.Value;
                    userDetails.TerminationDate = terminationDate;

                    SwaggerResponse<GenericResponse> response;

                    // A termination date is what marks the user terminated; there is no separate
                    // flag on the form.
                    var terminated = userDetails.TerminationDate.HasValue;
                    userDetails.UserFeatureIds = SelectedUserFeatures.Select(x => x.Value).ToList();
                    // Null or whitespace-only input becomes an empty string and other text is
                    // trimmed, for example "  Ann " becomes "Ann" and "   " becomes "".
                    userDetails.Name = !string.IsNullOrEmpty(userDetails.Name) && !string.IsNullOrWhiteSpace(userDetails.Name) ? userDetails.Name.Trim() : string.Empty;
                    userDetails.Surname = !string.IsNullOrEmpty(userDetails.Surname) && !string.IsNullOrWhiteSpace(userDetails.Surname) ? userDetails.Surname.Trim() : string.Empty;
                    userDetails.JobTitle = !string.IsNullOrEmpty(userDetails.JobTitle) && !string.IsNullOrWhiteSpace(userDetails.JobTitle) ? userDetails.JobTitle.Trim() : string.Empty;
                    userDetails.ExternalAD = !string.IsNullOrEmpty(userDetails.ExternalAD) && !string.IsNullOrWhiteSpace(userDetails.ExternalAD) ? userDetails.ExternalAD.Trim() : string.Empty;
                    userDetails.Active = !terminated;

                    // A user without a termination date keeps no termination reason or notes, even
                    // if they were filled in.
                    if (!terminated)
                    {
                        userDetails.TerminationReasonId = null;
                        userDetails.TerminationNotes = null;
                    }

                    // Edit mode stamps the updater; create mode stamps the creator.
                    if (!string.IsNullOrEmpty(Id))
                    {
                        userDetails.UpdatedBy = AccountService.UserId;
                        userDetails.UpdatedDate = DateTime.Now;

                        // An audit entry is written when the role, campaign or user type id
                        // differs from its baseline, and it is written before the user save, so it
                        // exists even if that save fails. A null id against an empty baseline
                        // counts as a change because "".Equals(null) is false.
                        if (!previousRoleId.Equals(userDetails.RoleId) || !previousCampaignId.Equals(userDetails.CampaignId) || !previousUserTypeId.Equals(userDetails.UserTypeId))
                            await UserAuditEntryLog();
                    }
                    else
                    {
                        userDetails.CreatedBy = AccountService.UserId;
                        userDetails.CreateDate = DateTime.Now;
                    }

                    // Every public instance property of userDetails, nulls included, becomes a key
                    // of the request under its property name.
                    var JsonData = userDetails.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).ToDictionary(prop => prop.Name, prop => prop.GetValue(userDetails, null));

                    var addModuleRequest = new AddModuleRequest();
                    foreach (var item in JsonData)
                    {
                        addModuleRequest.Add(item.Key, item.Value);
                    }

                    // Create and update both post a one-item list to the "User" collection through
                    // the same call.
                    response = await Client.CreateorUpdateModuleCollectionAsync("User", new List<AddModuleRequest> { addModuleRequest });

                    pageProgressVisible = false;

                    // Failure keeps the user on the form with the server message; success returns
                    // to the list.
                    if (response.StatusCode != 200)
                    {
                        alertmessage = response.Result.Message;
                        notificationAlert.Show();
                    }
                    else
                        NavigationManager.NavigateTo("/User", forceLoad: false);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the reflection or the network call, is shown
                // in the alert and the spinner is hidden.
                alertmessage = ex.Message;
                notificationAlert.Show();
                pageProgressVisible = false;
            }
        }

        /// <summary>
        /// Returns to the list without saving; the method has no await, so it completes
        /// synchronously.
        /// </summary>
        private async Task OnBack()
        {
            NavigationManager.NavigateTo("/User", forceLoad: false);
        }

        /// <summary>
        /// Valid only when the selected value is the _id of an item in the current regions list.
        /// Because typing replaces that list, a region chosen earlier fails here if it is absent
        /// from the newest results. Success sets ErrorText to "OK".
        /// </summary>
        private void IsValidRegionValue(ValidatorEventArgs e)
        {
            e.Status = !string.IsNullOrEmpty(e.Value?.ToString()) && regions.Any(x => x._id == e.Value.ToString()) ? ValidationStatus.Success : ValidationStatus.Error;
            if (e.Status == ValidationStatus.Error)
            {
                e.ErrorText = "Select Region";
                return;
            }
            e.ErrorText = "OK";
        }

        /// <summary>
        /// Same rule as regions, checked against the current campaigns list.
        /// </summary>
        private void IsValidCampaignValue(ValidatorEventArgs e)
        {
            e.Status = !string.IsNullOrEmpty(e.Value?.ToString()) && campaigns.Any(x => x._id == e.Value.ToString()) ? ValidationStatus.Success : ValidationStatus.Error;
            if (e.Status == ValidationStatus.Error)
            {
                e.ErrorText = "Select Campaign";
                return;
            }
            e.ErrorText = "OK";
        }

        /// <summary>
        /// Same rule, checked against the current roles list.
        /// </summary>
        private void IsValidRoleValue(ValidatorEventArgs e)
        {
            e.Status = !string.IsNullOrEmpty(e.Value?.ToString()) && roles.Any(x => x._id == e.Value.ToString()) ? ValidationStatus.Success : ValidationStatus.Error;
            if (e.Status == ValidationStatus.Error)
            {
                e.ErrorText = "Select Role";
                return;
            }
            e.ErrorText = "OK";
        }

        /// <summary>
        /// Same rule, checked against the current managers list.
        /// </summary>
        private void IsValidManagerValue(ValidatorEventArgs e)
        {
            e.Status = !string.IsNullOrEmpty(e.Value?.ToString()) && managers.Any(x => x._id == e.Value.ToString()) ? ValidationStatus.Success : ValidationStatus.Error;
            if (e.Status == ValidationStatus.Error)
            {
                e.ErrorText = "Select Manager";
                return;
            }
            e.ErrorText = "OK";
        }

        /// <summary>
        /// Same rule against userStatus, which never changes after loading, so any loaded status id
        /// passes.
        /// </summary>
        private void IsValidStatusValue(ValidatorEventArgs e)
        {
            e.Status = !string.IsNullOrEmpty(e.Value?.ToString()) && userStatus.Any(x => x._id == e.Value.ToString()) ? ValidationStatus.Success : ValidationStatus.Error;
            if (e.Status == ValidationStatus.Error)
            {
                e.ErrorText = "Select Status";
                return;
            }
            e.ErrorText = "OK";
        }

        /// <summary>
        /// Same rule against the preloaded userTypes list.
        /// </summary>
        private void IsValidTypeValue(ValidatorEventArgs e)
        {
            e.Status = !string.IsNullOrEmpty(e.Value?.ToString()) && userTypes.Any(x => x._id == e.Value.ToString()) ? ValidationStatus.Success : ValidationStatus.Error;
            if (e.Status == ValidationStatus.Error)
            {
                e.ErrorText = "Select Type";
                return;
            }
            e.ErrorText = "OK";
        }

        /// <summary>
        /// Stores the picked join date; ValidateJoinDate and ValidateTerminationDate read this
        /// field rather than the validator's value.
        /// </summary>
        private void OnDateChanged(DateTime? date)
        {
            joinDate = date;
            StateHasChanged();
        }

        /// <summary>
        /// Stores the termination date, which ValidateTerminationDate and OnSubmit read.
        /// </summary>
        private void OnTerminationDateChanged(DateTime? date)
        {
            terminationDate = date;
        }

        /// <summary>
        /// Checks, in order, that the value is non-empty, that an "RSA ID" has exactly 13 digits,
        /// and then uniqueness. Example: RSA ID "12345" fails the digit-count rule and sends no
        /// search, while a passport "AB12" goes straight to the uniqueness check. In edit mode the
        /// search is skipped when the value still matches the loaded one.
        /// </summary>
        private async Task ValidateIdNumber(ValidatorEventArgs e, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var value = Convert.ToString(e.Value);

            if (string.IsNullOrEmpty(value))
            {
                e.ErrorText = "Enter ID Number";
                e.Status = ValidationStatus.Error;
            }
            else if (userDetails.IdType == "RSA ID" && !Regex.IsMatch(value, @"^\d{13}$"))
            {
                e.ErrorText = "Enter valid RSA ID number";
                e.Status = ValidationStatus.Error;
            }
            else if (!string.IsNullOrEmpty(Id))
            {
                if (!string.Equals(previousIdNumber.Trim().ToLower(), userDetails.IdNumber.Trim().ToLower()))
                {
                    await SearchIdNumber(e, cancellationToken);
                }
                else
                {
                    uniqueIdNumberCheck = true;
                }
            }
            else
            {
                await SearchIdNumber(e, cancellationToken);
            }
        }

        /// <summary>
        /// Escapes regex metacharacters and then "/", because the value is placed inside a /.../
        /// regex literal in the query text; null becomes empty. Example: "a.b/c" becomes "a\.b\/c".
        /// </summary>
        private static string EscapeQueryValue(string value)
        {
            return Regex.Escape(value ?? string.Empty).Replace("/", "\\/");
        }

        /// <summary>
        /// Searches the "User" collection for a case-insensitive exact match, anchored with ^ and $
        /// and flagged i, so " AB12 " becomes {"IdNumber":/^AB12$/i}. The results are then compared
        /// again in lower case, and only the first page of results returned for DefaultPageSize is
        /// examined.
        /// </summary>
        private async Task SearchIdNumber(ValidatorEventArgs e, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string SearchQuery = "{\"IdNumber\":/^" + EscapeQueryValue(userDetails.IdNumber.Trim()) + "$/i}";

            var _response = await Client.SearchWithMongoQueryAsync("User", Constants.DefaultPageNo, Constants.DefaultPageSize, SearchQuery);

            // On a failed search the alert is shown and the flag is cleared, which blocks submit
            // without marking the field invalid.
            if (_response.StatusCode != 200)
            {
                alertmessage = _response.Result.Message;
                notificationAlert.Show();
                uniqueIdNumberCheck = false;
            }
            else
            {
                var idNumbers = JsonConvert.DeserializeObject<List<UserViewModel>>(_response.Result.Result.ToString()).Select(x => x.IdNumber.ToLower()).ToList();
                if (idNumbers.Contains(userDetails.IdNumber.Trim().ToLower()))
                {
                    e.ErrorText = "ID Number already exists";
                    e.Status = ValidationStatus.Error;
                    uniqueIdNumberCheck = false;
                    return;
                }
                else
                {
                    uniqueIdNumberCheck = true;
                }
            }
        }

        /// <summary>
        /// Requires a non-empty value of the form name@domain, where the name uses letters, digits
        /// and + _ . - and the domain uses letters, digits, dots and hyphens. Example: "j.doe@corp"
        /// passes and "j doe@corp" fails. Uniqueness follows as for the ID number.
        /// </summary>
        private async Task ValidateAD(ValidatorEventArgs e, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var value = Convert.ToString(e.Value);

            if (string.IsNullOrEmpty(value))
            {
                e.ErrorText = "Enter AD";
                e.Status = ValidationStatus.Error;
            }
            else if (!Regex.IsMatch(value, @"^[a-zA-Z0-9+_.-]+@[a-zA-Z0-9.-]+$"))
            {
                e.ErrorText = "AD is not in proper format";
                e.Status = ValidationStatus.Error;
            }
            else if (!string.IsNullOrEmpty(Id))
            {
                if (!string.Equals(previousAD.Trim().ToLower(), userDetails.AD.Trim().ToLower()))
                {
                    await SearchAD(e, cancellationToken);
                }
                else
                {
                    uniqueADCheck = true;
                }
            }
            else
            {
                await SearchAD(e, cancellationToken);
            }
        }

        /// <summary>
        /// Case-insensitive exact search on AD, built the same way as SearchIdNumber, with the
        /// result stored in uniqueADCheck.
        /// </summary>
        private async Task SearchAD(ValidatorEventArgs e, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string SearchQuery = "{\"AD\":/^" + EscapeQueryValue(userDetails.AD.Trim()) + "$/i}";

            var _response = await Client.SearchWithMongoQueryAsync("User", Constants.DefaultPageNo, Constants.DefaultPageSize, SearchQuery);

            if (_response.StatusCode != 200)
            {
                alertmessage = _response.Result.Message;
                notificationAlert.Show();
                uniqueADCheck = false;
            }
            else
            {
                var ads = JsonConvert.DeserializeObject<List<UserViewModel>>(_response.Result.Result.ToString()).Select(x => x.AD.ToLower()).ToList();
                if (ads.Contains(userDetails.AD.ToLower()))
                {
                    e.ErrorText = "AD already exists";
                    e.Status = ValidationStatus.Error;
                    uniqueADCheck = false;
                    return;
                }
                else
                {
                    uniqueADCheck = true;
                }
            }
        }

        /// <summary>
        /// An empty termination date always passes. Otherwise it may not be earlier than joinDate,
        /// so a date one day before joining fails and the same day passes; when joinDate is null
        /// the lifted comparison is false and the check passes.
        /// </summary>
        private async Task ValidateTerminationDate(ValidatorEventArgs e, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (terminationDate.HasValue)
            {
                if (terminationDate < joinDate)
                {
                    e.ErrorText = "Termination Date should be greater than joining date";
                    e.Status = ValidationStatus.Error;
                    return;
                }
            }
        }

        /// <summary>
        /// Changing the ID type re-renders BuildIdNumberField with the other edit while keeping the
        /// typed IdNumber.
        /// </summary>
        private void OnCheckedValueChanged(string value)
        {
            userDetails.IdType = value;
        }

        /// <summary>
        /// Requires a non-empty code and then checks uniqueness, skipping the search in edit mode
        /// when the code still matches its loaded value.
        /// </summary>
        private async Task ValidateEmployeeCode(ValidatorEventArgs e, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (string.IsNullOrEmpty(Convert.ToString(e.Value)))
            {
                e.ErrorText = "Enter Employee Code";
                e.Status = ValidationStatus.Error;
            }
            else if (!string.IsNullOrEmpty(Id))
            {
                if (!string.Equals(previousEmployeeCode.Trim().ToLower(), userDetails.EmployeeCode.Trim().ToLower()))
                {
                    await SearchEmployeeCode(e, cancellationToken);
                }
                else
                {
                    uniqueEmployeeCodeCheck = true;
                }
            }
            else
            {
                await SearchEmployeeCode(e, cancellationToken);
            }
        }

        /// <summary>
        /// Case-insensitive exact search on EmployeeCode in the "User" collection, with the result
        /// stored in uniqueEmployeeCodeCheck.
        /// </summary>
        private async Task SearchEmployeeCode(ValidatorEventArgs e, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string SearchQuery = "{\"EmployeeCode\":/^" + EscapeQueryValue(userDetails.EmployeeCode.Trim()) + "$/i}";

            var _response = await Client.SearchWithMongoQueryAsync("User", Constants.DefaultPageNo, Constants.DefaultPageSize, SearchQuery);

            if (_response.StatusCode != 200)
            {
                alertmessage = _response.Result.Message;
                notificationAlert.Show();
                uniqueEmployeeCodeCheck = false;
            }
            else
            {
                var employeeCodes = JsonConvert.DeserializeObject<List<UserViewModel>>(_response.Result.Result.ToString()).Select(x => x.EmployeeCode.ToLower()).ToList();
                if (employeeCodes.Contains(userDetails.EmployeeCode.Trim().ToLower()))
                {
                    e.ErrorText = "Employee Code already exists";
                    e.Status = ValidationStatus.Error;
                    uniqueEmployeeCodeCheck = false;
                    return;
                }
                else
                {
                    uniqueEmployeeCodeCheck = true;
                }
            }
        }

        /// <summary>
        /// The join date is required; the check reads the joinDate field, not the validator's
        /// value.
        /// </summary>
        private async Task ValidateJoinDate(ValidatorEventArgs e, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!joinDate.HasValue)
            {
                e.ErrorText = "Enter join date";
                e.Status = ValidationStatus.Error;
                return;
            }
        }

        /// <summary>
        /// Looks up active regions whose Name starts with the typed text. Example: typing "Ea"
        /// sends {"Active":true,"Name":/^Ea/i}. An empty result keeps the previous list so the box
        /// does not go blank.
        /// </summary>
        private async Task OnRegionInputChanged(ChangeEventArgs changeEventArgs)
        {
            string searchResults = await LoadOtherCollections("Region", "Name", changeEventArgs.Value);

            if (!string.IsNullOrEmpty(searchResults))
            {
                var regionsList = JsonConvert.DeserializeObject<List<RegionViewModel>>(searchResults);

                if (regionsList.Any())
                {
                    regions.Clear();
                    regions = regionsList;
                }
            }
        }

        /// <summary>
        /// Same search on the "Role" collection by RoleName.
        /// </summary>
        private async Task OnRoleInputChanged(ChangeEventArgs changeEventArgs)
        {
            string searchResults = await LoadOtherCollections("Role", "RoleName", changeEventArgs.Value);

            if (!string.IsNullOrEmpty(searchResults))
            {
                var rolesList = JsonConvert.DeserializeObject<List<RoleViewModel>>(searchResults);

                if (rolesList.Any())
                {
                    roles.Clear();
                    roles = rolesList;
                }
            }
        }

        /// <summary>
        /// Manager search runs against "User" by Name only, so typing a surname finds nothing.
        /// </summary>
        private async Task OnManagerInputChanged(ChangeEventArgs changeEventArgs)
        {
            string searchResults = await LoadOtherCollections("User", "Name", changeEventArgs.Value);

            if (!string.IsNullOrEmpty(searchResults))
            {
                var managersList = JsonConvert.DeserializeObject<List<UserViewModel>>(searchResults);

                if (managersList.Any())
                {
                    managers.Clear();
                    managers = managersList;
                }
            }
        }

        /// <summary>
        /// Same search on "TerminationReason" by Name.
        /// </summary>
        private async Task OnTerminationReasonInputChanged(ChangeEventArgs changeEventArgs)
        {
            string searchResults = await LoadOtherCollections("TerminationReason", "Name", changeEventArgs.Value);

            if (!string.IsNullOrEmpty(searchResults))
            {
                var terminationReasonList = JsonConvert.DeserializeObject<List<TerminationReasonViewModel>>(searchResults);

                if (terminationReasonList.Any())
                {
                    terminationReasons.Clear();
                    terminationReasons = terminationReasonList;
                }
            }
        }

        /// <summary>
        /// Same rule as LoadOtherCollections, needing at least two characters and matching the name
        /// prefix among active campaigns, but it goes through SearchWithMongoQueryAIgentAsync and
        /// handles the payload inline.
        /// </summary>
        private async Task OnCampaignInputChanged(ChangeEventArgs changeEventArgs)
        {
            if (changeEventArgs.Value != null)
            {
                string searchString = changeEventArgs.Value.ToString();

                if (!string.IsNullOrEmpty(searchString) && searchString.Length > 1)
                {
                    string SearchQuery = "{\"Active\":true,\"CampaignName\":/^" + EscapeQueryValue(searchString) + "/i}";

                    var response = await Client.SearchWithMongoQueryAIgentAsync("Campaign", Constants.DefaultPageNo, Constants.DefaultPageSize, SearchQuery);

                    if (response.StatusCode != 200)
                    {
                        // A failed campaign search only sets the message, and no Show call follows
                        // in this method.
                        alertmessage = response.Result.Message;
                    }
                    else
                    {
                        var campaignsList = JsonConvert.DeserializeObject<List<CampaignViewModel>>(response.Result.Result.ToString());

                        if (campaignsList.Any())
                        {
                            campaigns.Clear();
                            campaigns = campaignsList;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads up to DefaultMaxPageSize active user features and maps each to a SelectViewModel
        /// for the Select2 box. An empty result sets "No Data Found" and leaves userFeatures as it
        /// was.
        /// </summary>
        private async Task LoadUserFeatures()
        {
            string SearchQuery = "{\"Active\":true}";

            var _response = await Client.SearchWithMongoQueryAsync("UserFeatures", Constants.DefaultPageNo, Constants.DefaultMaxPageSize, SearchQuery);

            if (_response.StatusCode != 200)
            {
                alertmessage = _response.Result.Message;
                return;
            }

            var features = JsonConvert.DeserializeObject<List<UserFeaturesViewModel>>(_response.Result.Result.ToString());
            if (features.Any())
            {
                userFeatures = new List<SelectViewModel>();

                foreach (var item in features)
                {
                    SelectViewModel select = new SelectViewModel
                    {
                        Text = item.Name,
                        Value = item._id
                    };

                    userFeatures.Add(select);
                }
            }
            else
            {
                alertmessage = "No Data Found";
                return;
            }
        }

        /// <summary>
        /// Loads active user statuses; an empty result leaves the list empty and sets "No Data
        /// Found".
        /// </summary>
        private async Task LoadUserStatus()
        {
            string SearchQuery = "{\"Active\":true}";

            var _response = await Client.SearchWithMongoQueryAsync("UserStatus", Constants.DefaultPageNo, Constants.DefaultMaxPageSize, SearchQuery);

            if (_response.StatusCode != 200)
            {
                alertmessage = _response.Result.Message;
                return;
            }

            var _userStatus = JsonConvert.DeserializeObject<List<UserStatusViewModel>>(_response.Result.Result.ToString());
            if (_userStatus.Any())
            {
                userStatus = _userStatus;
            }
            else
            {
                alertmessage = "No Data Found";
                return;
            }
        }

        /// <summary>
        /// Loads active user types the same way as statuses.
        /// </summary>
        private async Task LoadUserType()
        {
            string SearchQuery = "{\"Active\":true}";

            var _response = await Client.SearchWithMongoQueryAsync("UserType", Constants.DefaultPageNo, Constants.DefaultMaxPageSize, SearchQuery);

            if (_response.StatusCode != 200)
            {
                alertmessage = _response.Result.Message;
                return;
            }

            var _userType = JsonConvert.DeserializeObject<List<UserTypeViewModel>>(_response.Result.Result.ToString());
            if (_userType.Any())
            {
                userTypes = _userType;
            }
            else
            {
                alertmessage = "No Data Found";
                return;
            }
        }

        /// <summary>
        /// Returns the raw JSON text of active records in CollectionName whose SearchField starts
        /// with the typed text, or an empty string. Null input or fewer than two characters sends
        /// no request, for example "E" returns "" at once; a failed request sets alertmessage and
        /// also returns "".
        /// </summary>
        private async Task<string> LoadOtherCollections(string CollectionName, string SearchField, object SearchValue)
        {
            if (SearchValue != null)
            {
                string searchString = SearchValue.ToString();

                if (!string.IsNullOrEmpty(searchString) && searchString.Length > 1)
                {
                    string SearchQuery = "{\"Active\":true,\"" + SearchField + "\":/^" + EscapeQueryValue(searchString) + "/i}";

                    var response = await Client.SearchWithMongoQueryAsync(CollectionName, Constants.DefaultPageNo, Constants.DefaultPageSize, SearchQuery);

                    if (response.StatusCode != 200)
                    {
                        alertmessage = response.Result.Message;
                    }
                    else
                    {
                        return response.Result.Result.ToString();
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Fetches one record by id and returns its JSON text, or an empty string after setting
        /// alertmessage on a failed request.
        /// </summary>
        private async Task<string> GetOtherCollectionSelectedData(string CollectionName, string IdValue)
        {
            var _response = await Client.GetModuleAsync(CollectionName, IdValue);

            if (_response.StatusCode != 200)
            {
                alertmessage = _response.Result.Message;
            }
            else
            {
                return _response.Result.Result.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// In edit mode, looks up each assigned item, sets its caption, and adds it to the matching
        /// list so the autocomplete can show it and its validator finds the id. Status, type and
        /// feature selections come from lists already loaded in OnInitializedAsync, which is why
        /// this method runs after them.
        /// </summary>
        private async Task BindAutoCompleteInEditMode(UserViewModel userViewModel)
        {
            var moduleRegion = JsonConvert.DeserializeObject<RegionViewModel>(await GetOtherCollectionSelectedData("Region", userViewModel.RegionId));
            if (moduleRegion != null)
            {
                selectedRegionAutoCompleteText = moduleRegion.Name;
                regions.Add(moduleRegion);
            }

            var moduleRole = JsonConvert.DeserializeObject<RoleViewModel>(await GetOtherCollectionSelectedData("Role", userViewModel.RoleId));
            if (moduleRole != null)
            {
                selectedRoleAutoCompleteText = moduleRole.RoleName;
                roles.Add(moduleRole);
            }

            // The termination reason is looked up only when the user has one.
            if (!string.IsNullOrEmpty(userViewModel.TerminationReasonId))
            {
                var moduleTerminationReason = JsonConvert.DeserializeObject<TerminationReasonViewModel>(await GetOtherCollectionSelectedData("TerminationReason", userViewModel.TerminationReasonId));
                if (moduleTerminationReason != null)
                {
                    selectedTerminationReasonAutoCompleteText = moduleTerminationReason.Name;
                    terminationReasons.Add(moduleTerminationReason);
                }
            }


            // The campaign is found by ObjectId through the campaign search and only if it is
            // active; an inactive one leaves the caption empty and the campaign out of the list.
            var campaignQuery = "{\"Active\":true,\"_id\":ObjectId(\"" + userViewModel.CampaignId + "\")}";
            var _response = await Client.SearchWithMongoQueryAIgentAsync("Campaign", Constants.DefaultPageNo, Constants.DefaultPageSize, campaignQuery);

            if (_response.StatusCode != 200)
            {
                alertmessage = _response.Result.Message;
            }
            else
            {
                var campaignList = JsonConvert.DeserializeObject<List<CampaignViewModel>>(_response.Result.Result.ToString());
                if (campaignList.Any())
                {
                    var module = campaignList.FirstOrDefault();
                    selectedCampaignAutoCompleteText = module.CampaignName;
                    campaigns.Add(module);
                }
            }


            // The manager caption uses Name and Surname, matching the text selector of the manager
            // autocomplete.
            var moduleUserManager = JsonConvert.DeserializeObject<UserViewModel>(await GetOtherCollectionSelectedData("User", userViewModel.ManagerUserId));
            if (moduleUserManager != null)
            {
                selectedManagerAutoCompleteText = moduleUserManager.Name + " " + moduleUserManager.Surname;
                managers.Add(moduleUserManager);
            }

            // Resolved from the preloaded list; an unknown id leaves the caption null.
            if (!string.IsNullOrEmpty(userViewModel.UserStatusId))
            {
                selectedStatusAutoCompleteText = userStatus.FirstOrDefault(i => i._id == userViewModel.UserStatusId)?.Name;
            }

            if (!string.IsNullOrEmpty(userViewModel.UserTypeId))
            {
                selectedTypeAutoCompleteText = userTypes.FirstOrDefault(i => i._id == userViewModel.UserTypeId)?.Name;
            }

            // Keeps only the loaded features whose Value is among the saved ids, so ids of
            // inactive or missing features are dropped from the selection.
            if(userDetails.UserFeatureIds != null)
            {
                SelectedUserFeatures = userFeatures.Where(x => userDetails.UserFeatureIds.Contains(x.Value)).ToList();
            }
        }

        /// <summary>
        /// Records who changed the user and when, adding a previous and current value pair only for
        /// the ids that differ from their baselines. It is flattened by reflection like the user
        /// record and posted to "UserAuditEntry"; the response is not checked.
        /// </summary>
        private async Task UserAuditEntryLog()
        {
            UserAuditEntryViewModel userAuditEntryView = new UserAuditEntryViewModel { UserId = userDetails._id, UpdatedBy = AccountService.UserId, UpdatedDate = DateTime.Now };

            if (!previousRoleId.Equals(userDetails.RoleId))
                userAuditEntryView.RoleId = new UserAuditField { PreviousValue = previousRoleId, CurrentValue = userDetails.RoleId };

            if (!previousCampaignId.Equals(userDetails.CampaignId))
                userAuditEntryView.CampaignId = new UserAuditField { PreviousValue = previousCampaignId, CurrentValue = userDetails.CampaignId };

            if (!previousUserTypeId.Equals(userDetails.UserTypeId))
                userAuditEntryView.UserTypeId = new UserAuditField { PreviousValue = previousUserTypeId, CurrentValue = userDetails.UserTypeId };

            var JsonData = userAuditEntryView.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).ToDictionary(prop => prop.Name, prop => prop.GetValue(userAuditEntryView, null));

            var addModuleRequest = new AddModuleRequest();
            foreach (var item in JsonData)
            {
                addModuleRequest.Add(item.Key, item.Value);
            }

            await Client.CreateorUpdateModuleCollectionAsync("UserAuditEntry", new List<AddModuleRequest> { addModuleRequest });
        }
    }
}
