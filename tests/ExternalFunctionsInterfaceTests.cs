/*
 * Drives the instance from GetInstance end to end, with this test assembly registered as the
 * plug-in, so Start loads whatever Register put in Plugin.Functions. Each Start gets a fresh Host
 * whose callbacks print to _output, and Logged searches that text for the library's OutLog lines.
 * Dispose stops the library, empties the shared list and deletes the key after each test.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using GlobalInterface;
using GlobalInterface.ExternalFunction;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// The test assembly is the registered plug-in: Start gathers what Create returns.
/// </summary>
public static class Plugin
{
    /// <summary>
    /// Static and shared by every test; Create hands back this same list, so functions are added
    /// before Start and removed in Dispose.
    /// </summary>
    public static List<IFunction> Functions = new List<IFunction>();

    public static IList<IFunction> Create()
    {
        return Functions;
    }
}

/// <summary>
/// Settings stays null until Start runs, so a null Settings shows Start never reached it; both
/// faults are thrown only after Settings or Stopped is recorded.
/// </summary>
class TestFunction : IFunction
{
    public List<string> Settings;
    public bool Stopped;
    public Exception StartFault;
    public Exception StopFault;
    public IFunctionNeed Need;

    public TestFunction(string name)
    {
        Name = name;
    }

    public string Name { get; private set; }

    public void Start(IFunctionNeed need, IList<byte[]> settings)
    {
        Need = need;
        Settings = new List<string>();
        foreach (byte[] setting in settings)
        {
            Settings.Add(Encoding.UTF8.GetString(setting));
        }
        if (StartFault != null)
        {
            throw StartFault;
        }
    }

    public void Stop()
    {
        Stopped = true;
        if (StopFault != null)
        {
            throw StopFault;
        }
    }
}

public class ExternalFunctionsInterfaceTests : IDisposable
{
    private const int E_INVALIDARG = unchecked((int)0x80070057);
    private readonly ExternalFunctionsInterface _library = ExternalFunctionsInterface.GetInstance();
    private readonly StringWriter _output = new StringWriter();

    public ExternalFunctionsInterfaceTests()
    {
        using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(
            ExternalFunctionsInterface.RegistryKeyPath))
        {
            key.SetValue("Path", typeof(Plugin).Assembly.Location);
        }
    }

    public void Dispose()
    {
        _library.Stop();
        Plugin.Functions.Clear();
        Registry.ClassesRoot.DeleteSubKeyTree(ExternalFunctionsInterface.RegistryKeyPath);
    }

    private unsafe int Start(int locale, params ExFuncConfigInfo[] blocks)
    {
        // fixed pins blocks for the call; with no blocks the pointer is null and the count 0.
        ExFuncInitInfo info = new Host(locale, _output).Info;
        fixed (ExFuncConfigInfo* pConfig = blocks)
        {
            return _library.Start(&info, pConfig, (uint)blocks.Length);
        }
    }

    private bool Logged(LogLevel level, string part)
    {
        // Host prints "OutLog LEVEL CODE MESSAGE"; an empty part matches any line of that level.
        return Array.Exists(_output.ToString().Split('\n'),
            line => line.StartsWith("OutLog " + level + " ") && line.Contains(part));
    }

    private TestFunction[] Register(params string[] names)
    {
        TestFunction[] functions = Array.ConvertAll(names, name => new TestFunction(name));
        Plugin.Functions.AddRange(functions);
        return functions;
    }

    [Fact]
    public void StartHandsEachFunctionItsOwnSettingsInTheHostsOrder()
    {
        TestFunction[] functions = Register("f1", "f2");

        // ctrl1 files b under f2 and a under f1, ctrl2 files c under f1, so f1 gets [a, c] in
        // block order and f2 gets [b].
        Assert.Equal(0, Start(1041, Host.Block("ctrl1", "f2", "b", "f1", "a"),
            Host.Block("ctrl2", "f1", "c")));

        Assert.Equal(new[] { "a", "c" }, functions[0].Settings);
        Assert.Equal(new[] { "b" }, functions[1].Settings);
        Assert.Equal(1041, CultureInfo.CurrentCulture.LCID);
        Assert.Equal(1041, CultureInfo.DefaultThreadCurrentUICulture.LCID);
    }

    [Fact]
    public void StartRefusesNoFunctionsAndASecondStart()
    {
        // With nothing registered Start returns this code; the later 0x80004005, Host.E_FAIL's
        // value, comes from starting while already started.
        Assert.Equal(unchecked((int)0x80004002), Start(1033));
        _library.Stop();

        Register("f1");
        Assert.Equal(0, Start(1033));
        Assert.Equal(unchecked((int)0x80004005), Start(1033));
    }

    [Fact]
    public void AFailingFunctionStopsTheOthersAndItsHresultIsReturned()
    {
        TestFunction[] functions = Register("f1", "f2", "f3");
        functions[1].StartFault = new COMException("bad setting", E_INVALIDARG);

        // f2's HRESULT becomes Start's result; f1 is stopped again, f3 was never started, and Stop
        // then returns 1.
        Assert.Equal(E_INVALIDARG, Start(1033));

        Assert.True(functions[0].Stopped);
        Assert.Null(functions[2].Settings);
        Assert.True(Logged(LogLevel.Critical, "bad setting"));
        Assert.Equal(1, _library.Stop());
    }

    [Fact]
    public void ABadLocaleIsLoggedAndLoadingGoesOn()
    {
        TestFunction[] functions = Register("f1");

        // 0x1234 is a locale the library does not apply: an Error line is logged, yet Start
        // returns 0 and f1 still starts.
        Assert.Equal(0, Start(0x1234));

        Assert.True(Logged(LogLevel.Error, ""));
        Assert.NotNull(functions[0].Settings);
    }

    [Fact]
    public void StopStopsEveryFunctionAndLogsOneThatThrows()
    {
        TestFunction[] functions = Register("f1", "f2");
        functions[0].StopFault = new InvalidOperationException("stuck");
        Start(1033);

        // f1's Stop throws, yet Stop returns 0 and still reaches f2.
        Assert.Equal(0, _library.Stop());

        Assert.True(functions[0].Stopped && functions[1].Stopped);
        Assert.True(Logged(LogLevel.Critical, "stuck"));
        Assert.Equal(1, _library.Stop());
    }

    [Fact]
    public unsafe void ConfigurationChangesReachTheFunctionsHandlers()
    {
        TestFunction function = Register("f1")[0];
        Start(1033);
        string started = null;
        IConfigurationChangingFinishedEventArgs finished = null;
        function.Need.OwnerEvent.ConfigurationChangingStarted += (sender, e) => started = e.Name;
        function.Need.OwnerEvent.ConfigurationChangingFinished += (sender, e) => finished = e;
        // f2 is not registered, but the finished event still carries every key of the block with
        // its data decoded.
        ExFuncConfigInfo block = Host.Block("ctrl1", "f1", "new", "f2", "other");

        Assert.Equal(0, _library.OnConfigurationChangingStarted(block.ControllerName));
        Assert.Equal(0, _library.OnConfigurationChangingFinished(&block));

        Assert.Equal("ctrl1", started);
        Assert.Equal("ctrl1", finished.ControllerName);
        Assert.Equal("new", Encoding.UTF8.GetString(finished.Settings["f1"]));
        Assert.Equal("other", Encoding.UTF8.GetString(finished.Settings["f2"]));

        // A throwing handler beside the first makes the started call return a failure and its
        // message is logged as Critical.
        function.Need.OwnerEvent.ConfigurationChangingStarted += (sender, e) =>
        {
            throw new InvalidOperationException("handler failed");
        };
        Assert.NotEqual(0, _library.OnConfigurationChangingStarted(block.ControllerName));
        Assert.True(Logged(LogLevel.Critical, "handler failed"));
    }
}
