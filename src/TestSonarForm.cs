/*
 * A small harness window that creates ping subscriptions on the shared sounder device and writes
 * each ping to the debug output. The constructor starts the device's availability checker, but
 * subscriptions are made only after Start Subs hooks SounderDiscovered. The next successful check
 * then calls back on the checker thread, which reads the count box through Invoke and creates that
 * many subscriptions. Stop Subs or a fatal socket error unhooks the subscriptions and clears them,
 * and every change to the list happens under its lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq.Expressions;
using System.Threading;
using System.Windows.Forms;
using Torrimex.Navsuite.SounderCommon;
using Torrimex.Navsuite.SounderSubscription;

namespace Torrimex.Navsuite.SounderSubscription
{
    public class TestSonarForm : Form
    {
        #region Designer

        /// <summary>Required designer variable.</summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>Clean up any resources being used.</summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                // The device outlives the form: let go of its events and of the checker thread.
                _Sounder.SounderDiscovered -= new TestSounderDevice.SounderDiscoveredEventHandler(_Sounder_SounderDiscovered);
                _Sounder.FatalSocketException -= new EventHandler(_Sounder_FatalSocketException);
                _Sounder.StopSounderAvailabilityCheckThread();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.txtNumSubs = new System.Windows.Forms.TextBox();
            this.lblNumSubs = new System.Windows.Forms.Label();
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // txtNumSubs
            // 
            this.txtNumSubs.Location = new System.Drawing.Point(301, 16);
            this.txtNumSubs.Name = "txtNumSubs";
            this.txtNumSubs.Size = new System.Drawing.Size(100, 20);
            this.txtNumSubs.TabIndex = 1;
            this.txtNumSubs.Text = "2";
            // 
            // lblNumSubs
            // 
            this.lblNumSubs.AutoSize = true;
            this.lblNumSubs.Location = new System.Drawing.Point(181, 19);
            this.lblNumSubs.Name = "lblNumSubs";
            this.lblNumSubs.Size = new System.Drawing.Size(86, 13);
            this.lblNumSubs.TabIndex = 2;
            this.lblNumSubs.Text = "Number of Subs:";
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(301, 42);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 3;
            this.button1.Text = "Start Subs";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(301, 71);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(75, 23);
            this.button2.TabIndex = 4;
            this.button2.Text = "Stop Subs";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(146, 128);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(480, 13);
            this.label1.TabIndex = 5;
            this.label1.Text = "Ping output may be seen in the debugger output window and will show uniqueness by" +
                " GetHashCode";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(136, 155);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(509, 13);
            this.label2.TabIndex = 6;
            this.label2.Text = "Please note, to change subscription numbers, please stop subs first enter new num" +
                "ber and start subs again";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.ForeColor = System.Drawing.Color.Red;
            this.label3.Location = new System.Drawing.Point(256, 106);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(178, 13);
            this.label3.TabIndex = 7;
            this.label3.Text = "Warning - Very Unsophisticated App";
            // 
            // TestSonarForm
            // 
            this.ClientSize = new System.Drawing.Size(750, 180);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.lblNumSubs);
            this.Controls.Add(this.txtNumSubs);
            this.Name = "TestSonarForm";
            this.Text = "Sounder Test Harness";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private TextBox txtNumSubs;
        private Label lblNumSubs;
        private Button button1;
        private Button button2;
        private Label label1;
        private Label label2;
        private Label label3;

        #endregion

        #region Instance variables

        /// <summary>
        /// Process-wide device singleton; the form only hooks and unhooks its events and asks it
        /// for subscriptions.
        /// </summary>
        private TestSounderDevice _Sounder;
        /// <summary>
        /// Subscriptions this form made; also the lock object for every change, since the checker
        /// thread adds to it while the UI thread or the socket-error path clears it.
        /// </summary>
        private List<ISounderPingSubscription> _Subscriptions;

        #endregion

        /// <summary>
        /// Count of SounderDiscovered handler calls now running; only a call that raises it from 0
        /// to 1 may create subscriptions.
        /// </summary>
        int _Incrementer;

        public TestSonarForm()
        {
            InitializeComponent();

            _Sounder = TestSounderDevice.Instance;

            _Subscriptions = new List<ISounderPingSubscription>();

            // Hooked for the form's whole life, unlike SounderDiscovered, which waits for Start
            // Subs.
            _Sounder.FatalSocketException += new EventHandler(_Sounder_FatalSocketException);

           // If the device already has a checker thread, nothing new is started.
           _Sounder.StartSounderAvailabilityCheckThread();
        }

        /// <summary>
        /// Runs on the device's checker thread after each successful ping, about every ten seconds
        /// while the sounder answers. Example: with an empty list the first call sees count 1 and
        /// creates subscriptions; later calls find Count above 0 and do nothing until the list is
        /// cleared.
        /// </summary>
        private void _Sounder_SounderDiscovered(object sender, SounderDiscoveredEventArgs args)
        {
            try{
                int count = Interlocked.Increment(ref _Incrementer);
                if (count == 1 && _Subscriptions.Count == 0)
                {
                    InitialiseSounderSub();
                }
            }finally{
                // The finally returns the counter to its prior value even when creation throws, so
                // a later discovery can try again.
                Interlocked.Decrement(ref _Incrementer);
            }
        }

        private void InitialiseSounderSub()
        {
            if (_Sounder == null)
            {
                _Sounder = TestSounderDevice.Instance;
            }

            // The box is read on the UI thread that owns it. Throws if it does not hold an integer;
            // zero or a negative number creates no subscriptions.
            int numsubs = Convert.ToInt32((string)Invoke(new Func<string>(() => txtNumSubs.Text)));
            for (int index = 0; index < numsubs; index++)
            {
                //create a subscription
                ISounderPingSubscription subscription = _Sounder.CreateSubscription();

                // CreateSubscription gives null while the device has no endpoint; that round is
                // skipped, so fewer than the requested number may exist.
                if (subscription != null)
                {
                    // Hooked before the item enters the list, so ShutDownSubs can unhook every
                    // item it finds there.
                    subscription.OnPingDataEvent += new PingDataEvent(subscription_OnPingDataEvent);
                    lock (_Subscriptions)
                    {
                        _Subscriptions.Add(subscription);
                    }

                    //subscribe for pings
                    subscription.Range = 3000; //depth 3000m at 1500m/sec == 2 seconds latency
                    subscription.Samples = 1200;
                }
            }
        }

        /// <summary>
        /// Raised from a subscription's socket path, not the UI thread, so the list is touched off
        /// the UI thread here, under its lock.
        /// </summary>
        private void _Sounder_FatalSocketException(object sender, EventArgs e)
        {
            // Only the form's hooks and list are cleared here; the device's subscription service
            // is not stopped, unlike Stop Subs.
            ShutDownSubs();
        }

        private void ShutDownSubs()
        {
            lock (_Subscriptions)
            {
                foreach (ISounderPingSubscription item in _Subscriptions)
                {
                    // A new delegate over the same target and method compares equal, so this
                    // removes the one added at creation.
                    item.OnPingDataEvent -= new PingDataEvent(subscription_OnPingDataEvent);
                }
                // An empty list lets the next discovery pass the Count == 0 test and create a
                // fresh set.
                _Subscriptions.Clear();
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Subscriptions appear on the next successful check, up to about ten seconds later.
            // The synchronized accessor locks the device, so this click can wait out a ping in
            // progress. Clicking twice adds the handler twice, and the second call in each round
            // finds the list non-empty.
            _Sounder.SounderDiscovered += new TestSounderDevice.SounderDiscoveredEventHandler(_Sounder_SounderDiscovered);
        }

        private void button2_Click(object sender, EventArgs e)
        {
            // Unhooked first so a later discovery cannot create new subscriptions while the list
            // is being cleared.
            _Sounder.SounderDiscovered -= new TestSounderDevice.SounderDiscoveredEventHandler(_Sounder_SounderDiscovered);
            ShutDownSubs();
            // Also stops the device's service; the checker thread keeps running.
            _Sounder.ShutDownSubs();
        }

        private void subscription_OnPingDataEvent(object sender, SounderPingEventArgs args)
        {
            // The sender's hash code tells subscriptions apart in the output; no control is
            // touched, so no Invoke is needed.
            System.Diagnostics.Debug.WriteLine("Subscription {0} ping {1} depth {2}", sender.GetHashCode(), args.PingNumber, args.Depth);
        }

    }
}
