using System;
using System.Linq;
using Devices.GateBoard;
using TorleTor;
using Xunit;

namespace Tests
{
    /// <summary>J26-J30: the guard-tour reader NewGuardE3 over TCP, its receiver dongle on a serial line, and the gate board.</summary>
    public class GuardTests
    {
        // J30: the gate board opens a gate, sounds its buzzer (volumes 1 to 10 only) and reports its status.
        [Fact]
        public void GateBoardOpensGateBuzzesAndReports()
        {
            using (var board = new GateBoard())
            using (var client = new NewGuardE3Tcp("127.0.0.1", board.ListenTcp()))
            {
                Assert.True(client.PrepareBoard());
                Assert.True(client.GetBoardStatus());
                var reply = client.RunCommandAndGetResult(NewGuardE3Tcp.CommandType.OpenGate, 12, 5);
                Assert.Equal(new byte[] { 0x02, 5, 1, 0 }, reply.Take(4));
                Assert.Equal(Tuple.Create(12, 5), board.OpenedGates.Single());
                Assert.True(client.TriggerBuzzerTone(3));
                Assert.False(client.TriggerBuzzerTone(11));
                NetworkTests.WaitFor(() => board.BuzzerVolumes.Contains(3));
                Assert.Single(board.BuzzerVolumes);
            }
        }
    }
}
