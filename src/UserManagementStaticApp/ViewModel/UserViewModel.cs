/*
 * Full user record validated with data annotations. It holds personal and ID details and refers to
 * role, manager, region, campaign, termination reason, status, type and features by id. It also
 * carries join and termination data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace UserManagementStaticApp.ViewModel
{
    public class UserViewModel : BaseModel
    {
        /// <summary>
        /// Only Name, Surname and JobTitle carry [Required]. Validation reports the given message
        /// when one of them is null, empty or whitespace.
        /// </summary>
        [Required (ErrorMessage = "Enter Name")]
        public string Name { get; set; }
        [Required(ErrorMessage = "Enter Surname")]
        public string Surname { get; set; }
        public string IdType { get; set; } = "RSA ID";
        public string IdNumber { get; set; }
        public string AD { get; set; }
        public string RoleId { get; set; }
        public string ManagerUserId { get; set; }
        public string RegionId { get; set; }
        public string CampaignId { get; set; }
        /// <summary>
        /// JoinDate is not nullable, so an unset value is DateTime.MinValue. TerminationDate stays
        /// null until it is set.
        /// </summary>
        public DateTime JoinDate { get; set; }
        public DateTime? TerminationDate { get; set; }
        public string TerminationReasonId { get; set; }
        public string ContactNumber { get; set; }
        public string EmployeeCode { get; set; }
        /// <summary>
        /// Several feature ids can be listed here. The list is null unless it is assigned.
        /// </summary>
        public List<string> UserFeatureIds { get; set; }
        public string TerminationNotes { get; set; }
        public string Wave { get; set; }
        public string Client { get; set; }
        [Required(ErrorMessage = "Enter Job Title")]
        public string JobTitle { get; set; }
        public string ExternalAD { get; set; }
        public string UserStatusId { get; set; }
        public string UserTypeId { get; set; }

    }
}
