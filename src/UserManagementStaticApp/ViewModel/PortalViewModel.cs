/*
 * Portal record with a name, a description and a URL.
 */
namespace UserManagementStaticApp.ViewModel
{
    public class PortalViewModel : BaseModel
    {
        public string PortalName { get; set; }
        public string Description { get; set; }
        public string Url { get; set; }
    }
}
