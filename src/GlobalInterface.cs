using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GlobalInterface
{
    /// <summary>
    /// The levels of the host's log that this library writes.
    /// </summary>
    public enum LogLevel
    {
        Error,
        Critical
    }

    /// <summary>
    /// A plug-in function; a plug-in assembly hands its functions out through a public static
    /// Create() that returns IList&lt;IFunction&gt;.
    /// </summary>
    public interface IFunction
    {
        string Name { get; }

        /// <summary>
        /// settings holds the decoded data that each controller's block files under Name, in the
        /// host's order.
        /// </summary>
        void Start(IFunctionNeed need, IList<byte[]> settings);

        void Stop();
    }

    /// <summary>
    /// The host's services, as a function sees them.
    /// </summary>
    public interface IFunctionNeed
    {
        void PutValue(string propertyName, object value);
        object GetValue(string propertyName);
        object Execute(string ctrlName, string command, object arg);
        void SetStatus(string funcName, string ctrlName, bool isNormal, int status);
        void WriteLog(string message, LogLevel logLevel, int code);
        string ParseMacro(string src, bool requestDecryptedString);
        IOwnerEvent OwnerEvent { get; }
    }

    public interface IConfigurationChangingStartedEventArgs
    {
        string Name { get; }
    }

    public interface IConfigurationChangingFinishedEventArgs
    {
        string ControllerName { get; }
        IDictionary<string, byte[]> Settings { get; }
    }

    public delegate void ConfigurationChangingStartedEventHandler(object sender,
        IConfigurationChangingStartedEventArgs e);

    public delegate void ConfigurationChangingFinishedEventHandler(object sender,
        IConfigurationChangingFinishedEventArgs e);

    /// <summary>
    /// The host's configuration changes, raised to the functions.
    /// </summary>
    public interface IOwnerEvent
    {
        event ConfigurationChangingStartedEventHandler ConfigurationChangingStarted;
        event ConfigurationChangingFinishedEventHandler ConfigurationChangingFinished;
    }
}

namespace GlobalInterface.ExternalFunction
{
    /// <summary>
    /// The host's init block: its LCID and its callbacks, each a function pointer to one of the
    /// delegate types below.
    /// </summary>
    public struct ExFuncInitInfo
    {
        public int Locale;
        public IntPtr PutValue;
        public IntPtr GetValue;
        public IntPtr Execute;
        public IntPtr SetStatus;
        public IntPtr OutLog;
        public IntPtr ParseMacro;
    }

    // The host's callbacks: each returns an HRESULT, takes strings as BSTR and values as VARIANT,
    // and hands any result back through an out parameter.
    public delegate int PutValueCallback([MarshalAs(UnmanagedType.BStr)] string propertyName,
        [MarshalAs(UnmanagedType.Struct)] object value);

    public delegate int GetValueCallback([MarshalAs(UnmanagedType.BStr)] string propertyName,
        [MarshalAs(UnmanagedType.Struct)] out object value);

    public delegate int ExecuteCallback([MarshalAs(UnmanagedType.BStr)] string ctrlName,
        [MarshalAs(UnmanagedType.BStr)] string command,
        [MarshalAs(UnmanagedType.Struct)] object arg,
        [MarshalAs(UnmanagedType.Struct)] out object result);

    public delegate int SetStatusCallback([MarshalAs(UnmanagedType.BStr)] string funcName,
        [MarshalAs(UnmanagedType.BStr)] string ctrlName, bool isNormal, int status);

    public delegate int OutLogCallback([MarshalAs(UnmanagedType.BStr)] string message,
        LogLevel logLevel, int code);

    public delegate int ParseMacroCallback([MarshalAs(UnmanagedType.BStr)] string src,
        bool requestDecryptedString, [MarshalAs(UnmanagedType.BStr)] out string result);

    /// <summary>
    /// One controller's configuration block: ElementList points to Count elements.
    /// </summary>
    public unsafe struct ExFuncConfigInfo
    {
        public char* ControllerName;
        public int Count;
        public void* ElementList;
    }

    /// <summary>
    /// One setting: its key and its data as Base64 text, both BSTRs.
    /// </summary>
    public unsafe struct ExFunctionConfigElement
    {
        public char* KeyBSTR;
        public char* DataBSTR;
    }
}
