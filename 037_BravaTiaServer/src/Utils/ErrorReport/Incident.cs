/*
 * Holds one recorded error, with its type, message, optional exception and extra key/value pairs,
 * which DataCollector serializes into the Incidents array of the report.
 */
using System;
using System.Collections.Generic;

namespace BravaTia.Server.Utils.ErrorReport
{
  public class Incident
  {
    public ErrorType ErrorType { get; set; }
    public string Message { get; set; }
    public Exception Exception { get; set; }
    /// <summary>
    /// Starts empty so Add works at once; pairs keep the order they were added and duplicate keys
    /// are kept.
    /// </summary>
    public List<KeyValuePair<string, object>> Elements { get; set; } = new List<KeyValuePair<string, object>>();

    public Incident(ErrorType errorType, string message, Exception exception = null)
    {
      ErrorType = errorType;  
      Message = message;
      Exception = exception;
    }

    public void Add(string key, object val)
    {
      Elements.Add(new KeyValuePair<string, object> (key, val));
    }
  }

}
