/*
 * Display models numbered 1 to 7, so a default 0 names no model; Sigma3000Tcp, at 7, is not next
 * to Sigma3000, at 5.
 */
namespace ObriNoService.Contracts.Dto
{
    public enum SingleLineDisplayModelInfo
    {
        TagHl980 = 1,
        PolycompGtxStatic = 2,
        LedSynergyLumin = 3,
        E2000 = 4,
        Sigma3000 = 5,
        Alge = 6,
        Sigma3000Tcp = 7
    }
}
