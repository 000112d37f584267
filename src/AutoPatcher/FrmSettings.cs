/*
 * Lets the user pick a renderer mode, a screen resolution and a frame-rate setting for the game.
 * The load handler reads startFail.ini, GameSetup.ini and Config.cfg from the program folder,
 * checks one box per group, then runs every CheckedChanged handler so each group holds at most one
 * checked box. The accept handler turns the checked boxes back into file contents and closes the
 * form, while cancel only closes it. The boxes form three exclusive groups only through those
 * handlers, since plain check boxes do not exclude each other.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.ComponentModel;
using AutoPatcher.Core;
namespace AutoPatcher
{
    #region SettingsForm Class
    public class FrmSettings : Form
    {
        public FrmSettings()
        {
            InitializeComponent();
        }
        private void FrmSettings_Load(object sender, EventArgs e)
        {
            var ini = new IniFile(AppDomain.CurrentDomain.BaseDirectory + "//ini//startFail.ini");
            // A missing key reads as 0, which checks btnEnvDX8.
            int rend = ini.ReadUInt16("startDX9", "enable", 0);
            if (rend > 0)
                this.btnEnvDX9.Checked = true;
            else
                this.btnEnvDX8.Checked = true;

            ini = new IniFile(AppDomain.CurrentDomain.BaseDirectory + "//ini//GameSetup.ini");
            int width = ini.ReadInt32("ScreenMode", "ScrWidth", 1024);
            int height = ini.ReadInt32("ScreenMode", "ScrHeight", 768);
            int fullW = Screen.PrimaryScreen.Bounds.Width;
            int fullH = Screen.PrimaryScreen.Bounds.Height;
            // Full screen is tested first, so on a 1024x768 primary screen a stored 1024x768
            // checks btnFullScreen and not btn1024x768. A size that matches none of the three
            // leaves every resolution box unchecked.
            if (width == fullW && height == fullH)
                this.btnFullScreen.Checked = true;
            else if (width == 1024 && height == 768)
                this.btn1024x768.Checked = true;
            else if (width == 800 && height == 600)
                this.btn800x600.Checked = true;

            ini = new IniFile(AppDomain.CurrentDomain.BaseDirectory + "/Config.cfg");
            // Fps=0 means locked. A missing key defaults to 1, which checks btnUnlockFPS.
            int fps = ini.ReadInt32("Start", "Fps", 1);
            if (fps == 0)
            {
                this.btnLockFPS.Checked = true;
            }
            else
                this.btnUnlockFPS.Checked = true;
            // Each handler clears the other boxes of its group only when its own box is checked.
            // Running all of them applies that rule to whichever boxes the reads above checked.
            this.btnEnvDX9_CheckedChanged(sender, e);
            this.btnEnvDX8_CheckedChanged(sender, e);
            this.btnFullScreen_CheckedChanged(sender, e);
            this.btn1024x768_CheckedChanged(sender, e);
            this.btn800x600_CheckedChanged(sender, e);
            this.btnLockFPS_CheckedChanged(sender, e);
            this.btnUnlockFPS_CheckedChanged(sender, e);

        }
        private void btnAccept_Click(object sender, EventArgs e)
        {
            // fpsv starts at 1, so if both FPS boxes are unchecked the file still gets Fps=1, the
            // same value the unlock box writes.
            byte fpsv = 1;
            if (this.btnUnlockFPS.Checked)
                fpsv = 1;
            if (this.btnLockFPS.Checked)
                fpsv = 0;
            // This rewrites the whole file, so any key besides these three is dropped. FullScreen
            // and FixWhiteScreen are always written as 1. Like the load, it uses the program's own
            // folder, whatever the working folder.
            File.WriteAllLines(AppDomain.CurrentDomain.BaseDirectory + "//Config.cfg", new string[] { "[Start]", string.Format("Fps={0}", fpsv), "FullScreen=1", "FixWhiteScreen=1" });

            // If neither renderer box is checked, startFail.ini is not written. DX8 is tested
            // first, though the handlers keep both boxes from being checked at once.
            if (btnEnvDX8.Checked)
            {
                List<string> lines = new List<string>();
                lines.Add("[startDX9]");
                lines.Add("enable=0");
                File.WriteAllLines(AppDomain.CurrentDomain.BaseDirectory + "//ini//startFail.ini", lines.ToArray());
            }
            else if (btnEnvDX9.Checked)
            {
                List<string> lines = new List<string>();
                lines.Add("[startDX9]");
                lines.Add("enable=1");
                File.WriteAllLines(AppDomain.CurrentDomain.BaseDirectory + "//ini//startFail.ini", lines.ToArray());
            }
            // With no resolution box checked, GameSetup.ini is not touched. Full screen stores the
            // primary screen's current size, for example 1920 and 1080, which the load then
            // matches back to btnFullScreen as long as the screen size has not changed.
            if (this.btnFullScreen.Checked)
            {
                int fullW = Screen.PrimaryScreen.Bounds.Width;
                int fullH = Screen.PrimaryScreen.Bounds.Height;
                var ini = new IniFile(AppDomain.CurrentDomain.BaseDirectory + "//ini//GameSetup.ini");
                ini.Write("ScreenMode", "ScrWidth", fullW);
                ini.Write("ScreenMode", "ScrHeight", fullH);
                ini.Write("ScreenMode", "GameModeRecord", 4);
            }
            else if (this.btn1024x768.Checked)
            {
                var ini = new IniFile(AppDomain.CurrentDomain.BaseDirectory + "//ini//GameSetup.ini");
                ini.Write("ScreenMode", "ScrWidth", 1024);
                ini.Write("ScreenMode", "ScrHeight", 768);
                ini.Write("ScreenMode", "GameModeRecord", 4);
            }
            else if (this.btn800x600.Checked)
            {
                var ini = new IniFile(AppDomain.CurrentDomain.BaseDirectory + "//ini//GameSetup.ini");
                ini.Write("ScreenMode", "ScrWidth", 800);
                ini.Write("ScreenMode", "ScrHeight", 600);
                ini.Write("ScreenMode", "GameModeRecord", 4);
            }
            this.Close();
        }
        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// Unchecking a box never checks its partner, so a group can end up with no box checked.
        /// The accept handler then either falls back to a default or skips that file.
        /// </summary>
        private void btnEnvDX9_CheckedChanged(object sender, EventArgs e)
        {
            if (this.btnEnvDX9.Checked)
                this.btnEnvDX8.Checked = false;
        }
        private void btnFullScreen_CheckedChanged(object sender, EventArgs e)
        {
            if (this.btnFullScreen.Checked)
            {
                this.btn1024x768.Checked = false;
                this.btn800x600.Checked = false;
            }
        }
        private void btn1024x768_CheckedChanged(object sender, EventArgs e)
        {
            if (this.btn1024x768.Checked)
            {
                this.btnFullScreen.Checked = false;
                this.btn800x600.Checked = false;
            }
        }
        private void btn800x600_CheckedChanged(object sender, EventArgs e)
        {
            if (this.btn800x600.Checked)
            {
                this.btn1024x768.Checked = false;
                this.btnFullScreen.Checked = false;
            }
        }
        private void btnLockFPS_CheckedChanged(object sender, EventArgs e)
        {
            if (this.btnLockFPS.Checked)
                this.btnUnlockFPS.Checked = false;
        }
        private void btnUnlockFPS_CheckedChanged(object sender, EventArgs e)
        {
            if (this.btnUnlockFPS.Checked)
                this.btnLockFPS.Checked = false;
        }
        private void btnEnvDX8_CheckedChanged(object sender, EventArgs e)
        {
            if (this.btnEnvDX8.Checked)
                this.btnEnvDX9.Checked = false;
        }
        #region Designer Code
        private Button btnCancel;
        private Button btnAccept;
        private CheckBox btnFullScreen;
        private CheckBox btn800x600;
        private CheckBox btn1024x768;
        private CheckBox btnEnvDX8;
        private CheckBox btnEnvDX9;
        private CheckBox btnUnlockFPS;
        private CheckBox btnLockFPS;
        /// <summary>
        /// Stays null, since InitializeComponent never assigns it, so Dispose only disposes the
        /// base form.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) { components.Dispose(); }
            base.Dispose(disposing);
        }
        /// <summary>
        /// BackColor and TransparencyKey are both Sienna, so any area painted in that colour shows
        /// through the borderless form. AcceptButton and CancelButton send Enter to btnAccept and
        /// Escape to btnCancel. The CheckedChanged handlers are attached here, before Load runs, so
        /// setting Checked during load already fires them.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FrmSettings));
            this.btnCancel = new Button();
            this.btnAccept = new Button();
            this.btnFullScreen = new CheckBox();
            this.btn800x600 = new CheckBox();
            this.btn1024x768 = new CheckBox();
            this.btnEnvDX8 = new CheckBox();
            this.btnEnvDX9 = new CheckBox();
            this.btnUnlockFPS = new CheckBox();
            this.btnLockFPS = new CheckBox();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            this.btnCancel.BackColor = System.Drawing.Color.Transparent;
            this.btnCancel.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnCancel.Location = new System.Drawing.Point(357, 44);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(19, 22);
            this.btnCancel.TabIndex = 0;
            this.btnCancel.UseVisualStyleBackColor = false;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnAccept
            // 
            this.btnAccept.BackColor = System.Drawing.Color.Transparent;
            this.btnAccept.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnAccept.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnAccept.ForeColor = System.Drawing.Color.Transparent;
            this.btnAccept.Location = new System.Drawing.Point(150, 520);
            this.btnAccept.Name = "btnAccept";
            this.btnAccept.Size = new System.Drawing.Size(102, 20);
            this.btnAccept.TabIndex = 0;
            this.btnAccept.UseVisualStyleBackColor = false;
            this.btnAccept.Click += new System.EventHandler(this.btnAccept_Click);
            // 
            // btnFullScreen
            // 
            this.btnFullScreen.AutoSize = true;
            this.btnFullScreen.BackColor = System.Drawing.Color.Transparent;
            this.btnFullScreen.Location = new System.Drawing.Point(264, 213);
            this.btnFullScreen.Name = "btnFullScreen";
            this.btnFullScreen.Size = new System.Drawing.Size(15, 14);
            this.btnFullScreen.TabIndex = 38;
            this.btnFullScreen.UseVisualStyleBackColor = false;
            this.btnFullScreen.CheckedChanged += new System.EventHandler(this.btnFullScreen_CheckedChanged);
            // 
            // btn800x600
            // 
            this.btn800x600.AutoSize = true;
            this.btn800x600.BackColor = System.Drawing.Color.Transparent;
            this.btn800x600.Location = new System.Drawing.Point(50, 213);
            this.btn800x600.Name = "btn800x600";
            this.btn800x600.Size = new System.Drawing.Size(15, 14);
            this.btn800x600.TabIndex = 39;
            this.btn800x600.UseVisualStyleBackColor = false;
            this.btn800x600.CheckedChanged += new System.EventHandler(this.btn800x600_CheckedChanged);
            // 
            // btn1024x768
            // 
            this.btn1024x768.AutoSize = true;
            this.btn1024x768.BackColor = System.Drawing.Color.Transparent;
            this.btn1024x768.Location = new System.Drawing.Point(157, 213);
            this.btn1024x768.Name = "btn1024x768";
            this.btn1024x768.Size = new System.Drawing.Size(15, 14);
            this.btn1024x768.TabIndex = 40;
            this.btn1024x768.UseVisualStyleBackColor = false;
            this.btn1024x768.CheckedChanged += new System.EventHandler(this.btn1024x768_CheckedChanged);
            // 
            // btnEnvDX8
            // 
            this.btnEnvDX8.AutoSize = true;
            this.btnEnvDX8.BackColor = System.Drawing.Color.Transparent;
            this.btnEnvDX8.Location = new System.Drawing.Point(73, 321);
            this.btnEnvDX8.Name = "btnEnvDX8";
            this.btnEnvDX8.Size = new System.Drawing.Size(15, 14);
            this.btnEnvDX8.TabIndex = 41;
            this.btnEnvDX8.UseVisualStyleBackColor = false;
            this.btnEnvDX8.CheckedChanged += new System.EventHandler(this.btnEnvDX8_CheckedChanged);
            // 
            // btnEnvDX9
            // 
            this.btnEnvDX9.AutoSize = true;
            this.btnEnvDX9.BackColor = System.Drawing.Color.Transparent;
            this.btnEnvDX9.Location = new System.Drawing.Point(239, 321);
            this.btnEnvDX9.Name = "btnEnvDX9";
            this.btnEnvDX9.Size = new System.Drawing.Size(15, 14);
            this.btnEnvDX9.TabIndex = 42;
            this.btnEnvDX9.UseVisualStyleBackColor = false;
            this.btnEnvDX9.CheckedChanged += new System.EventHandler(this.btnEnvDX9_CheckedChanged);
            // 
            // btnUnlockFPS
            // 
            this.btnUnlockFPS.AutoSize = true;
            this.btnUnlockFPS.BackColor = System.Drawing.Color.Transparent;
            this.btnUnlockFPS.Location = new System.Drawing.Point(73, 412);
            this.btnUnlockFPS.Name = "btnUnlockFPS";
            this.btnUnlockFPS.Size = new System.Drawing.Size(15, 14);
            this.btnUnlockFPS.TabIndex = 43;
            this.btnUnlockFPS.UseVisualStyleBackColor = false;
            this.btnUnlockFPS.CheckedChanged += new System.EventHandler(this.btnUnlockFPS_CheckedChanged);
            // 
            // btnLockFPS
            // 
            this.btnLockFPS.AutoSize = true;
            this.btnLockFPS.BackColor = System.Drawing.Color.Transparent;
            this.btnLockFPS.Location = new System.Drawing.Point(239, 412);
            this.btnLockFPS.Name = "btnLockFPS";
            this.btnLockFPS.Size = new System.Drawing.Size(15, 14);
            this.btnLockFPS.TabIndex = 44;
            this.btnLockFPS.UseVisualStyleBackColor = false;
            this.btnLockFPS.CheckedChanged += new System.EventHandler(this.btnLockFPS_CheckedChanged);
            // 
            // FrmSettings
            // 
            this.AcceptButton = this.btnAccept;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Sienna;
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(399, 609);
            this.Controls.Add(this.btnLockFPS);
            this.Controls.Add(this.btnUnlockFPS);
            this.Controls.Add(this.btnEnvDX9);
            this.Controls.Add(this.btnEnvDX8);
            this.Controls.Add(this.btn1024x768);
            this.Controls.Add(this.btn800x600);
            this.Controls.Add(this.btnFullScreen);
            this.Controls.Add(this.btnAccept);
            this.Controls.Add(this.btnCancel);
            this.ForeColor = System.Drawing.SystemColors.ButtonFace;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FrmSettings";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Caldenix Settings";
            this.TransparencyKey = System.Drawing.Color.Sienna;
            this.Load += new System.EventHandler(this.FrmSettings_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
    #endregion

}
