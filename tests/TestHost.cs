using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using GlobalInterface;
using GlobalInterface.ExternalFunction;

/// <summary>
/// The host's side for the tests: callbacks that record what reaches them, and the configuration
/// blocks that the host hands in.
/// </summary>
class TestHost
{
    public const int E_FAIL = unchecked((int)0x80004005);

    public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
    public readonly List<string> Calls = new List<string>();
    public ExFuncInitInfo Info;

    // Kept here so that the collector doesn't take the delegates behind the function pointers.
    private readonly List<Delegate> _callbacks = new List<Delegate>();

    public TestHost(int locale = 1041)
    {
        Info.Locale = locale;
        Info.PutValue = Pointer<PutValueCallback>((name, value) =>
        {
            Values[name] = value;
            return 0;
        });
        Info.GetValue = Pointer<GetValueCallback>((string name, out object value) =>
            Values.TryGetValue(name, out value) ? 0 : E_FAIL);
        Info.Execute = Pointer<ExecuteCallback>((string ctrl, string command, object arg,
            out object result) =>
        {
            result = ctrl + "." + command + "(" + arg + ")";
            return 0;
        });
        Info.SetStatus = Pointer<SetStatusCallback>((func, ctrl, isNormal, status) =>
            Record("SetStatus " + func + " " + ctrl + " " + isNormal + " " + status));
        Info.OutLog = Pointer<OutLogCallback>((message, level, code) =>
            Record(level + " " + code + " " + message));
        Info.ParseMacro = Pointer<ParseMacroCallback>((string src, bool decrypt,
            out string result) =>
        {
            result = src.Replace("%HOST%", decrypt ? "secret" : "test");
            return 0;
        });
    }

    public bool Logged(LogLevel level, string part)
    {
        return Calls.Exists(line => line.StartsWith(level + " ") && line.Contains(part));
    }

    /// <summary>
    /// One controller's block; settings alternate key and text, and each text is sent as Base64.
    /// </summary>
    public static unsafe ExFuncConfigInfo Block(string controller, params string[] settings)
    {
        ExFunctionConfigElement* elements = (ExFunctionConfigElement*)Marshal.AllocHGlobal(
            sizeof(ExFunctionConfigElement) * settings.Length / 2);
        for (int i = 0; i < settings.Length / 2; i++)
        {
            elements[i].KeyBSTR = (char*)Marshal.StringToBSTR(settings[2 * i]);
            elements[i].DataBSTR = (char*)Marshal.StringToBSTR(Convert.ToBase64String(
                System.Text.Encoding.UTF8.GetBytes(settings[2 * i + 1])));
        }
        ExFuncConfigInfo block;
        block.ControllerName = (char*)Marshal.StringToBSTR(controller);
        block.Count = settings.Length / 2;
        block.ElementList = elements;
        return block;
    }

    private int Record(string line)
    {
        Calls.Add(line);
        return 0;
    }

    private IntPtr Pointer<T>(T callback) where T : class
    {
        _callbacks.Add(callback as Delegate);
        return Marshal.GetFunctionPointerForDelegate(callback);
    }
}
