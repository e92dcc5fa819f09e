using System.Runtime.InteropServices;
using GlobalInterface;
using GlobalInterface.ExternalFunction;
using Xunit;

public class FunctionNeedTests
{
    [Fact]
    public unsafe void HostServicesReachTheHostCallbacks()
    {
        TestHost host = new TestHost();
        ExFuncInitInfo info = host.Info;
        IFunctionNeed need = new FunctionNeed(&info, null);

        need.PutValue("speed", 42);
        Assert.Equal(42, need.GetValue("speed"));
        Assert.Equal("ctrl1.Move(7)", need.Execute("ctrl1", "Move", 7));
        need.SetStatus("func1", "ctrl1", false, 3);
        need.WriteLog("hello", LogLevel.Critical, -5);
        Assert.Equal("on secret", need.ParseMacro("on %HOST%", true));
        Assert.Equal(new[] { "SetStatus func1 ctrl1 False 3", "Critical -5 hello" }, host.Calls);

        COMException e = Assert.Throws<COMException>(() => need.GetValue("missing"));
        Assert.Equal(TestHost.E_FAIL, e.ErrorCode);
    }
}
