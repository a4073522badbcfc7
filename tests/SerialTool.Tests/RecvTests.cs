using System.Linq;
using Xunit;

namespace SerialTool.Tests
{
    /// <summary>Frames that reach Recv in pieces, as a serial line hands them over.</summary>
    public class RecvTests
    {
        private static void Send(Rig rig, params byte[] bytes)
        {
            // Counts the receive lines first, so the wait below ends only after this read has been
            // logged.
            int reads = rig.Tools.textLog.Lines.Count(line => line.StartsWith("收"));
            rig.Gateway.Send(bytes);
            Rig.Pump(() => rig.Tools.textLog.Lines.Count(line => line.StartsWith("收")) > reads);
        }

        [Fact]
        public void BytesBeforeTheHeaderAreSkippedAndAModeAnswerWaitsForItsCrc()
        {
            // Rig(false) starts no answering gateway, so only the bytes sent here reach the
            // window.
            using (Rig rig = new Rig(false))
            {
                Send(rig, 0x00, 0x53, 0xFF, 0x53, 0x45, 0x54, 0x3A, 0x06, 0x02, 0x01);
                Assert.Equal("", rig.Tools.textWorkMode.Text);
                Send(rig, 0x25, 0x6B);
                Assert.Equal("2", rig.Tools.textWorkMode.Text);
                Assert.Equal("1", rig.Tools.textSerialType.Text);
            }
        }

        [Fact]
        public void AParameterAnswerSplitOverSeveralReadsIsJoined()
        {
            using (Rig rig = new Rig(false))
            {
                byte[] frame = new byte[] { 0x53, 0x45, 0x54, 0x3A, 0x03 }.Concat(rig.Gateway.Parameters).Concat(new byte[] { 0, 0 }).ToArray();
                // The frame is split at offsets 3, 7 and 37, which cuts the header itself, and the
                // last read holds everything from byte 37 on.
                Send(rig, frame.Take(3).ToArray());
                Send(rig, frame.Skip(3).Take(4).ToArray());
                Send(rig, frame.Skip(7).Take(30).ToArray());
                Assert.Equal("", rig.Tools.textRemotePort.Text);
                Send(rig, frame.Skip(37).ToArray());
                Assert.Equal("192.168.1.1", rig.Tools.textGateway.Text);
                Assert.Equal("9000", rig.Tools.textRemotePort.Text);
                Assert.Equal("1", rig.Tools.textId.Text);
            }
        }
    }
}
