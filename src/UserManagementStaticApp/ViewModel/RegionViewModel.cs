/*
 * Region record that adds only a name to the base fields.
 */
namespace UserManagementStaticApp.ViewModel
{
    public class RegionViewModel: BaseModel
    {
        public string Name { get; set; }
    }
}
