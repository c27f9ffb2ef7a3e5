/*
 * Shared helpers: a return code enum used by the processor calls, an exception that carries one of
 * those codes, a field attribute with an extension that reads it, and a helper that binds a native
 * export to a delegate.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace HSUtils
{
    public enum CommonReturnCode
    {
        RETURN_SUCCESS = 0,
        RETURN_UNKNOWN_ERROR = 1,
        RETURN_INVALID_INPUT = 2,
        RETURN_DLL_UNINITIALIZED = 3,
        RETURN_DELEGATE_INVALID = 4,
        RETURN_OPERATION_NOT_PERMITTED = 5,
        RETURN_NOT_IMPLEMENTED = 6,
        RETURN_DLL_LOAD_FAILED = 7
    }

    public class CommonException : Exception
    {
        public CommonReturnCode returnCode { get; }

        /// <summary>
        /// The code defaults to RETURN_UNKNOWN_ERROR when none is given.
        /// </summary>
        public CommonException(string message, CommonReturnCode code = CommonReturnCode.RETURN_UNKNOWN_ERROR)
            : base(message)
        {
            returnCode = code;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class StringValue : Attribute
    {
        public string Value { get; }

        public StringValue(string value)
        {
            Value = value;
        }
    }

    public static class StringValueExtensions
    {
        // the enum member's StringValue, or its name when it has none
        public static string ToStringValue(this Enum value)
        {
            // GetField by name finds nothing for a value that is not a single member, such as
            // (CMSSCardDLLUserType)7 or a combination of flags. In that case the plain ToString
            // text is returned. USERTYPE_ADMIN gives "Administrator".
            StringValue attribute = value.GetType().GetField(value.ToString())?.GetCustomAttribute<StringValue>();
            return attribute?.Value ?? value.ToString();
        }
    }

    public static class Utilities
    {
        // find the export in the loaded module and make the delegate for it
        public static CommonReturnCode mapDLLFuncPtrToDelegate<T>(IntPtr hModule, string exportName, ref T outDelegate) where T : Delegate
        {
            // On a zero handle or a missing export, outDelegate is left as it was and
            // RETURN_DELEGATE_INVALID is returned.
            if (hModule == IntPtr.Zero || !NativeLibrary.TryGetExport(hModule, exportName, out IntPtr funcPtr))
                return CommonReturnCode.RETURN_DELEGATE_INVALID;

            outDelegate = Marshal.GetDelegateForFunctionPointer<T>(funcPtr);
            return CommonReturnCode.RETURN_SUCCESS;
        }
    }
}
