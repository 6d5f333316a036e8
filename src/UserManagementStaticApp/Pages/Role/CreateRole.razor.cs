/*
 * A Blazor page that both creates and edits a role, choosing the mode by whether the Id route
 * parameter is set. On start it makes sure the account service has a user, and in edit mode it
 * loads the role and remembers its original name. Validating the role name runs ValidateRole,
 * which calls SearchRole to look for an active role with the same name and sets uniqueCheck.
 * OnSubmit sends the role to the API only when all validations pass and uniqueCheck is true, then
 * returns to the role list. Errors go into alertmessage and are shown through notificationAlert.
 */
using Blazorise;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UserManagementStaticApp.Helper;
using UserManagementStaticApp.Services;
using UserManagementStaticApp.ViewModel;

namespace UserManagementStaticApp.Pages.Role
{
    [Authorize]
    [Route("/Role/Create")]
    [Route("/Role/Edit/{Id}")]
    public partial class CreateRole
    {
        #region Properties
        [Inject] private IAccountService AccountService { get; set; }
        [Inject] ILocalStorageService LocalStorage { get; set; }
        [Inject] private SignOutSessionStateManager SignOutManager { get; set; }
        [Inject] private NavigationManager Navigation { get; set; }
        [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        [Inject] private NavigationManager NavigationManager { get; set; }
        [Inject] private UserManagementApiServiceClient Client { get; set; }

        /// <summary>
        /// Holds the latest error text. A message set during initialization is shown once by
        /// OnAfterRenderAsync, while later messages are shown by calling notificationAlert.Show
        /// directly.
        /// </summary>
        string alertmessage = string.Empty;
        bool alertShown;
        private RoleViewModel roleViewModel = new RoleViewModel();
        string header = "Create Role";
        string buttonText = "Create and Save";
        [Parameter] public string Id { get; set; }

        Validations validations;
        Alert notificationAlert;
        AlertDescription notificationAlertDescription;
        bool isEdit = false;
        bool pageProgressVisible = false;
        /// <summary>
        /// Role name as loaded in edit mode, so ValidateRole can skip the duplicate search when the
        /// name has not changed.
        /// </summary>
        string previousRole = string.Empty;
        /// <summary>
        /// Set only by ValidateRole and SearchRole. Because it starts false, OnSubmit does nothing
        /// until the name has been validated at least once.
        /// </summary>
        bool uniqueCheck = false;

        #endregion Properties

        #region Events

        protected override async Task OnInitializedAsync()
        {
            try
            {
                pageProgressVisible = true;
                // The account service is initialized only when needed. If it still has no user id
                // afterwards, the page stops with "User not found" and never loads the role.
                if (string.IsNullOrEmpty(AccountService?.UserId))
                {
                    await AccountService.Initialize();
                }
                if (AccountService.UserId == null || string.IsNullOrEmpty(AccountService?.UserId))
                {
                    alertmessage = "User not found";
                    pageProgressVisible = false;
                    return;
                }
                else
                {
                    if (!string.IsNullOrEmpty(Id))
                    {
                        header = "Edit Role";
                        buttonText = "Update and Save";
                        pageProgressVisible = true;
                        // The payload in Result.Result is turned back into a string and
                        // deserialized. A role without an _id is treated as not found.
                        var getModule = await Client.GetModuleAsync("Role", Id);
                        if (getModule.StatusCode != 200)
                        {
                            alertmessage = getModule.Result.Message; pageProgressVisible = false;
                        }
                        else
                        {
                            var role = JsonConvert.DeserializeObject<RoleViewModel>(getModule.Result.Result.ToString());
                            if (role != null && !string.IsNullOrEmpty(role._id))
                            {
                                roleViewModel = role;
                                previousRole = role.RoleName;
                            }
                            else
                            {
                                alertmessage = "No Data Found";
                            }
                        }
                        pageProgressVisible = false;
                    }
                }
                pageProgressVisible = false;
            }
            catch (Exception ex) { alertmessage = ex.Message; pageProgressVisible = false; }
        }

        /// <summary>
        /// The alert component exists only after the first render, so a message set during
        /// initialization can be shown only here. alertShown makes this happen at most once.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!alertShown)
            {
                if (!string.IsNullOrEmpty(alertmessage))
                {
                    alertShown = true;
                    await Task.Run(() => { notificationAlert.Show(); });
                }
            }
        }

