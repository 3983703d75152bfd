namespace Zenvatix.SimplSharp.Logging {
  using System;
  using System.Diagnostics;
  using System.Reflection;

  using System.Runtime.CompilerServices;


  using Crestron.SimplSharp;


  /// <summary>
  /// Zenvatix Debug Log (SimplSharp).
  /// </summary>
  public static class DebugLog
  {
    #region Public methods

    /// <summary>
    /// Debug level messages, written through the supplied logger.
    /// </summary>
    public static void OblavoLog(
      Action<string> logger,
      string module,
      string methodId,
      string fmt,
      params object[] args)
    {
      var message = string.Format(fmt, args);
      logger(
        string.Format("Zenvatix Debug::::{0} - {1}: {2}",
        module,
        methodId,
        message));
    }

    /// <summary>
    /// Debug level messages - 'SimplSharp' specific.
    /// Will only log with SimplSharp if 'debug' is set to true.
    /// </summary>
    public static void SimplLog(
      bool debug,
      string module,
      string methodId,
      string fmt,
      params object[] args)
    {
      if (debug)
      {
        var message = string.Format(fmt, args);
        ErrorLog.Notice(
          string.Format("Zenvatix Debug::::{0} - {1}: {2}",
          module,
          methodId,
          message));
      }
    }

    /// <summary>
    /// Error level messages.
    /// </summary>
    public static void Error(
	  string module,
	  string methodId,
	  string fmt,
	  params object[] args)
	{
      var message = string.Format(fmt, args);
      ErrorLog.Error(
        string.Format("Zenvatix::::{0} - {1}: {2}",
        module,
        methodId,
        message));
	}

    /// <summary>
    /// Warn level messages.
    /// </summary>
    public static void Warn(
	  string module,
	  string methodId,
	  string fmt,
	  params object[] args)
	{
      var message = string.Format(fmt, args);
      ErrorLog.Warn(
        string.Format("Zenvatix::::{0} - {1}: {2}",
        module,
        methodId,
        message));
	}

	/// <summary>
    /// Notice level messages.
    /// </summary>
    public static void Notice(
	  string module,
	  string methodId,
	  string fmt,
	  params object[] args)
	{
      var message = string.Format(fmt, args);
      ErrorLog.Notice(
        string.Format("Zenvatix::::{0} - {1}: {2}",
        module,
        methodId,
        message));
	}


    #endregion
  }
}
