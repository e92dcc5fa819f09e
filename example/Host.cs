// Stands in for the native host program that loads the library, which is not part of this
// project: its callbacks do plain work and print what reaches them, and it builds the
// configuration blocks that the host hands in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using GlobalInterface.ExternalFunction;

class Host
{
    public const int E_FAIL = unchecked((int)0x80004005);

    public ExFuncInitInfo Info;

    private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
    // Kept for the life of the program, so that the collector never takes a delegate behind a
    // function pointer that the library still holds.
    private static readonly List<Delegate> _callbacks = new List<Delegate>();
    private readonly TextWriter _output;

    public Host(int locale, TextWriter output)
    {
        _output = output;
        Info.Locale = locale;
        Info.PutValue = Pointer<PutValueCallback>((name, value) =>
        {
            _values[name] = value;
            return Print("PutValue " + name + " = " + value);
        });
        Info.GetValue = Pointer<GetValueCallback>((string name, out object value) =>
        {
            Print("GetValue " + name);
            return _values.TryGetValue(name, out value) ? 0 : E_FAIL;
        });
        Info.Execute = Pointer<ExecuteCallback>((string ctrlName, string command, object arg,
            out object result) =>
        {
            result = ctrlName + " " + command + " " + arg;
            return Print("Execute " + result);
        });
        Info.SetStatus = Pointer<SetStatusCallback>((funcName, ctrlName, isNormal, status) =>
            Print("SetStatus " + funcName + " " + ctrlName + " " + isNormal + " " + status));
        Info.OutLog = Pointer<OutLogCallback>((message, logLevel, code) =>
            Print("OutLog " + logLevel + " " + code + " " + message));
        Info.ParseMacro = Pointer<ParseMacroCallback>((string src, bool requestDecryptedString,
            out string result) =>
        {
            result = Environment.ExpandEnvironmentVariables(src);
            return Print("ParseMacro " + src + " -> " + result);
        });
    }

    /// <summary>
    /// One controller's block; keysAndTexts alternate key and text, and each text goes as Base64.
    /// </summary>
    public static unsafe ExFuncConfigInfo Block(string controller, params string[] keysAndTexts)
    {
        int count = keysAndTexts.Length / 2;
        ExFunctionConfigElement* elements = (ExFunctionConfigElement*)Marshal.AllocHGlobal(
            sizeof(ExFunctionConfigElement) * count);
        for (int i = 0; i < count; i++)
        {
            elements[i].KeyBSTR = (char*)Marshal.StringToBSTR(keysAndTexts[2 * i]);
            elements[i].DataBSTR = (char*)Marshal.StringToBSTR(
                Convert.ToBase64String(Encoding.UTF8.GetBytes(keysAndTexts[2 * i + 1])));
        }
        ExFuncConfigInfo block;
        block.ControllerName = (char*)Marshal.StringToBSTR(controller);
        block.Count = count;
        block.ElementList = elements;
        return block;
    }

    private int Print(string line)
    {
        _output.WriteLine(line);
        return 0;
    }

    private IntPtr Pointer<T>(T callback) where T : class
    {
        _callbacks.Add(callback as Delegate);
        return Marshal.GetFunctionPointerForDelegate(callback);
    }
}
