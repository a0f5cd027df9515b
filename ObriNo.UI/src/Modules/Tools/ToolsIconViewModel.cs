/*
 * Holds no members; the tools module creates one as its icon.
 */
namespace ObriNo.UI.Modules.Tools;

public class ToolsIconViewModel
{

}
