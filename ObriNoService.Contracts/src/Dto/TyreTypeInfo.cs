/*
 * Tyre types; Unknown is zero, so an unset field reads as Unknown.
 */
namespace ObriNoService.Contracts.Dto
{
    public enum TyreTypeInfo { Unknown, Prime, Option, Wet }
}
