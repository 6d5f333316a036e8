/*
 * Feature record with a name, a description and an IsDisplay flag.
 */
namespace UserManagementStaticApp.ViewModel
{
    public class FeatureViewModel : BaseModel
    {
        public string FeatureName { get; set; }
        public string Description { get; set; }
        public bool IsDisplay { get; set; }
    }
}
