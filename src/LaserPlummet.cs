using System;
using System.Diagnostics;
using Alrinor.Scanning.P20;
using Alrinor.Scanning;

namespace Alrinor.Scanning.P20
{
    /// <summary>
    /// Laser plummet of the P20 sensor.
    /// </summary>
    public class LaserPlummet : ILaserPlummet, IDisposable
    {
        private IP20BaseBoard m_BaseBoard;
        private readonly TraceSource m_ts = new TraceSource("LaserPlummet");
        /// <summary>
        /// Null means never set; the getters then report false and 0.
        /// </summary>
        private bool? m_bPlummetActive = null;
        private int? m_iPlummetIntensity = null;

        #region CTor
        /// <summary>
        /// Initializes a new instance of the <see cref="Alrinor.Scanning.P20.LaserPlummet"/> class.
        /// </summary>
        /// <param name="theBaseBoard">Base board ctrl object to use</param>
        public LaserPlummet(IP20BaseBoard theBaseBoard)
        {
            m_BaseBoard = theBaseBoard;
        }
        #endregion

        /// <summary>
        /// Gets or sets a value indicating whether the plummet laser is active.
        /// </summary>
        public bool PlummetActive
        {
            get { return m_bPlummetActive.GetValueOrDefault(false); }
            set
            {
                m_bPlummetActive = value;
                if (value)
                {
                    // The board is rewritten on every assignment, even if the state is unchanged;
                    // an intensity never set is sent as 0.
                    m_BaseBoard.PlummetIntensity = PlummetIntensity;
                }
                else
                {
                    m_BaseBoard.PlummetIntensity = 0;
                }
            }
        }

        /// <summary>
        /// Gets or sets the intensity of the plummet laser.
        /// </summary>
        public int PlummetIntensity
        {
            get 
            { 
                return m_iPlummetIntensity.GetValueOrDefault(0); 
            }
            set
            {
                if (m_iPlummetIntensity == null || m_iPlummetIntensity != value)
                {
                    m_iPlummetIntensity = value;
                    // While off, the value is only cached and reaches the board when PlummetActive
                    // is next set to true.
                    if (PlummetActive)
                    {
                        m_BaseBoard.PlummetIntensity = value; 
                    }
                }
            }
        }

        /// <summary>
        /// Reconfigures the plummet.
        /// </summary>
        /// <param name="isOn">Enables/disables the laser.</param>
        /// <param name="theIntensity">The intensity of the laser.</param>
        public void SetPlummet(bool isOn, int theIntensity)
        {
            // Intensity is stored before the on/off state so the board's last write matches isOn:
            // the new intensity when switching on, 0 when switching off.
            PlummetIntensity = theIntensity;
            PlummetActive = isOn;
        }

        public void Dispose()
        {
            //We don't dispose the base board, because some one else
            //has opened it
        }
    }
}
