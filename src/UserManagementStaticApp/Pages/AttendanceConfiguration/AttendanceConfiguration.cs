/*
 * A Blazor page at /AttendanceConfiguration that lists attendance configurations page by page,
 * each with its role name and freeze time, and links to add and edit pages. OnInitializedAsync
 * makes sure AccountService has a user id, then calls GetCollection(true) to load page 1.
 * GetCollection sends a MongoDB aggregate pipeline through the API client and updates the row
 * list, the total count and the Previous/Next visibility flags. BuildRenderTree reads those fields
 * to draw either a spinner or the table. Errors go into alertmessage and are shown through the
 * Alert component, whose reference is captured during rendering.
 */
namespace UserManagementStaticApp.Pages.AttendanceConfiguration
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Routing;
    using Microsoft.JSInterop;
    using Blazorise;
    using UserManagementStaticApp;
    using UserManagementStaticApp.Helper;
    using UserManagementStaticApp.Shared;
    using UserManagementStaticApp.ViewModel;
    using Newtonsoft.Json;
    using UserManagementStaticApp.Services;
    using Microsoft.AspNetCore.Components.Authorization;
    using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
    using Microsoft.AspNetCore.Authorization;

    /// <summary>
    /// Only authorized users reach this page; others are handled by the app's authorization setup
    /// before the component runs.
    /// </summary>
    [Authorize]
    [Route("/AttendanceConfiguration")]
    public class AttendanceConfiguration : ComponentBase
    {
        [Inject]
        private NavigationManager NavigationManager { get; set; }
        [Inject]
        private UserManagementApiServiceClient Client { get; set; }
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
        /// Both references are set by the reference-capture callbacks in BuildRenderTree, so they
        /// stay null until the first render has finished.
        /// </summary>
        private Alert notificationAlert;
        private AlertDescription notificationAlertDescription;
        private List<AttendanceConfigurationRoleViewModel> attendanceConfigurationRoles = new List<AttendanceConfigurationRoleViewModel>();
        /// <summary>
        /// Text shown inside the AlertMessage; OnAfterRenderAsync also treats a non-empty value as
        /// a signal to show the alert.
        /// </summary>
        private string alertmessage = string.Empty;
        /// <summary>
        /// Makes OnAfterRenderAsync show the alert only once, not after every render.
        /// </summary>
        private bool alertShown;
        /// <summary>
        /// Starts at 0; the first GetCollection(true) makes it 1, so pages are 1-based from then
        /// on.
        /// </summary>
        private int pageNo;
        private int pageSize = Constants.DefaultPageSize;
        /// <summary>
        /// Total number of matching documents reported by the server; used with pageNo and pageSize
        /// to decide which pager buttons to hide.
        /// </summary>
        private long totalCount = 0;
        /// <summary>
        /// While true, the whole card (table and pager) is replaced by a spinner.
        /// </summary>
        private bool pageProgressVisible = false;
        private bool hidePrevious = false;
        private bool hideNext = false;
        /// <summary>
        /// The integer arguments are render-tree sequence numbers that Blazor uses to diff renders;
        /// each must stay fixed for its position in this method.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<Row>(0);
            __builder.AddAttribute(1, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.OpenComponent<Column>(2);
                __builder2.AddAttribute(3, "ChildContent", (RenderFragment)((__builder3) => {
                    // The spinner branch renders no table or pager buttons, so a user can't click
                    // Previous or Next while a fetch is running.
                    if (pageProgressVisible)
                    {
                        __builder3.OpenElement(4, "div");
                        __builder3.AddAttribute(5, "class", "loader");
                        __builder3.OpenComponent<Blazorise.SpinKit.SpinKit>(6);
                        __builder3.AddAttribute(7, "Type", Blazorise.SpinKit.SpinKitType.CircleFade);
                        __builder3.AddAttribute(8, "Centered", true);
                        __builder3.AddAttribute(9, "Size", "100px");
                        __builder3.AddAttribute(10, "Color", "#0288d1");
                        __builder3.CloseComponent();
                        __builder3.CloseElement();
                    }
                    else
                    {
                        __builder3.OpenComponent<Card>(11);
                        __builder3.AddAttribute(12, "Margin", Margin.Is4.OnY);
                        __builder3.AddAttribute(13, "ChildContent", (RenderFragment)((__builder4) => {
                            __builder4.OpenComponent<CardHeader>(14);
                            __builder4.AddAttribute(15, "ChildContent", (RenderFragment)((__builder5) => {
                                __builder5.OpenComponent<CardTitle>(16);
                                __builder5.AddAttribute(17, "ChildContent", (RenderFragment)((__builder6) => {
                                    __builder6.AddContent(18, "Attendance Configuration");
                                }
                                ));
                                __builder5.CloseComponent();
                                __builder5.AddMarkupContent(19, "\n                    ");
                                __builder5.OpenComponent<CardTitle>(20);
                                __builder5.AddAttribute(21, "ChildContent", (RenderFragment)((__builder6) => {
                                    __builder6.OpenComponent<Button>(22);
                                    __builder6.AddAttribute(23, "Style", "float: right;");
                                    __builder6.AddAttribute(24, "Color", Color.Success);
                                    // Navigates to the create page; see OnAdd.
                                    __builder6.AddAttribute(25, "Clicked", EventCallback.Factory.Create(this, this.OnAdd));
                                    __builder6.AddAttribute(26, "ChildContent", (RenderFragment)((__builder7) => {
                                        __builder7.AddContent(27, "Add Attendance Configuration");
                                    }
                                    ));
                                    __builder6.CloseComponent();
                                }
                                ));
                                __builder5.CloseComponent();
                            }
                            ));
                            __builder4.CloseComponent();
                            __builder4.AddMarkupContent(28, "\n                ");
                            __builder4.OpenComponent<CardBody>(29);
                            __builder4.AddAttribute(30, "ChildContent", (RenderFragment)((__builder5) => {
                                __builder5.OpenComponent<Table>(31);
                                __builder5.AddAttribute(32, "Bordered", true);
                                __builder5.AddAttribute(33, "Narrow", true);
                                __builder5.AddAttribute(34, "ChildContent", (RenderFragment)((__builder6) => {
                                    __builder6.OpenComponent<TableHeader>(35);
                                    __builder6.AddAttribute(36, "ThemeContrast", ThemeContrast.Light);
                                    __builder6.AddAttribute(37, "ChildContent", (RenderFragment)((__builder7) => {
                                        __builder7.OpenComponent<TableRow>(38);
                                        __builder7.AddAttribute(39, "ChildContent", (RenderFragment)((__builder8) => {
                                            __builder8.OpenComponent<TableHeaderCell>(40);
                                            __builder8.AddAttribute(41, "ChildContent", (RenderFragment)((__builder9) => {
                                                __builder9.AddContent(42, "Role");
                                            }
                                            ));
                                            __builder8.CloseComponent();
                                            __builder8.AddMarkupContent(43, "\n                                ");
                                            __builder8.OpenComponent<TableHeaderCell>(44);
                                            __builder8.AddAttribute(45, "ChildContent", (RenderFragment)((__builder9) => {
                                                __builder9.AddContent(46, "Freeze time");
                                            }
                                            ));
                                            __builder8.CloseComponent();
                                            __builder8.AddMarkupContent(47, "\n                                ");
                                            __builder8.OpenComponent<TableHeaderCell>(48);
                                            __builder8.AddAttribute(49, "ChildContent", (RenderFragment)((__builder9) => {
                                                __builder9.AddContent(50, "Actions");
                                            }
                                            ));
                                            __builder8.CloseComponent();
                                        }
                                        ));
                                        __builder7.CloseComponent();
                                    }
                                    ));
                                    __builder6.CloseComponent();
                                    __builder6.AddMarkupContent(51, "\n                        ");
                                    __builder6.OpenComponent<TableBody>(52);
                                    __builder6.AddAttribute(53, "ChildContent", (RenderFragment)((__builder7) => {
                                        // One table row per loaded configuration; the list keeps
                                        // its previous contents when a fetch returns nothing or
                                        // fails.
                                        foreach (var item in attendanceConfigurationRoles)
                                        {
                                            __builder7.OpenComponent<TableRow>(54);
                                            __builder7.AddAttribute(55, "ChildContent", (RenderFragment)((__builder8) => {
                                                __builder8.OpenComponent<TableRowCell>(56);
                                                __builder8.AddAttribute(57, "ChildContent", (RenderFragment)((__builder9) => {
                                                    __builder9.AddContent(58, item.RoleName);
                                                }
                                                ));
                                                __builder8.CloseComponent();
                                                __builder8.AddMarkupContent(59, "\n                                    ");
                                                __builder8.OpenComponent<TableRowCell>(60);
                                                __builder8.AddAttribute(61, "ChildContent", (RenderFragment)((__builder9) => {
                                                    // Treats FreezeTime as a number of hours, e.g. 9.5
                                                    // becomes "9:30". The "h" specifier shows only the
                                                    // hour part without days, so 25.5 would show "1:30".
                                                    __builder9.AddContent(62, TimeSpan.FromHours(item.FreezeTime).ToString(@"h\:mm"));
                                                }
                                                ));
                                                __builder8.CloseComponent();
                                                __builder8.AddMarkupContent(63, "\n                                    ");
                                                __builder8.OpenComponent<TableRowCell>(64);
                                                __builder8.AddAttribute(65, "ColumnSpan", 2);
                                                __builder8.AddAttribute(66, "ChildContent", (RenderFragment)((__builder9) => {
                                                    __builder9.OpenComponent<Button>(67);
                                                    __builder9.AddAttribute(68, "Color", Color.Primary);
                                                    // Each loop pass gets its own item variable, so each
                                                    // Edit button passes the _id of its own row.
                                                    __builder9.AddAttribute(69, "Clicked", EventCallback.Factory.Create(this, (object args) => { return OnEdit(item._id); }));
                                                    __builder9.AddAttribute(70, "ChildContent", (RenderFragment)((__builder10) => {
                                                        __builder10.AddContent(71, "Edit");
                                                    }
                                                    ));
                                                    __builder9.CloseComponent();
                                                }
                                                ));
                                                __builder8.CloseComponent();
                                            }
                                            ));
                                            __builder7.CloseComponent();
                                        }
                                    }
                                    ));
                                    __builder6.CloseComponent();
                                }
                                ));
                                __builder5.CloseComponent();
                                __builder5.AddMarkupContent(72, "\n                    ");
                                __builder5.OpenComponent<Button>(73);
                                __builder5.AddAttribute(74, "Style", "float: left;");
                                // A true flag hides the button through the HTML hidden attribute,
                                // while the button stays in the render tree.
                                __builder5.AddAttribute(75, "hidden", this.hidePrevious);
                                __builder5.AddAttribute(76, "Color", Color.Dark);
                                // Previous calls GetCollection(false), which steps back one page
                                // but never below page 1.
                                __builder5.AddAttribute(77, "Clicked", EventCallback.Factory.Create(this, (object args) => { return GetCollection(false); }));
                                __builder5.AddAttribute(78, "ChildContent", (RenderFragment)((__builder6) => {
                                    __builder6.AddContent(79, "Previous");
                                }
                                ));
                                __builder5.CloseComponent();
                                __builder5.AddMarkupContent(80, "\n                    ");
                                __builder5.OpenComponent<Button>(81);
                                __builder5.AddAttribute(82, "Style", "float: right;");
                                __builder5.AddAttribute(83, "hidden", this.hideNext);
                                __builder5.AddAttribute(84, "Color", Color.Dark);
                                __builder5.AddAttribute(85, "Clicked", EventCallback.Factory.Create(this, (object args) => { return GetCollection(true); }));
                                __builder5.AddAttribute(86, "ChildContent", (RenderFragment)((__builder6) => {
                                    __builder6.AddContent(87, "Next");
                                }
                                ));
                                __builder5.CloseComponent();
                            }
                            ));
                            __builder4.CloseComponent();
                        }
                        ));
                        __builder3.CloseComponent();
                    }
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(88, "\n");
            // The alert sits outside the Row, so it is rendered even while the spinner shows and
            // its reference can be captured on the first render.
            __builder.OpenComponent<Alert>(89);
            __builder.AddAttribute(90, "Color", Color.Danger);
            __builder.AddAttribute(91, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.OpenComponent<AlertDescription>(92);
                __builder2.AddAttribute(93, "ChildContent", (RenderFragment)((__builder3) => {
                    __builder3.AddMarkupContent(94, "\n        An Error Occurred\n    ");
                }
                ));
                // Stores the rendered AlertDescription instance in notificationAlertDescription.
                __builder2.AddComponentReferenceCapture(95, (__value) => {
                    notificationAlertDescription = (AlertDescription)__value;
                }
                );
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(96, "\n    ");
                __builder2.OpenComponent<AlertMessage>(97);
                __builder2.AddAttribute(98, "ChildContent", (RenderFragment)((__builder3) => {
                    __builder3.AddContent(99, alertmessage);
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(100, "\n    ");
                __builder2.OpenComponent<CloseButton>(101);
                __builder2.CloseComponent();
            }
            ));
            // Stores the rendered Alert in notificationAlert, which GetCollection and
            // OnAfterRenderAsync call Show on.
            __builder.AddComponentReferenceCapture(102, (__value) => {
                notificationAlert = (Alert)__value;
            }
            );
            __builder.CloseComponent();
        }

        /// <summary>
        /// Shows the spinner, tries to load the user id once if it is missing, and stops with a
        /// "User not found" message if it is still empty. OnAfterRenderAsync then shows that
        /// message, because the alert reference may not exist yet at this point.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            pageProgressVisible = true;
            // The null-conditional keeps a missing AccountService from throwing here; Initialize
            // is only awaited when no user id is set yet.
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
            // The spinner is turned off here but GetCollection turns it back on right away for the
            // first fetch.
            pageProgressVisible = false;
            // isNext true moves pageNo from 0 to 1, which loads the first page.
            await GetCollection(true);
        }
        /// <summary>
        /// Shows any pending message after a render, once the alert reference has been captured;
        /// alertShown stops it from showing again on later renders.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!alertShown && !String.IsNullOrEmpty(alertmessage))
            {
                alertShown = true;
                await Task.Run(() => { notificationAlert.Show(); });
            }
        }
        /// <summary>
        /// Moves pageNo one step in the requested direction and fetches that page through the
        /// aggregate endpoint. It then replaces the rows, or raises an alert when the response
        /// fails, is empty or throws. Finally it recomputes which pager buttons to hide and asks
        /// for a re-render.
        /// </summary>
        private async Task GetCollection(bool isNext)
        {
            try
            {
                if (isNext)
                {
                    // Next always moves forward and does not check totalCount first; the hidden
                    // Next button is what keeps users from paging past the end.
                    ++pageNo;
                }
                else
                    pageNo = pageNo <= 1 ? pageNo : pageNo - 1;
                pageProgressVisible = true;
                // The steps must run in this order. $addFields turns the stored string RoleId into
                // an ObjectId so that $lookup can match it against Role._id. $lookup gathers the
                // matches into a Roles array, and $project takes element 0's RoleName. A
                // configuration with no matching role therefore gets no RoleName.
                var pipeline = new[] { "{\"$addFields\":{\"RoleId\":{\"$toObjectId\":\"$RoleId\"}}}", 
                    "{\"$lookup\":{\"from\":\"Role\",\"localField\":\"RoleId\",\"foreignField\":\"_id\",\"as\":\"Roles\"}}",
                    "{\"$project\":{\"_id\":1,\"RoleId\":1,\"FreezeTime\":1,\"RoleName\":{ \"$arrayElemAt\": [ \"$Roles.RoleName\",0] },\"Active\":1}}"};
                // Paging is done on the server: the collection name, the 1-based page number and
                // the page size are sent together with the pipeline.
                var response = await Client.SearchWithMongoAggregateAsync("AttendanceConfiguration", pageNo, pageSize, pipeline);
                if (response.StatusCode != 200)
                {
                    // The server's message replaces the text and the alert is shown at once; rows
                    // and totalCount keep their earlier values.
                    alertmessage = response.Result.Message;
                    notificationAlert.Show();
                }
                else
                {
                    totalCount = response.Result.TotalCount;
                    // The result payload is turned back into JSON text and deserialized into the
                    // row view models the table binds to.
                    var collection = JsonConvert.DeserializeObject<List<AttendanceConfigurationRoleViewModel>>(response.Result.Result.ToString());
                    // When a page comes back empty, the previous rows stay on screen and only the
                    // "No Data Found" alert is shown.
                    if (collection.Any())
                    {
                        attendanceConfigurationRoles = collection;
                    }
                    else
                    {
                        alertmessage = "No Data Found";
                        notificationAlert.Show();
                    }
                }
                pageProgressVisible = false;
            }
            catch (Exception ex)
            {
                alertmessage = ex.Message;
                notificationAlert.Show();
                pageProgressVisible = false;
            }

            // Example with pageSize 10 and totalCount 25: page 1 (10 < 25) reaches the else branch
            // and only Next shows. Page 2 (20 < 25) shows both buttons. Page 3 (30 >= 25) hides
            // Next. With totalCount 0, page 1 hides both buttons.
            if (pageNo * pageSize >= totalCount && pageNo <= 1)
            {
                hidePrevious = hideNext = true;
            }
            else if (pageNo * pageSize >= totalCount && pageNo > 1)
            {
                hidePrevious = false;
                hideNext = true;
            }
            else if (pageNo * pageSize < totalCount && pageNo > 1)
            {
                hidePrevious = hideNext = false;
            }
            else
            {
                hidePrevious = true;
                hideNext = false;
            }
            // Re-renders so the new rows, the spinner state and the button visibility appear on
            // screen.
            StateHasChanged();
        }
        /// <summary>
        /// Client-side navigation to the edit route for the given id; passing false avoids a full
        /// page reload.
        /// </summary>
        private async Task OnEdit(string Id)
        {
            NavigationManager.NavigateTo($"/AttendanceConfiguration/Edit/{Id}", false);
        }
        /// <summary>
        /// Client-side navigation to the create route without a full page reload.
        /// </summary>
        private async Task OnAdd()
        {
            NavigationManager.NavigateTo("/AttendanceConfiguration/Create", false);
        }
    }
}
