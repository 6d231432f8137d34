/*
 * Presents a fixed dialog in which the user picks either an L Mount connection (USB, serial ports
 * or an Ethernet IP) or a UDP controller (Maestro, PW ECat, Edge controller or direct access) with
 * its IP addresses. The public properties read and write the controls directly, so a caller sets
 * them before showing the dialog and reads them back after it closes. Every radio and combo change
 * runs EnableDisableControls, which shows only the panels that fit the current choice. Typing a
 * valid Maestro IP fills the two axis IPs with the next two addresses, and the MaestroIP setter
 * suspends this.
 */
using PWLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace AutoTuner
{
    public class ConnectionSettingsForm : Form
    {
        /// <summary>
        /// The getter and setter compare SelectedItem by reference against these instances, so they
        /// must be the exact objects placed in the combo box.
        /// </summary>
        private PWLib.ComboBoxItems.ComboBoxItem cbiUSB;
        private PWLib.ComboBoxItems.ComboBoxItem cbiSerial;
        private PWLib.ComboBoxItems.ComboBoxItem cbiEthernet;

        /// <summary>
        /// Gates textBoxMaestroIP_TextChanged. The MaestroIP setter clears it around its write so
        /// that stored Axis0/Axis1 values are not overwritten by derived ones.
        /// </summary>
        private bool _autoUpdateMaestroGatewayIPs = true;

        /// <summary>
        /// Order matters here. The controls must exist before theming, and the combo items must be
        /// replaced before EnableDisableControls compares SelectedItem against them.
        /// </summary>
        public ConnectionSettingsForm() 
        {
            this.InitializeComponent();

            PWLibForms.WinFormsThemer.ApplyTheme(this);
            PWLibForms.AutoTabOrder.Apply(this, 7);

            this.SetupLMountConnectionMethods();

            this.EnableDisableControls();

            this.Height = 290;
        }

        [Browsable(false)]
        public string LMountConnectionMethod
        {
            // Any selection other than Ethernet or Serial, including no selection (null) right
            // after construction, reads as "usb".
            get
            {
                if (this.comboBoxConnectionMethod.SelectedItem == this.cbiEthernet)
                {
                    return "ethernet";
                }
                else if (this.comboBoxConnectionMethod.SelectedItem == this.cbiSerial)
                {
                    return "serial";
                }
                else
                {
                    return "usb";
                }
            }
            set
            {
                // The match is exact and case-sensitive, so an unknown or differently cased
                // string, or null, selects USB.
                if (value == "ethernet")
                {
                    this.comboBoxConnectionMethod.SelectedItem = this.cbiEthernet;
                }
                else if (value == "serial")
                {
                    this.comboBoxConnectionMethod.SelectedItem = this.cbiSerial;
                }
                else
                {
                    this.comboBoxConnectionMethod.SelectedItem = this.cbiUSB;
                }
            }
        }

        [Browsable(false)]
        public string LMountSerialPort1
        {
            get => this.serialPortSelector.SelectedPort;
            set => this.serialPortSelector.SelectedPort = value;
        }

        [Browsable(false)]
        public string LMountSerialPort2
        {
            get => this.serialPortSelector2.SelectedPort;
            set => this.serialPortSelector2.SelectedPort = value;
        }

        [Browsable(false)]
        public string LMountIPAddress
        {
            get => this.textBoxLMountIPAddress.Text;
            set => this.textBoxLMountIPAddress.Text = value;
        }

        [Browsable(false)]
        public bool IsUdp
        {
            get => this.radioUdp.Checked;
            // radioUdp and radioLMount share the form as parent, so checking one clears the other.
            // False is written by checking radioLMount rather than unchecking radioUdp.
            set
            {
                if (value) { this.radioUdp.Checked = true; }
                else { this.radioLMount.Checked = true; }
            }
        }

        /// <summary>
        /// The setter writes the button directly. Setting false clears only this button and does
        /// not select another controller, and the same holds for IsPWECat and IsEdgeController.
        /// </summary>
        [Browsable(false)]
        public bool IsMaestro { get => this.radioMaestro.Checked;
            set {
                this.radioMaestro.Checked = value;
            }
        }
        [Browsable(false)]
        public bool IsPWECat
        {
            get => this.radioPWECat.Checked;
            set
            {
                this.radioPWECat.Checked = value;
            }
        }
        [Browsable(false)]
        public bool IsEdgeController
        {
            get => this.radioEdgeController.Checked;
            set
            {
                this.radioEdgeController.Checked = value;
            }
        }
        [Browsable(false)]
        public string MaestroIP
        {
            get
            {
                return this.textBoxMaestroIPAddress.Text;
            }
            // With the flag off during the write, the TextChanged handler skips
            // AutoCalculateUdpAddresses. Loading settings in any order therefore keeps the saved
            // axis IPs. The flag is then restored so later typing recalculates again.
            set
            {
                this._autoUpdateMaestroGatewayIPs = false;
                this.textBoxMaestroIPAddress.Text = value;
                this._autoUpdateMaestroGatewayIPs = true;
            }
        }

        [Browsable(false)]
        public string PWECatIP
        {
            get
            {
                return this.textBoxPWECatIPAddress.Text;
            }
            set
            {
                this.textBoxPWECatIPAddress.Text = value;
            }
        }

        [Browsable(false)]
        public string EdgeControllerIP
        {
            get
            {
                return this.textBoxEdgeControllerIPAddress.Text;
            }
            set
            {
                this.textBoxEdgeControllerIPAddress.Text = value;
            }
        }

        [Browsable(false)]
        public string Axis0IP
        {
            get
            {
                return this.textBoxIPAxis0.Text;
            }
            set
            {
                this.textBoxIPAxis0.Text = value;
            }
        }

        [Browsable(false)]
        public string Axis1IP
        {
            get
            {
                return this.textBoxIPAxis1.Text;
            }
            set
            {
                this.textBoxIPAxis1.Text = value;
            }
        }

        /// <summary>
        /// Clears the two plain-string items the designer adds and installs the three ComboBoxItem
        /// objects. None is selected afterwards, which reads as USB until LMountConnectionMethod is
        /// set.
        /// </summary>
        void SetupLMountConnectionMethods()
        {
            this.cbiUSB = new PWLib.ComboBoxItems.ComboBoxItem("USB (autodetect)");
            this.cbiSerial = new PWLib.ComboBoxItems.ComboBoxItem("Serial");
            this.cbiEthernet = new PWLib.ComboBoxItems.ComboBoxItem("Ethernet");
            this.comboBoxConnectionMethod.Items.Clear();
            this.comboBoxConnectionMethod.Items.Add(this.cbiUSB);
            this.comboBoxConnectionMethod.Items.Add(this.cbiSerial);
            this.comboBoxConnectionMethod.Items.Add(this.cbiEthernet);
        }

        /// <summary>
        /// Runs on every selection change and recomputes all visibility from the current radio and
        /// combo state, so the order of events does not matter. Turning AutoSize off before the
        /// changes and on again afterwards lets the form fit the final set of panels.
        /// </summary>
        private void EnableDisableControls()
        {
            this.AutoSize = false;

            // The L Mount block is shown only for the L Mount type. Inside it, both serial panels
            // appear only for Serial and the IP panel only for Ethernet, so USB shows just the
            // method selector.
            this.tableLayoutLMountSettings.Visible = this.radioLMount.Checked;
            this.panelSerialPort1.Visible = this.comboBoxConnectionMethod.SelectedItem == this.cbiSerial;
            this.panelSerialPort2.Visible = this.comboBoxConnectionMethod.SelectedItem == this.cbiSerial;
            this.panelIpAddress.Visible = this.comboBoxConnectionMethod.SelectedItem == this.cbiEthernet;

            // Each controller IP panel needs UDP plus its own radio. The axis IP panels show for
            // any UDP choice except Edge controller, so direct access, or no controller checked,
            // shows only the axis fields.
            this.panelUdpController.Visible = this.radioUdp.Checked;
            this.panelMaestroIPAddress.Visible = this.radioUdp.Checked && this.radioMaestro.Checked;
            this.panelPWEcatIPAddress.Visible = this.radioUdp.Checked && this.radioPWECat.Checked;
            this.panelEdgeControllerIPAddress.Visible = this.radioUdp.Checked && this.radioEdgeController.Checked;
            this.panelAxis0IPAddress.Visible = this.radioUdp.Checked && !this.radioEdgeController.Checked;
            this.panelAxis1IPAddress.Visible = this.radioUdp.Checked && !this.radioEdgeController.Checked;

            // These links launch Windows tools, so they are hidden on other platforms. The
            // UDP-section adapter link also needs UDP to be selected.
            this.linkLabelNetworkAdapterSettings.Visible = PWLib.Platform.IsWindows && this.radioUdp.Checked;
            this.linkLabelNetworkAdapterSettingsLMount.Visible = PWLib.Platform.IsWindows;
            this.linkLabelDeviceManager.Visible = PWLib.Platform.IsWindows;

            this.AutoSize = true;
        }

        /// <summary>
        /// radioUdp has no handler of its own. Switching between the two mount types also unchecks
        /// radioLMount, so this handler covers both directions.
        /// </summary>
        private void radioLMount_CheckedChanged(object sender, EventArgs e)
        {
            this.EnableDisableControls();
        }

        private void textBoxMaestroIP_TextChanged(object sender, EventArgs e)
        {
            if (this._autoUpdateMaestroGatewayIPs)
            {
                this.AutoCalculateUdpAddresses();
            }
        }

        private void AutoCalculateUdpAddresses()
        {
            IPAddress tAddr;
            if (!IPAddress.TryParse(this.textBoxMaestroIPAddress.Text, out tAddr))
                return;

            // now calculate the two gateway addresses by incrementing last byte
            var bytes = tAddr.GetAddressBytes();
            // The byte array is changed in place, so the second increment builds on the first.
            // With the default unchecked arithmetic, a last byte of 255 wraps to 0.
            bytes[3]++;
            this.textBoxIPAxis0.Text = new IPAddress(bytes).ToString();

            bytes[3]++;
            this.textBoxIPAxis1.Text = new IPAddress(bytes).ToString();
        }

        /// <summary>
        /// Setting DialogResult before Close makes ShowDialog return OK. This is how a caller tells
        /// a confirmed dialog apart from a cancelled one.
        /// </summary>
        private void buttonOK_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        private void comboBoxConnectionMethod_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.EnableDisableControls();
        }

        private void radioMaestro_CheckedChanged(object sender, EventArgs e)
        {
            this.EnableDisableControls();
        }

        private void radioPWECat_CheckedChanged(object sender, EventArgs e)
        {
            this.EnableDisableControls();
        }

        private void radioDirectAccess_CheckedChanged(object sender, EventArgs e)
        {
            this.EnableDisableControls();
        }
        private void radioEdgeController_CheckedChanged(object sender, EventArgs e)
        {
            this.EnableDisableControls();
        }

        /// <summary>
        /// Any failure to launch the tool is swallowed, so the dialog stays open and nothing is
        /// reported.
        /// </summary>
        private void linkLabelDeviceManager_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                Process.Start("devmgmt.msc");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Both adapter-settings links share this handler, and launch failures are ignored in the
        /// same way.
        /// </summary>
        private void linkLabelNetworkAdapterSettings_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                Process.Start("ncpa.cpl");
            }
            catch
            {
            }
        }

        /// <summary>
        /// This writes the text box rather than MaestroIP, so the flag stays on and TextChanged
        /// recalculates Axis0/Axis1 to .51 and .52.
        /// </summary>
        private void linkLabelMaestroLoadDefaults_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            this.textBoxMaestroIPAddress.Text = "192.168.10.50";
        }

        /// <summary>
        /// No TextChanged handler is attached to the PW ECat box, so the axis IPs are set here
        /// explicitly.
        /// </summary>
        private void linkLabelPWECatLoadDefaults_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            textBoxPWECatIPAddress.Text = "192.168.10.70";
            this.textBoxIPAxis0.Text = "192.168.10.51";
            this.textBoxIPAxis1.Text = "192.168.10.52";
        }

        /// <summary>
        /// Only the Edge controller address is set, because the axis panels are hidden for this
        /// controller.
        /// </summary>
        private void linkLabelEdgeControllerLoadDefaults_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            this.textBoxEdgeControllerIPAddress.Text = "172.22.251.201";
        }

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Releases the designer component container, if there is one, before the base Form
        /// cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls and wires the handlers. radioLMount starts checked, so a new dialog
        /// shows the L Mount section. The combo box items added here are replaced in
        /// SetupLMountConnectionMethods. The serial selectors start at "COM1".
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.radioLMount = new System.Windows.Forms.RadioButton();
            this.radioUdp = new System.Windows.Forms.RadioButton();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.panelEdgeControllerIPAddress = new System.Windows.Forms.Panel();
            this.linkLabelEdgeControllerLoadDefaults = new System.Windows.Forms.LinkLabel();
            this.textBoxEdgeControllerIPAddress = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.panelUdpController = new System.Windows.Forms.Panel();
            this.radioEdgeController = new System.Windows.Forms.RadioButton();
            this.radioDirectAccess = new System.Windows.Forms.RadioButton();
            this.radioPWECat = new System.Windows.Forms.RadioButton();
            this.radioMaestro = new System.Windows.Forms.RadioButton();
            this.label2 = new System.Windows.Forms.Label();
            this.panelMaestroIPAddress = new System.Windows.Forms.Panel();
            this.linkLabelMaestroLoadDefaults = new System.Windows.Forms.LinkLabel();
            this.textBoxMaestroIPAddress = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.panelPWEcatIPAddress = new System.Windows.Forms.Panel();
            this.linkLabelPWECatLoadDefaults = new System.Windows.Forms.LinkLabel();
            this.textBoxPWECatIPAddress = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.panelAxis0IPAddress = new System.Windows.Forms.Panel();
            this.textBoxIPAxis0 = new System.Windows.Forms.TextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.panelAxis1IPAddress = new System.Windows.Forms.Panel();
            this.textBoxIPAxis1 = new System.Windows.Forms.TextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.tableLayoutLMountSettings = new System.Windows.Forms.TableLayoutPanel();
            this.panelConnectionMethod = new System.Windows.Forms.Panel();
            this.comboBoxConnectionMethod = new System.Windows.Forms.ComboBox();
            this.label5 = new System.Windows.Forms.Label();
            this.panelSerialPort1 = new System.Windows.Forms.Panel();
            this.linkLabelDeviceManager = new System.Windows.Forms.LinkLabel();
            this.serialPortSelector = new PWLib.UserControls.ucComPortSelector();
            this.labelPort1 = new System.Windows.Forms.Label();
            this.panelSerialPort2 = new System.Windows.Forms.Panel();
            this.serialPortSelector2 = new PWLib.UserControls.ucComPortSelector();
            this.labelPort2 = new System.Windows.Forms.Label();
            this.panelIpAddress = new System.Windows.Forms.Panel();
            this.textBoxLMountIPAddress = new System.Windows.Forms.TextBox();
            this.linkLabelNetworkAdapterSettingsLMount = new System.Windows.Forms.LinkLabel();
            this.label9 = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.linkLabelNetworkAdapterSettings = new System.Windows.Forms.LinkLabel();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this.tableLayoutPanel1.SuspendLayout();
            this.panelEdgeControllerIPAddress.SuspendLayout();
            this.panelUdpController.SuspendLayout();
            this.panelMaestroIPAddress.SuspendLayout();
            this.panelPWEcatIPAddress.SuspendLayout();
            this.panelAxis0IPAddress.SuspendLayout();
            this.panelAxis1IPAddress.SuspendLayout();
            this.tableLayoutLMountSettings.SuspendLayout();
            this.panelConnectionMethod.SuspendLayout();
            this.panelSerialPort1.SuspendLayout();
            this.panelSerialPort2.SuspendLayout();
            this.panelIpAddress.SuspendLayout();
            this.panel1.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 14);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(63, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Mount type:";
            // 
            // radioLMount
            // 
            this.radioLMount.AutoSize = true;
            this.radioLMount.Checked = true;
            this.radioLMount.Location = new System.Drawing.Point(81, 12);
            this.radioLMount.Name = "radioLMount";
            this.radioLMount.Size = new System.Drawing.Size(64, 17);
            this.radioLMount.TabIndex = 1;
            this.radioLMount.TabStop = true;
            this.radioLMount.Text = "L Mount";
            this.radioLMount.UseVisualStyleBackColor = true;
            this.radioLMount.CheckedChanged += new System.EventHandler(this.radioLMount_CheckedChanged);
            // 
            // radioUdp
            // 
            this.radioUdp.AutoSize = true;
            this.radioUdp.Location = new System.Drawing.Point(81, 34);
            this.radioUdp.Name = "radioUdp";
            this.radioUdp.Size = new System.Drawing.Size(149, 17);
            this.radioUdp.TabIndex = 1;
            this.radioUdp.Text = "T600, RC700, or PW1000";
            this.radioUdp.UseVisualStyleBackColor = true;
            // 
            // buttonOK
            // 
            this.buttonOK.Location = new System.Drawing.Point(195, 5);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 3;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new System.Drawing.Point(276, 5);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 3;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.AutoSize = true;
            this.tableLayoutPanel1.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.panelEdgeControllerIPAddress, 0, 4);
            this.tableLayoutPanel1.Controls.Add(this.panelUdpController, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.panelMaestroIPAddress, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.panelPWEcatIPAddress, 0, 3);
            this.tableLayoutPanel1.Controls.Add(this.panelAxis0IPAddress, 0, 5);
            this.tableLayoutPanel1.Controls.Add(this.panelAxis1IPAddress, 0, 6);
            this.tableLayoutPanel1.Controls.Add(this.tableLayoutLMountSettings, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.panel1, 0, 7);
            this.tableLayoutPanel1.Location = new System.Drawing.Point(12, 57);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 8;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.Size = new System.Drawing.Size(360, 321);
            this.tableLayoutPanel1.TabIndex = 5;
            // 
            // panelEdgeControllerIPAddress
            // 
            this.panelEdgeControllerIPAddress.AutoSize = true;
            this.panelEdgeControllerIPAddress.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.panelEdgeControllerIPAddress.Controls.Add(this.linkLabelEdgeControllerLoadDefaults);
            this.panelEdgeControllerIPAddress.Controls.Add(this.textBoxEdgeControllerIPAddress);
            this.panelEdgeControllerIPAddress.Controls.Add(this.label3);
            this.panelEdgeControllerIPAddress.Location = new System.Drawing.Point(0, 206);
            this.panelEdgeControllerIPAddress.Margin = new System.Windows.Forms.Padding(0);
            this.panelEdgeControllerIPAddress.Name = "panelEdgeControllerIPAddress";
            this.panelEdgeControllerIPAddress.Size = new System.Drawing.Size(334, 26);
            this.panelEdgeControllerIPAddress.TabIndex = 58;
            // 
            // linkLabelEdgeControllerLoadDefaults
            // 
            this.linkLabelEdgeControllerLoadDefaults.AutoSize = true;
            this.linkLabelEdgeControllerLoadDefaults.Location = new System.Drawing.Point(260, 6);
            this.linkLabelEdgeControllerLoadDefaults.Name = "linkLabelEdgeControllerLoadDefaults";
            this.linkLabelEdgeControllerLoadDefaults.Size = new System.Drawing.Size(71, 13);
            this.linkLabelEdgeControllerLoadDefaults.TabIndex = 2;
            this.linkLabelEdgeControllerLoadDefaults.TabStop = true;
            this.linkLabelEdgeControllerLoadDefaults.Text = "Load defaults";
            this.linkLabelEdgeControllerLoadDefaults.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelEdgeControllerLoadDefaults_LinkClicked);
            // 
            // textBoxEdgeControllerIPAddress
            // 
            this.textBoxEdgeControllerIPAddress.Location = new System.Drawing.Point(145, 3);
            this.textBoxEdgeControllerIPAddress.Name = "textBoxEdgeControllerIPAddress";
            this.textBoxEdgeControllerIPAddress.Size = new System.Drawing.Size(109, 20);
            this.textBoxEdgeControllerIPAddress.TabIndex = 36;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(3, 6);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(134, 13);
            this.label3.TabIndex = 35;
            this.label3.Text = "Edge controller IP address:";
            // 
            // panelUdpController
            // 
            this.panelUdpController.AutoSize = true;
            this.panelUdpController.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.panelUdpController.Controls.Add(this.tableLayoutPanel2);
            this.panelUdpController.Location = new System.Drawing.Point(0, 0);
            this.panelUdpController.Margin = new System.Windows.Forms.Padding(0);
            this.panelUdpController.Name = "panelUdpController";
            this.panelUdpController.Size = new System.Drawing.Size(286, 49);
            this.panelUdpController.TabIndex = 6;
            // 
            // radioEdgeController
            // 
            this.radioEdgeController.AutoSize = true;
            this.radioEdgeController.Location = new System.Drawing.Point(63, 26);
            this.radioEdgeController.Name = "radioEdgeController";
            this.radioEdgeController.Size = new System.Drawing.Size(96, 17);
            this.radioEdgeController.TabIndex = 2;
            this.radioEdgeController.Text = "Edge controller";
            this.radioEdgeController.UseVisualStyleBackColor = true;
            this.radioEdgeController.CheckedChanged += new System.EventHandler(this.radioEdgeController_CheckedChanged);
            // 
            // radioDirectAccess
            // 
            this.radioDirectAccess.AutoSize = true;
            this.radioDirectAccess.Location = new System.Drawing.Point(165, 26);
            this.radioDirectAccess.Name = "radioDirectAccess";
            this.radioDirectAccess.Size = new System.Drawing.Size(90, 17);
            this.radioDirectAccess.TabIndex = 1;
            this.radioDirectAccess.Text = "Direct access";
            this.radioDirectAccess.UseVisualStyleBackColor = true;
            this.radioDirectAccess.CheckedChanged += new System.EventHandler(this.radioDirectAccess_CheckedChanged);
            // 
            // radioPWECat
            // 
            this.radioPWECat.AutoSize = true;
            this.radioPWECat.Location = new System.Drawing.Point(165, 3);
            this.radioPWECat.Name = "radioPWECat";
            this.radioPWECat.Size = new System.Drawing.Size(115, 17);
            this.radioPWECat.TabIndex = 1;
            this.radioPWECat.Text = "PW ECat controller";
            this.radioPWECat.UseVisualStyleBackColor = true;
            this.radioPWECat.CheckedChanged += new System.EventHandler(this.radioPWECat_CheckedChanged);
            // 
            // radioMaestro
            // 
            this.radioMaestro.AutoSize = true;
            this.radioMaestro.Location = new System.Drawing.Point(63, 3);
            this.radioMaestro.Name = "radioMaestro";
            this.radioMaestro.Size = new System.Drawing.Size(63, 17);
            this.radioMaestro.TabIndex = 1;
            this.radioMaestro.Text = "Maestro";
            this.radioMaestro.UseVisualStyleBackColor = true;
            this.radioMaestro.CheckedChanged += new System.EventHandler(this.radioMaestro_CheckedChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(3, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(54, 13);
            this.label2.TabIndex = 0;
            this.label2.Text = "Controller:";
            // 
            // panelMaestroIPAddress
            // 
            this.panelMaestroIPAddress.AutoSize = true;
            this.panelMaestroIPAddress.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.panelMaestroIPAddress.Controls.Add(this.linkLabelMaestroLoadDefaults);
            this.panelMaestroIPAddress.Controls.Add(this.textBoxMaestroIPAddress);
            this.panelMaestroIPAddress.Controls.Add(this.label6);
            this.panelMaestroIPAddress.Location = new System.Drawing.Point(0, 154);
            this.panelMaestroIPAddress.Margin = new System.Windows.Forms.Padding(0);
            this.panelMaestroIPAddress.Name = "panelMaestroIPAddress";
            this.panelMaestroIPAddress.Size = new System.Drawing.Size(303, 26);
            this.panelMaestroIPAddress.TabIndex = 56;
            // 
            // linkLabelMaestroLoadDefaults
            // 
            this.linkLabelMaestroLoadDefaults.AutoSize = true;
            this.linkLabelMaestroLoadDefaults.Location = new System.Drawing.Point(229, 6);
            this.linkLabelMaestroLoadDefaults.Name = "linkLabelMaestroLoadDefaults";
            this.linkLabelMaestroLoadDefaults.Size = new System.Drawing.Size(71, 13);
            this.linkLabelMaestroLoadDefaults.TabIndex = 2;
            this.linkLabelMaestroLoadDefaults.TabStop = true;
            this.linkLabelMaestroLoadDefaults.Text = "Load defaults";
            this.linkLabelMaestroLoadDefaults.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelMaestroLoadDefaults_LinkClicked);
            // 
            // textBoxMaestroIPAddress
            // 
            this.textBoxMaestroIPAddress.Location = new System.Drawing.Point(114, 3);
            this.textBoxMaestroIPAddress.Name = "textBoxMaestroIPAddress";
            this.textBoxMaestroIPAddress.Size = new System.Drawing.Size(109, 20);
            this.textBoxMaestroIPAddress.TabIndex = 36;
            this.textBoxMaestroIPAddress.TextChanged += new System.EventHandler(this.textBoxMaestroIP_TextChanged);
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(3, 6);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(102, 13);
            this.label6.TabIndex = 35;
            this.label6.Text = "Maestro IP Address:";
            // 
            // panelPWEcatIPAddress
            // 
            this.panelPWEcatIPAddress.AutoSize = true;
            this.panelPWEcatIPAddress.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.panelPWEcatIPAddress.Controls.Add(this.linkLabelPWECatLoadDefaults);
            this.panelPWEcatIPAddress.Controls.Add(this.textBoxPWECatIPAddress);
            this.panelPWEcatIPAddress.Controls.Add(this.label7);
            this.panelPWEcatIPAddress.Location = new System.Drawing.Point(0, 180);
            this.panelPWEcatIPAddress.Margin = new System.Windows.Forms.Padding(0);
            this.panelPWEcatIPAddress.Name = "panelPWEcatIPAddress";
            this.panelPWEcatIPAddress.Size = new System.Drawing.Size(303, 26);
            this.panelPWEcatIPAddress.TabIndex = 56;
            // 
            // linkLabelPWECatLoadDefaults
            // 
            this.linkLabelPWECatLoadDefaults.AutoSize = true;
            this.linkLabelPWECatLoadDefaults.Location = new System.Drawing.Point(229, 6);
            this.linkLabelPWECatLoadDefaults.Name = "linkLabelPWECatLoadDefaults";
            this.linkLabelPWECatLoadDefaults.Size = new System.Drawing.Size(71, 13);
            this.linkLabelPWECatLoadDefaults.TabIndex = 2;
            this.linkLabelPWECatLoadDefaults.TabStop = true;
            this.linkLabelPWECatLoadDefaults.Text = "Load defaults";
            this.linkLabelPWECatLoadDefaults.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelPWECatLoadDefaults_LinkClicked);
            // 
            // textBoxPWECatIPAddress
            // 
            this.textBoxPWECatIPAddress.Location = new System.Drawing.Point(114, 3);
            this.textBoxPWECatIPAddress.Name = "textBoxPWECatIPAddress";
            this.textBoxPWECatIPAddress.Size = new System.Drawing.Size(109, 20);
            this.textBoxPWECatIPAddress.TabIndex = 36;
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(3, 6);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(108, 13);
            this.label7.TabIndex = 35;
            this.label7.Text = "PW ECat IP Address:";
            // 
            // panelAxis0IPAddress
            // 
            this.panelAxis0IPAddress.AutoSize = true;
            this.panelAxis0IPAddress.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.panelAxis0IPAddress.Controls.Add(this.textBoxIPAxis0);
            this.panelAxis0IPAddress.Controls.Add(this.label8);
            this.panelAxis0IPAddress.Location = new System.Drawing.Point(0, 232);
            this.panelAxis0IPAddress.Margin = new System.Windows.Forms.Padding(0);
            this.panelAxis0IPAddress.Name = "panelAxis0IPAddress";
            this.panelAxis0IPAddress.Size = new System.Drawing.Size(226, 26);
            this.panelAxis0IPAddress.TabIndex = 56;
            // 
            // textBoxIPAxis0
            // 
            this.textBoxIPAxis0.Location = new System.Drawing.Point(114, 3);
            this.textBoxIPAxis0.Name = "textBoxIPAxis0";
            this.textBoxIPAxis0.Size = new System.Drawing.Size(109, 20);
            this.textBoxIPAxis0.TabIndex = 36;
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(3, 6);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(89, 13);
            this.label8.TabIndex = 35;
            this.label8.Text = "Axis0 IP Address:";
            // 
            // panelAxis1IPAddress
            // 
            this.panelAxis1IPAddress.AutoSize = true;
            this.panelAxis1IPAddress.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.panelAxis1IPAddress.Controls.Add(this.textBoxIPAxis1);
            this.panelAxis1IPAddress.Controls.Add(this.label10);
            this.panelAxis1IPAddress.Location = new System.Drawing.Point(0, 258);
            this.panelAxis1IPAddress.Margin = new System.Windows.Forms.Padding(0);
            this.panelAxis1IPAddress.Name = "panelAxis1IPAddress";
            this.panelAxis1IPAddress.Size = new System.Drawing.Size(226, 26);
            this.panelAxis1IPAddress.TabIndex = 56;
            // 
            // textBoxIPAxis1
            // 
            this.textBoxIPAxis1.Location = new System.Drawing.Point(114, 3);
            this.textBoxIPAxis1.Name = "textBoxIPAxis1";
            this.textBoxIPAxis1.Size = new System.Drawing.Size(109, 20);
            this.textBoxIPAxis1.TabIndex = 36;
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(3, 6);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(89, 13);
            this.label10.TabIndex = 35;
            this.label10.Text = "Axis1 IP Address:";
            // 
            // tableLayoutLMountSettings
            // 
            this.tableLayoutLMountSettings.AutoSize = true;
            this.tableLayoutLMountSettings.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tableLayoutLMountSettings.ColumnCount = 1;
            this.tableLayoutLMountSettings.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutLMountSettings.Controls.Add(this.panelConnectionMethod, 0, 0);
            this.tableLayoutLMountSettings.Controls.Add(this.panelSerialPort1, 0, 1);
            this.tableLayoutLMountSettings.Controls.Add(this.panelSerialPort2, 0, 2);
            this.tableLayoutLMountSettings.Controls.Add(this.panelIpAddress, 0, 4);
            this.tableLayoutLMountSettings.Location = new System.Drawing.Point(0, 49);
            this.tableLayoutLMountSettings.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutLMountSettings.Name = "tableLayoutLMountSettings";
            this.tableLayoutLMountSettings.RowCount = 5;
            this.tableLayoutLMountSettings.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutLMountSettings.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutLMountSettings.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutLMountSettings.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutLMountSettings.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutLMountSettings.Size = new System.Drawing.Size(357, 105);
            this.tableLayoutLMountSettings.TabIndex = 55;
            // 
            // panelConnectionMethod
            // 
            this.panelConnectionMethod.AutoSize = true;
            this.panelConnectionMethod.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.panelConnectionMethod.Controls.Add(this.comboBoxConnectionMethod);
            this.panelConnectionMethod.Controls.Add(this.label5);
            this.panelConnectionMethod.Location = new System.Drawing.Point(0, 0);
            this.panelConnectionMethod.Margin = new System.Windows.Forms.Padding(0);
            this.panelConnectionMethod.Name = "panelConnectionMethod";
            this.panelConnectionMethod.Size = new System.Drawing.Size(260, 27);
            this.panelConnectionMethod.TabIndex = 52;
            // 
            // comboBoxConnectionMethod
            // 
            this.comboBoxConnectionMethod.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxConnectionMethod.DropDownWidth = 200;
            this.comboBoxConnectionMethod.FormattingEnabled = true;
            this.comboBoxConnectionMethod.Items.AddRange(new object[] {
            "USB",
            "Ethernet"});
            this.comboBoxConnectionMethod.Location = new System.Drawing.Point(114, 3);
            this.comboBoxConnectionMethod.Name = "comboBoxConnectionMethod";
            this.comboBoxConnectionMethod.Size = new System.Drawing.Size(143, 21);
            this.comboBoxConnectionMethod.TabIndex = 37;
            this.comboBoxConnectionMethod.SelectedIndexChanged += new System.EventHandler(this.comboBoxConnectionMethod_SelectedIndexChanged);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(3, 6);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(102, 13);
            this.label5.TabIndex = 36;
            this.label5.Text = "Connection method:";
            // 
            // panelSerialPort1
            // 
            this.panelSerialPort1.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.panelSerialPort1.Controls.Add(this.linkLabelDeviceManager);
            this.panelSerialPort1.Controls.Add(this.serialPortSelector);
            this.panelSerialPort1.Controls.Add(this.labelPort1);
            this.panelSerialPort1.Location = new System.Drawing.Point(0, 27);
            this.panelSerialPort1.Margin = new System.Windows.Forms.Padding(0);
            this.panelSerialPort1.Name = "panelSerialPort1";
            this.panelSerialPort1.Size = new System.Drawing.Size(357, 26);
            this.panelSerialPort1.TabIndex = 51;
            // 
            // linkLabelDeviceManager
            // 
            this.linkLabelDeviceManager.AutoSize = true;
            this.linkLabelDeviceManager.Location = new System.Drawing.Point(229, 6);
            this.linkLabelDeviceManager.Name = "linkLabelDeviceManager";
            this.linkLabelDeviceManager.Size = new System.Drawing.Size(85, 13);
            this.linkLabelDeviceManager.TabIndex = 2;
            this.linkLabelDeviceManager.TabStop = true;
            this.linkLabelDeviceManager.Text = "Device manager";
            this.linkLabelDeviceManager.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelDeviceManager_LinkClicked);
            // 
            // serialPortSelector
            // 
            this.serialPortSelector.AutoSize = true;
            this.serialPortSelector.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.serialPortSelector.BackColor = System.Drawing.Color.Transparent;
            this.serialPortSelector.ButtonBackColor = System.Drawing.Color.Transparent;
            this.serialPortSelector.ButtonFlatStyle = System.Windows.Forms.FlatStyle.Standard;
            this.serialPortSelector.LeftLabel = "";
            this.serialPortSelector.Location = new System.Drawing.Point(114, 3);
            this.serialPortSelector.Margin = new System.Windows.Forms.Padding(0);
            this.serialPortSelector.Name = "serialPortSelector";
            this.serialPortSelector.SelectedPort = "COM1";
            this.serialPortSelector.Size = new System.Drawing.Size(75, 23);
            this.serialPortSelector.TabIndex = 39;
            // 
            // labelPort1
            // 
            this.labelPort1.AutoSize = true;
            this.labelPort1.Location = new System.Drawing.Point(3, 6);
            this.labelPort1.Name = "labelPort1";
            this.labelPort1.Size = new System.Drawing.Size(58, 13);
            this.labelPort1.TabIndex = 36;
            this.labelPort1.Text = "Serial Port:";
            // 
            // panelSerialPort2
            // 
            this.panelSerialPort2.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.panelSerialPort2.Controls.Add(this.serialPortSelector2);
            this.panelSerialPort2.Controls.Add(this.labelPort2);
            this.panelSerialPort2.Location = new System.Drawing.Point(0, 53);
            this.panelSerialPort2.Margin = new System.Windows.Forms.Padding(0);
            this.panelSerialPort2.Name = "panelSerialPort2";
            this.panelSerialPort2.Size = new System.Drawing.Size(357, 26);
            this.panelSerialPort2.TabIndex = 51;
            // 
            // serialPortSelector2
            // 
            this.serialPortSelector2.AutoSize = true;
            this.serialPortSelector2.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.serialPortSelector2.BackColor = System.Drawing.Color.Transparent;
            this.serialPortSelector2.ButtonBackColor = System.Drawing.Color.Transparent;
            this.serialPortSelector2.ButtonFlatStyle = System.Windows.Forms.FlatStyle.Standard;
            this.serialPortSelector2.LeftLabel = "";
            this.serialPortSelector2.Location = new System.Drawing.Point(114, 3);
            this.serialPortSelector2.Margin = new System.Windows.Forms.Padding(0);
            this.serialPortSelector2.Name = "serialPortSelector2";
            this.serialPortSelector2.SelectedPort = "COM1";
            this.serialPortSelector2.Size = new System.Drawing.Size(75, 23);
            this.serialPortSelector2.TabIndex = 39;
            // 
            // labelPort2
            // 
            this.labelPort2.AutoSize = true;
            this.labelPort2.Location = new System.Drawing.Point(3, 6);
            this.labelPort2.Name = "labelPort2";
            this.labelPort2.Size = new System.Drawing.Size(67, 13);
            this.labelPort2.TabIndex = 36;
            this.labelPort2.Text = "Serial Port 2:";
            // 
            // panelIpAddress
            // 
            this.panelIpAddress.AutoSize = true;
            this.panelIpAddress.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.panelIpAddress.Controls.Add(this.textBoxLMountIPAddress);
            this.panelIpAddress.Controls.Add(this.linkLabelNetworkAdapterSettingsLMount);
            this.panelIpAddress.Controls.Add(this.label9);
            this.panelIpAddress.Location = new System.Drawing.Point(0, 79);
            this.panelIpAddress.Margin = new System.Windows.Forms.Padding(0);
            this.panelIpAddress.Name = "panelIpAddress";
            this.panelIpAddress.Size = new System.Drawing.Size(357, 26);
            this.panelIpAddress.TabIndex = 53;
            // 
            // textBoxLMountIPAddress
            // 
            this.textBoxLMountIPAddress.Location = new System.Drawing.Point(114, 3);
            this.textBoxLMountIPAddress.Name = "textBoxLMountIPAddress";
            this.textBoxLMountIPAddress.Size = new System.Drawing.Size(109, 20);
            this.textBoxLMountIPAddress.TabIndex = 36;
            // 
            // linkLabelNetworkAdapterSettingsLMount
            // 
            this.linkLabelNetworkAdapterSettingsLMount.AutoSize = true;
            this.linkLabelNetworkAdapterSettingsLMount.Location = new System.Drawing.Point(229, 6);
            this.linkLabelNetworkAdapterSettingsLMount.Name = "linkLabelNetworkAdapterSettingsLMount";
            this.linkLabelNetworkAdapterSettingsLMount.Size = new System.Drawing.Size(125, 13);
            this.linkLabelNetworkAdapterSettingsLMount.TabIndex = 2;
            this.linkLabelNetworkAdapterSettingsLMount.TabStop = true;
            this.linkLabelNetworkAdapterSettingsLMount.Text = "Network adapter settings";
            this.linkLabelNetworkAdapterSettingsLMount.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelNetworkAdapterSettings_LinkClicked);
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(3, 6);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(61, 13);
            this.label9.TabIndex = 35;
            this.label9.Text = "IP Address:";
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.buttonCancel);
            this.panel1.Controls.Add(this.linkLabelNetworkAdapterSettings);
            this.panel1.Controls.Add(this.buttonOK);
            this.panel1.Location = new System.Drawing.Point(3, 287);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(354, 31);
            this.panel1.TabIndex = 57;
            // 
            // linkLabelNetworkAdapterSettings
            // 
            this.linkLabelNetworkAdapterSettings.AutoSize = true;
            this.linkLabelNetworkAdapterSettings.Location = new System.Drawing.Point(3, 10);
            this.linkLabelNetworkAdapterSettings.Name = "linkLabelNetworkAdapterSettings";
            this.linkLabelNetworkAdapterSettings.Size = new System.Drawing.Size(125, 13);
            this.linkLabelNetworkAdapterSettings.TabIndex = 2;
            this.linkLabelNetworkAdapterSettings.TabStop = true;
            this.linkLabelNetworkAdapterSettings.Text = "Network adapter settings";
            this.linkLabelNetworkAdapterSettings.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelNetworkAdapterSettings_LinkClicked);
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.AutoSize = true;
            this.tableLayoutPanel2.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tableLayoutPanel2.ColumnCount = 3;
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel2.Controls.Add(this.label2, 0, 0);
            this.tableLayoutPanel2.Controls.Add(this.radioDirectAccess, 2, 1);
            this.tableLayoutPanel2.Controls.Add(this.radioEdgeController, 1, 1);
            this.tableLayoutPanel2.Controls.Add(this.radioPWECat, 2, 0);
            this.tableLayoutPanel2.Controls.Add(this.radioMaestro, 1, 0);
            this.tableLayoutPanel2.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 2;
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel2.Size = new System.Drawing.Size(283, 46);
            this.tableLayoutPanel2.TabIndex = 3;
            // 
            // ConnectionSettingsForm
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ClientSize = new System.Drawing.Size(421, 389);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Controls.Add(this.radioUdp);
            this.Controls.Add(this.radioLMount);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConnectionSettingsForm";
            this.Text = "Connection Settings";
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.panelEdgeControllerIPAddress.ResumeLayout(false);
            this.panelEdgeControllerIPAddress.PerformLayout();
            this.panelUdpController.ResumeLayout(false);
            this.panelUdpController.PerformLayout();
            this.panelMaestroIPAddress.ResumeLayout(false);
            this.panelMaestroIPAddress.PerformLayout();
            this.panelPWEcatIPAddress.ResumeLayout(false);
            this.panelPWEcatIPAddress.PerformLayout();
            this.panelAxis0IPAddress.ResumeLayout(false);
            this.panelAxis0IPAddress.PerformLayout();
            this.panelAxis1IPAddress.ResumeLayout(false);
            this.panelAxis1IPAddress.PerformLayout();
            this.tableLayoutLMountSettings.ResumeLayout(false);
            this.tableLayoutLMountSettings.PerformLayout();
            this.panelConnectionMethod.ResumeLayout(false);
            this.panelConnectionMethod.PerformLayout();
            this.panelSerialPort1.ResumeLayout(false);
            this.panelSerialPort1.PerformLayout();
            this.panelSerialPort2.ResumeLayout(false);
            this.panelSerialPort2.PerformLayout();
            this.panelIpAddress.ResumeLayout(false);
            this.panelIpAddress.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.tableLayoutPanel2.ResumeLayout(false);
            this.tableLayoutPanel2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.RadioButton radioLMount;
        private System.Windows.Forms.RadioButton radioUdp;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.TableLayoutPanel tableLayoutLMountSettings;
        private System.Windows.Forms.Panel panelConnectionMethod;
        private System.Windows.Forms.ComboBox comboBoxConnectionMethod;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Panel panelSerialPort1;
        private System.Windows.Forms.LinkLabel linkLabelDeviceManager;
        private PWLib.UserControls.ucComPortSelector serialPortSelector;
        private System.Windows.Forms.Label labelPort1;
        private System.Windows.Forms.Panel panelSerialPort2;
        private PWLib.UserControls.ucComPortSelector serialPortSelector2;
        private System.Windows.Forms.Label labelPort2;
        private System.Windows.Forms.Panel panelIpAddress;
        private System.Windows.Forms.TextBox textBoxLMountIPAddress;
        private System.Windows.Forms.LinkLabel linkLabelNetworkAdapterSettings;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Panel panelMaestroIPAddress;
        private System.Windows.Forms.TextBox textBoxMaestroIPAddress;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Panel panelPWEcatIPAddress;
        private System.Windows.Forms.TextBox textBoxPWECatIPAddress;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Panel panelAxis0IPAddress;
        private System.Windows.Forms.TextBox textBoxIPAxis0;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Panel panelAxis1IPAddress;
        private System.Windows.Forms.TextBox textBoxIPAxis1;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.Panel panelUdpController;
        private System.Windows.Forms.RadioButton radioDirectAccess;
        private System.Windows.Forms.RadioButton radioPWECat;
        private System.Windows.Forms.RadioButton radioMaestro;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.LinkLabel linkLabelNetworkAdapterSettingsLMount;
        private System.Windows.Forms.LinkLabel linkLabelMaestroLoadDefaults;
        private System.Windows.Forms.LinkLabel linkLabelPWECatLoadDefaults;
        private System.Windows.Forms.RadioButton radioEdgeController;
        private System.Windows.Forms.Panel panelEdgeControllerIPAddress;
        private System.Windows.Forms.LinkLabel linkLabelEdgeControllerLoadDefaults;
        private System.Windows.Forms.TextBox textBoxEdgeControllerIPAddress;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel2;
    }
}
