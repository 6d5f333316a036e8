/*
 * User type record that holds only a name.
 */
namespace UserManagementStaticApp.ViewModel
{
    public class UserTypeViewModel : BaseModel
    {
        public string Name { get; set; }
    }
}
