/*
 * Links a user to a single portal through PortalId and stores an OTP cell number. The grid variant
 * adds PortalName and AD strings next to the ids.
 */
namespace UserManagementStaticApp.ViewModel
{
    public class PortalUserViewModel : BaseModel
    {
        public string UserName { get; set; }
        public string Description { get; set; }
        public string PortalId { get; set; }
        public string UserId { get; set; }
        public string OTPCellNumber { get; set; }

    }
    public class PortalUserGridViewModel : PortalUserViewModel
    {
        public string PortalName { get; set; }
        public string AD { get; set; }
    }
}
