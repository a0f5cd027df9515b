namespace ObriNoService.Contracts.Dto.Import
{
    /// <summary>
    /// None is 0 and is the default; implicit numbering makes member order part of the contract.
    /// </summary>
    public enum GroupTypeInfo { None, Mixed, Split }
}
