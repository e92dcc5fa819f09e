/*
 * Wraps each of the host's callback pointers as a service method. Each method turns its pointer
 * into a delegate of the matching callback type, calls it, and passes the HRESULT to
 * Marshal.ThrowExceptionForHR. A failure code therefore becomes an exception, and a success code
 * lets the method return any out value.
 */
using System;
using System.Runtime.InteropServices;
using GlobalInterface;
using GlobalInterface.ExternalFunction;

/// <summary>
/// Calls the host's callbacks through their function pointers; a failed HRESULT from the host is
/// thrown as an exception.
/// </summary>
partial class ExecuteInterface
{
    /// <summary>
    /// One pointer per host callback; each must point to a native function whose signature matches
    /// the delegate type that its method casts it to.
    /// </summary>
    private IntPtr _putValueFunc;
    private IntPtr _getValueFunc;
    private IntPtr _executeFunc;
    private IntPtr _setStatusFunc;
    private IntPtr _outLogFunc;
    private IntPtr _parseMacroFunc;

    public void PutValue(string propertyName, object value)
    {
        Marshal.ThrowExceptionForHR(
            Callback<PutValueCallback>(_putValueFunc)(propertyName, value));
    }

    public object GetValue(string propertyName)
    {
        object value;
        // On a failure HRESULT the exception leaves before value is returned.
        Marshal.ThrowExceptionForHR(
            Callback<GetValueCallback>(_getValueFunc)(propertyName, out value));
        return value;
    }

    public object Execute(string ctrlName, string command, object arg)
    {
        object result;
        Marshal.ThrowExceptionForHR(
            Callback<ExecuteCallback>(_executeFunc)(ctrlName, command, arg, out result));
        return result;
    }

    public void SetStatus(string funcName, string ctrlName, bool isNormal, int status)
    {
        Marshal.ThrowExceptionForHR(
            Callback<SetStatusCallback>(_setStatusFunc)(funcName, ctrlName, isNormal, status));
    }

    public void WriteLog(string message, LogLevel logLevel, int code)
    {
        Marshal.ThrowExceptionForHR(
            Callback<OutLogCallback>(_outLogFunc)(message, logLevel, code));
    }

    public string ParseMacro(string src, bool requestDecryptedString)
    {
        string result;
        Marshal.ThrowExceptionForHR(Callback<ParseMacroCallback>(_parseMacroFunc)(
            src, requestDecryptedString, out result));
        return result;
    }

    /// <summary>
    /// A new delegate is built from the pointer on every call rather than cached.
    /// </summary>
    private static T Callback<T>(IntPtr func)
    {
        return Marshal.GetDelegateForFunctionPointer<T>(func);
    }
}
