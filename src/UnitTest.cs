/*
 * Declares an empty UnitTest class with no members or tests.
 */
namespace MibeLix
{
    class UnitTest
    {
    }
}
