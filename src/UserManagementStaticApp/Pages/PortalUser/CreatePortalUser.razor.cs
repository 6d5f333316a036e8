/*
 * Code-behind for a Blazor page that creates or edits a portal-user record, which links one portal
 * and one user under a user name. On initialization it makes sure the account has a user id and
 * loads active portals and users as select options. When the Id route parameter is present, it
 * also loads the existing record and keeps a snapshot of its user name, portal and user.
 * ValidatePortalUser and SearchPortalUser ask the server whether an active record already exists
 * for the chosen portal and user, and they set uniqueCheck, which OnSubmit needs before it posts
 * the view model's public properties to create or update. Errors gather in alertmessage and reach
 * the user through notificationAlert.
 */
using Blazorise;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.AspNetCore.Components.Authorization;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UserManagementStaticApp.Helper;
using UserManagementStaticApp.Services;
using UserManagementStaticApp.ViewModel;

namespace UserManagementStaticApp.Pages.PortalUser
{
    [Authorize]
    [Route("/PortalUser/Create")]
    [Route("/PortalUser/Edit/{Id}")]
    public partial class CreatePortalUser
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
        #region Fields and Properties
        //Manage Messages
        string alertmessage = string.Empty;
        /// <summary>
        /// alertmessage holds only the latest error text, and alertShown keeps OnAfterRenderAsync
        /// from showing the alert more than once.
        /// </summary>
        bool alertShown;
        #endregion Fields and Properties
        [Inject]
        private NavigationManager NavigationManager { get; set; }
        [Inject]
        private UserManagementApiServiceClient Client { get; set; }
        Validations validations;
        PortalUserViewModel portalUserViewModel = new PortalUserViewModel();
        /// <summary>
        /// Each option's Text is what the user sees and its Value is the record's _id; the portal
        /// and user validators check selections against these lists.
        /// </summary>
        List<SelectViewModel> portals;
        List<SelectViewModel> users;
        [Parameter]
        public string Id { get; set; }
        string header = "Create Portal User";
        string buttonText = "Create and Save";
        /// <summary>
        /// These keep the record as it was loaded in edit mode, so ValidatePortalUser can skip the
        /// server search when nothing that matters has changed.
        /// </summary>
        string previousPortalUser = string.Empty;
        string previousPortalId;
        string previousUserId;
        Alert notificationAlert;
        AlertDescription notificationAlertDescription;
        bool pageProgressVisible;
        /// <summary>
        /// This starts false, so OnSubmit does nothing until a uniqueness check has passed.
        /// </summary>
        bool uniqueCheck = false;
        private string selectedPortalAutoCompleteText { get; set; }
        private string selectedUserAutoCompleteText { get; set; }

