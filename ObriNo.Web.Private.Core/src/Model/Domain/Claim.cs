namespace ObriNo.Web.Private.Core.Model.Domain
{
    /// <summary>
    /// A right that can be given to a device. Code is what is stored against the device and
    /// checked by the controllers; Description is shown to the operator choosing claims.
    /// </summary>
    public class Claim
    {
        public Claim(string code, string description)
        {
            Code = code;
            Description = description;
        }

        public string Code { get; }

        public string Description { get; }
    }
}
