/*
 * Identifies a list by its title and Guid id.
 */
using System;

namespace DordeVio.Models
{
    public class SharePointList
    {
        public string Title { get; set; }
        public Guid Id { get; set; }
    }
}
