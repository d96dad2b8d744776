/*
 * Tests of policy expiration limits, the pre-run licence check and ExtractExpirationTime. Console
 * is a helper that other test classes also use to run code with standard output captured. It swaps
 * System.Console.Out for a StringWriter and puts the previous writer back even when the action
 * throws.
 */
using System;
using System.IO;
using rmsql.Helper;
using Xunit;

namespace Tests
{
    [Collection("agent")]
    public class InServTests
    {
        private readonly Agent _agent;
        public InServTests(Agent agent) { _agent = agent; }

        /// <summary>Runs code with the console captured; returns what it printed.</summary>
        public static string Console(Action action)
        {
            TextWriter old = System.Console.Out;
            StringWriter captured = new StringWriter();
            System.Console.SetOut(captured);
            try { action(); }
            finally { System.Console.SetOut(old); }
            // Reached only when the action returns normally; if it throws, the exception
            // propagates and the captured text is lost.
            return captured.ToString();
        }

        [Fact]
        public void PolicyExpirationNeedsInForm231()
        {
            string output;
            Assert.Equal(0, _agent.Run("policy -s " + _agent.Host + " -i EXPTEST -exp 48h", out output));
            Assert.Contains("Expiration time for virtual copy: 48 hours", _agent.Run("policy -s " + _agent.Host + " -i EXPTEST -q"));
            // 0h is outside the range of 1 to 43800 hours, so the command exits with 1.
            Assert.Equal(1, _agent.Run("policy -s " + _agent.Host + " -i EXPTEST -exp 0h", out output));
            Assert.Contains("must be between 1 to 43800 hours", output);

            string state = _agent.StandIn + "inserv/inserv.xml";
            string saved = File.ReadAllText(state);
            // Lowers the version below 2.3.1, so -exp is refused and the current version is
            // printed. The finally block writes the original text back.
            File.WriteAllText(state, saved.Replace("Version=\"2.3.1\"", "Version=\"2.2.4\""));
            try
            {
                Assert.Equal(1, _agent.Run("policy -s " + _agent.Host + " -i EXPTEST -exp 24h", out output));
                Assert.Contains("Current InForm OS is [2.2.4]", output);
            }
            finally
            {
                File.WriteAllText(state, saved);
            }
        }

        [Fact]
        public void PreRunCheckStopsAtTheLicence()
        {
            bool passed = true;
            // The lambda stores PreRunCheck's result in the captured variable while Console
            // collects what it printed.
            string output = Console(() => passed = RmsShared.PreRunCheck(_agent.Host, _agent.Host, "", "db1", true));
            Assert.False(passed);
            Assert.Contains("Recovery Manager license Checking...FAILED!!", output);
        }

        [Fact]
        public void ExtractExpirationTimeReadsHoursAndDays()
        {
            uint hours = 0;
            Assert.Equal(0u, RmsShared.ExtractExpirationTime("12h", ref hours));
            Assert.Equal(12u, hours);
            // D is read as days and upper case is accepted: 2D gives 2 × 24 = 48 hours.
            Assert.Equal(0u, RmsShared.ExtractExpirationTime("2D", ref hours));
            Assert.Equal(48u, hours);
            // On failure the ref value is left as it was: after 5x and 43801h, hours still holds
            // 48 from 2D.
            Assert.Equal(1u, RmsShared.ExtractExpirationTime("5x", ref hours));
            Assert.Equal(1u, RmsShared.ExtractExpirationTime("43801h", ref hours));
            Assert.Equal(48u, hours);
        }
    }
}
