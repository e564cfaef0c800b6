using System;
using System.Globalization;
using System.Management.Automation;
using System.Windows.Forms;

namespace ShowMessage
{
    /// <summary>
    /// Turns a window handle given as an IntPtr, a number or a window into an IntPtr.
    /// </summary>
    public class WindowHandleTransformationAttribute : ArgumentTransformationAttribute
    {
        public override object Transform(EngineIntrinsics engineIntrinsics, object inputData)
        {
            object value = inputData is PSObject ? ((PSObject)inputData).BaseObject : inputData;
            if (value is IntPtr)
            {
                return value;
            }
            if (value is IWin32Window)
            {
                return ((IWin32Window)value).Handle;
            }
            return new IntPtr(Convert.ToInt64(value, CultureInfo.InvariantCulture));
        }
    }
}
