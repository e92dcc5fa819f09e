// Stands in for the native host program: registers this program as the plug-in assembly, then
// drives the library's Start, configuration changes and Stop. ExampleFunction is the plug-in side.
using System;
using System.Collections.Generic;
using System.Text;
using GlobalInterface;
using GlobalInterface.ExternalFunction;
using Microsoft.Win32;

static class Program
{
    /// <summary>
    /// Usage: ExampleHost LOCALE CONTROLLER=TEXT ...; then one CONTROLLER=TEXT change a line.
    /// </summary>
    static unsafe void Main(string[] args)
    {
        using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(
            ExternalFunctionsInterface.RegistryKeyPath))
        {
            key.SetValue("Path", typeof(Program).Assembly.Location);
        }

        Host host = new Host(int.Parse(args[0]), Console.Out);
        ExFuncInitInfo info = host.Info;
        ExFuncConfigInfo[] blocks = new ExFuncConfigInfo[args.Length - 1];
        for (int i = 1; i < args.Length; i++)
        {
            blocks[i - 1] = Block(args[i]);
        }

        ExternalFunctionsInterface library = ExternalFunctionsInterface.GetInstance();
        fixed (ExFuncConfigInfo* pConfig = blocks)
        {
            Print("Start", library.Start(&info, pConfig, (uint)blocks.Length));
        }
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            ExFuncConfigInfo block = Block(line);
            Print("OnConfigurationChangingStarted",
                library.OnConfigurationChangingStarted(block.ControllerName));
            Print("OnConfigurationChangingFinished",
                library.OnConfigurationChangingFinished(&block));
        }
        Print("Stop", library.Stop());
    }

    /// <summary>
    /// CONTROLLER=TEXT: that controller's block, with TEXT filed under the example function.
    /// </summary>
    static ExFuncConfigInfo Block(string controllerAndText)
    {
        string[] parts = controllerAndText.Split(new[] { '=' }, 2);
        return Host.Block(parts[0], ExampleFunction.FunctionName, parts[1]);
    }

    static void Print(string call, int hr)
    {
        Console.WriteLine("{0}: 0x{1:X8}", call, hr);
    }
}

/// <summary>
/// The plug-in side: Start finds Create in this program and starts the function with its settings.
/// </summary>
public class ExampleFunction : IFunction
{
    public const string FunctionName = "example";

    private IFunctionNeed _need;

    public static IList<IFunction> Create()
    {
        return new List<IFunction> { new ExampleFunction() };
    }

    public string Name
    {
        get { return FunctionName; }
    }

    public void Start(IFunctionNeed need, IList<byte[]> settings)
    {
        _need = need;
        for (int i = 0; i < settings.Count; i++)
        {
            string name = "setting" + i;
            need.PutValue(name, Encoding.UTF8.GetString(settings[i]));
            object result = need.Execute("ctrl" + i, "Show", need.GetValue(name));
            need.WriteLog(need.ParseMacro(result + " in %HOME%", false), LogLevel.Error, i);
            need.SetStatus(Name, "ctrl" + i, true, i);
        }
        need.OwnerEvent.ConfigurationChangingStarted += (sender, e) =>
            need.WriteLog("changing " + e.Name, LogLevel.Error, 0);
        need.OwnerEvent.ConfigurationChangingFinished += (sender, e) =>
        {
            foreach (KeyValuePair<string, byte[]> setting in e.Settings)
            {
                need.WriteLog(e.ControllerName + ": " + setting.Key + " = "
                    + Encoding.UTF8.GetString(setting.Value), LogLevel.Error, 0);
            }
        };
    }

    public void Stop()
    {
        _need.WriteLog("stopped", LogLevel.Error, 0);
    }
}
