/*
 * Code-behind for the tools module view, with an empty constructor body.
 */
namespace ObriNo.UI.Modules.Tools;

public partial class ToolsModuleView
{
    public ToolsModuleView()
    {
    }
}
