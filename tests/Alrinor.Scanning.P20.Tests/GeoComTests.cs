/*
 * Tests call a PxxGeoCom built with 2 against a SensorBoardDevice. The board records each request
 * string and can be told with InjectFault to reject, mis-answer or ignore its next request. The
 * tests check how replies are parsed, that numbers are formatted the same in any culture, how
 * often a request is resent after a CRC rejection or a transaction-id mismatch, and how timeouts
 * are counted. Each test gets a new board and link, and Dispose closes the link before the board.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Alrinor.Scanning.Devices;
using Alrinor.Scanning.Hardware;
using Xunit;

namespace Alrinor.Scanning.P20.Tests
{
    /// <summary>The GeoCom link (PxxGeoCom over COM2) to the stand-in sensor board.</summary>
    public class GeoComTests : IDisposable
    {
        private readonly SensorBoardDevice board = new SensorBoardDevice();
        private readonly PxxGeoCom geoCom = new PxxGeoCom(2);

        [Fact]
        public void RequestsAreAnsweredThroughTheChecksummedLink()
        {
            short release = 0, version = 0, subVersion = 0;
            Assert.Equal(0, geoCom.COM_GetSWVersion_110(ref release, ref version, ref subVersion));
            Assert.Equal(board.SensorboardVersion, new Version(release, version, subVersion));
            string request = board.Received.Last();
            // The request is %R1Q,110, then two numbers and a colon, with no parameters.
            Assert.Matches(@"^%R1Q,110,\d+,\d+:$", request);

            string reply = "";
            Assert.Equal(0, geoCom.COM_SendAndWait("%R1Q,1074,0:\"801,1\"", ref reply));
            Assert.Equal("%R1P,0,0:0", reply);   // the CRC field is removed from the reply

            double temperature = 0;
            // Sensor 7 is answered with ERR_IVPARAM.
            Assert.Equal((short)ERROR_CODE.ERR_IVPARAM, geoCom.CSV_GetTemp_5158(7, ref temperature));

            double duration = 0;
            Assert.Equal(0, geoCom.MOT_ScanInit_6058(1.25, 3.5, 0.3, 0.4, 10, 20, 0.01, MOT_SCAN_MODE.PR3, ref duration));
            Assert.EndsWith(":1.25,3.5,0.3,0.4,10,20,0.01,3", board.Received.Last());   // the scan mode as its number
        }

        [Fact]
        public void NumbersOnTheLineDoNotDependOnTheCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");   // decimal comma, dot between groups
            try
            {
                Assert.Equal(0, geoCom.TMC_SetFineInclineIndex_2076(1.5e-5, -0.25));
                // Sent and parsed with '.' and no grouping even under de-DE, so the values arrive
                // unchanged.
                Assert.Equal(1.5e-5, board.TiltIndexL);
                Assert.Equal(-0.25, board.TiltIndexQ);
                double temperature = 0;
                Assert.Equal(0, geoCom.CSV_GetTemp_5158(2, ref temperature));
                Assert.Equal(36.5, temperature);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ARejectedOrMismatchedRequestIsSentAgainUpToThreeTimes()
        {
            double temperature = 0;
            board.InjectFault(GeoComFault.RequestCrcRejected);
            board.InjectFault(GeoComFault.WrongTransactionId);
            int before = board.Received.Count;
            Assert.Equal(0, geoCom.CSV_GetTemp_5158(2, ref temperature));
            Assert.Equal(36.5, temperature);
            var sent = board.Received.Skip(before).ToList();
            // One rejection and one mismatch cost two resends, which makes three identical
            // requests.
            Assert.Equal(3, sent.Count);
            Assert.Single(sent.Distinct());   // the same request with the same transaction id

            for (int i = 0; i < 3; i++) board.InjectFault(GeoComFault.WrongTransactionId);
            // Three faults in a row use up the attempts, and the call returns RS_MAXNO.
            Assert.Equal((short)ERROR_CODE.RS_MAXNO, geoCom.CSV_GetTemp_5158(2, ref temperature));

            // a request sent as it is: the link reports the mismatch, not the transport's success
            string reply = "";
            for (int i = 0; i < 3; i++) board.InjectFault(GeoComFault.WrongTransactionId);
            Assert.Equal((short)ERROR_CODE.RS_MAXNO, geoCom.COM_SendAndWait("%R1Q,5158,0:2", ref reply));
        }

        [Fact]
        public void NoAnswerTimesOutAndAfterTenTimeoutsTheLinkCountsAsDown()
        {
            // A short timeout keeps the eleven unanswered requests below quick.
            geoCom.COM_SetTimeOut(1);
            double temperature = 0;
            for (int i = 1; i <= 11; i++)
            {
                board.InjectFault(GeoComFault.NoAnswer);
                short rc = geoCom.CSV_GetTemp_5158(2, ref temperature);
                // The first ten timeouts return ERR_CMD_STR_SIZE, and only the eleventh returns
                // COM_TIMEDOUT.
                Assert.Equal(i <= 10 ? (short)COM_ERROR.ERR_CMD_STR_SIZE : (short)COM_ERROR.COM_TIMEDOUT, rc);
            }

            // an answer ends the run of timeouts: the next one is a single timeout again
            Assert.Equal(0, geoCom.CSV_GetTemp_5158(2, ref temperature));
            board.InjectFault(GeoComFault.NoAnswer);
            // After an answer the count starts again, so one timeout is ERR_CMD_STR_SIZE again.
            Assert.Equal((short)COM_ERROR.ERR_CMD_STR_SIZE, geoCom.CSV_GetTemp_5158(2, ref temperature));
        }

        public void Dispose()
        {
            geoCom.COM_CloseConnection();
            board.Dispose();
        }
    }
}
