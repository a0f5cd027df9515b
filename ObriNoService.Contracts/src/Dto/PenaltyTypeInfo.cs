/*
 * A penalty type with a display order and a flag for types that take no value.
 */
namespace ObriNoService.Contracts.Dto
{
    public class PenaltyTypeInfo
    {
        public int Id {get; set;}
        public string Name {get; set; }
        public bool CannotHaveValue { get; set; }
        public int Order {get; set;}
    }
}
