/*
 * Plain Text/Value string pair that does not derive from BaseModel.
 */
namespace UserManagementStaticApp.ViewModel
{
    public class SelectViewModel
    {
        
        public string Text { get; set; }
        public string Value { get; set; }
    }
}
