// Stand-in for the two Office interop enums the add-in names (Microsoft.Office.Interop.Excel.XlPlacement and
// Microsoft.Office.Core.MsoTriState); the real interop assemblies are not to be had here. Values as in Office.
namespace Microsoft.Office.Interop.Excel
{
    public enum XlPlacement
    {
        xlMoveAndSize = 1,
        xlMove = 2,
        xlFreeFloating = 3,
    }
}

namespace Microsoft.Office.Core
{
    public enum MsoTriState
    {
        msoTrue = -1,
        msoFalse = 0,
        msoCTrue = 1,
        msoTriStateMixed = -2,
        msoTriStateToggle = -3,
    }
}
