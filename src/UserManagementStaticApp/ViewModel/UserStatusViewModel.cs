/*
 * User status record that holds only a name.
 */
namespace UserManagementStaticApp.ViewModel
{
    public class UserStatusViewModel : BaseModel
    {
        public string Name { get; set; }
    }
}
