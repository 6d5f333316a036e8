/*
 * Audit entry for a user that records who changed it and when, with previous and current values
 * for role, campaign and user type. It does not derive from BaseModel, so it has no _id or Active
 * fields.
 */
using System;

namespace UserManagementStaticApp.ViewModel
{
    public class UserAuditEntryViewModel
    {
        public string UserId { get; set; }
        public UserAuditField RoleId { get; set; }
        public UserAuditField CampaignId { get; set; }
        public UserAuditField UserTypeId { get; set; }
        public string UpdatedBy { get; set; }
        public DateTime? UpdatedDate { get; set; }
    }

    public class UserAuditField
    {
        public string PreviousValue { get; set; }
        public string CurrentValue { get; set; }
    }
}
