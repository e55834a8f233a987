/*
 * Builds a JSON error report for a single request. Request data added through AddRequestElement is
 * serialized at once into a stored fragment, while incidents from AddIncident are kept as objects
 * and serialized only when ToJson assembles the report. Both paths use the same serializer setup,
 * whose nested converters turn streams, dates, enums, exceptions and several domain types into
 * short readable entries, mask a password and avoid walking CultureInfo's references.
 * GetLicenseOutputStream parses the stored fragments again to pull captured output text back out,
 * and HasError tells whether any incident was recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Collections.ObjectModel;
using System.IO;
using BravaTia.Server.DAL.Domain;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Server.Logic.Offline;
using BravaTia.LicenseManager.Plugin.Execute;
using User = BravaTia.Server.DAL.Domain.User;

namespace BravaTia.Server.Utils.ErrorReport
{
  public class DataCollector
  {
    /// <summary>
    /// Turns a StreamReader into {"StreamAsString": text} holding the whole content of its
    /// underlying stream, read from the start no matter how far the reader has already advanced.
    /// </summary>
    private class StreamConvert : JavaScriptConverter
    {
      /// <summary>
      /// GetLicenseOutputStream looks up this same key to recover the captured text.
      /// </summary>
      private const string ElementName = "StreamAsString";

      public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
      {
        if (obj is StreamReader)
        {
          Dictionary<string, object> retVal = new Dictionary<string, object>();
          //if the validation is done in all the relevant functions this condition never happens, it is here for safety reasons
          StreamReader sr = obj as StreamReader;
          if (sr.BaseStream == null)
          {
            retVal[ElementName] = "null";
            return retVal;
          }

          // Reading the content needs a rewind to position 0, so a stream that cannot seek gets
          // this message instead of its content.
          if (!sr.BaseStream.CanSeek)
          {
            retVal[ElementName] = "Will not serialize OutputStream because Stream is not seekable";
            return retVal;
          }

          // The position is saved and restored around the copy so that code still reading this
          // stream carries on where it was.
          long streamOriginalPosition = sr.BaseStream.Position;
          sr.BaseStream.Position = 0;

          MemoryStream ms = new MemoryStream();
          sr.BaseStream.CopyTo(ms);
          sr.BaseStream.Position = streamOriginalPosition;

          // CopyTo leaves the MemoryStream at its end; without this rewind ReadToEnd would return
          // an empty string.
          ms.Position = 0;
          StreamReader copyReader = new StreamReader(ms);
          retVal[ElementName] = copyReader.ReadToEnd();
          return retVal;
        }
        // Any other object becomes an empty dictionary, which is written as {}.
        return new Dictionary<string, object>();
      }

      /// <summary>
      /// Every converter here is write-only; deserializing through them throws.
      /// </summary>
      public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
      {
        throw new NotSupportedException();
      }

      /// <summary>
      /// JavaScriptSerializer uses this list to decide which types it hands to this converter.
      /// </summary>
      public override IEnumerable<Type> SupportedTypes
      {
        get
        {
          return new ReadOnlyCollection<Type>(new List<Type>(
            new Type[] { typeof(StreamReader) }));
        }
      }
    }

    /// <summary>
    /// Writes a DateTime as {"DateTime": text in the round-trip "o" format}, which keeps fractional
    /// seconds and the offset or kind, in place of the serializer's default \/Date(...)\/ form.
    /// </summary>
    private class DateConvert : JavaScriptConverter
    {
      public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
      {
        if (obj is DateTime)
        {
          DateTime time = Convert.ToDateTime(obj);
          return new Dictionary<string, object> { { time.GetType().Name, time.ToString("o") } };
        }
        return new Dictionary<string, object>();
      }

      public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
      {
        throw new NotSupportedException();
      }

      public override IEnumerable<Type> SupportedTypes
      {
        get
        {
          return new ReadOnlyCollection<Type>(new List<Type>(
            new Type[] { typeof(DateTime) }));
        }
      }
    }


    /// <summary>
    /// Writes an enum as {TypeName: member name} so values show by name rather than by number; a
    /// value with no defined member still prints as its number.
    /// </summary>
    private class EnumConvert : JavaScriptConverter
    {
      public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
      {
        if (obj is Enum)
        {
          Enum en = obj as Enum;
          return new Dictionary<string, object> { { en.GetType().Name, en.ToString() } };
        }
        return new Dictionary<string, object>();
      }

      public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
      {
        throw new NotSupportedException();
      }

      public override IEnumerable<Type> SupportedTypes
      {
        get
        {
          return new ReadOnlyCollection<Type>(new List<Type>(
            new Type[] { typeof(Enum) }));
        }
      }
    }

    /// <summary>
    /// This converter and the four after it share one pattern: the object is replaced by a single
    /// pair of its runtime type name and its ToString() text, so only what ToString exposes reaches
    /// the report.
    /// </summary>
    private class LMHostConvert : JavaScriptConverter
    {
      public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
      {
        if (obj is LMHost)
        {
          LMHost host = obj as LMHost;
          return new Dictionary<string, object> { { host.GetType().Name, host.ToString() } };
        }
        return new Dictionary<string, object>();
      }

      public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
      {
        throw new NotSupportedException();
      }

      public override IEnumerable<Type> SupportedTypes
      {
        get
        {
          return new ReadOnlyCollection<Type>(new List<Type>(
            new Type[] { typeof(LMHost) }));
        }
      }
    }

    private class LicenseConvert : JavaScriptConverter
    {
      public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
      {
        if (obj is License)
        {
          License lic = obj as License;
          return new Dictionary<string, object> { { lic.GetType().Name, lic.ToString() } };
        }
        return new Dictionary<string, object>();
      }

      public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
      {
        throw new NotSupportedException();
      }

      public override IEnumerable<Type> SupportedTypes
      {
        get
        {
          return new ReadOnlyCollection<Type>(new List<Type>(
            new Type[] { typeof(License) }));
        }
      }
    }

    private class GroupConvert : JavaScriptConverter
    {
      public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
      {
        if (obj is Group)
        {
          Group group = obj as Group;
          return new Dictionary<string, object> { { group.GetType().Name, group.ToString() } };
        }
        return new Dictionary<string, object>();
      }

      public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
      {
        throw new NotSupportedException();
      }

      public override IEnumerable<Type> SupportedTypes
      {
        get
        {
          return new ReadOnlyCollection<Type>(new List<Type>(
            new Type[] { typeof(Group) }));
        }
      }
    }

    private class UserConvert : JavaScriptConverter
    {
      public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
      {
        if (obj is User)
        {
          User user = obj as User;
          return new Dictionary<string, object> { { user.GetType().Name, user.ToString() } };
        }
        return new Dictionary<string, object>();
      }

      public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
      {
        throw new NotSupportedException();
      }

      public override IEnumerable<Type> SupportedTypes
      {
        get
        {
          return new ReadOnlyCollection<Type>(new List<Type>(
            new Type[] { typeof(User) }));
        }
      }
    }

    /// <summary>
    /// Exception.ToString() includes the type, message, stack trace and inner exceptions, and the
    /// key is the runtime type name, for example InvalidOperationException.
    /// </summary>
    private class ExceptionConvert : JavaScriptConverter
    {
      public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
      {
        if (obj is Exception)
        {
          Exception ex = obj as Exception;
          return new Dictionary<string, object> { { ex.GetType().Name, ex.ToString() } };
        }
        return new Dictionary<string, object>();
      }

      public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
      {
        throw new NotSupportedException();
      }

      public override IEnumerable<Type> SupportedTypes
      {
        get
        {
          return new ReadOnlyCollection<Type>(new List<Type>(
            new Type[] { typeof(Exception) }));
        }
      }
    }

    //We don't want to show users the serialization of the object, instead we show meaningful info
    private class LicenseUsageConvert : JavaScriptConverter
    {
      /// <summary>
      /// The object is matched as LicenseUsage but its fields are read through ILicenseInUse; if
      /// that cast yields null, the entry is written as "LicenseUsage":"null".
      /// </summary>
      public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
      {
        if (obj is LicenseUsage)
        {
          ILicenseInUse licInUSe = obj as ILicenseInUse;
          Dictionary<string, object> dict = new Dictionary<string, object>();
          if (licInUSe == null)
          {
            dict["LicenseUsage"] = "null";
            return dict;
          }
          dict["Borrowed"] = licInUSe.Borrowed;
          dict["GroupByValue"] = licInUSe.GroupByValue;
          dict["Handle"] = licInUSe.Handle;
          dict["HostID"] = licInUSe.HostID;
          dict["IP"] = licInUSe.IP;
          // The null-conditional writes null for a missing user instead of throwing; only the user
          // name is written, not the user object.
          dict["LicenseUser"] = licInUSe.LicenseUser?.UserName;
          dict["LicenseVersion"] = licInUSe.LicenseVersion;
          dict["LingerTime"] = licInUSe.LingerTime;
          dict["LmStartTime"] = licInUSe.LmStartTime;
          dict["NumOfLicenses"] = licInUSe.NumOfLicenses;
          // A set password is written as "****" so its value does not enter the report; null stays
          // null to show none was set.
          dict["Password"] = licInUSe.Password == null ? null : (object)"****";
          dict["ServerName"] = licInUSe.ServerName;
          dict["ServerPort"] = licInUSe.ServerPort;
          dict["StartTimeNotAccurate"] = licInUSe.StartTimeNotAccurate;
          dict["WorkstationName"] = licInUSe.WorkstationName;
          dict["LicenseType"] = licInUSe.LicenseType;
          dict["IsHeld"] = licInUSe.IsHeld;
          return dict;

        }
        return new Dictionary<string, object>();
      }

      public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
      {
        throw new NotSupportedException();
      }

      public override IEnumerable<Type> SupportedTypes
      {
        get
        {
          return new ReadOnlyCollection<Type>(new List<Type>(
            new Type[] { typeof(LicenseUsage) }));
        }
      }
    }

    //CultureInfo has self-referencing which causes an exception during serialization for the reason of circular referencing
    private class CultureInfoConvert : JavaScriptConverter
    {
      public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
      {
        if (obj is System.Globalization.CultureInfo ci)
        {
          Dictionary<string, object> dict = new Dictionary<string, object>();
          // Only these three display strings are written, so none of the object's internal
          // references get walked.
          dict["DisplayName"] = ci.DisplayName;
          dict["EnglishName"] = ci.EnglishName;
          dict["NativeName"] = ci.NativeName;
          return dict;

        }
        return new Dictionary<string, object>();
      }

      public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
      {
        throw new NotSupportedException();
      }

      public override IEnumerable<Type> SupportedTypes
      {
        get
        {
          return new ReadOnlyCollection<Type>(new List<Type>(
            new Type[] { typeof(System.Globalization.CultureInfo) }));
        }
      }
    }

    /// <summary>
    /// Each entry is a finished fragment of the form "key":value} built by AddAsJson, kept in the
    /// order it was added.
    /// </summary>
    private List<StringBuilder> _jsonElements = new List<StringBuilder>();
    /// <summary>
    /// Incidents stay live objects until ToJson, so changes made to an incident after AddIncident
    /// still show in the report.
    /// </summary>
    private List<Incident> _incidents = new List<Incident>();

    /// <summary>
    /// Both overloads serialize the value immediately, so the report holds its state at the time of
    /// the call, not at ToJson time.
    /// </summary>
    public void AddRequestElement(string key, LicenseOutput val)
    {
      AddAsJson(key, val);
    }

    public void AddRequestElement(string key, LogsOnlyData val)
    {
      AddAsJson(key, val);
    }

    public void AddIncident(Incident val)
    {
      _incidents.Add(val);
    }

    /// <summary>
    /// Produces {"Request":{...},"Incidents":[...]}; with the single fragment "LicenseOutput":X}
    /// the fragment's own trailing brace closes the Request object, giving
    /// {"Request":{"LicenseOutput":X},"Incidents":[...]}.
    /// </summary>
    public string ToJson()
    {
      // The flag puts a comma only between fragments, never before the first one.
      bool appendComma = false;
      StringBuilder jsonStr = new StringBuilder("{\"Request\":{");
      foreach (StringBuilder element in _jsonElements)
      {
        if (appendComma)
        {
          jsonStr.Append(",");
        }
        jsonStr.Append(element);
        appendComma = true;
      }
      jsonStr.Append(",");

      jsonStr.Append("\"Incidents\":[");
      bool appendIncidentComma = false;
      foreach (Incident incident in _incidents)
      {
        if (appendIncidentComma)
        {
          jsonStr.Append(",");
        }
        // Each incident is wrapped in its own object under the key Incident, for example
        // {"Incident":{...}}.
        jsonStr.Append("{");
        jsonStr.Append("\"Incident\":");
        ToJson(incident, jsonStr);
        jsonStr.Append("}");
        appendIncidentComma = true;
      }
      jsonStr.Append("]");
      // This brace closes the outermost object opened with {"Request".
      jsonStr.Append("}"); //Request
      return jsonStr.ToString();
    }

    //This method is a hack to bypass this service
    internal bool GetLicenseOutputStream(out string licenseOutputStream)
    {
      // Fragments are tried in order and the first that parses and holds
      // LicenseOutput.OutputStream.StreamAsString wins; fragments under other keys or without
      // captured stream text throw on lookup and are skipped by the empty catch.
      foreach (StringBuilder element in _jsonElements)
      {
        try
        {
          //We can't call this function with a LicenseOutput as we were called as part of the exception handling. if the GetType() threw an exception to begin with, we will not be able to serialize it correctly
          //Hence, encapsulating the string with {} to create an actual json str and deserialize into an object
          //Important: this is the only supported serialization, there is no LicenseOutput{} in the JSON
          JavaScriptSerializer serializer = new JavaScriptSerializer();
          // Adding only an opening brace completes a fragment, e.g.
          // "LicenseOutput":{"OutputStream":{"StreamAsString":"a"}}} becomes
          // {"LicenseOutput":{"OutputStream":{"StreamAsString":"a"}}}.
          string jsonstr = "{" + element.ToString();
          dynamic obj = serializer.Deserialize<object>(jsonstr);
          // The parsed result is nested dictionaries indexed through dynamic; line breaks in the
          // found text are rewritten with Environment.NewLine before it is returned.
          licenseOutputStream = obj["LicenseOutput"]["OutputStream"]["StreamAsString"].Replace("\r\n", Environment.NewLine).Replace("\n", Environment.NewLine);
          return true;
        }
        catch //This is a trick to make sure we continue processing other json elements if one throws an exception
        {
        }
      }
      // Reached when no fragment matches, including when none were added: the out value is null
      // and the result false.
      licenseOutputStream = null;
      return false;
    }

    public bool HasError()
    {
      // Only incidents count; request elements alone never make this true.
      return _incidents.Count > 0;
    }

    /// <summary>
    /// Builds a fresh serializer with every converter on each call and appends the output to the
    /// given builder instead of returning a string, so callers can wrap it in their own keys and
    /// braces.
    /// </summary>
    private void ToJson(object val, StringBuilder jsonBuilder)
    {
      JavaScriptSerializer serializer = new JavaScriptSerializer();
      //Maximum current size is 49,999,999 so we think int.MaxValue is more than enough
      serializer.MaxJsonLength = int.MaxValue;
      serializer.RegisterConverters(new JavaScriptConverter[] 
      { 
        new StreamConvert(),
        new EnumConvert(),
        new DateConvert(),
        new LMHostConvert(),
        new LicenseConvert(),
        new GroupConvert(),
        new UserConvert(),
        new ExceptionConvert(),
        new LicenseUsageConvert(),
        new CultureInfoConvert()
      });
      // Converted types are replaced wherever they occur in the object graph, for example an
      // incident's Exception property goes through ExceptionConvert.
      serializer.Serialize(val, jsonBuilder);
    }

    /// <summary>
    /// Writes the key between quotes as given, then the serialized value, then a closing brace.
    /// </summary>
    private void AddAsJson(string key, object val)
    {
      StringBuilder jsonElement = new StringBuilder();
      jsonElement.Append("\"" + key + "\":");
      ToJson(val, jsonElement);
      // This trailing brace is what ToJson relies on to close Request and what
      // GetLicenseOutputStream relies on when it adds only an opening brace.
      jsonElement.Append("}");
      _jsonElements.Add(jsonElement);
    }
  }
}
