using System.Collections.Generic;

namespace DordeVio.Integration.Objects
{
    /// <summary>
    /// The instances of one business app.
    /// </summary>
    public class BusinessAppResult
    {
        public List<InstanceResult> Instances { get; set; }

        public class InstanceResult
        {
            public int Id { get; set; }
            public string Url { get; set; }
        }
    }
}
