/*
 * Logger.Write severity levels: none 0, info 1, error 2, warning 4.
 */
namespace vcdbaPSlib
{
    public enum eSeverity
    {
            none=0,
            info,
            error,
            warning=4
    };
}
