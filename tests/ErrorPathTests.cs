/*
 * Checks how the driver fails. A failed identity check, or errors already queued in the tuner,
 * make opening throw an IOException that wraps a CustomTunerException. The driver itself refuses
 * harmonic indices outside the active count, and a count the tuner rejects leaves the old one in
 * force. Each test gets its own server from the StandIn base, which Dispose stops.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using NationalInstruments.ReferenceDesignLibraries.TalviVo;
using Xunit;

namespace AlsavexTuner.Tests
{
    /// <summary>
    /// The error paths the jobs rest on.
    /// </summary>
    public class ErrorPathTests : StandIn
    {
        [Fact]
        public void FailedIdCheckFailsOpeningWithTheCauseInside()
        {
            // Any identity other than the expected maker and model fails the ID query, and Open
            // queries by default, so opening fails.
            Server.Idn = "Other Maker,XT900,1,2.07";
            IOException error = Assert.Throws<IOException>(() => Open());
            Assert.Contains("-1074003983", error.Message);
            Assert.Equal("The ID Query failed.", Assert.IsType<CustomTunerException>(error.InnerException).Message);
        }

        [Fact]
        public void DeviceErrorsLeftBeforeOpeningFailOpeningWithEveryEntry()
        {
            // Leaves two bad commands on a separate connection and closes it before Open, so the
            // server is free to take the next connection.
            using (TcpClient earlier = new TcpClient("127.0.0.1", Server.Port))
            {
                earlier.GetStream().Write(Encoding.ASCII.GetBytes("BOGUS\nPOS 3 0\n"));
            }
            IOException error = Assert.Throws<IOException>(() => Open(reset: false));
            // Both queued entries come back in order, each ending in a newline.
            Assert.Equal("-100,\"Command error\"\n-222,\"Data out of range\"\n",
                Assert.IsType<CustomTunerException>(error.InnerException).Message);
        }

        [Fact]
        public void IdxOutsideTheHarmonicCountIsRejectedBeforeSending()
        {
            using (AlsavexTunerXT tuner = Open())
            {
                // Two active frequencies, so the valid indices are 1 and 2; 0 and 3 each fall just
                // outside.
                tuner.ConfigureActiveFrequency(1, 2);
                Func<ushort, object>[] perHarmonic =
                {
                    tuner.QueryVswrForSpecificFrequency, tuner.QueryReflectionCoefficientSpecificFrequency,
                    tuner.QueryLossForSpecificFrequency, tuner.QueryFixtureSParametersForSpecificFrequency,
                    tuner.QueryBackPortSParametersForSpecificFrequency, tuner.QueryTerminationSParametersForSpecificFrequency,
                };
                foreach (Func<ushort, object> query in perHarmonic)
                {
                    foreach (ushort idx in new ushort[] { 0, 3 })
                    {
                        // The driver's parameter error, not the tuner's -222: nothing was sent.
                        Assert.Contains("-1074003981", Assert.Throws<CustomTunerException>(() => query(idx)).Message);
                    }
                }
            }
        }

        [Fact]
        public void RejectedHarmonicCountLeavesTheOldOneInForce()
        {
            using (AlsavexTunerXT tuner = Open())
            {
                tuner.ConfigureActiveFrequency(1, 2);
                // The tuner refuses 5 harmonics, yet harmonic 2 still answers and the driver still
                // refuses 3, so the driver kept the count of 2.
                Assert.Contains("-222", Assert.Throws<CustomTunerException>(() => tuner.ConfigureActiveFrequency(1, 5)).Message);
                Assert.Single(tuner.QueryVswrForSpecificFrequency(2));
                Assert.Contains("-1074003981", Assert.Throws<CustomTunerException>(() => tuner.QueryVswrForSpecificFrequency(3)).Message);
            }
        }

        [Fact]
        public void CallAfterDisposeThrows()
        {
            AlsavexTunerXT tuner = Open();
            tuner.Dispose();
            Assert.Throws<CustomTunerException>(() => tuner.QueryIdn());
            // A second Dispose must not throw; JobTests depends on this when a test disposes the
            // shared tuner early.
            tuner.Dispose();
        }

        [Fact]
        public void FirmwareOfAnotherMajorVersionDoesNotMatch()
        {
            // Unlike 2.07 in Job17_ReadsIdentity, 3.00 still gives its version string, but the
            // match flag is false.
            Server.Firmware = "3.00";
            using (AlsavexTunerXT tuner = Open())
            {
                Assert.Equal("Ver 3.00", tuner.QueryFirmwareVersion(out bool isDriverMatched));
                Assert.False(isDriverMatched);
            }
        }
    }
}
