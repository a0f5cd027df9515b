/*
 * A transponder entity. The two-number constructor stores the display number as Id, and ToString
 * shows the long number.
 */
namespace RaceManagement.Core.Model;

public class Transponder : IEntity
{
    public Transponder()
    {
    }

    public Transponder(int displayNumber, int longNumber)
    {
        Id = displayNumber;
        LongNumber = longNumber;
    }

    public virtual int Id { get; set; }
    public virtual int LongNumber { get; set; }

    public override string ToString()
    {
        return LongNumber.ToString();
    }
}
