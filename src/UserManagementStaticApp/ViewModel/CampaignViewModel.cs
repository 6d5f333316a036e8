/*
 * Campaign data. ProviderId holds several provider ids, while RegionId holds a single id.
 */
using System.Collections.Generic;

namespace UserManagementStaticApp.ViewModel
{
    public class CampaignViewModel : BaseModel
    {
        public string CampaignName { get; set; }
        public string Description { get; set; }
        public List<string> ProviderId { get; set; }
        public string RegionId { get; set; }
    }
}
