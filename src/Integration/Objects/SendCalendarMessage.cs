namespace DordeVio.Integration.Objects
{
    /// <summary>
    /// Body and answer of the course-management calendar invitation and cancellation actions.
    /// </summary>
    public class SendCalendarMessage
    {
        public class Command
        {
            public string LoginName { get; set; }
            public string DetailsPageUrl { get; set; }
            public string EmailTemplatePath { get; set; }
            public string CalendarTemplatePath { get; set; }
        }

        public class Result
        {
            public bool IsSend { get; set; }
        }
    }
}
