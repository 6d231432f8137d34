/*
 * Declares the tuner's configuration as a settings group. The constructor first sets the default
 * file name and directory, then registers each connection and device setting with a key and a
 * default value through the base class's Add. Mount is an enum setting whose choice map pairs each
 * MountInterface value with a text form. The tuning limits and skip flags are plain
 * auto-properties with initializers, and the constructor does not pass them to Add.
 */
using System.Collections.Generic;

using L = PWLib.Config.Language;

namespace AutoTuner
{
  internal class AutoTunerSettings : PWLib.Config.SettingsGroup
  {
    public readonly PWLib.Config.EnumSetting<MountInterface> Mount;
    /// <summary>
    /// Its default is CONN_USB, one of the three connection constants below.
    /// </summary>
    public readonly PWLib.Config.Setting<string>             LMountConnectionMethod;
    public readonly PWLib.Config.Setting<string>             LMountSerialPort1;
    public readonly PWLib.Config.Setting<string>             LMountSerialPort2;
    public readonly PWLib.Config.Setting<string>             LMountIPAddress;
    public readonly PWLib.Config.Setting<string>             MaestroIpAddress;
    public readonly PWLib.Config.Setting<string>             PWECatIpAddress;
    public readonly PWLib.Config.Setting<string>             EdgeControllerIpAddress;
    public readonly PWLib.Config.Setting<string>             UdpIpAddressAxis0;
    public readonly PWLib.Config.Setting<string>             UdpIpAddressAxis1;
    public readonly PWLib.Config.Setting<bool>               UseMaestro;
    public readonly PWLib.Config.Setting<bool>               UsePWECat;
    public readonly PWLib.Config.Setting<bool>               UseEdgeController;

    public const string CONN_USB = "usb";
    public const string CONN_SERIAL = "serial";
    public const string CONN_ETHERNET = "ethernet";

    public int LowQualityRetryCount
    {
      get;
      set;
    } = 0;

    public double PeakSweepCurrentAmpsAxis0
    {
      get;
      set;
    } = 1.5;

    public double PeakSweepCurrentAmpsAxis1
    {
      get;
      set;
    } = 1.5;

    public double MaxSlewVelocityErrorDegs
    {
      get;
      set;
    } = 100;

    public double MaxSlewPositionErrorDegs
    {
      get;
      set;
    } = 40;

    public bool SkipHoming
    {
      get;
      set;
    } = false;

    public bool SkipGenericParameters
    {
      get;
      set;
    } =  false;

    public AutoTunerSettings()
    {
      // DefaultFilename and DefaultDirectory are inherited members, set before any Add call;
      // together they name AutoTuner.cfg under PWLib.Paths.AutoTuner.HomeDir as the default
      // location.
      DefaultFilename  = "AutoTuner.cfg";
      DefaultDirectory = PWLib.Paths.AutoTuner.HomeDir;

      // Pairs each MountInterface value with the lowercase text used for it in the config.
      var mountChoices = new Dictionary<MountInterface, string>
      {
        { MountInterface.LMount, "lmount" },
        { MountInterface.UDP, "udp" },
      };

      // Unlike the other settings, Mount is filled through the ref parameter rather than a return
      // value; its key is "Mount" and its default is LMount.
      Add(ref Mount, "Mount", MountInterface.LMount, mountChoices);

      // Each Add gets a key matching the field name and a default whose type sets the Setting<T>
      // returned.
      LMountConnectionMethod = Add("LMountConnectionMethod", CONN_USB);
      LMountSerialPort1      = Add("LMountSerialPort1", "COM1");
      LMountSerialPort2      = Add("LMountSerialPort2", "COM2");
      LMountIPAddress        = Add("LMountIPAddress", "192.168.10.30");
      // Of the three controller switches, only UseMaestro defaults to true; each controller has
      // its own address setting below.
      UseMaestro             = Add("UseMaestro", true);
      UsePWECat              = Add("UsePWECat", false);
      UseEdgeController      = Add("UseEdgeController", false);
      MaestroIpAddress       = Add("MaestroIpAddress", "192.168.10.50");
      PWECatIpAddress        = Add("PWECatIpAddress", "192.168.10.70");
      EdgeControllerIpAddress = Add("EdgeControllerIpAddress", "172.22.251.201");
      UdpIpAddressAxis0      = Add("UdpIpAddressAxis0", "192.168.10.51");
      UdpIpAddressAxis1      = Add("UdpIpAddressAxis1", "192.168.10.52");
    }
  }
}
