/*
 * Loads external function plug-ins from an assembly whose path is read from the registry, starts
 * each one with its share of the host's configuration, and later stops them. The host calls Start
 * with pointers to native init and config structures. Start builds a FunctionNeed around the init
 * info, calls every public static parameterless Create method in the assembly to collect
 * functions, and hands each function its settings before keeping it. Host notifications about
 * configuration changes are raised as the two events, which functions reach through
 * FunctionNeed.OwnerEvent. Stop ends every kept function and makes Start callable again.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.Win32;
using System.Globalization;
using System.Threading;
using GlobalInterface;
using GlobalInterface.ExternalFunction;

partial class ExternalFunctionsInterface : MarshalByRefObject, IOwnerEvent
{
    /// <summary>
    /// The registry key under HKEY_CLASSES_ROOT whose Path value names the plug-in assembly.
    /// </summary>
    public const string RegistryKeyPath = @"SOFTWARE\CaoSQL\ExternalFunctions";

    /// <summary>
    /// The single shared object handed out by GetInstance, created on the first request.
    /// </summary>
    private static ExternalFunctionsInterface _instance = null;

    /// <summary>
    /// Functions whose Start call returned, kept in start order; Stop calls each one and then
    /// clears the list.
    /// </summary>
    private List<IFunction> _functionList;
    /// <summary>
    /// Set on entry to Start and cleared only by Stop, so a second Start without a Stop in between
    /// returns E_FAIL.
    /// </summary>
    private bool _isInit;
    /// <summary>
    /// Built by Start from the host's init info and passed to every function; the error paths here
    /// also use it for logging.
    /// </summary>
    private FunctionNeed _functionNeed;

    class ConfigurationChangingStartedEventArgs : IConfigurationChangingStartedEventArgs
    {
        public ConfigurationChangingStartedEventArgs(string name)
        {
            _name = name;
        }

        public virtual string Name
        {
            get { return _name; }
        }

        private string _name;
    }

    class ConfigurationChangingFinishedEventArgs : IConfigurationChangingFinishedEventArgs
    {
        public ConfigurationChangingFinishedEventArgs(string name, 
            IDictionary<string, byte[]> data)
        {
            _name = name;
            _data = data;
        }

        #region IConfigurationChangingFinishedEventArgs Members

        public virtual string ControllerName
        {
            get { return _name; }
        }

        public virtual IDictionary<string, byte[]> Settings
        {
            get { return _data; }
        }

        #endregion

        private string _name;
        private IDictionary<string, byte[]> _data;
    }

    /// <summary>
    /// Decodes one element's value: the BSTR holds Base64 text, so a value that is not valid Base64
    /// throws FormatException.
    /// </summary>
    private unsafe byte[] CreateConfig(ExFunctionConfigElement* elem)
    {
        return Convert.FromBase64String(Marshal.PtrToStringBSTR(new IntPtr(elem->DataBSTR)));
    }

    /// <summary>
    /// The setting that the controller's block files under the function's name, or null where it
    /// has none.
    /// </summary>
    private unsafe byte[] CreateConfig(ExFuncConfigInfo* config, string name)
    {
        // Elements are scanned in order and the first key that matches wins; for keys A, B, A and
        // name A, the first A's data is returned.
        for (int i = 0; i < config->Count; i++)
        {
            ExFunctionConfigElement* pCur =
                ((ExFunctionConfigElement*)config->ElementList) + i;
            if (Marshal.PtrToStringBSTR(new IntPtr(pCur->KeyBSTR)) == name)
            {
                return CreateConfig(pCur);
            }
        }
        return null;
    }

    private ExternalFunctionsInterface()
    {
        _functionList = new List<IFunction>();
        _isInit = false;
        _functionNeed = null;
    }

    /// <summary>
    /// Creates the instance on the first call and returns that same object on every later call.
    /// </summary>
    public static ExternalFunctionsInterface GetInstance()
    {
        if (_instance == null)
        {
            _instance = new ExternalFunctionsInterface();
        }
        return _instance;
    }

    #region interface members

    public virtual event ConfigurationChangingStartedEventHandler ConfigurationChangingStarted;
    public virtual event ConfigurationChangingFinishedEventHandler ConfigurationChangingFinished;

    protected virtual void RaiseConfigurationChangingStarted(object sender,
        IConfigurationChangingStartedEventArgs e)
    {
        // Copying the delegate first means a handler removed between the null check and the call
        // cannot leave a null to invoke.
        ConfigurationChangingStartedEventHandler handler = ConfigurationChangingStarted;
        if (handler != null)
        {
            handler(sender, e);
        }
    }

    protected virtual void RaiseConfigurationChangingFinished(object sender,
        IConfigurationChangingFinishedEventArgs e)
    {
        ConfigurationChangingFinishedEventHandler handler = ConfigurationChangingFinished;
        if (handler != null)
        {
            handler(sender, e);
        }
    }

    /// <summary>
    /// Returns 0 on success, E_FAIL if already started, E_NOINTERFACE if no function was found, or
    /// the HRESULT of any exception thrown while loading; pConfig must point to configCount
    /// consecutive config blocks.
    /// </summary>
    public unsafe int Start(ExFuncInitInfo* pInitInfo, ExFuncConfigInfo* pConfig,
        uint configCount)
    {
        const int E_FAIL = unchecked((int)0x80004005);
        const int E_NOINTERFACE = unchecked((int)0x80004002);

        int hr = 0;
        RegistryKey key = null;
        string strPath = null;
        Assembly assembly = null;
        Type[] types = null;
        CultureInfo culture = null;
        PropertyInfo defaultCulture = null;
        PropertyInfo defaultUICulture = null;

        if (_isInit)
        {
            return E_FAIL;
        }
        _isInit = true;

        try
        {
            _functionNeed = new FunctionNeed(pInitInfo, this);

            // Culture errors are logged here and do not stop loading, so functions still start if
            // the locale is rejected.
            try
            {
                // prepare the culture info
                culture = new CultureInfo(pInitInfo->Locale);
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;
                // The default-culture properties are found by reflection; if one is missing,
                // GetProperty returns null and SetValue throws, the catch below logs it, and the
                // thread's own culture stays set.
                defaultCulture = culture.GetType().GetProperty("DefaultThreadCurrentCulture");
                defaultUICulture = culture.GetType().GetProperty("DefaultThreadCurrentUICulture");
                // prepare the culture info of threads that can't inherit
                // the culture info of the current thread
                defaultCulture.SetValue(null, culture, null);
                defaultUICulture.SetValue(null, culture, null);
            }
            catch (Exception e)
            {
                _functionNeed.WriteLog(e.Message, LogLevel.Error, 0);
            }

            List<IFunction> funcList = new List<IFunction>();
            // With no key nothing is loaded and the list stays empty, which leads to E_NOINTERFACE
            // below.
            key = Registry.ClassesRoot.OpenSubKey(RegistryKeyPath);
            if (key != null)
            {
                strPath = Convert.ToString(key.GetValue("Path"));

                assembly = Assembly.LoadFrom(strPath);
                types = assembly.GetTypes();
                foreach (Type type in types)
                {
                    // GetMethod with a name and a type list finds only public methods; a type
                    // counts only when Create is static and its result is an IList<IFunction>, so
                    // an instance Create or another return type adds nothing.
                    MethodInfo method = type.GetMethod("Create", 
                        Type.EmptyTypes);
                    if (method != null && method.IsStatic)
                    {
                        IList<IFunction> result = method.Invoke(null, null) 
                            as IList<IFunction>;
                        if (result != null)
                        {
                            funcList.AddRange(result);
                        }
                    }
                }
            }

            if (funcList.Count == 0)
            {
                hr = E_NOINTERFACE;
                return hr;
            }

            foreach (IFunction func in funcList)
            {
                List<byte[]> configList = new List<byte[]>();
                // Each function gets at most one byte array per config block, taken from that
                // block's element keyed by its name; with three blocks where two carry its name,
                // configList holds two arrays in block order.
                for (uint i = 0; i < configCount; i++)
                {
                    ExFuncConfigInfo* pCur = pConfig + i;
                    byte[] config = CreateConfig(pCur, func.Name);
                    if (config != null)
                    {
                        configList.Add(config);
                    }
                }
                func.Start(_functionNeed, configList);
                // A function is kept only after its Start returns, so when a Start throws, the
                // Stop in the catch ends only the functions started before it.
                _functionList.Add(func);
            }
            hr = 0;
        }
        catch (Exception exception)
        {
            // Stop also clears _isInit, so Start can be called again after a failed load.
            Stop();
            int hr2 = Marshal.GetHRForException(exception);
            _functionNeed.WriteLog(exception.ToString(),
                LogLevel.Critical, hr2);
            hr = hr2;
        }
        finally
        {
            // The key is released whether loading the plug-in succeeds or throws.
            if (key != null)
            {
                key.Dispose();
            }
        }

        return hr;
    }

    public unsafe int OnConfigurationChangingStarted(char* ctrlName)
    {
        try
        {
            IntPtr pStr = new IntPtr(ctrlName);
            RaiseConfigurationChangingStarted(this, 
                new ConfigurationChangingStartedEventArgs(
                Marshal.PtrToStringBSTR(pStr)));
        }
        catch (Exception exception)
        {
            int hr = Marshal.GetHRForException(exception);
            _functionNeed.WriteLog(exception.ToString(),
                LogLevel.Critical, hr);
            return hr;
        }
        return 0;
    }

    public unsafe int OnConfigurationChangingFinished(
        ExFuncConfigInfo* pConfig)
    {
        // Every element of the block is decoded and keyed by its name; Dictionary.Add throws
        // ArgumentException if two elements share a key.
        Dictionary<string, byte[]> settings = new Dictionary<string,byte[]>();
        for (int i = 0; i < pConfig->Count; i++)
        {
            ExFunctionConfigElement* pCur =
                ((ExFunctionConfigElement*)pConfig->ElementList) + i;
            settings.Add(Marshal.PtrToStringBSTR(new IntPtr(pCur->KeyBSTR)),
                    CreateConfig(pCur));
        }

        try
        {
            IntPtr pStr = new IntPtr(pConfig->ControllerName);
            RaiseConfigurationChangingFinished(this, 
                new ConfigurationChangingFinishedEventArgs(
                Marshal.PtrToStringBSTR(pStr), settings));
        }
        catch (Exception exception)
        {
            int hr2 = Marshal.GetHRForException(exception);
            _functionNeed.WriteLog(exception.ToString(), 
                LogLevel.Critical, hr2);
            return hr2;
        }

        return 0;
    }
    
    /// <summary>
    /// Returns S_FALSE when not started or when something outside the per-function calls throws,
    /// and 0 otherwise.
    /// </summary>
    public int Stop()
    {
        const int S_FALSE = 1;

        int hr;
        try
        {
            if (!_isInit)
            {
                hr = S_FALSE;
                return hr;
            }

            foreach (IFunction func in _functionList)
            {
                // Each function's Stop is caught on its own, so one failure does not keep the rest
                // from stopping.
                try
                {
                    func.Stop();
                }
                catch (Exception exception)
                {
                    int hrTemp = Marshal.GetHRForException(exception);
                    _functionNeed.WriteLog(exception.ToString(), 
                        LogLevel.Critical, hrTemp);
                }
            }
            hr = 0;
        }
        catch (Exception exception)
        {
            int hrTemp = Marshal.GetHRForException(exception);
            _functionNeed.WriteLog(exception.ToString(), 
                LogLevel.Critical, hrTemp);
            hr = S_FALSE;
        }
        finally
        {
            // Runs on every path, including the not-started return, so the object always ends
            // ready for a fresh Start.
            _functionList.Clear();
            _isInit = false;
        }

        return hr;
    }

    #endregion

    /// <summary>
    /// A null lease keeps this remoted object alive for the life of its application domain instead
    /// of letting it expire.
    /// </summary>
    public override object InitializeLifetimeService()
    {
        return null;
    }
}
