/*
 * Termination reason with a name and a description.
 */
namespace UserManagementStaticApp.ViewModel
{
    public class TerminationReasonViewModel : BaseModel
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
