/*
 * Renders a Blazorise form that creates or edits an attendance configuration: a role, an access
 * level and a freeze time. The render tree is built by hand from the private Build* methods.
 * OnInitializedAsync makes sure a user is known, loads active roles into the autocomplete and,
 * when an Id is routed in, loads the stored record into the shared view model. The role field's
 * async validator queries existing configurations and sets uniqueCheck, which OnSubmit requires
 * before it sends the model's properties to the API and navigates back to the list. Errors from
 * any step are routed through alertmessage to a single danger alert.
 */
namespace UserManagementStaticApp.Pages.AttendanceConfiguration
{
    using Blazorise;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Authorization;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Routing;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
    using Microsoft.JSInterop;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components.Rendering;
    using Newtonsoft.Json;
    using UserManagementStaticApp.Helper;
    using UserManagementStaticApp.Services;
    using UserManagementStaticApp.ViewModel;

    /// <summary>
    /// Both routes map to this component. The edit route fills Id, and a non-empty Id switches
    /// header, button text, validation and audit fields to edit behaviour.
    /// </summary>
    [Authorize]
    [Route("/AttendanceConfiguration/Create")]
    [Route("/AttendanceConfiguration/Edit/{Id}")]
    public class CreateAttendanceConfiguration : ComponentBase
    {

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
        [Inject]
        private UserManagementApiServiceClient Client { get; set; }

        /// <summary>
        /// Captured by the reference capture in BuildCard. It stays null while the loader is shown,
        /// because the card is not rendered then.
        /// </summary>
        Validations validations;
        private Alert notificationAlert;
        private AlertDescription notificationAlertDescription;
        private string alertmessage = string.Empty;
        /// <summary>
        /// Set once the first error has been shown from OnAfterRenderAsync, so that later renders
        /// do not show the alert again. Later errors call notificationAlert.Show directly.
        /// </summary>
        private bool alertShown;
        private AttendanceConfigurationViewModel attendanceConfigurationViewModel = new AttendanceConfigurationViewModel();
        private string header = "Create Attendance Configuration";
        private string buttonText = "Create and Save";
        private bool isEdit = false;
        /// <summary>
        /// Stays false until the role validator confirms the chosen role has no other
        /// configuration. Until then OnSubmit does nothing, even if every field passes validation.
        /// </summary>
        private bool uniqueCheck;

        [Parameter]
        public string Id { get; set; }

        private bool pageProgressVisible;
        private string selectedRoleAutoCompleteText { get; set; }
        /// <summary>
        /// The RoleId loaded in edit mode. The validator compares against it so that keeping the
        /// record's own role skips the uniqueness search.
        /// </summary>
        private string previousRole = string.Empty;
        /// <summary>
        /// Value bound to the access select. In edit mode it is restored from the first stored
        /// feature.
        /// </summary>
        private string roleAccessValue = string.Empty;

        /// <summary>
        /// Access levels ordered from broadest to narrowest. The leading empty entry renders a
        /// blank option, which RoleAccessChangedHandler maps to an empty feature list.
        /// </summary>
        string[] roleAccessTypes = new string[] {"", "Admin","Complete","Verify","Save" };

        private List<SelectViewModel> roles = new List<SelectViewModel>();

        
        /// <summary>
        /// Adapts the model's FreezeTime, stored as a number of hours, to the nullable TimeSpan
        /// that TimeEdit binds to. For example, 8.5 reads as 08:30, and setting 08:30 stores 8.5.
        /// Setting null stores 0.
        /// </summary>
        private TimeSpan? freezeTime
        {
            get
            {
                return TimeSpan.FromHours(attendanceConfigurationViewModel.FreezeTime);
            }
            set
            {
               attendanceConfigurationViewModel.FreezeTime = value.GetValueOrDefault().TotalHours;
            }
        }

