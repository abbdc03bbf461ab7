using Microsoft.WindowsAzure.Storage.Table;


namespace DordeVio.Models
{
    /// <summary>
    /// Azure Table entity holding a last change token under its partition and row key. The
    /// parameterless constructor is needed for the storage client to materialize rows.
    /// </summary>
    public class CustomerEntity : TableEntity
    {
        public CustomerEntity(string partitionKey, string rowKey)
        {
            this.PartitionKey = partitionKey;
            this.RowKey = rowKey;
        }

        public CustomerEntity() { }

        public string LastChangeToken { get; set; }
    }
}
