/*
 * Blazor page at /User that lists users one page at a time from a search API, with a text filter,
 * a "Show deleted" toggle, previous/next paging and buttons that navigate to create and edit
 * routes. OnInitializedAsync makes sure the account service has a user id and then loads the first
 * page. Every load goes through GetCollection, which builds a MongoDB-style query string, calls
 * the client, copies the returned rows into users and works out which paging buttons to hide. The
 * render method shows either a spinner or the table card, depending on pageProgressVisible, and
 * always renders a danger Alert; its reference is captured so the loading code can show or hide
 * it.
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
using System.Text;
using System.Threading.Tasks;
using UserManagementStaticApp.Helper;
using UserManagementStaticApp.Services;
using UserManagementStaticApp.ViewModel;

namespace UserManagementStaticApp.Pages.User
{
    /// <summary>
    /// Together with Route, this makes the page answer at /User and subjects it to the app's
    /// authorization rules.
    /// </summary>
    [Authorize]
    [Route("/User")]
    public class User : ComponentBase
    {
        [Inject]
        private NavigationManager NavigationManager { get; set; }

        /// <summary>
        /// Used only by GetCollection, to run the paged search against the "User" collection.
        /// </summary>
        [Inject]
        private UserManagementApiServiceClient Client { get; set; }

        /// <summary>
        /// Its UserId decides in OnInitializedAsync whether the user list is loaded at all.
        /// </summary>
        [Inject]
        private IAccountService AccountService { get; set; }

        [Inject]
        private ILocalStorageService LocalStorage { get; set; }

        /// <summary>
        /// Replaced with a fresh list at the start of each GetCollection call, so failed or empty
        /// loads leave the table with no rows; the table body iterates it on every render.
        /// </summary>
        private List<UserViewModel> users = new List<UserViewModel>();

        [Inject]
        private SignOutSessionStateManager SignOutManager { get; set; }

        [Inject]
        private NavigationManager Navigation { get; set; }

        [Inject]
        private AuthenticationStateProvider AuthenticationStateProvider { get; set; }

        /// <summary>
        /// Shown inside the alert. OnAfterRenderAsync also treats it as the signal to show the
        /// alert automatically.
        /// </summary>
        private string alertmessage = string.Empty;
        /// <summary>
        /// Set once the alert has been shown automatically after a render, so the automatic show
        /// happens at most once per component instance.
        /// </summary>
        private bool alertShown;
        /// <summary>
        /// Builds the page tree. Each frame carries a fixed sequence number tied to its position,
        /// so the renderer can match frames between renders; the row loop reuses the same numbers
        /// for every user, and rows are told apart by order.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<Row>(0);
            __builder.AddAttribute(1, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.OpenComponent<Column>(2);
                __builder2.AddAttribute(3, "ChildContent", (RenderFragment)((__builder3) => {
                    // While a load is in progress, only the spinner is rendered. The search field,
                    // checkbox, table and paging buttons are not in the tree until
                    // pageProgressVisible is false again.
                    if (pageProgressVisible) {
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
                    else {
 __builder3.OpenComponent<Card>(11);
 __builder3.AddAttribute(12, "Margin", Margin.Is4.OnY);
 __builder3.AddAttribute(13, "ChildContent", (RenderFragment)((__builder4) => {
     __builder4.OpenComponent<CardHeader>(14);
     __builder4.AddAttribute(15, "ChildContent", (RenderFragment)((__builder5) => {
         __builder5.OpenComponent<CardTitle>(16);
         __builder5.AddAttribute(17, "ChildContent", (RenderFragment)((__builder6) => {
             __builder6.AddContent(18, "User Details");
         }
         ));
         __builder5.CloseComponent();
         __builder5.AddMarkupContent(19, "\n                    ");
         __builder5.OpenComponent<CardTitle>(20);
         __builder5.AddAttribute(21, "ChildContent", (RenderFragment)((__builder6) => {
             __builder6.OpenComponent<Button>(22);
             __builder6.AddAttribute(23, "Style", "float: right;");
             __builder6.AddAttribute(24, "Color", Color.Success);
             // Handlers created with this component as receiver cause it to re-render after the
             // handler finishes.
             __builder6.AddAttribute(25, "Clicked", EventCallback.Factory.Create(this, OnAddUser));
             __builder6.AddAttribute(26, "ChildContent", (RenderFragment)((__builder7) => {
                 __builder7.AddContent(27, "Add User");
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
         __builder5.OpenComponent<Field>(31);
         __builder5.AddAttribute(32, "Horizontal", true);
         __builder5.AddAttribute(33, "ChildContent", (RenderFragment)((__builder6) => {
             __builder6.OpenComponent<FieldBody>(34);
             __builder6.AddAttribute(35, "ColumnSize", ColumnSize.IsFull.OnTablet.Is4.OnDesktop);
             __builder6.AddAttribute(36, "ChildContent", (RenderFragment)((__builder7) => {
                 __builder7.OpenComponent<TextEdit>(37);
                 __builder7.AddAttribute(38, "Placeholder", "Search User");
                 // Two-way binding: the field shows searchText, TextChanged writes each edit back,
                 // and the expression identifies the bound member. Typing alone does not reload;
                 // the text is read only when GetCollection runs.
                 __builder7.AddAttribute(39, "Text", searchText);
                 __builder7.AddAttribute(40, "TextChanged", EventCallback.Factory.Create<string>(this, value => searchText = value));
                 __builder7.AddAttribute(41, "TextExpression", (Expression<Func<string>>)(() => searchText));
                 __builder7.CloseComponent();
             }
             ));
             __builder6.CloseComponent();
             __builder6.AddMarkupContent(42, "\n                        ");
             __builder6.OpenComponent<FieldBody>(43);
             __builder6.AddAttribute(44, "ColumnSize", ColumnSize.IsFull.OnTablet.Is2.OnDesktop);
             __builder6.AddAttribute(45, "ChildContent", (RenderFragment)((__builder7) => {
                 __builder7.OpenComponent<Check<bool>>(46);
                 // Bound to showDeleted in the same way. Toggling it has no effect until Search,
                 // Next or Previous triggers GetCollection.
                 __builder7.AddAttribute(47, "Checked", showDeleted);
                 __builder7.AddAttribute(48, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => showDeleted = value));
                 __builder7.AddAttribute(49, "CheckedExpression", (Expression<Func<bool>>)(() => showDeleted));
                 __builder7.AddAttribute(50, "ChildContent", (RenderFragment)((__builder8) => {
                     __builder8.AddContent(51, "Show deleted");
                 }
                 ));
                 __builder7.CloseComponent();
             }
             ));
             __builder6.CloseComponent();
             __builder6.AddMarkupContent(52, "\n                        ");
             __builder6.OpenComponent<FieldBody>(53);
             __builder6.AddAttribute(54, "ColumnSize", ColumnSize.IsFull.OnTablet.Is2.OnDesktop);
             __builder6.AddAttribute(55, "ChildContent", (RenderFragment)((__builder7) => {
                 __builder7.OpenComponent<Button>(56);
                 __builder7.AddAttribute(57, "Color", Color.Primary);
                 // Resetting pageNo to 0 before GetCollection(true) increments it means a search
                 // always loads page 1 with the current filter.
                 __builder7.AddAttribute(58, "Clicked", EventCallback.Factory.Create(this, args => { pageNo = 0; return GetCollection(true); }));
                 __builder7.AddAttribute(59, "ChildContent", (RenderFragment)((__builder8) => {
                     __builder8.AddContent(60, "Search");
                 }
                 ));
                 __builder7.CloseComponent();
             }
             ));
             __builder6.CloseComponent();
         }
         ));
         __builder5.CloseComponent();
         __builder5.AddMarkupContent(61, "\n                    ");
         __builder5.OpenComponent<Table>(62);
         __builder5.AddAttribute(63, "Bordered", true);
         __builder5.AddAttribute(64, "Narrow", true);
         __builder5.AddAttribute(65, "ChildContent", (RenderFragment)((__builder6) => {
             __builder6.OpenComponent<TableHeader>(66);
             __builder6.AddAttribute(67, "ThemeContrast", ThemeContrast.Light);
             __builder6.AddAttribute(68, "ChildContent", (RenderFragment)((__builder7) => {
                 __builder7.OpenComponent<TableRow>(69);
                 __builder7.AddAttribute(70, "ChildContent", (RenderFragment)((__builder8) => {
                     __builder8.OpenComponent<TableHeaderCell>(71);
                     __builder8.AddAttribute(72, "ChildContent", (RenderFragment)((__builder9) => {
                         __builder9.AddContent(73, "Name");
                     }
                     ));
                     __builder8.CloseComponent();
                     __builder8.AddMarkupContent(74, "\n                                ");
                     __builder8.OpenComponent<TableHeaderCell>(75);
                     __builder8.AddAttribute(76, "ChildContent", (RenderFragment)((__builder9) => {
                         __builder9.AddContent(77, "Surname");
                     }
                     ));
                     __builder8.CloseComponent();
                     __builder8.AddMarkupContent(78, "\n                                ");
                     __builder8.OpenComponent<TableHeaderCell>(79);
                     __builder8.AddAttribute(80, "ChildContent", (RenderFragment)((__builder9) => {
                         __builder9.AddContent(81, "IdNumber");
                     }
                     ));
                     __builder8.CloseComponent();
                     __builder8.AddMarkupContent(82, "\n                                ");
                     __builder8.OpenComponent<TableHeaderCell>(83);
                     __builder8.AddAttribute(84, "ChildContent", (RenderFragment)((__builder9) => {
                         __builder9.AddContent(85, "Actions");
                     }
                     ));
                     __builder8.CloseComponent();
                 }
                 ));
                 __builder7.CloseComponent();
             }
             ));
             __builder6.CloseComponent();
             __builder6.AddMarkupContent(86, "\n                        ");
             __builder6.OpenComponent<TableBody>(87);
             __builder6.AddAttribute(88, "ChildContent", (RenderFragment)((__builder7) => {
                 // Each iteration has its own item variable, so every Edit lambda below captures
                 // the id of its own row.
                 foreach (var item in users) {
                     __builder7.OpenComponent<TableRow>(89);
                     __builder7.AddAttribute(90, "ChildContent", (RenderFragment)((__builder8) => {
                         __builder8.OpenComponent<TableRowCell>(91);
                         __builder8.AddAttribute(92, "ChildContent", (RenderFragment)((__builder9) => {
                             __builder9.AddContent(93, item.Name);
                         }
                         ));
                         __builder8.CloseComponent();
                         __builder8.AddMarkupContent(94, "\n                                    ");
                         __builder8.OpenComponent<TableRowCell>(95);
                         __builder8.AddAttribute(96, "ChildContent", (RenderFragment)((__builder9) => {
                             __builder9.AddContent(97, item.Surname);
                         }
                         ));
                         __builder8.CloseComponent();
                         __builder8.AddMarkupContent(98, "\n                                    ");
                         __builder8.OpenComponent<TableRowCell>(99);
                         __builder8.AddAttribute(100, "ChildContent", (RenderFragment)((__builder9) => {
                             __builder9.AddContent(101, item.IdNumber);
                         }
                         ));
                         __builder8.CloseComponent();
                         __builder8.AddMarkupContent(102, "\n                                    ");
                         __builder8.OpenComponent<TableRowCell>(103);
                         __builder8.AddAttribute(104, "ChildContent", (RenderFragment)((__builder9) => {
                             __builder9.OpenComponent<Button>(105);
                             __builder9.AddAttribute(106, "Color", Color.Primary);
                             // Navigates to that row's edit route using the _id copied from the
                             // search result.
                             __builder9.AddAttribute(107, "Clicked", EventCallback.Factory.Create(this, args => OnEdit(item._id)));
                             __builder9.AddAttribute(108, "ChildContent", (RenderFragment)((__builder10) => {
                                 __builder10.AddContent(109, "Edit");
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
         __builder5.AddMarkupContent(110, "\n                    ");
         __builder5.OpenComponent<Button>(111);
         __builder5.AddAttribute(112, "Style", "float: left;");
         // When hidePrevious is true, the button stays in the tree but is hidden through the HTML
         // hidden attribute.
         __builder5.AddAttribute(113, "hidden", hidePrevious);
         __builder5.AddAttribute(114, "Color", Color.Dark);
         // Previous reloads with isNext false. GetCollection steps pageNo back but never below 1.
         __builder5.AddAttribute(115, "Clicked", EventCallback.Factory.Create(this, args => GetCollection(false)));
         __builder5.AddAttribute(116, "ChildContent", (RenderFragment)((__builder6) => {
             __builder6.AddContent(117, "Previous");
         }
         ));
         __builder5.CloseComponent();
         __builder5.AddMarkupContent(118, "\n                    ");
         __builder5.OpenComponent<Button>(119);
         __builder5.AddAttribute(120, "Style", "float: right;");
         __builder5.AddAttribute(121, "hidden", hideNext);
         __builder5.AddAttribute(122, "Color", Color.Dark);
         // Next reloads with isNext true, which moves pageNo forward by one before the request.
         __builder5.AddAttribute(123, "Clicked", EventCallback.Factory.Create(this, args => GetCollection(true)));
         __builder5.AddAttribute(124, "ChildContent", (RenderFragment)((__builder6) => {
             __builder6.AddContent(125, "Next");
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
            __builder.AddMarkupContent(126, "\n");
            // The alert sits outside the spinner/card branch, so it exists in both states. Its
            // visibility is driven only by Show and Hide calls through notificationAlert.
            __builder.OpenComponent<Alert>(127);
            __builder.AddAttribute(128, "Color", Color.Danger);
            __builder.AddAttribute(129, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.OpenComponent<AlertDescription>(130);
                __builder2.AddAttribute(131, "ChildContent", (RenderFragment)((__builder3) => {
                    __builder3.AddMarkupContent(132, "\n        An Error Occurred\n    ");
                }
                ));
                // Stores the description component in notificationAlertDescription once the tree
                // has been rendered.
                __builder2.AddComponentReferenceCapture(133, (__value) => {
                    notificationAlertDescription = (AlertDescription)__value;
                }
                );
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(134, "\n    ");
                __builder2.OpenComponent<AlertMessage>(135);
                __builder2.AddAttribute(136, "ChildContent", (RenderFragment)((__builder3) => {
                    // Renders whatever message the last failure or empty result left in
                    // alertmessage.
                    __builder3.AddContent(137, alertmessage);
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(138, "\n    ");
                __builder2.OpenComponent<CloseButton>(139);
                __builder2.CloseComponent();
            }
            ));
            // notificationAlert is assigned only when this frame is rendered. Until the first
            // render completes, the field holds no reference.
            __builder.AddComponentReferenceCapture(140, (__value) => {
                notificationAlert = (Alert)__value;
            }
            );
            __builder.CloseComponent();
        }


        /// <summary>
        /// Client-side navigation (forceLoad false) to the edit route for the given id.
        /// </summary>
        private async Task OnEdit(string Id)
        {
            NavigationManager.NavigateTo($"/User/Edit/{Id}", false);
        }
        /// <summary>
        /// Client-side navigation to the create route; the list page's state is not kept.
        /// </summary>
        private async Task OnAddUser()
        {
            NavigationManager.NavigateTo("/User/Create", false);
        }


        private Alert notificationAlert;
        private AlertDescription notificationAlertDescription;

        /// <summary>
        /// Rows requested per page. The same value is multiplied by pageNo to decide whether more
        /// pages exist.
        /// </summary>
        private int pageSize = Constants.DefaultPageSize;
        /// <summary>
        /// Starts at 0 before any load. Because each load through Next or Search increments first,
        /// the first request asks for page 1.
        /// </summary>
        private int pageNo = 0;
        private bool pageProgressVisible;
        private bool hidePrevious;
        private bool hideNext;
        /// <summary>
        /// Total matching records from the last successful response. A failed request leaves the
        /// previous value in place for the paging calculation.
        /// </summary>
        private long totalCount;

        /// <summary>
        /// Turns the spinner on, initializes the account service only when it has no UserId yet,
        /// and stops with "User not found" if there is still none. In that case no load runs, and
        /// OnAfterRenderAsync shows the message after the next render.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            pageProgressVisible = true;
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
            // The spinner is switched off here, but GetCollection switches it back on for the
            // duration of the request.
            pageProgressVisible = false;
            await GetCollection(true);
        }

        /// <summary>
        /// Runs after every render. It only acts while no alert has been shown automatically and a
        /// message is pending. Messages set later by GetCollection are shown directly there.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!alertShown)
            {
                if (!string.IsNullOrEmpty(alertmessage))
                {
                    alertShown = true;
                    // Show is called through Task.Run and awaited, so this method completes only
                    // after that call has run.
                    await Task.Run(() =>
                    {
                        notificationAlert.Show();
                    });
                }
            }
        }

        /// <summary>
        /// Puts a backslash before every character that is neither a letter, digit nor whitespace,
        /// so it is read literally inside the regex built from it. For example, "a.b*" becomes
        /// "a\.b\*", and an empty string gives an empty result. A null value would throw when
        /// enumerated; both callers pass only text that has passed the null-or-empty check.
        /// </summary>
        private static string EscapeQueryValue(string value)
        {
            var escaped = new StringBuilder();
            foreach (var character in value)
            {
                if (!char.IsLetterOrDigit(character) && !char.IsWhiteSpace(character))
                {
                    escaped.Append('\\');
                }
                escaped.Append(character);
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Moves pageNo, requests that page with the current filter, fills users, updates the alert
        /// and recomputes the paging buttons. It is called from initialization, Search, Next and
        /// Previous.
        /// </summary>
        private async Task GetCollection(bool isNext)
        {
            try
            {
                if (isNext)
                {
                    pageNo++;
                }
                else
                {
                    // Going back never drops below 1: pageNo 3 becomes 2, 1 stays 1, and 0 stays
                    // 0.
                    pageNo = pageNo <= 1 ? pageNo : pageNo - 1;
                }

                users = new List<UserViewModel>();
                pageProgressVisible = true;
                // Active is the inverse of showDeleted, so by default only active records match.
                // bool.ToString gives "True" or "False", and ToLower turns that into the JSON
                // literal true or false, e.g. {"Active":true}.
                string strQuery = "{\"Active\":" + (!showDeleted).ToString().ToLower() + "}";
                if (!string.IsNullOrEmpty(searchText))
                {
                    var searchValue = EscapeQueryValue(searchText);
                    // Prefix match, ignoring case, on Name, AD, Surname or EmployeeCode, combined
                    // with the Active filter. For "jo" it yields {"$or":[{"Name":
                    // /^jo/i},...],"Active":true}. The values are regex literals, not quoted
                    // strings, so the query is in MongoDB shell syntax rather than strict JSON.
                    // Only EmployeeCode uses the trimmed text, so whitespace-only input gives /^/i
                    // there and matches every code.
                    strQuery = "{\"$or\":[{\"Name\": /^" + searchValue + "/i},{\"AD\": /^" + searchValue + "/i},{\"Surname\": /^" + searchValue + "/i},{\"EmployeeCode\":/^" + EscapeQueryValue(searchText.Trim()) + "/i}],\"Active\":" + (!showDeleted).ToString().ToLower() + "}";
                }
                // Sends the collection name, 1-based page number, page size and query string to
                // the API.
                var response = await Client.SearchWithMongoQueryAsync("User", pageNo, pageSize, strQuery);
                if (response.StatusCode != 200)
                {
                    // On a non-200 status, the server's message is shown. users stays empty and
                    // totalCount keeps its previous value.
                    alertmessage = response.Result.Message;
                    notificationAlert.Show();
                }
                else
                {
                    totalCount = response.Result.TotalCount;
                    // The payload's Result is turned back into text with ToString and then parsed
                    // as a list of UserViewModel.
                    var data = JsonConvert.DeserializeObject<List<UserViewModel>>(response.Result.Result.ToString());
                    if (data.Any())
                    {
                        // Only _id, Name, Surname and IdNumber are copied into new models, which
                        // is all the table and Edit button use.
                        foreach (var item in data)
                        {
                            var model = new UserViewModel();
                            model._id = item._id;
                            model.Name = item.Name;
                            model.Surname = item.Surname;
                            model.IdNumber = item.IdNumber;
                            users.Add(model);
                        }
                        // A page with data hides any alert left by an earlier failure or empty
                        // result.
                        notificationAlert.Hide();
                    }
                    else
                    {
                        // An empty page leaves the table empty and shows "No Data Found", while
                        // totalCount is still updated from this response.
                        alertmessage = "No Data Found";
                        notificationAlert.Show();
                    }
                }
                pageProgressVisible = false;
            }
            catch (Exception ex)
            {
                // Any exception's message is shown and the spinner is cleared. The paging update
                // below still runs with the existing pageNo and totalCount.
                alertmessage = ex.Message;
                notificationAlert.Show();
                pageProgressVisible = false;
            }
            // Decides button visibility from rows seen so far (pageNo * pageSize) versus
            // totalCount. With pageSize 10 and totalCount 25: page 1 hides only Previous, page 2
            // shows both, and page 3 (30 >= 25) hides only Next. With totalCount 5, page 1 hides
            // both.
            if ((pageNo * pageSize) >= totalCount && pageNo <= 1)
            {
                hidePrevious = hideNext = true;
            }
            else if ((pageNo * pageSize) >= totalCount && pageNo > 1)
            {
                hidePrevious = false;
                hideNext = true;
            }
            else if ((pageNo * pageSize) < totalCount && pageNo > 1)
            {
                hidePrevious = hideNext = false;
            }
            else
            {
                hidePrevious = true;
                hideNext = false;
            }
            // Requests a re-render so the new rows, spinner state and button visibility appear,
            // including when this runs from OnInitializedAsync rather than from a click.
            StateHasChanged();
        }
        /// <summary>
        /// False by default, so the query asks for Active true unless the checkbox is ticked.
        /// </summary>
        private bool showDeleted;
        /// <summary>
        /// Null until the user types. While it is null or empty, GetCollection sends only the
        /// Active filter.
        /// </summary>
        private string searchText;
    }
}
