/*
 * Immutable value that pairs a session with its sequence number and code within a merge. All three
 * values are set once, through the constructor.
 */
namespace RaceManagement.Core.Model.MergeTypes
{
    public struct MergeSourceSession
    {
        public MergeSourceSession(Session session, int sequence, string code)
        {
            Session = session;
            Sequence = sequence;
            Code = code;
        }

        public Session Session { get; }
        public int Sequence { get; }
        public string Code { get; }
    }
}
