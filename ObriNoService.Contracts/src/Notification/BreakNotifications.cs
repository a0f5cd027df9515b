/*
 * Three message shapes with identical EventId and BreakId fields, told apart only by their type
 * and by each class's own constant Key string.
 */
namespace ObriNoService.Contracts.Notification
{
    public class BreakAdded
    {
        public const string Key = "N_ADDBRK";
        public int EventId { get; set; }
        public int BreakId { get; set; }
    }

    public class BreakDeleted
    {
        public const string Key = "N_DELBRK";
        public int EventId { get; set; }
        public int BreakId { get; set; }
    }

    public class BreakUpdated
    {
        public const string Key = "N_UPDBRK";
        public int EventId { get; set; }
        public int BreakId { get; set; }
    }
}
