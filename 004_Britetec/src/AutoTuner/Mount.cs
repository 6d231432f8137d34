using PWLib.Hardware.Elmo;
using PWLib.Hardware.PWECat;
using PWLib.Config;
using PWLib.Datastruct;
using PWLib.Maths;
using System;
using System.Linq;
using PWLib.Astro;


namespace AutoTuner
{
    /// <summary>
    /// Common code used by applications that control the mount.
    /// This code helps isolate the rest of the application from the specific
    /// mount protocol, and makes it simple to accomodate new mount interfaces for multi-datasource support.
    /// </summary>
    class Mount
    {
        /// <summary>
        /// An update on statuses of both axis.
        /// To make sure we have the most up to date values, you should
        /// call GetStatus at least once every 200ms to 500ms.
        /// </summary>
        public MountAxisStatus[] AxisStatus = new MountAxisStatus[] { new MountAxisStatus(), new MountAxisStatus() };

        /// <summary>
        /// Both sessions exist from construction and are reused across Connect and Disconnect.
        /// Axis0 and Axis1 read slots 0 and 1, and GetStatus walks the same indexes, so this array
        /// must always hold exactly two entries in axis order.
        /// </summary>
        public ElmoCommSession[] Axis = new ElmoCommSession[] { new ElmoCommSession(null), new ElmoCommSession(null) };

        public MountType Geometry = MountType.AltAz; //this get's protocol-specific handling elsewhere so initialization here shouldn't matter much


        public bool SimulateDataCollection = false;


        public void Connect(bool useSimulator = false)
        {
            // These are set before any connect call, so they are in place for the first exchange
            // on every transport.
            Axis0.DoSingleWriteForRequests = true;
            Axis1.DoSingleWriteForRequests = true;

            Axis0.NumAttempts = 3; //this only applies to UDP request/response due to resends being handled by LMount's serial protocol normally
            Axis1.NumAttempts = 3;

            try
            {
                this.SimulateDataCollection = useSimulator;

                if (App.Settings.Mount.Value == MountInterface.LMount)
                {
                    if (App.Settings.LMountConnectionMethod == "serial")
                    {
                        Axis0.ConnectSerial(App.Settings.LMountSerialPort1, true);
                        Axis1.ConnectSerial(App.Settings.LMountSerialPort2, true);

                        // A link with native USB is limited to one request per bundle. Other
                        // serial links keep the session's default bundling.
                        if (Axis0.HasNativeUsb())
                        {
                            Axis0.MaxRequestsToBundle = 1;
                        }
                        if (Axis1.HasNativeUsb())
                        {
                            Axis1.MaxRequestsToBundle = 1;
                        }
                    }
                    else if (App.Settings.LMountConnectionMethod == "ethernet")
                    {
                        // Both axes share one IP address and differ only by port.
                        Axis0.ConnectTcp(App.Settings.LMountIPAddress, 2242, true, true);
                        Axis1.ConnectTcp(App.Settings.LMountIPAddress, 2142, true, true);
                    }
                    else
                    {
                        // This branch runs for any connection method other than "serial" or
                        // "ethernet". The ports are found automatically; port0 goes to axis 0 and
                        // port1 to axis 1.
                        ElmoUsb.FindSerialPorts(out var port0, out var port1);

                        Axis0.ConnectSerial(port0, true);
                        Axis1.ConnectSerial(port1, true);
                    }
                }
                else
                {
                    //ZENMEFEN reserves ports 5000-6000.  As of 0.09, we use 5001 instead of 5000 because 5000 would not work properly from .NET (UDPSocket.Connect or Send
                    //          failed) when running as a regular user user (on Windows; did not try on Linux).  Requires admin/root to run apps that use 5000.
                    var line0 = App.Settings.UdpIpAddressAxis0.Value;
                    var line1 = App.Settings.UdpIpAddressAxis1.Value;
                    // With no edge controller, each axis has its own address on the same port.
                    // With one, both axes share the controller's address and are told apart by
                    // ports 5051 and 5052.
                    int port0 = 5001, port1 = 5001;
                    if(App.Settings.UseEdgeController)
                    {
                        line0 = App.Settings.EdgeControllerIpAddress.Value;
                        line1 = App.Settings.EdgeControllerIpAddress.Value;
                        port0 = 5051;
                        port1 = 5052;
                    }

                    Axis0.ConnectUdp(line0, port0);
                    Axis1.ConnectUdp(line1, port1);

                    if (App.Settings.UseMaestro)
                    {
                        var maestroClient = new SimpleMaestroClient();
                        // The finally always disconnects this helper client. An error from
                        // Disconnect is swallowed so it cannot replace the real error. Failures in
                        // Connect or the mode change still reach the outer catch, which then
                        // disconnects both axes.
                        try
                        {
                            maestroClient.Connect(App.Settings.MaestroIpAddress, 4000);
                            maestroClient.BestEffortPreOpMode();
                        }
                        finally
                        {
                            try { maestroClient.Disconnect(); }
                            catch { }
                        }
                    }

                    if (App.Settings.UsePWECat)
                    {
                        var pwecatClient = new PWECatClient();
                        try
                        {
                            pwecatClient.Connect(App.Settings.PWECatIpAddress);
                            pwecatClient.DetectAndSetEndianness();

                            // This is the same true, 100 ms, false toggle as the edge controller
                            // block below. The order of the two calls matters.
                            pwecatClient.SetOpMode(true);
                            System.Threading.Thread.Sleep(100);
                            pwecatClient.SetOpMode(false);
                        }
                        finally
                        {
                            try { pwecatClient.Disconnect(); }
                            catch { }
                        }
                    }

                    if (App.Settings.UseEdgeController)  //left out of nested "usePWECat" check as suggested in the review as worthwhile safety measure for EC support
                    {
                        //the Edge Elmos need to be a S2 instead of T11 with PWECat as the first thing soon after a reboot before any communication happens via UDP (or serial?)
                        //limitation for when using UDP: any connection/communication made on port 5050 (0xC4 on Edge, something else on TB2) of the Edge Controller has to be with Elmo
                        //it's ok however to communicate with port 5050 of the TB2 unit before connecting with the Edge, and the T11 mode issue can be resolved any time afterwards
                        //limitation for when using serial (e.g. USB): any connection made via port 1 of the Edge Elmo serial bus needs to be an Elmo (via USB) before anything else is connected

                        var PWECatClient = new PWECatClient();
                        try
                        {
                            PWECatClient.Connect(App.Settings.EdgeControllerIpAddress);
                            PWECatClient.DetectAndSetEndianness();

                            PWECatClient.SetOpMode(true);  //set all Elmos to S2 mode
                                                           //N.B.: there is however an additional ~half second delay after unit has booted before the Edge Elmos will allow the transition from T11 to S2
                                                           //      ideally we would wait and retry as needed but for reference the old AnswerGUI code (from which this was copied) had been/continued to be simply unconditional with another full second added
                            System.Threading.Thread.Sleep(100);
                            PWECatClient.SetOpMode(false); //now that Elmos are in S2 mode, set back to T11 mode
                        }
                        finally
                        {
                            try { PWECatClient.Disconnect(); }
                            catch { }
                        }
                    }
                }

                // This runs after every connection path. The value is the divisor that
                // MountAxisStatus uses to turn ticks into angles, so Pos and PosError depend on
                // it.
                AxisStatus[0].TicksPerRev = Axis0.GetInt("CA[18]");
                AxisStatus[1].TicksPerRev = Axis1.GetInt("CA[18]");
            }
            catch (Exception)
            {
                // Any failure, including one in a helper client, closes both axes before
                // rethrowing, so the caller is not left with one axis connected. A bare throw
                // keeps the original stack trace.
                Disconnect();
                throw;
            }
        }

