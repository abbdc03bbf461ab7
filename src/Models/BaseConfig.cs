using System;

namespace DordeVio.Models
{
    /// <summary>
    /// The times a module's settings were last reset and saved.
    /// </summary>
    public class BaseConfig
    {
        public DateTimeOffset CacheResetAt { get; set; }
        public DateTimeOffset ModifiedAt { get; set; }
    }
}
