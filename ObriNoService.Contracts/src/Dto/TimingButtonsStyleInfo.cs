/*
 * Two button styles; Standard is zero, so unset fields read as Standard.
 */
namespace ObriNoService.Contracts.Dto
{
    public enum TimingButtonsStyleInfo { Standard, Corporate }
}
