/*
 * Provider record. PortalId is a list, so one provider can refer to several portals.
 */
using System.Collections.Generic;

namespace UserManagementStaticApp.ViewModel
{
    public class ProviderViewModel : BaseModel
    {
        public string ProviderName { get; set; }
        public string Description { get; set; }
        public List<string> PortalId { get; set; }

        
    }
}
