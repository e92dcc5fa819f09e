/*
 * Connects the host's native callbacks to the IFunctionNeed interface that functions receive.
 * ExecuteInterface keeps the six callback pointers from the init info. FunctionNeed passes each
 * call on to it unchanged and adds only OwnerEvent, the object whose configuration events
 * functions can subscribe to.
 */
using System;
using GlobalInterface;
using GlobalInterface.ExternalFunction;

partial class ExecuteInterface : MarshalByRefObject
{
    /// <summary>
    /// The pointer values are read once here, so later changes to the init structure do not reach
    /// this object.
    /// </summary>
    public unsafe ExecuteInterface(ExFuncInitInfo* info)
    {
        _putValueFunc = info->PutValue;
        _getValueFunc = info->GetValue;
        _executeFunc = info->Execute;
        _setStatusFunc = info->SetStatus;
        _outLogFunc = info->OutLog;
        _parseMacroFunc = info->ParseMacro;
    }

    public override object InitializeLifetimeService()
    {
        return null;
    }
}

class FunctionNeed : MarshalByRefObject, IFunctionNeed
{
    public unsafe FunctionNeed(ExFuncInitInfo* pInitInfo,
        IOwnerEvent ownerEvent)
    {
        _execInterface = new ExecuteInterface(pInitInfo);
        _ownerEvent = ownerEvent;
    }

    #region interface members

    public virtual void PutValue(string propertyName, object value)
    {
        _execInterface.PutValue(propertyName, value);
    }

    public virtual object GetValue(string propertyName)
    {
        return _execInterface.GetValue(propertyName);
    }

    public virtual object Execute(string ctrlName, string command, object arg)
    {
        return _execInterface.Execute(ctrlName, command, arg);
    }

    public virtual void SetStatus(string funcName, string ctrlName,
        bool isNormal, int status)
    {
        _execInterface.SetStatus(funcName, ctrlName, isNormal, status);
    }

    public virtual void WriteLog(string message, LogLevel logLevel, int code)
    {
        _execInterface.WriteLog(message, logLevel, code);
    }

    public virtual string ParseMacro(string src, bool requestDecryptedString)
    {
        return _execInterface.ParseMacro(src, requestDecryptedString);
    }

    /// <summary>
    /// Returns the owner given at construction; Start passes the ExternalFunctionsInterface itself.
    /// </summary>
    public virtual IOwnerEvent OwnerEvent
    {
        get { return _ownerEvent; }
    }

    #endregion

    /// <summary>
    /// A null lease stops the remoting lifetime service from ever disconnecting this object.
    /// </summary>
    public override object InitializeLifetimeService()
    {
        return null;
    }

    private ExecuteInterface _execInterface;
    private IOwnerEvent _ownerEvent;
}
