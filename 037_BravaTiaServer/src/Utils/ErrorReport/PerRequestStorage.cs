using System;

namespace BravaTia.Server.Utils.ErrorReport
{
  //Purpose of this data container:
  //1. Pass information between (A) logic functions and (B) the functions which call/handle logic functions and are external to the service
  //2. Avoid bloating client and service (used by recieve/respond) interfaces with unnecessary objects (i.e. used only for creating an error report)
  //Reason for using this most ugly solution: 
  //1. Quick implementation
  //2. Avoid bloating client and service (used by recieve/respond) interfaces with unnecessary objects
  public class PerRequestStorage
  {
    private bool _isLogsOnlyMsg = false;
    private DateTime _currentExecTimeUtc;
    private DataCollector _dataCollector = null;
    public ReportHandler ReportHandler { get; private set; }
    /// <summary>
    /// Every new request gets a fresh collector, so incidents and elements from the previous
    /// request are discarded.
    /// </summary>
    public void OnNewRequest(ReportHandler reportHandler, DateTime currentExecTimeUtc, bool isLogsOnly = false)
    {
      _isLogsOnlyMsg = isLogsOnly;
      _currentExecTimeUtc = currentExecTimeUtc;
      _dataCollector = new DataCollector();
      ReportHandler = reportHandler;

    }

    public DataCollector ErrorDataCollector // readonly
    {
      get
      {
        // A collector is created lazily when none exists, for example after Clear or before the
        // first request.
        if (_dataCollector == null)
        {
          //to ensure no null pointer exception
          _dataCollector = new DataCollector();
        }
        return _dataCollector;
      }
    }

    public void Clear()
    {
      // Only the collector is dropped; ReportHandler, the logs-only flag and the execution time
      // keep their last values until the next OnNewRequest.
      _dataCollector = null;
    }

    public bool IsLogsOnly
    {
      get
      {
        return _isLogsOnlyMsg;
      }
    }

    public DateTime CurrentProcessedExecutionTimeUtc
    {
      get
      {
        return _currentExecTimeUtc;
      }
    }
  }
}
