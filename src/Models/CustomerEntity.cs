using Microsoft.WindowsAzure.Storage.Table;


namespace DordeVio.Models
{
    /// <summary>
    /// Azure Table entity with PartitionKey set to lastName and RowKey to firstName. The
    /// parameterless constructor is needed for the storage client to materialize rows.
    /// </summary>
    public class CustomerEntity : TableEntity
    {
        public CustomerEntity(string lastName, string firstName)
        {
            this.PartitionKey = lastName;
            this.RowKey = firstName;
        }

        public CustomerEntity() { }

        public string LastChangeToken { get; set; }
    }
}
