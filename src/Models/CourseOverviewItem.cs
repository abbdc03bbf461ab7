/*
 * One row of a course overview: a person, the course, its category and end date, and the person's
 * status in it.
 */
using System;


namespace DordeVio.Models
{
    public class CourseOverviewItem
    {
        public enum ItemStatus
        {
            /// <summary>
            /// All is the first member, so it is the value 0 that a new item's Status starts with.
            /// </summary>
            All,
            SignedUp,
            Attended,
            NotAttended,
            Cancelled
        }
        public int CourseId { get; set; }
        public string Name { get; set; }
        public string Department { get; set; }

        public string LoginName { get; set; }
        public string CourseName { get; set; }
        public string CourseCategory { get; set; }
        public DateTimeOffset CourseEnddate { get; set; }
        public ItemStatus Status { get; set; }
    }


}
