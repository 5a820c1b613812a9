/*
 * Declares a two-member enum with values First and Second.
 */
using System.Web;

namespace MibeLix.Framework
{
    public enum TestEM
    {
        First,
        Second
    }
}
