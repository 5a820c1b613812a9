/*
 * Declares a two-value direction enum: RIGHT or DOWN.
 */
using System.Web;

namespace MibeLix.DIYReport
{
    public enum AddDirection{ RIGHT, DOWN }
}
