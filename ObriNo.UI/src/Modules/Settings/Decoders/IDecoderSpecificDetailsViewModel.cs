/*
 * Contract for a decoder-specific details panel whose IsValid reports whether its entries pass
 * validation.
 */
namespace ObriNo.UI.Modules.Settings.Decoders
{
    public interface IDecoderSpecificDetailsViewModel
    {
        bool IsValid();
    }
}