        /// <summary>
        /// To create and update the Role.
        /// </summary>
        /// <returns></returns>
        async Task OnSubmit()
        {
            try
            {
                // uniqueCheck holds the outcome of the last name validation, so a duplicate name
                // or a failed search blocks the submit.
                if (validations.ValidateAll() && uniqueCheck == true)
                {
                    validations.ClearAll();
                    if (!string.IsNullOrEmpty(Id))
                    {
                        roleViewModel.UpdatedBy = AccountService.UserId;
                        roleViewModel.UpdatedDate = DateTime.Now;
                        // Reflection copies every public property of the view model, null values
                        // included, into a dictionary keyed by property name. That dictionary is
                        // the body of the update request.
                        IDictionary<string, object> parameters = roleViewModel.GetType().GetProperties().ToDictionary(prop => prop.Name, prop => prop.GetValue(roleViewModel, null));
                        pageProgressVisible = true;
                        var response = await Client.UpdateModuleCollectionAsync("Role", Id, parameters);
                        if (response.StatusCode != 200)
                        {
                            alertmessage = response.Result.Message;
                            notificationAlert.Show();
                        }
                        else
                        {
                            // Navigates back to the list only when the update succeeds. On failure
                            // the user stays on the form with the alert shown.
                            NavigationManager.NavigateTo("/Role", false);
                        }
                        pageProgressVisible = false;
                    }
                    else
                    {
                        // The create path stamps CreatedBy and CreateDate instead of the Updated
                        // fields and sends the request without an Id.
                        roleViewModel.CreatedBy = AccountService.UserId;
                        roleViewModel.CreateDate = DateTime.Now;
                        IDictionary<string, object> parameters = roleViewModel.GetType().GetProperties().ToDictionary(prop => prop.Name, prop => prop.GetValue(roleViewModel, null));
                        pageProgressVisible = true;
                        var save = await Client.CreateModuleCollectionAsync("Role", parameters);
                        if (save.StatusCode != 200)
                        {
                            alertmessage = save.Result.Message;
                            notificationAlert.Show();
                        }
                        else
                        {
                            NavigationManager.NavigateTo("/Role", false);
                        }
                        pageProgressVisible = false;
                    }
                }
            }
            catch (Exception ex)
            {
                alertmessage = ex.Message;
                notificationAlert.Show();
                pageProgressVisible = false;
            }
        }

        /// <summary>
        /// Back to the Role List.
        /// </summary>
        /// <returns></returns>
        async Task OnBack()
        {
            // Leaves the form without saving, discarding any edits.
            NavigationManager.NavigateTo("/Role", false);
        }

        async Task ValidateRole(ValidatorEventArgs e, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A null or empty value fails without a server call and leaves uniqueCheck at its
            // previous value.
            if (string.IsNullOrEmpty(Convert.ToString(e.Value)))
            {
                e.ErrorText = "Enter role name";
                e.Status = ValidationStatus.Error;
            }
            else
            {
                if (!string.IsNullOrEmpty(this.Id))
                {
                    // The comparison ignores case and surrounding spaces. For example, if
                    // previousRole is "Admin" and the user types " admin ", the names match, so
                    // the search is skipped and uniqueCheck is set to true.
                    if (!string.Equals(previousRole.Trim().ToLower(), roleViewModel.RoleName.Trim().ToLower()))
                    {
                        await this.SearchRole(e, cancellationToken);
                    }
                    else
                    {
                        uniqueCheck = true;
                    }
                }
                else
                {
                    await this.SearchRole(e, cancellationToken);
                }
            }
        }
        /// <summary>
        /// Checking the role name already exists or not by searching the active roles
        /// </summary>
        /// <param name="e"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        async Task SearchRole(ValidatorEventArgs e, CancellationToken cancellationToken)
        {
            // Builds a Mongo-style filter string. Regex.Escape escapes regex metacharacters but
            // not "/", so "/" is escaped by hand to keep the literal intact. For example, "a/b"
            // gives {"Active":true,"RoleName":/^a\/b$/i}, an anchored, case-insensitive exact
            // match.
            string query = "\"Active\":true,";
            query += "\"RoleName\":/^" + Regex.Escape(roleViewModel.RoleName.Trim()).Replace("/", "\\/") + "$/i";

            query = "{" + query + "}";
            // Only the default first page, up to the default maximum page size, is fetched and
            // checked.
            var role = await Client.SearchWithMongoQueryAsync("Role", Constants.DefaultPageNo, Constants.DefaultMaxPageSize, query);
            if (role.StatusCode != 200)
            {
                // A failed search shows the API message and sets uniqueCheck to false, so
                // submitting stays blocked until validation runs again.
                alertmessage = role.Result.Message;
                notificationAlert.Show();
                uniqueCheck = false;
            }
            else
            {
                // Stored names are lowercased so they can be compared with the trimmed, lowercased
                // input below.
                List<string> listRoles = JsonConvert.DeserializeObject<List<RoleViewModel>>(role.Result.Result.ToString()).Select(x => x.RoleName.ToLower()).ToList();

                if (listRoles.Contains(roleViewModel.RoleName.Trim().ToLower()))
                {
                    // The error is set on the validator arguments so that it appears on the role
                    // name field itself.
                    e.ErrorText = "Role name already exists";
                    e.Status = ValidationStatus.Error;
                    uniqueCheck = false;
                }
                else
                {
                    uniqueCheck = true;
                }
            }
        }
        #endregion Events
    }
}
