/*
 * Renders a page for signed-in users that lists campaigns one page at a time from a remote search
 * service, with a name filter and an active/inactive toggle. On initialization it makes sure the
 * account service has a user id and then loads the first page. The Search, Previous and Next
 * buttons all call the same loader, which builds a query string from the current filter fields,
 * refills the campaign list and works out which paging buttons to hide. The render tree reads that
 * shared state: a spinner replaces the card while loading, and a danger alert and a modal sit
 * outside the card so their references are captured on every render. All error text goes into one
 * message field and is shown through the captured alert.
 */
using Blazorise;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.AspNetCore.Components.Authorization;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UserManagementStaticApp.Helper;
using UserManagementStaticApp.Services;
using UserManagementStaticApp.ViewModel;

namespace UserManagementStaticApp.Pages.Campaign
{
    /// <summary>
    /// The router finds the component through the Route attribute, and Authorize means only a
    /// signed-in user can render it.
    /// </summary>
    [Authorize]
    [Route("/Campaign")]
    public class Campaign : ComponentBase
    {
        /// <summary>
        /// Rows shown in the table. Each load starts by replacing this with a new empty list, so a
        /// failed load leaves the table empty.
        /// </summary>
        private List<CampaignViewModel> campaigns = new List<CampaignViewModel>();
        /// <summary>
        /// Text for the shared danger alert. It is set by initialization failures, non-200
        /// responses, empty results and exceptions, and the alert's message shows its value at
        /// render time.
        /// </summary>
        private string alertmessage = string.Empty;
        /// <summary>
        /// Lets OnAfterRenderAsync show a message set before the first render only once, instead of
        /// on every later render.
        /// </summary>
        private bool alertShown;
        /// <summary>
        /// Page size sent with each search and used in the paging arithmetic at the end of
        /// GetCollection.
        /// </summary>
        private int pageSize = Constants.DefaultPageSize;
        /// <summary>
        /// Loads the account's user id if it is missing. If it is still null or empty after
        /// Initialize, only the error text is set and no search runs; the alert is shown later by
        /// OnAfterRenderAsync because its reference is not captured yet. Otherwise
        /// GetCollection(true) moves pageNo from 0 to 1 and loads the first page.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            if (string.IsNullOrEmpty(AccountService?.UserId))
            {
                await AccountService.Initialize();
            }
            if (AccountService.UserId == null || string.IsNullOrEmpty(AccountService?.UserId))
            {
                alertmessage = "User not found";
                return;
            }
            await GetCollection(true);
        }
        private bool isEnable;
        private Alert notificationAlert;
        private AlertDescription notificationAlertDescription;
        /// <summary>
        /// One-based number of the page shown. It is 0 only before the first load, or briefly after
        /// Search resets it.
        /// </summary>
        private int pageNo;
        /// <summary>
        /// Total matching documents reported by the last successful response. A failed request
        /// leaves it unchanged.
        /// </summary>
        private long totalCount;
        private bool pageProgressVisible;
        /// <summary>
        /// Both flags feed the hidden attribute of the Previous and Next buttons and are recomputed
        /// at the end of every GetCollection call.
        /// </summary>
        private bool hidePrevious;
        private bool hideNext;
        /// <summary>
        /// Component references are captured during rendering, so an error set in
        /// OnAfterRenderAsync's predecessor OnInitializedAsync can only be displayed here. The flag
        /// stops the alert from being reopened after each render.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!alertShown && !string.IsNullOrEmpty(alertmessage))
            {
                alertShown = true;
                await Task.Run(() => notificationAlert.Show());
            }
        }
        /// <summary>
        /// Loads one page of campaigns and moves pageNo forward or back. It handles every failure
        /// itself by setting alertmessage, always clears the spinner, recomputes the paging flags
        /// and asks for a render.
        /// </summary>
        private async Task GetCollection(bool isNext)
        {
            try
            {
                // Next adds one. Previous subtracts one but never goes below 1, and a pageNo of 0
                // stays 0.
                if (isNext)
                    pageNo++;
                else
                    pageNo = pageNo > 1 ? pageNo - 1 : pageNo;

                // The list is cleared and the spinner flag set before the await, so the render
                // that happens while the request is pending shows the spinner instead of the card.
                campaigns = new List<CampaignViewModel>();
                pageProgressVisible = true;
                // A false showDeleted gives "Active":true and a true one gives "Active":false. The
                // toggle therefore shows deleted campaigns instead of active ones, not alongside
                // them.
                var query = "\"Active\":" + (!showDeleted).ToString().ToLower();
                if (!string.IsNullOrEmpty(searchText))
                {
                    // Regex.Escape handles regex metacharacters, and the slash is escaped
                    // separately because it delimits the literal. Searching for a.b/c yields
                    // {"Active":true,"CampaignName":/a\.b\/c/i}, a case-insensitive substring
                    // match on the name.
                    query = query + ",\"CampaignName\":/" + Regex.Escape(searchText).Replace("/", "\\/") + "/i";
                }
                query = "{" + query + "}";
                // The collection name, the one-based page number, the page size and the filter
                // string are passed to the service.
                var response = await Client.SearchWithMongoQueryAIgentAsync("Campaign", pageNo, pageSize, query);
                if (response.StatusCode != 200)
                {
                    // On a non-200 status the server's message is shown. totalCount keeps its
                    // previous value, so the paging flags below are computed from the old count.
                    alertmessage = response.Result.Message;
                    notificationAlert.Show();
                    pageProgressVisible = false;
                }
                else
                {
                    totalCount = response.Result.TotalCount;
                    // The result payload is turned back into JSON text and deserialized. If that
                    // gives null, Any throws and the catch block reports the exception message.
                    var campaignList = JsonConvert.DeserializeObject<List<CampaignViewModel>>(response.Result.Result.ToString());
                    if (campaignList.Any())
                    {

                        // Only the id, name, description, provider id and region id are copied
                        // into fresh view models; any other property stays at its default.
                        foreach (var item in campaignList)
                        {
                            CampaignViewModel _campaign = new CampaignViewModel
                            {
                                _id = item._id,
                                CampaignName = item.CampaignName,
                                Description = item.Description,
                                ProviderId=item.ProviderId,
                                RegionId=item.RegionId,
                            };
                            campaigns.Add(_campaign);
                        }
                    }
                    else
                    {
                        // An empty page is reported through the same danger alert and leaves the
                        // table empty.
                        alertmessage = "No Data Found";
                        notificationAlert.Show();
                    }
                }
               
                pageProgressVisible = false;
            }
            catch (Exception ex)
            {
                // Any exception, deserialization errors included, becomes alert text, and the
                // spinner is cleared so the card renders again.
                alertmessage = ex.Message;
                notificationAlert.Show();
                pageProgressVisible = false;
            }
            // Example with a page size of 10: 7 total on page 1 hides both buttons; 25 total on
            // page 1 shows only Next; page 2 shows both because 20 < 25; page 3 shows only
            // Previous because 30 >= 25.
            if (pageNo * pageSize >= totalCount && pageNo <= 1)
                hideNext = hidePrevious = true;
            else if (pageNo * pageSize >= totalCount && pageNo > 1)
            {
                hidePrevious = false;
                hideNext = true;
            }
            else if (pageNo * pageSize < totalCount && pageNo > 1)
                hideNext = hidePrevious = false;
            else
            {
                hidePrevious = true;
                hideNext = false;
            }

            // Asks for a render so the cleared spinner, the new rows and the button visibility
            // appear. This also covers the call from OnInitializedAsync.
            StateHasChanged();
        }

        Modal modalRef;

        /// <summary>
        /// Closes the dialog through the reference captured when the Modal was rendered. It is
        /// wired to the dialog's Close button.
        /// </summary>
        private void HideModal()
        {
            modalRef.Hide();
        }
        [Inject]
        private NavigationManager NavigationManager { get; set; }
        [Inject]
        private UserManagementApiServiceClient Client { get; set; }
        /// <summary>
        /// Supplies UserId and Initialize, which OnInitializedAsync uses to decide whether any
        /// search runs.
        /// </summary>
        [Inject] IAccountService AccountService { get; set; }
        [Inject] ILocalStorageService LocalStorage { get; set; }
        [Inject]
        private SignOutSessionStateManager SignOutManager { get; set; }
        [Inject] private NavigationManager Navigation { get; set; }
        [Inject]
        private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        /// <summary>
        /// Both filter fields are bound two-way to the inputs below but only take effect when
        /// GetCollection next runs.
        /// </summary>
        private string searchText;
        private bool showDeleted;

        /// <summary>
        /// Builds the markup by hand. Each Open call needs a matching Close, and each sequence
        /// number is a fixed literal so the diff can match frames between renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Row>(0);
            builder.AddAttribute(1, "ChildContent", new RenderFragment(row =>
            {
                row.OpenComponent<Column>(2);
                row.AddAttribute(3, "ChildContent", new RenderFragment(column =>
                {
                    // While loading, only the spinner is emitted and the fragment returns early.
                    // The card, filters, table and paging buttons are hidden until
                    // pageProgressVisible is cleared.
                    if (pageProgressVisible)
                    {
                        column.OpenElement(4, "div");
                        column.AddAttribute(5, "class", "loader");
                        column.OpenComponent<Blazorise.SpinKit.SpinKit>(6);
                        column.AddAttribute(7, "Type", Blazorise.SpinKit.SpinKitType.CircleFade);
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
                        card.AddAttribute(15, "ChildContent", new RenderFragment(header =>
                        {
                            header.OpenComponent<CardTitle>(16);
                            header.AddAttribute(17, "ChildContent", new RenderFragment(title => title.AddContent(18, "Campaign Details")));
                            header.CloseComponent();
                        }));
                        card.CloseComponent();
                        card.OpenComponent<CardBody>(20);
                        card.AddAttribute(21, "ChildContent", new RenderFragment(body =>
                        {
                            body.OpenComponent<Field>(22);
                            body.AddAttribute(23, "Horizontal", true);
                            body.AddAttribute(24, "ChildContent", new RenderFragment(field =>
                            {
                                field.OpenComponent<FieldBody>(25);
                                field.AddAttribute(26, "ColumnSize", ColumnSize.IsFull.OnTablet.Is4.OnDesktop);
                                field.AddAttribute(27, "ChildContent", new RenderFragment(searchBody =>
                                {
                                    searchBody.OpenComponent<TextEdit>(28);
                                    searchBody.AddAttribute(29, "Placeholder", "Search Campaign");
                                    // Text and TextChanged form the two-way binding, and
                                    // TextExpression names the bound field. Typing only stores the
                                    // value and does not search.
                                    searchBody.AddAttribute(30, "Text", searchText);
                                    searchBody.AddAttribute(31, "TextChanged", EventCallback.Factory.Create<string>(this, value => { searchText = value; }));
                                    searchBody.AddAttribute(32, "TextExpression", (Expression<Func<string>>)(() => searchText));
                                    searchBody.CloseComponent();
                                }));
                                field.CloseComponent();
                                field.OpenComponent<FieldBody>(34);
                                field.AddAttribute(35, "ColumnSize", ColumnSize.IsFull.OnTablet.Is2.OnDesktop);
                                field.AddAttribute(36, "ChildContent", new RenderFragment(checkBody =>
                                {
                                    checkBody.OpenComponent<Check<bool>>(37);
                                    // Same binding pattern as the search box: ticking the box only
                                    // stores showDeleted.
                                    checkBody.AddAttribute(38, "Checked", showDeleted);
                                    checkBody.AddAttribute(39, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => { showDeleted = value; }));
                                    checkBody.AddAttribute(40, "CheckedExpression", (Expression<Func<bool>>)(() => showDeleted));
                                    checkBody.AddAttribute(41, "ChildContent", new RenderFragment(check => check.AddContent(42, "Show deleted")));
                                    checkBody.CloseComponent();
                                }));
                                field.CloseComponent();
                                field.OpenComponent<FieldBody>(44);
                                field.AddAttribute(45, "ColumnSize", ColumnSize.IsFull.OnTablet.Is2.OnDesktop);
                                field.AddAttribute(46, "ChildContent", new RenderFragment(buttonBody =>
                                {
                                    buttonBody.OpenComponent<Button>(47);
                                    buttonBody.AddAttribute(48, "Color", Color.Primary);
                                    // Setting pageNo to 0 means GetCollection(true) raises it to
                                    // 1, so a new filter always starts on the first page.
                                    buttonBody.AddAttribute(49, "Clicked", EventCallback.Factory.Create(this, () => { pageNo = 0; return GetCollection(true); }));
                                    buttonBody.AddAttribute(50, "ChildContent", new RenderFragment(button => button.AddContent(51, "Search")));
                                    buttonBody.CloseComponent();
                                }));
                                field.CloseComponent();
                            }));
                            body.CloseComponent();
                            body.OpenComponent<Table>(53);
                            body.AddAttribute(54, "Bordered", true);
                            body.AddAttribute(55, "Narrow", true);
                            body.AddAttribute(56, "ChildContent", new RenderFragment(table =>
                            {
                                table.OpenComponent<TableHeader>(57);
                                table.AddAttribute(58, "ThemeContrast", ThemeContrast.Light);
                                table.AddAttribute(59, "ChildContent", new RenderFragment(tableHeader =>
                                {
                                    tableHeader.OpenComponent<TableRow>(60);
                                    tableHeader.AddAttribute(61, "ChildContent", new RenderFragment(headerRow =>
                                    {
                                        headerRow.OpenComponent<TableHeaderCell>(62);
                                        headerRow.AddAttribute(63, "ChildContent", new RenderFragment(headerCell => headerCell.AddContent(64, "Campaign")));
                                        headerRow.CloseComponent();
                                    }));
                                    tableHeader.CloseComponent();
                                }));
                                table.CloseComponent();
                                table.OpenComponent<TableBody>(66);
                                table.AddAttribute(67, "ChildContent", new RenderFragment(tableBody =>
                                {
                                    // One row per campaign, showing only its name. The loop reuses
                                    // the same sequence numbers for every row, and each lambda
                                    // captures its own item.
                                    foreach (var item in campaigns)
                                    {
                                        tableBody.OpenComponent<TableRow>(68);
                                        tableBody.AddAttribute(69, "ChildContent", new RenderFragment(itemRow =>
                                        {
                                            itemRow.OpenComponent<TableRowCell>(70);
                                            itemRow.AddAttribute(71, "ChildContent", new RenderFragment(itemCell => itemCell.AddContent(72, item.CampaignName)));
                                            itemRow.CloseComponent();
                                        }));
                                        tableBody.CloseComponent();
                                    }
                                }));
                                table.CloseComponent();
                            }));
                            body.CloseComponent();
                            body.OpenComponent<Button>(74);
                            body.AddAttribute(75, "Style", "float: left;");
                            // Previous loads pageNo - 1 using the current filter fields, which may
                            // have been edited since the last search.
                            body.AddAttribute(76, "hidden", hidePrevious);
                            body.AddAttribute(77, "Color", Color.Dark);
                            body.AddAttribute(78, "Clicked", EventCallback.Factory.Create(this, () => GetCollection(false)));
                            body.AddAttribute(79, "ChildContent", new RenderFragment(button => button.AddContent(80, "Previous")));
                            body.CloseComponent();
                            body.OpenComponent<Button>(82);
                            body.AddAttribute(83, "Style", "float: right;");
                            body.AddAttribute(84, "hidden", hideNext);
                            body.AddAttribute(85, "Color", Color.Dark);
                            // Next loads pageNo + 1 with the current filter fields. Its hidden
                            // flag is set once pageNo times pageSize reaches totalCount.
                            body.AddAttribute(86, "Clicked", EventCallback.Factory.Create(this, () => GetCollection(true)));
                            body.AddAttribute(87, "ChildContent", new RenderFragment(button => button.AddContent(88, "Next")));
                            body.CloseComponent();
                        }));
                        card.CloseComponent();
                    }));
                    column.CloseComponent();
                }));
                row.CloseComponent();
            }));
            builder.CloseComponent();

            // The alert sits outside the Row, so it is rendered and its reference captured even
            // while the spinner shows. The description text is fixed, and the message shows
            // alertmessage as it was at render time.
            builder.OpenComponent<Alert>(90);
            builder.AddAttribute(91, "Color", Color.Danger);
            builder.AddAttribute(92, "ChildContent", new RenderFragment(alert =>
            {
                alert.OpenComponent<AlertDescription>(93);
                alert.AddAttribute(94, "ChildContent", new RenderFragment(description => description.AddMarkupContent(95, "An Error Occurred")));
                alert.AddComponentReferenceCapture(96, value => notificationAlertDescription = (AlertDescription)value);
                alert.CloseComponent();
                alert.OpenComponent<AlertMessage>(98);
                alert.AddAttribute(99, "ChildContent", new RenderFragment(message => message.AddContent(100, alertmessage)));
                alert.CloseComponent();
                alert.OpenComponent<CloseButton>(102);
                alert.CloseComponent();
            }));
            // GetCollection and OnAfterRenderAsync call Show on this captured Alert. It is null
            // until the first render completes.
            builder.AddComponentReferenceCapture(103, value => notificationAlert = (Alert)value);
            builder.CloseComponent();

            // Dialog saying that a campaign assigned to a user cannot be deleted. It is dismissed
            // through HideModal or its header close button, and its reference is captured into
            // modalRef.
            builder.OpenComponent<Modal>(105);
            builder.AddAttribute(106, "ChildContent", new RenderFragment(modal =>
            {
                modal.OpenComponent<ModalContent>(107);
                modal.AddAttribute(108, "Centered", true);
                modal.AddAttribute(109, "ChildContent", new RenderFragment(content =>
                {
                    content.OpenComponent<ModalHeader>(110);
                    content.AddAttribute(111, "ChildContent", new RenderFragment(modalHeader =>
                    {
                        modalHeader.OpenComponent<ModalTitle>(112);
                        modalHeader.AddAttribute(113, "ChildContent", new RenderFragment(modalTitle => modalTitle.AddContent(114, "Campaign cannot be deleted")));
                        modalHeader.CloseComponent();
                        modalHeader.OpenComponent<CloseButton>(116);
                        modalHeader.CloseComponent();
                    }));
                    content.CloseComponent();
                    content.OpenComponent<ModalBody>(118);
                    content.AddAttribute(119, "ChildContent", new RenderFragment(modalBody =>
                    {
                        modalBody.OpenComponent<Field>(120);
                        modalBody.AddAttribute(121, "ChildContent", new RenderFragment(modalField =>
                        {
                            modalField.OpenComponent<FieldLabel>(122);
                            modalField.AddAttribute(123, "ChildContent", new RenderFragment(label => label.AddContent(124, "Campaign is assigned to user.")));
                            modalField.CloseComponent();
                        }));
                        modalBody.CloseComponent();
                    }));
                    content.CloseComponent();
                    content.OpenComponent<ModalFooter>(126);
                    content.AddAttribute(127, "ChildContent", new RenderFragment(footer =>
                    {
                        footer.OpenComponent<Button>(128);
                        footer.AddAttribute(129, "Color", Color.Secondary);
                        footer.AddAttribute(130, "Clicked", EventCallback.Factory.Create(this, HideModal));
                        footer.AddAttribute(131, "ChildContent", new RenderFragment(button => button.AddContent(132, "Close")));
                        footer.CloseComponent();
                    }));
                    content.CloseComponent();
                }));
                modal.CloseComponent();
            }));
            builder.AddComponentReferenceCapture(133, value => modalRef = (Modal)value);
            builder.CloseComponent();
        }
    }
}
