// A stand-in for PowerPoint's object model, which does not run here: the Office enums that the
// add-in reads, with Office's numeric values.
namespace Microsoft.Office.Core
{
    public enum MsoTriState
    {
        msoTrue = -1,
        msoFalse = 0
    }

    public enum MsoOrientation
    {
        msoOrientationHorizontal = 1,
        msoOrientationVertical = 2
    }
}