        protected override async Task OnInitializedAsync()
        {
            try
            {
                pageProgressVisible = true;
                // Initialize is called only when the account has no user id yet.
                if (string.IsNullOrEmpty(AccountService?.UserId))
                {
                    await AccountService.Initialize();
                }
                // If there is still no user id after initializing, the page stops here and portals
                // and users stay null.
                if (AccountService.UserId == null || string.IsNullOrEmpty(AccountService?.UserId))
                {

                    alertmessage = "User not found";
                    pageProgressVisible = false;
                    return;
                }
                // A JSON query that limits results to active documents; the users search reuses
                // it.
                string searchFilter = "{\"Active\":true}";
                portals = new List<SelectViewModel>();
                var result = await Client.SearchWithMongoQueryAsync("Portal", Constants.DefaultPageNo, Constants.DefaultMaxPageSize, searchFilter);

                // On a non-200 status the server's message is kept and portals stays an empty
                // list.
                if (result.StatusCode != 200)
                {
                    alertmessage = result.Result.Message;
                }
                else
                {
                    // The inner Result payload is turned back into a string and deserialized into
                    // view models.
                    List<PortalViewModel> data = JsonConvert.DeserializeObject<List<PortalViewModel>>(result.Result.Result.ToString());
                    if (data.Any())
                    {
                        foreach (PortalViewModel i in data)
                        {
                            SelectViewModel item = new SelectViewModel { Text = i.PortalName, Value = i._id };
                            portals.Add(item);
                        }
                    }
                    else
                    {
                        // Later failures overwrite this message, because only one alert text is
                        // kept.
                        alertmessage = "No Data Found";
                    }
                }
                users = new List<SelectViewModel>();
                // Users are fetched with a fixed page size of 10000 rather than the default
                // maximum page size.
                var resultUsers = await Client.SearchWithMongoQueryAsync("User", Constants.DefaultPageNo, 10000, searchFilter);

                if (resultUsers.StatusCode != 200)
                {
                    alertmessage = resultUsers.Result.Message;
                }
                else
                {
                    List<UserViewModel> data = JsonConvert.DeserializeObject<List<UserViewModel>>(resultUsers.Result.Result.ToString());
                    if (data.Any())
                    {
                        foreach (UserViewModel i in data)
                        {
                            // For example, Name "A", Surname "B" and AD "c" give the text "A B
                            // (c)".
                            SelectViewModel item = new SelectViewModel
                            {
                                Text = i.Name + " " + i.Surname + " (" + i.AD + ")",
                                Value = i._id
                            };
                            users.Add(item);
                        }
                    }
                    else
                    {
                        alertmessage = "No Data Found";
                    }
                }
                // The spinner is hidden here and shown again only while an existing record loads
                // in edit mode.
                pageProgressVisible = false;
                // A non-empty Id comes from the /PortalUser/Edit/{Id} route and switches the page
                // into edit mode.
                if (!string.IsNullOrEmpty(Id))
                {
                    header = "Edit Portal User";
                    buttonText = "Update and Save";
                    pageProgressVisible = true;
                    var getResult = await Client.GetModuleAsync("PortalUser", Id);
                    if (getResult.StatusCode != 200)
                    {
                        alertmessage = getResult.Result.Message;
                    }
                    else
                    {
                        PortalUserViewModel data = JsonConvert.DeserializeObject<PortalUserViewModel>(getResult.Result.Result.ToString());
                        // A record is accepted only if it deserializes with a non-empty _id.
                        if (data != null && !string.IsNullOrEmpty(data._id))
                        {
                            portalUserViewModel = data;
                            // The auto-complete text is found by matching stored ids to loaded
                            // options; it is null if the portal or user is not among the active
                            // ones.
                            selectedPortalAutoCompleteText = portals?.Where(i => i.Value == data.PortalId)?
                            .Select(x => x.Text)?
                            .FirstOrDefault();
                            selectedUserAutoCompleteText = users?.Where(i => i.Value == data.UserId)?
                           .Select(x => x.Text)?
                           .FirstOrDefault();
                            previousPortalUser = data.UserName;
                            previousPortalId = data.PortalId;
                            previousUserId = data.UserId;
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
                // Any exception during loading only sets the alert text and hides the spinner.
                alertmessage = ex.Message;
                pageProgressVisible = false;
            }
        }
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // The alert is shown after the first render that finds a message, and only that once;
            // alerts raised during submit call Show directly instead.
            if (!alertShown)
            {

                if (!String.IsNullOrEmpty(alertmessage))
                {
                    alertShown = true;
                    await Task.Run(() =>
                    {
                        // notificationAlert must already hold its component reference when this
                        // runs.
                        notificationAlert.Show();
                    });
                }
            }
        }
        private async Task OnSubmit()
        {
            try
            {
                // Both the form validations and the last uniqueness check must pass before
                // anything is sent.
                if (validations.ValidateAll() && uniqueCheck)
                {
                    validations.ClearAll();
                    if (!string.IsNullOrEmpty(Id))
                    {
                        portalUserViewModel.UpdatedBy = AccountService.UserId;
                        portalUserViewModel.UpdatedDate = DateTime.Now;
                        // Every public instance property becomes a name-to-value entry, so the
                        // posted fields follow the view model's shape.
                        IDictionary<string, object> postData = portalUserViewModel.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                          .ToDictionary(prop => prop.Name, prop => prop.GetValue(portalUserViewModel, null));
                        pageProgressVisible = true;
                        var result = await Client.UpdateModuleCollectionAsync("PortalUser", Id, postData);
                        if (result.StatusCode != 200)
                        {
                            alertmessage = result.Result.Message;
                            notificationAlert.Show();
                        }
                        else
                        {
                            // On success the page returns to the list; false means the navigation
                            // does not force a full page reload.
                            NavigationManager.NavigateTo("/PortalUser", false);
                        }
                    }
                    else
                    {
                        portalUserViewModel.CreatedBy = AccountService.UserId;
                        portalUserViewModel.CreateDate = DateTime.Now;
                        IDictionary<string, object> postData = portalUserViewModel.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                          .ToDictionary(prop => prop.Name, prop => prop.GetValue(portalUserViewModel, null));
                        pageProgressVisible = true;
                        var result = await Client.CreateModuleCollectionAsync("PortalUser", postData);
                        if (result.StatusCode != 200)
                        {
                            alertmessage = result.Result.Message;
                            notificationAlert.Show();
                        }
                        else
                        {
                            NavigationManager.NavigateTo("/PortalUser", false);
                        }
                    }
                    // This runs after NavigateTo as well, resetting the spinner either way.
                    pageProgressVisible = false;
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
        /// A portal is valid only if its value is non-empty and equals the Value of a loaded portal
        /// option.
        /// </summary>
        void IsValidPortalValue(ValidatorEventArgs e)
        {
            e.Status = ValidationStatus.Success;

            if (string.IsNullOrEmpty(e.Value?.ToString()) || !portals.Any(x => x.Value == e.Value.ToString()))
            {
                e.Status = ValidationStatus.Error;

                e.ErrorText = "Select Portal";
            }
            else
            {
                // The success case also sets an error text of "OK".
                e.ErrorText = "OK";
            }
        }
        void IsValidUserValue(ValidatorEventArgs e)
        {
            e.Status = ValidationStatus.Success;

            if (string.IsNullOrEmpty(e.Value?.ToString()) || !users.Any(x => x.Value == e.Value.ToString()))
            {
                e.Status = ValidationStatus.Error;

                e.ErrorText = "Select User";
            }
            else
            {
                e.ErrorText = "OK";
            }
        }
        /// <summary>
        /// The selected portal id is stored on the model, where ValidatePortalUser and
        /// SearchPortalUser read it.
        /// </summary>
        void PortalSearchHandler(string newValue)
        {
            portalUserViewModel.PortalId = newValue;
        }
        /// <summary>
        /// The selected user id is stored on the model for the same checks.
        /// </summary>
        void UserSearchHandler(string newValue)
        {
            portalUserViewModel.UserId = newValue;
        }
        private async Task OnBack()
        {
            NavigationManager.NavigateTo("/PortalUser", false);
        }

        /// <summary>
        /// The checks run in order: user name, then portal, then user; only the first failure is
        /// reported.
        /// </summary>
        private async Task ValidatePortalUser(ValidatorEventArgs e, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(Convert.ToString(e.Value)))
            {
                e.ErrorText = "Enter user name";
                e.Status = ValidationStatus.Error;
            }
            else if (string.IsNullOrEmpty(portalUserViewModel.PortalId))
            {
                e.ErrorText = "Please select portal";
                e.Status = ValidationStatus.Error;
            }
            else if (string.IsNullOrEmpty(portalUserViewModel.UserId))
            {
                e.ErrorText = "Please select user";
                e.Status = ValidationStatus.Error;
            }
            else if (!string.IsNullOrEmpty(Id))
            {
                // The user name is compared after trimming and lowercasing, so "Admin " and
                // "admin" count as unchanged; if the name, portal and user all match the snapshot,
                // no search runs.
                if (!string.Equals(previousPortalUser.Trim().ToLower(), portalUserViewModel.UserName.Trim().ToLower())
                    || portalUserViewModel.PortalId != previousPortalId || portalUserViewModel.UserId != previousUserId)
                {
                    await SearchPortalUser(e, cancellationToken);
                }
                else
                {
                    // An unchanged record is its own match, so it counts as unique without a
                    // server call.
                    uniqueCheck = true;
                }
            }
            else
            {
                // In create mode every complete entry is checked against the server.
                await SearchPortalUser(e, cancellationToken);
            }
        }
        private async Task SearchPortalUser(ValidatorEventArgs e, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // This serializes to a filter on Active, PortalId and UserId; the user name itself is
            // not part of the search.
            string searchFilter = JsonConvert.SerializeObject(new { Active = true, PortalId = portalUserViewModel.PortalId, UserId = portalUserViewModel.UserId });
            // A page size of 1 is enough, because only the presence of a match matters.
            var result = await Client.SearchWithMongoQueryAsync("PortalUserDataGrid", Constants.DefaultPageNo, 1, searchFilter);

            if (result.StatusCode != 200)
            {
                alertmessage = result.Result.Message;
                notificationAlert.Show();
                // A failed search marks the entry as not unique, which blocks submit.
                uniqueCheck = false;
                return;
            }
            List<PortalUserViewModel> portalUsers = JsonConvert.DeserializeObject<List<PortalUserViewModel>>(result.Result.Result.ToString());
            List<string> ids = portalUsers.Select(i => i._id).ToList();
            // A match counts as a duplicate unless it is the record being edited; in create mode
            // Id is null, so any match with a non-null _id is a duplicate.
            if (portalUsers.Any() && !ids.Contains(Id))
            {
                e.ErrorText = "Portal username for given user already exist!";
                e.Status = ValidationStatus.Error;
                uniqueCheck = false;
                return;
            }
            else
            {
                // No match, or a match that is the edited record itself, lets submit go ahead.
                uniqueCheck = true;
            }
        }
    }
}
