/*
 * A partial class whose public parameterless constructor runs no code of its own.
 */
namespace ObriNo.UI.CommonViews.Flyouts
{
    public partial class AdjustCompetitorResultView
    {
        public AdjustCompetitorResultView()
        {
        }
    }
}
