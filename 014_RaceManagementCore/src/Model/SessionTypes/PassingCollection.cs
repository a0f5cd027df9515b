namespace RaceManagement.Core.Model.SessionTypes
{
    public class PassingCollection
    {
    }
}
