/*
 * Checks the base-board frame format: Set and Get frames are built, Return, Note and Error frames
 * are parsed, and malformed frames are refused with BaseBoardMessageException. The assembly
 * attribute turns off parallel runs, so tests in different classes never run at once.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alrinor.Scanning.P20.Tests
{
    public class BaseBoardSerialMessageTests
    {
        [Fact]
        public void FramesAreBuiltAndParsed()
        {
            // Set writes the address and then four upper-case hex digits of data, so 0xabc becomes
            // 0ABC. Get carries only the address.
            Assert.Equal("S4C=0ABC", new BaseBoardSerialMessage(BaseBoardSerialMessageDescriptors.Set, 0x4c, 0xabc).MsgString);
            Assert.Equal("G36", new BaseBoardSerialMessage(BaseBoardSerialMessageDescriptors.Get, 0x36).MsgString);

            // Parsing accepts lower case and a trailing CR.
            var ret = new BaseBoardSerialMessage("r2d=01ff\r");
            Assert.Equal(BaseBoardSerialMessageDescriptors.Return, ret.Descriptor);
            Assert.Equal(0x2d, ret.Address);
            Assert.Equal(0x1ff, ret.Data);

            // A note's digits become its Address, while an error's become its Data.
            var note = new BaseBoardSerialMessage("N003");
            Assert.Equal(BaseBoardSerialMessageDescriptors.Note, note.Descriptor);
            Assert.Equal(3, note.Address);

            var error = new BaseBoardSerialMessage("!021");
            Assert.Equal(BaseBoardSerialMessageDescriptors.Error, error.Descriptor);
            Assert.Equal(0x21, error.Data);
            // 0x21 is not counted as a communication error, but 0x1f is.
            Assert.False(BaseBoardErrorCode.IsComError(error.Data));
            Assert.True(BaseBoardErrorCode.IsComError(0x1f));
        }

        [Theory]
        [InlineData("R4C=12")]     // wrong length
        [InlineData("R4C:1234")]   // wrong separator
        [InlineData("X4C")]        // unknown descriptor
        [InlineData("N01")]        // short note
        [InlineData("!0021")]      // long error
        public void MalformedFramesAreRefused(string frame)
        {
            Assert.Throws<BaseBoardMessageException>(() => new BaseBoardSerialMessage(frame));
        }

        [Fact]
        public void UndefinedMessageHasNoFrame()
        {
            // A message made without arguments throws when asked for its frame.
            Assert.Throws<BaseBoardMessageException>(() => new BaseBoardSerialMessage().MsgString);
        }
    }
}
