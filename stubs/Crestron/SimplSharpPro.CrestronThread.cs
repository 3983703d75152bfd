// Stand-in for the processor's threads (Crestron.SimplSharpPro.CrestronThread), over .NET threads.
using System;
using Crestron.SimplSharp;

namespace Crestron.SimplSharpPro.CrestronThread
{
    public delegate object ThreadCallbackFunction(object userDefinedObject);

    /// <summary>Runs the callback on a thread of its own, from the moment it is constructed.</summary>
    public class Thread
    {
        public Thread(ThreadCallbackFunction callbackFunction, object userDefinedObject)
        {
            new System.Threading.Thread(() =>
            {
                try { callbackFunction(userDefinedObject); }
                catch (Exception e) { ErrorLog.Error("Thread callback failed: {0}", e); }
            }) { IsBackground = true }.Start();
        }
    }
}
