/*
 * Runs a P20BaseBoard against a board on COM9 that answers each frame it receives through a
 * function the test can swap. The tests check how replies are matched to requests. Error frames
 * and returns for another register fail; a missing reply times out after about two seconds. Two
 * threads reading at once each get their own register. Notes that follow a reply in one burst are
 * all raised as events.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alrinor.Scanning.Devices;
using Xunit;

namespace Alrinor.Scanning.P20.Tests
{
    public class BaseBoardCommTests : IDisposable
    {
        /// <summary>A faulty board: answers each frame with what the test says.</summary>
        private class ScriptedBoard : SerialDevice
        {
            public ScriptedBoard() : base("COM9") { }

            public Func<string, string> Answer { get; set; }

            protected override void OnLine(string line)
            {
                string answer = Answer(line);
                if (answer != null) Port.Write(answer + "\r");
            }
        }

        private readonly ScriptedBoard board = new ScriptedBoard();
        private readonly P20BaseBoard baseBoard;

        public BaseBoardCommTests()
        {
            // The default echoes the requested register with data 1234, so a frame for register 4C
            // gets R4C=1234.
            board.Answer = line => "R" + line.Substring(1, 2) + "=1234";
            // Field initializers run before this body, so the COM9 port already exists when the
            // base board is created.
            baseBoard = new P20BaseBoard(9);
        }

        [Fact]
        public void OnlyAReturnForTheRegisterSentIsAnAnswer()
        {
            bool okay;
            Assert.Equal(0x1234, baseBoard.ReadRegister(0x4C, out okay));
            Assert.True(okay);

            board.Answer = line => "!005";              // error frame
            baseBoard.ReadRegister(0x4C, out okay);
            Assert.False(okay);

            board.Answer = line => "R4D=0001";          // answer for another register
            Assert.Equal(0, baseBoard.ReadRegister(0x4C, out okay));
            Assert.False(okay);
            // A write whose return names another register throws, rather than reporting through a
            // flag.
            Assert.Throws<BaseBoardCommException>(() => baseBoard.WriteRegister(0x4C, 1));

            board.Answer = line => "R4C=0001";
            Assert.Equal(1, baseBoard.ReadRegister(0x4C));
            board.Answer = line => null;                // no answer in time: not the last answer again
            var started = DateTime.UtcNow;
            Assert.Throws<BaseBoardCommException>(() => baseBoard.ReadRegister(0x4C));
            // The elapsed time shows that the read waited out its timeout instead of taking the
            // earlier R4C=0001 again.
            Assert.True(DateTime.UtcNow - started >= TimeSpan.FromSeconds(1.9));
        }

        [Fact]
        public void ThreadsTransferringAtOnceEachGetTheAnswerForTheirRegister()
        {
            // Each reply carries its own register as data (a frame for 4D gets R4D=004D), so a
            // reply handed to the wrong thread shows up as a wrong value.
            board.Answer = line => "R" + line.Substring(1, 2) + "=00" + line.Substring(1, 2);
            var other = Task.Run(() => Enumerable.Range(0, 200).Count(i => baseBoard.ReadRegister(0x4D) == 0x4D));
            Assert.Equal(200, Enumerable.Range(0, 200).Count(i => baseBoard.ReadRegister(0x4C) == 0x4C));
            Assert.Equal(200, other.Result);
        }

        [Fact]
        public void NotesComingFastAreAllRaised()
        {
            int pressed = 0;
            baseBoard.PowerButtonChanged += isPressed => Interlocked.Increment(ref pressed);
            // Each reply is followed by 700 N001 notes in the same write, and each must raise
            // PowerButtonChanged once.
            board.Answer = line => "R4C=0001" + string.Concat(Enumerable.Repeat("\rN001", 700));   // what the port takes at once
            for (int round = 1; round <= 50; round++)   // the receiver queues each note while the poster takes the ones before
            {
                baseBoard.ReadRegister(0x4C);
                // The total must reach round × 700 (3500 after round 5), so no note may be lost or
                // raised twice in any round.
                Assert.True(PluginFixture.WaitFor(() => pressed == round * 700), pressed + " of " + round * 700 + " notes raised");
            }
        }

        /// <summary>
        /// The base board is disposed before the device.
        /// </summary>
        public void Dispose()
        {
            baseBoard.Dispose();
            board.Dispose();
        }
    }
}
