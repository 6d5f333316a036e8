/*
 * Common base for the stored view models, holding an id, an Active flag that starts as true, and
 * creation and update stamps.
 */
using System;

namespace UserManagementStaticApp.ViewModel
{
    public class BaseModel
    {

        public string _id { get; set; }
        public bool? Active { get; set; } = true;
        public string CreatedBy { get; set; }
        public DateTime? CreateDate { get; set; }
        public string UpdatedBy { get; set; }
        public DateTime? UpdatedDate { get; set; }
    }
}
