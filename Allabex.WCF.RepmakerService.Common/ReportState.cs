/*
 * Report production stages in order; an unset value defaults to Error, which is zero.
 */
namespace Allabex.WCF.RepmakerService.Common
{
    public enum ReportState
    {
        Error = 0,
        Begin = 1,
        DataBind = 2,
        Generate = 3,
        End = 4
    }
}
