/*
 * A plain data holder for a directory group together with its users.
 */
using System;
using System.Collections.Generic;

namespace DordeVio.Integration.Objects
{
    public class AzureGroup
    {
        public Guid Id { get; set; }
        public string DisplayName { get; set; }
        public List<AzureUser> Users { get; set; }
    }
}
