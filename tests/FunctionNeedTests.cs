/*
 * Builds a FunctionNeed straight from a Host's init block and checks that each service round-trips
 * through the Host's callbacks.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using GlobalInterface;
using GlobalInterface.ExternalFunction;
using Xunit;

public class FunctionNeedTests
{
    [Fact]
    public unsafe void HostServicesReachTheHostCallbacks()
    {
        StringWriter output = new StringWriter();
        ExFuncInitInfo info = new Host(1041, output).Info;
        IFunctionNeed need = new FunctionNeed(&info, null);
        Environment.SetEnvironmentVariable("CELL", "cell1");

        // 42 crosses as a VARIANT and comes back as a boxed int; ParseMacro expands CELL, set just
        // above.
        need.PutValue("speed", 42);
        Assert.Equal(42, need.GetValue("speed"));
        Assert.Equal("ctrl1 Move 7", need.Execute("ctrl1", "Move", 7));
        need.SetStatus("func1", "ctrl1", false, 3);
        need.WriteLog("hello", LogLevel.Critical, -5);
        Assert.Equal("on cell1", need.ParseMacro("on %CELL%", true));
        Assert.Contains("SetStatus func1 ctrl1 False 3", output.ToString());
        Assert.Contains("OutLog Critical -5 hello", output.ToString());

        // Host returns E_FAIL for an unknown name, and ThrowExceptionForHR turns it into a
        // COMException carrying that code.
        COMException e = Assert.Throws<COMException>(() => need.GetValue("missing"));
        Assert.Equal(Host.E_FAIL, e.ErrorCode);
    }
}
