/*
 * Declares the COM callback signature for the extended attendance-transaction event: enrollment
 * number as BSTR, validity flag, state, verify method, date-time parts and work code.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
namespace zkemkeeper
{
    [TypeIdentifier("fe9ded34-e159-408e-8490-b720a5e632c7", "zkemkeeper._IZKEMEvents_OnAttTransactionExEventHandler")]
    public delegate void _IZKEMEvents_OnAttTransactionExEventHandler([In][MarshalAs(UnmanagedType.BStr)] string EnrollNumber, [In] int IsInValid, [In] int AttState, [In] int VerifyMethod, [In] int Year, [In] int Month, [In] int Day, [In] int Hour, [In] int Minute, [In] int Second, [In] int WorkCode);
}
