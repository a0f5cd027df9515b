/*
 * A partial class whose public parameterless constructor is empty and declares no base type here.
 */
namespace ObriNo.UI.CommonViews.Flyouts
{
    public partial class EditMergeResultFlyoutView
    {
        public EditMergeResultFlyoutView()
        {
        }
    }
}