        /// <summary>
        /// Lays out one row and one column holding either the loading spinner or the card. The
        /// alert is added after the row, so it is in the tree even while loading and
        /// notificationAlert can be captured for OnAfterRenderAsync.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Row>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(rowBuilder =>
            {
                rowBuilder.OpenComponent<Column>(2);
                rowBuilder.AddAttribute(3, "ChildContent", (RenderFragment)(columnBuilder =>
                {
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
                        // Returning here leaves out the form while data is loading, so no submit
                        // can start before roles or the edited record are in place.
                        return;
                    }
                    BuildCard(columnBuilder);
                }));
                rowBuilder.CloseComponent();
            }));
            builder.CloseComponent();
            BuildNotificationAlert(builder);
        }

        private void BuildCard(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(11);
            builder.AddAttribute(12, "Margin", Margin.Is4.OnY);
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(cardBuilder =>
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

                cardBuilder.OpenComponent<CardBody>(29);
                cardBuilder.AddAttribute(30, "ChildContent", (RenderFragment)(bodyBuilder =>
                {
                    // Auto mode validates fields as they change. ValidateOnLoad is false so that
                    // an empty new form shows no errors before the user touches it.
                    bodyBuilder.OpenComponent<Validations>(31);
                    bodyBuilder.AddAttribute(32, "Mode", ValidationMode.Auto);
                    bodyBuilder.AddAttribute(33, "ValidateOnLoad", false);
                    bodyBuilder.AddAttribute(34, "ChildContent", (RenderFragment)(validationsBuilder =>
                    {
                        BuildRoleField(validationsBuilder);
                        BuildRoleAccessField(validationsBuilder);
                        BuildFreezeTimeField(validationsBuilder);
                    }));
                    // Keeps the Validations instance so that OnSubmit can call ValidateAll and
                    // ClearAll on it.
                    bodyBuilder.AddComponentReferenceCapture(95, value => validations = (Validations)value);
                    bodyBuilder.CloseComponent();

                    bodyBuilder.OpenComponent<Button>(97);
                    bodyBuilder.AddAttribute(98, "Color", Color.Success);
                    bodyBuilder.AddAttribute(99, "Clicked", EventCallback.Factory.Create(this, OnSubmit));
                    bodyBuilder.AddAttribute(100, "ChildContent", (RenderFragment)(buttonBuilder =>
                    {
                        buttonBuilder.AddContent(101, buttonText);
                    }));
                    bodyBuilder.CloseComponent();
                }));
                cardBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void BuildRoleField(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Field>(35);
            builder.AddAttribute(36, "Horizontal", true);
            builder.AddAttribute(37, "ChildContent", (RenderFragment)(fieldBuilder =>
            {
                fieldBuilder.OpenComponent<FieldLabel>(38);
                fieldBuilder.AddAttribute(39, "ColumnSize", ColumnSize.IsFull.OnTablet.Is2.OnDesktop);
                fieldBuilder.AddAttribute(40, "ChildContent", (RenderFragment)(labelBuilder =>
                {
                    labelBuilder.AddContent(41, "Role");
                }));
                fieldBuilder.CloseComponent();

                fieldBuilder.OpenComponent<FieldBody>(43);
                fieldBuilder.AddAttribute(44, "ColumnSize", ColumnSize.IsFull.OnTablet.Is10.OnDesktop);
                fieldBuilder.AddAttribute(45, "ChildContent", (RenderFragment)(bodyBuilder =>
                {
                    // Autocomplete over the loaded active roles. It shows RoleName and yields the
                    // role _id as its value, which RoleSearchHandler writes into the model's
                    // RoleId.
                    bodyBuilder.OpenComponent<Blazorise.Components.Autocomplete<SelectViewModel, string>>(46);
                    bodyBuilder.AddAttribute(47, "Data", roles);
                    bodyBuilder.AddAttribute(48, "TextField", new Func<SelectViewModel, string>(item => item.Text));
                    bodyBuilder.AddAttribute(49, "ValueField", new Func<SelectViewModel, string>(item => item.Value));
                    bodyBuilder.AddAttribute(50, "SelectedValue", attendanceConfigurationViewModel.RoleId);
                    bodyBuilder.AddAttribute(51, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, RoleSearchHandler));
                    bodyBuilder.AddAttribute(52, "Filter", Blazorise.Components.AutocompleteFilter.StartsWith);
                    // The cancellation token is not passed on, so a validation already running
                    // continues even if the component would cancel it.
                    bodyBuilder.AddAttribute(53, "AsyncValidator", new Func<ValidatorEventArgs, CancellationToken, Task>((e, cancellationToken) => IsValidConfigValue(e)));
                    bodyBuilder.AddAttribute(54, "Placeholder", "Select Role");
                    // The visible text is kept separately from the selected id so that, in edit
                    // mode, the role name looked up in OnInitializedAsync can be shown for the
                    // stored RoleId.
                    bodyBuilder.AddAttribute(55, "SelectedText", selectedRoleAutoCompleteText);
                    bodyBuilder.AddAttribute(56, "SelectedTextChanged", EventCallback.Factory.Create<string>(this, value => { selectedRoleAutoCompleteText = value; }));
                    bodyBuilder.CloseComponent();
                }));
                fieldBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void BuildRoleAccessField(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Field>(58);
            builder.AddAttribute(59, "Horizontal", true);
            builder.AddAttribute(60, "ChildContent", (RenderFragment)(fieldBuilder =>
            {
                fieldBuilder.OpenComponent<FieldLabel>(61);
                fieldBuilder.AddAttribute(62, "ColumnSize", ColumnSize.IsFull.OnTablet.Is2.OnDesktop);
                fieldBuilder.AddAttribute(63, "ChildContent", (RenderFragment)(labelBuilder =>
                {
                    labelBuilder.AddContent(64, "Role Access");
                }));
                fieldBuilder.CloseComponent();

                fieldBuilder.OpenComponent<FieldBody>(66);
                fieldBuilder.AddAttribute(67, "ColumnSize", ColumnSize.IsFull.OnTablet.Is10.OnDesktop);
                fieldBuilder.AddAttribute(68, "ChildContent", (RenderFragment)(bodyBuilder =>
                {
                    bodyBuilder.OpenComponent<Select<string>>(69);
                    bodyBuilder.AddAttribute(70, "SelectedValue", roleAccessValue);
                    bodyBuilder.AddAttribute(71, "Style", "width:150px");
                    bodyBuilder.AddAttribute(72, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, RoleAccessChangedHandler));
                    bodyBuilder.AddAttribute(73, "ChildContent", (RenderFragment)(selectBuilder =>
                    {
                        // Each SelectItem reuses the same sequence number. The render tree diff
                        // then matches items by position within the loop.
                        foreach (var roleAccessType in roleAccessTypes)
                        {
                            selectBuilder.OpenComponent<SelectItem<string>>(74);
                            selectBuilder.AddAttribute(75, "Value", roleAccessType);
                            selectBuilder.AddAttribute(76, "ChildContent", (RenderFragment)(itemBuilder =>
                            {
                                itemBuilder.AddContent(77, roleAccessType);
                            }));
                            selectBuilder.CloseComponent();
                        }
                    }));
                    bodyBuilder.CloseComponent();
                }));
                fieldBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void BuildFreezeTimeField(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Field>(79);
            builder.AddAttribute(80, "Horizontal", true);
            builder.AddAttribute(81, "ChildContent", (RenderFragment)(fieldBuilder =>
            {
                fieldBuilder.OpenComponent<FieldLabel>(82);
                fieldBuilder.AddAttribute(83, "ColumnSize", ColumnSize.IsFull.OnTablet.Is2.OnDesktop);
                fieldBuilder.AddAttribute(84, "ChildContent", (RenderFragment)(labelBuilder =>
                {
                    labelBuilder.AddContent(85, "Freeze Time");
                }));
                fieldBuilder.CloseComponent();

                fieldBuilder.OpenComponent<FieldBody>(87);
                // The body is narrower than in the other fields, sized to the time picker.
                fieldBuilder.AddAttribute(88, "ColumnSize", ColumnSize.IsFull.OnTablet.Is2.OnDesktop);
                fieldBuilder.AddAttribute(89, "ChildContent", (RenderFragment)BuildFreezeTimeEdit);
                fieldBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void BuildFreezeTimeEdit(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TimeEdit<TimeSpan?>>(90);
            builder.AddAttribute(91, "Step", 0);
            // Reads and writes go through the freezeTime adapter, so the model always holds hours
            // rather than a TimeSpan.
            builder.AddAttribute(92, "Time", freezeTime);
            builder.AddAttribute(93, "TimeChanged", EventCallback.Factory.Create<TimeSpan?>(this, value => { freezeTime = value; }));
            // Gives TimeEdit an expression naming the bound value, which the component uses to tie
            // the field to validation.
            builder.AddAttribute(94, "TimeExpression", (Expression<Func<TimeSpan?>>)(() => freezeTime));
            builder.CloseComponent();
        }

        /// <summary>
        /// Danger alert with a fixed heading and the current alertmessage as its body. It starts
        /// hidden and is shown by OnAfterRenderAsync, OnSubmit or SearchRole.
        /// </summary>
        private void BuildNotificationAlert(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Alert>(103);
            builder.AddAttribute(104, "Color", Color.Danger);
            builder.AddAttribute(105, "ChildContent", (RenderFragment)(alertBuilder =>
            {
                alertBuilder.OpenComponent<AlertDescription>(106);
                alertBuilder.AddAttribute(107, "ChildContent", (RenderFragment)(descriptionBuilder =>
                {
                    descriptionBuilder.AddMarkupContent(108, "\n        An Error Occurred\n    ");
                }));
                // The description reference is captured here, but no other member in this class
                // reads it.
                alertBuilder.AddComponentReferenceCapture(109, value => notificationAlertDescription = (AlertDescription)value);
                alertBuilder.CloseComponent();

                alertBuilder.OpenComponent<AlertMessage>(111);
                alertBuilder.AddAttribute(112, "ChildContent", (RenderFragment)(messageBuilder =>
                {
                    messageBuilder.AddContent(113, alertmessage);
                }));
                alertBuilder.CloseComponent();

                alertBuilder.OpenComponent<CloseButton>(115);
                alertBuilder.CloseComponent();
            }));
            builder.AddComponentReferenceCapture(116, value => notificationAlert = (Alert)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Loads everything the form needs before its first full render. Order matters: roles must
        /// be filled before the edit branch, because that branch looks up the display text of the
        /// stored RoleId in roles. Every failure path hides the loader and leaves its message in
        /// alertmessage, which OnAfterRenderAsync then shows.
        /// </summary>
        override protected async Task OnInitializedAsync()
        {
            try
            {
                pageProgressVisible = true;

                // Initialize is only attempted when no user id is cached yet.
                if (string.IsNullOrEmpty(AccountService?.UserId))
                {
                    await AccountService.Initialize();
                }

                // If initialization still yields no user, the page stops here. Roles are then
                // never loaded, so every role selection fails validation.
                if (AccountService.UserId == null || string.IsNullOrEmpty(AccountService?.UserId))
                {
                    alertmessage = "User not found";
                    pageProgressVisible = false;
                    return;
                }

                // Mongo-style filter that limits roles to active ones, fetched as a single page of
                // Constants.DefaultMaxPageSize.
                string searchVal = "{\"Active\":true}";
                var roleResp = await Client.SearchWithMongoQueryAsync("Role", Constants.DefaultPageNo, Constants.DefaultMaxPageSize, searchVal);
                // The loader is hidden before the status check, so both the error and success
                // paths reveal the form.
                pageProgressVisible = false;
                if (roleResp.StatusCode != 200)
                {
                    alertmessage = roleResp.Result.Message;
                }
                else
                {
                    // The nested Result holds the JSON payload. It is turned back into text and
                    // deserialized as a role list.
                    var roleData = JsonConvert.DeserializeObject<List<RoleViewModel>>(roleResp.Result.Result.ToString());
                    if(roleData.Any())
                    {
                        foreach(var role in roleData)
                        {
                            SelectViewModel roleSelect = new SelectViewModel { Text = role.RoleName, Value = role._id };
                            roles.Add(roleSelect);
                        }
                    }
                }

                // Edit mode. The header and button text change, and the loader is shown again
                // while the stored record is fetched.
                if (!String.IsNullOrEmpty(Id))
                {
                    this.header = "Edit Attendance Configuration";
                    this.buttonText = "Update and Save";
                    pageProgressVisible = true;
                    var response = await Client.GetModuleAsync("AttendanceConfiguration", this.Id);
                    if (response.StatusCode != 200)
                    {
                        alertmessage = response.Result.Message;
                    }
                    else
                    {
                        var data = JsonConvert.DeserializeObject<AttendanceConfigurationViewModel>(response.Result.Result.ToString());
                        // A missing body or an empty _id is treated as not found, and the form
                        // then stays on the blank model.
                        if (data != null && !String.IsNullOrEmpty(data._id))
                        {
                            attendanceConfigurationViewModel = data;
                            previousRole = data.RoleId;
                            // This stays null when the stored role is not among the active roles
                            // loaded above.
                            selectedRoleAutoCompleteText = roles.Where(i => i.Value == data.RoleId).Select(x=>x.Text).FirstOrDefault();
                            // RoleAccessChangedHandler always puts the chosen level first, so the
                            // first stored feature restores the dropdown. For example,
                            // ["Verify","Save"] selects Verify.
                            roleAccessValue = attendanceConfigurationViewModel.Features.FirstOrDefault();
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
                alertmessage = ex.Message;
                pageProgressVisible = false;
            }            
        }
        /// <summary>
        /// Shows the alert after the render that first has both a captured alert and a message. The
        /// alertShown flag limits this path to a single showing.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!alertShown && !string.IsNullOrEmpty(alertmessage))
            {
                alertShown = true;
                await Task.Run(() =>
                {
                    this.notificationAlert.Show();
                });
            }
        }
        /// <summary>
        /// Saves the model only when all fields validate and the role's uniqueness check has
        /// passed. On success it leaves for the list page. On a failed API status, or on any
        /// exception, it stays on the page and shows the message.
        /// </summary>
        private async Task OnSubmit()
        {
            try
            {
                if (validations.ValidateAll() && uniqueCheck)
                {
                    validations.ClearAll();
                    // In edit mode only the updated audit fields are stamped. In create mode only
                    // the creation fields are stamped, using the local clock.
                    if (!String.IsNullOrEmpty(Id))
                    {
                        attendanceConfigurationViewModel.UpdatedBy = AccountService.UserId;
                        attendanceConfigurationViewModel.UpdatedDate = DateTime.Now;
                    }
                    else
                    {
                        attendanceConfigurationViewModel.CreatedBy = AccountService.UserId;
                        attendanceConfigurationViewModel.CreateDate = DateTime.Now;
                    }

                    // Every public property of the view model, including _id, Features and the
                    // audit fields, is copied by name into the request. Adding a property to the
                    // view model therefore also sends it.
                    Dictionary<string, object> columnData = attendanceConfigurationViewModel.GetType().GetProperties().ToDictionary(prop => prop.Name, prop => prop.GetValue(attendanceConfigurationViewModel, null));
                    var addModuleRequest = new AddModuleRequest();

                    foreach (var data in columnData)
                    {
                        addModuleRequest.Add(data.Key, data.Value);
                    }

                    // The API takes a collection, so the single record is wrapped in a one-element
                    // list.
                    var list = new List<AddModuleRequest>();
                    list.Add(addModuleRequest);

                    pageProgressVisible = true;

                    var response = await Client.CreateorUpdateModuleCollectionAsync("AttendanceConfiguration", list);

                    pageProgressVisible = false;

                    if (response.StatusCode != 200)
                    {
                        alertmessage = response.Result.Message;
                        this.notificationAlert.Show();

                        return;
                    }

                    // Navigation happens only after a 200 status. Any other status returns earlier
                    // with the alert shown.
                    NavigationManager.NavigateTo("/AttendanceConfiguration", false);
                }
            }
            catch (Exception ex)
            {
                alertmessage = ex.Message;
                this.notificationAlert.Show();
                pageProgressVisible = false;
            }
        }
        /// <summary>
        /// Back navigation to the list. Unsaved changes are dropped and no validation runs.
        /// </summary>
        private async Task OnBack()
        {
            NavigationManager.NavigateTo("/AttendanceConfiguration", false);
        }

        /// <summary>
        /// Checks whether an active configuration already uses the role. It returns empty text when
        /// the role is unique, and otherwise returns error text that the validator shows.
        /// Serializing the id quotes and escapes it inside the filter: "abc" gives
        /// {"Active":true,"RoleId":"abc"}, and null is sent as an empty string.
        /// </summary>
        private async Task<string> SearchRole(string roleId)
        {
            string searchVal = "{\"Active\":true,\"RoleId\":" + JsonConvert.SerializeObject(roleId ?? string.Empty) + "}";
            var response = await Client.SearchWithMongoQueryAsync("AttendanceConfiguration", Constants.DefaultPageNo, Constants.DefaultMaxPageSize, searchVal);
            if (response.StatusCode != 200)
            {
                alertmessage = response.Result.Message;
                this.notificationAlert.Show();
                // A failed search returns its message as non-empty text, so the caller marks the
                // field invalid. uniqueCheck keeps its previous value.
                return response.Result.Message;
            }
            var data = JsonConvert.DeserializeObject<List<AttendanceConfigurationViewModel>>(response.Result.Result.ToString());
            // The comparison uses the model's current RoleId rather than the roleId argument.
            if (data.Any(x => x.RoleId == attendanceConfigurationViewModel.RoleId))
            {
                uniqueCheck = false;
                return "Role name already exists";
            }
            else
            {
                uniqueCheck = true;
                return "";
            }
        }
        /// <summary>
        /// Validates the role selection in two stages. The value must be non-empty and one of the
        /// loaded role ids; otherwise the error is "Select Role". After that, the role must be
        /// unique, checked through SearchRole. The outcome decides both the field status and
        /// uniqueCheck, which OnSubmit depends on.
        /// </summary>
        private async Task IsValidConfigValue(ValidatorEventArgs e)
        {
            e.Status = !String.IsNullOrEmpty(e.Value?.ToString()) && roles.Any(x=>x.Value == e.Value.ToString()) ? ValidationStatus.Success : ValidationStatus.Error;

            if (e.Status == ValidationStatus.Error)
            {
                e.ErrorText = "Select Role";
            }
            else if (!String.IsNullOrEmpty(Id))
            {
                // An unchanged role, compared trimmed and case-insensitively, skips the search,
                // since the record being edited could itself match it. Only a different role is
                // checked against existing configurations.
                if (!String.Equals(previousRole.Trim().ToLower(), attendanceConfigurationViewModel.RoleId.Trim().ToLower()))
                {
                    string searchResult = await SearchRole(e.Value?.ToString());
                    e.Status = String.IsNullOrEmpty(searchResult) ? ValidationStatus.Success : ValidationStatus.Error;
                    e.ErrorText = searchResult;
                }
                else
                {
                    e.Status = ValidationStatus.Success;
                    // Submitting is allowed again for the original role, even if an earlier check
                    // of a different role had set uniqueCheck to false.
                    uniqueCheck = true;
                }
            }
            else
            {
                // In create mode every valid selection is checked against existing configurations.
                string searchResult = await SearchRole(e.Value?.ToString());
                e.Status = String.IsNullOrEmpty(searchResult) ? ValidationStatus.Success : ValidationStatus.Error;
                e.ErrorText = searchResult;
            }
        }

        /// <summary>
        /// Writes the selected role id into the model. The async validator reads this RoleId when
        /// comparing against previousRole and existing records.
        /// </summary>
        void RoleSearchHandler(string newValue)
        {
            attendanceConfigurationViewModel.RoleId = newValue;
        }

        /// <summary>
        /// Turns the chosen access level into the model's feature list. Each level includes itself
        /// and every narrower level after it in roleAccessTypes. For example, Complete gives
        /// Complete, Verify and Save, and Admin gives all four non-empty entries. A new list
        /// replaces the old one on every change, so earlier choices never remain.
        /// </summary>
        void RoleAccessChangedHandler(string newValue)
        {
            roleAccessValue = newValue;
            attendanceConfigurationViewModel.Features = new List<string>();
            switch (newValue)
            {
                case "Admin":
                    attendanceConfigurationViewModel.Features.AddRange(roleAccessTypes.Where(x => !string.IsNullOrEmpty(x)).ToList());
                    break;
                case "Complete":
                    attendanceConfigurationViewModel.Features.AddRange(new string[] { "Complete", "Verify", "Save" });
                    break;
                case "Verify":
                    attendanceConfigurationViewModel.Features.AddRange(new string[] { "Verify", "Save" });
                    break;
                case "Save":
                    attendanceConfigurationViewModel.Features.AddRange(new string[] { "Save" });
                    break;
                // The blank option, or any other value, leaves the feature list empty.
                default:
                    attendanceConfigurationViewModel.Features.Clear();
                    break;
            }
        }
    }
}
