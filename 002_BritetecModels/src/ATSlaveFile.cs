/*
 * Describes a file on disk tied to a protocol, along with uint From and To values, a
 * caller-supplied timestamp and a virtual-read flag. The constructor reads the file's last-write
 * time once, so FileTimestamp does not follow later changes to the file. FromString, ModelName,
 * FileName and ToString build display text. Only FromString and Icon raise PropertyChanged, and
 * ModelName caches its text on first read.
 */
using NLog;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Media;

namespace Britetec.Models
{
  public class ATSlaveFile : INotifyPropertyChanged
  {
    private static NLog.Logger logger = LogManager.GetCurrentClassLogger();

    private uint from;
    public uint From
    {
      get { return this.from; }
      set { this.from = value; }
    }

    private uint to;
    public uint To
    {
      get { return this.to; }
      set { this.to = value; }
    }

    private string path;
    public string Path
    {
      get { return path; }
      set { path = value; }
    }

    private ATProtocol protocol;
    public ATProtocol Protocol
    {
      get { return protocol; }
      private set { protocol = value; }
    }

    private DateTime timestamp;
    public DateTime Timestamp
    {
      get { return timestamp; }
      private set { timestamp = value; }
    }

    private DateTime fileTimestamp;
    public DateTime FileTimestamp
    {
      get { return fileTimestamp; }
      private set { fileTimestamp = value; }
    }

    private bool virtualRead;
    public bool VirtualRead
    {
      get { return virtualRead; }
      private set { virtualRead = value; }
    }

    public ATSlaveFile(string path, ATProtocol protocol, DateTime timestamp, bool virtualRead)
    {
      Path = path;
      Protocol = protocol;
      Timestamp = timestamp;
      // Touches the file system at construction, so path must be a non-null, well-formed path
      // string or File.GetLastWriteTime throws.
      FileTimestamp = File.GetLastWriteTime(path);
      VirtualRead = virtualRead;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public string FromString
    {
      // The sender's name once set (SlaveFilesPanel sets the name the server gives); until then,
      // From as at least five uppercase hex digits, for example 0x1A2B becomes "01A2B".
      get { return _fromString ?? String.Format("{0:X5}", From); }
      set
      {
        _fromString = value;
        OnPropertyChanged("FromString");
      }
    }

    private string _fromString;
    private string _modelName;
    public string ModelName
    {
      get
      {
        // Needs Protocol to be set. The text is built once: the model's Fullname, then the
        // engine's Fullname in parentheses.
        if (_modelName == null) _modelName = $"{Protocol.Model.Fullname} ({Protocol.Engine.Fullname})";
        return _modelName;
      }
    }

    private ImageSource _icon;
    public ImageSource Icon
    {
      get { return _icon; }
      set
      {
        _icon = value;
        OnPropertyChanged("Icon");
      }
    }

    public string FileName
    {
      get
      {
        // A null or empty path logs an error and yields empty text. Otherwise only the last path
        // segment is kept, so "dir\a.bin" gives "a.bin", and an ArgumentException from GetFileName
        // is logged and also yields empty text.
        if (string.IsNullOrEmpty(Path))
        {
          logger.Error("Null or empty path");
          return string.Empty;
        }

        try
        {
          return System.IO.Path.GetFileName(Path);
        }
        catch (ArgumentException ae)
        {
          logger.Error("Null or empty path : " + ae.Message);
          return string.Empty;
        }
      }
    }

    protected void OnPropertyChanged(string name)
    {
      PropertyChangedEventHandler handler = PropertyChanged;
      if (handler != null)
      {
        handler(this, new PropertyChangedEventArgs(name));
      }
    }

    public override string ToString()
    {
      // Without a protocol, only the sender and the file name are shown. With one, brand, model,
      // engine and ECU follow, and each part is also logged when debug logging is on.
      if (Protocol == null)
      {
        logger.Warn("Protocol is null");
        return string.Format("[from: {0}] {1}", FromString, System.IO.Path.GetFileName(Path));
      }
      else
      {
        if (logger.IsDebugEnabled)
        {
          logger.Debug("FromString : " + FromString);
          logger.Debug("Path : " + System.IO.Path.GetFileName(Path));
          logger.Debug("Protocol.Brand : " + Protocol.Brand?.ToString());
          logger.Debug("Protocol.Model : " + Protocol.Model?.ToString());
          logger.Debug("Protocol.Engine : " + Protocol.Engine?.ToString());
          logger.Debug("Protocol.Ecu : " + Protocol.Ecu?.ToString());
        }
        return string.Format("[from: {0}] {1} {2} {3} | {4} | {5}", FromString,
            System.IO.Path.GetFileName(Path), Protocol.Brand, Protocol.Model, Protocol.Engine, Protocol.Ecu);
      }
    }
  }
}
