/*
 * Role record with a name, a description and a ManagerRole flag.
 */
namespace UserManagementStaticApp.ViewModel
{
    public class RoleViewModel : BaseModel
    {
        public string RoleName { get; set; }
        public string Description { get; set; }
        public bool ManagerRole { get; set; }
    }
}
