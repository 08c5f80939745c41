/*
 * Maps two beep signals onto IP20BaseBoard.Beep with fixed duration and volume arguments.
 */
using Alrinor.Scanning.Control;
using System.Runtime.CompilerServices;

namespace Alrinor.Scanning.P20
{
    public interface IP20UserInterface
    {
        void ShutdownBeep();

        void StandardBeep();
    }

    public class UserInterface : IP20UserInterface
    {
        private IP20BaseBoard m_baseBoard;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public UserInterface(IP20BaseBoard theBaseBoard)
        {
            m_baseBoard = theBaseBoard;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShutdownBeep()
        {
            // Passes duration 25 and volume 10, against 10 and 1 for StandardBeep.
            m_baseBoard.Beep(25, 10);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StandardBeep()
        {
            m_baseBoard.Beep(10, 1);
        }
    }
}
