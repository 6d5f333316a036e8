/*
 * Attendance configuration keyed by role id, with a numeric freeze time and a list of feature
 * strings. The role variant adds the role's name.
 */
using System.Collections.Generic;

namespace UserManagementStaticApp.ViewModel
{
    public class AttendanceConfigurationViewModel : BaseModel
    {
        public string RoleId { get; set; }
        public double FreezeTime { get; set; }
        public List<string> Features { get; set; }
    }

    public class AttendanceConfigurationRoleViewModel : AttendanceConfigurationViewModel
    {
        public string RoleName { get; set; }
    }
}
