/*
 * One registrable class with a fixed GUID, and one class hidden from COM.
 */
using System.Runtime.InteropServices;

namespace Fixture
{
    [Guid("0f6a3c51-7d2e-4b8a-9c11-5a2b3c4d5e6f")]
    public class Visible
    {
    }

    [ComVisible(false)]
    public class Hidden
    {
    }
}
