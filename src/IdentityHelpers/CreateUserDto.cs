using System;
using System.Collections.Generic;

namespace ZENVELIX.Common.Identity.IdentityHelpers
{
    /// <summary>
    /// The fields of a user registered on the remote identity server.
    /// </summary>
    public class CreateUserDto
    {
        public string UserName { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public Guid CompanyId { get; set; }
        public Guid EmployeeId { get; set; }
        public string Name { get; set; }
        public string SurName { get; set; }
        public string PhoneNumber { get; set; }
        public string EmployeeCode { get; set; }
        public List<Guid> AccessibleCompanyIds { get; set; }
    }
}