        public void Disconnect()
        {
            Axis0.Disconnect();
            Axis1.Disconnect();
        }

        /// <summary>
        /// Update statuses.
        /// To make sure we have the most up to date values, you should
        /// call this once every 200ms to 500ms.
        /// </summary>
        public void GetStatus()
        {
            // The four requests for an axis go out in one exchange. Values are copied only after
            // both exchanges finish, so if either one throws, AxisStatus keeps its previous values
            // for both axes.
            var posRequests = new ElmoRequest[2];
            var posErrorRequests = new ElmoRequest[2];
            var currentRequests = new ElmoRequest[2];
            var statusRequests = new ElmoRequest[2];
            for (int i = 0; i < 2; i++)
            {
                var axis = Axis[i];
                // Clears requests left over from an earlier call so that each exchange carries
                // only these four.
                axis.ClearRequests();
                posRequests[i] = axis.AddIntRequest("PX");
                posErrorRequests[i] = axis.AddIntRequest("PE");
                currentRequests[i] = axis.AddDoubleRequest("IQ");
                statusRequests[i] = axis.AddIntRequest("SR");
                axis.SendReceiveThrow();
            }

            // transfer from response to bulk of the code
            for (int i = 0; i < 2; i++)
            {
                var axisStatus = AxisStatus[i];
                axisStatus.PosTicks = posRequests[i].ResponseAsInt;
                axisStatus.PosErrorTicks = posErrorRequests[i].ResponseAsInt;
                axisStatus.CurrentAmps = currentRequests[i].ResponseAsDouble;
                axisStatus.StatusRegister = new ElmoStatusRegister(statusRequests[i].ResponseAsInt);
            }
        }

        public bool IsConnected
        {
            get { return Axis0.IsConnected && Axis1.IsConnected; }
        }

        public ElmoCommSession Axis0
        {
            get { return Axis[0]; }
        }

        public ElmoCommSession Axis1
        {
            get { return Axis[1]; }
        }

        public string AxisName(int axisNum)
        {
            // Any axisNum other than 0 gets the second axis name.
            if (axisNum == 0)
                return Geometry == MountType.AltAz ? "Azimuth" : "RA";
            else
                return Geometry == MountType.AltAz ? "Altitude" : "Dec";
        }

    }

    /// <summary>
    /// Latest known status information about one mount axis.
    /// </summary>
    class MountAxisStatus
    {
        public int TicksPerRev { get; set; }

        public int PosTicks { get; set; }
        public PWLib.Maths.Angle Pos
        {
            // The cast to double avoids integer division. For example, PosTicks 1,000,000 with
            // TicksPerRev 4,000,000 gives 0.25 rev, which is 90°.
            get { return PWLib.Maths.Angle.FromRevs(PosTicks / (double)TicksPerRev); }
        }

        public int PosErrorTicks { get; set; }
        public PWLib.Maths.Angle PosError
        {
            get { return PWLib.Maths.Angle.FromRevs(PosErrorTicks / (double)TicksPerRev); }
        }

        public double CurrentAmps { get; set; }

        public ElmoStatusRegister StatusRegister { get; set; }

        public bool IsMotorEnabled { get { return StatusRegister.MotorEnabled; } }
    }
}
