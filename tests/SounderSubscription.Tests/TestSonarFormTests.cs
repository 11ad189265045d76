/*
 * UI tests of TestSonarForm run on the test thread and pump its messages by hand with
 * Application.DoEvents. One checks the window's layout; the other starts a SounderStandIn on
 * loopback and follows the subscriptions through their ping lines in Trace, gathered by a listener
 * that records which subscription each line names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The subscriptions share a static receive buffer and the device is a singleton: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torrimex.Navsuite.SounderSubscription.Tests
{
    public class TestSonarFormTests
    {
        public TestSonarFormTests()
        {
            // Set before TestSounderDevice is first touched: no test pings the real sounder.
            Environment.SetEnvironmentVariable("SOUNDER_IP_ADDRESS", "127.0.0.1");
        }

        [Fact]
        public void Start_ShowsEveryControlInsideTheWindow()
        {
            using (TestSonarForm form = new TestSonarForm())
            {
                form.Show();
                Application.DoEvents();

                Assert.Equal("Sounder Test Harness", form.Text);
                Assert.Equal("2", form.Controls.OfType<TextBox>().Single().Text);
                Assert.Equal(7, form.Controls.Count);
                foreach (Control control in form.Controls)
                {
                    // Each control must be visible and lie wholly within the client area; its name
                    // becomes the failure message.
                    Assert.True(control.Visible && form.ClientRectangle.Contains(control.Bounds), control.Name);
                }
            }
        }

        [Fact]
        public void StartSubs_PrintsPingsUntilStopSubsOrShutDown()
        {
            PingLines pings = new PingLines();
            Trace.Listeners.Add(pings);
            SounderStandIn.SounderStandIn sounder = new SounderStandIn.SounderStandIn();
            sounder.Start();
            TestSonarForm form = new TestSonarForm();
            try
            {
                form.Show();
                Application.DoEvents();

                Click(form, "Start Subs");
                // Only lines written after this call count, and exactly two distinct subscriptions
                // must appear among them within 30 seconds.
                Assert.True(pings.WaitForSubscriptions(2, TimeSpan.FromSeconds(30)), "no pings from 2 subscriptions");

                Click(form, "Stop Subs");
                // Half a second lets pings already under way land; then no new line may come for
                // two more seconds.
                Assert.True(pings.StayStill(), "pings go on after Stop Subs");

                Click(form, "Start Subs");
                Assert.True(pings.WaitForSubscriptions(2, TimeSpan.FromSeconds(30)), "no pings after Start Subs again");

                // Shutting the device down should stop the pings just as Stop Subs does.
                TestSounderDevice.Instance.ShutDown();
                Assert.True(pings.StayStill(), "pings go on after ShutDown");
            }
            finally
            {
                // Clean-up runs whatever failed: Stop Subs first, then the form, then the
                // SounderStandIn's socket and threads, and last the trace listener.
                Click(form, "Stop Subs");
                form.Dispose();
                sounder.Stop();
                Trace.Listeners.Remove(pings);
            }
        }

        static void Click(Form form, string text)
        {
            // Single throws unless exactly one button has the text, so a renamed or doubled button
            // fails the test here.
            form.Controls.OfType<Button>().Single(button => button.Text == text).PerformClick();
        }

        /// <summary>Collects the subscriptions' hash codes from the ping lines in the debug output.</summary>
        class PingLines : TraceListener
        {
            /// <summary>
            /// Group 1 captures the subscription's number, allowing a minus sign since a hash code
            /// may be negative.
            /// </summary>
            static readonly Regex PingLine = new Regex(@"^Subscription (-?\d+) ping \d+ depth \d+");
            readonly List<string> _Senders = new List<string>();

            public override void Write(string message)
            {
            }

            public override void WriteLine(string message)
            {
                Match match = PingLine.Match(message);
                if (match.Success)
                {
                    // WriteLine may run on any thread that traces while the test thread reads the
                    // list; the lock keeps them apart.
                    lock (_Senders)
                    {
                        _Senders.Add(match.Groups[1].Value);
                    }
                }
            }

            int Count
            {
                get { lock (_Senders) { return _Senders.Count; } }
            }

            public bool WaitForSubscriptions(int subscriptions, TimeSpan timeout)
            {
                int start = Count;
                Stopwatch watch = Stopwatch.StartNew();
                while (watch.Elapsed < timeout)
                {
                    lock (_Senders)
                    {
                        // The count must equal, not merely reach, the number asked, so one extra
                        // distinct sender since start also fails.
                        if (_Senders.Skip(start).Distinct().Count() == subscriptions)
                        {
                            return true;
                        }
                    }
                    // The form reads its box on this, its UI thread: pump its messages as Application.Run does.
                    Application.DoEvents();
                    Thread.Sleep(100);
                }
                return false;
            }

            public bool StayStill()
            {
                Thread.Sleep(500);
                int count = Count;
                Thread.Sleep(2000);
                return Count == count;
            }
        }
    }
}
