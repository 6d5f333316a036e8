/*
 * User feature record with a name and a description.
 */
namespace UserManagementStaticApp.ViewModel
{
    public class UserFeaturesViewModel : BaseModel
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
