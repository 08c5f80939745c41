/*
 * Choose the board and identification field that IP20BaseBoard.GetHardwareInfo reports.
 */
using System.CodeDom;
using Alrinor.Scanning.P20;
using System.Resources;

namespace Alrinor.Scanning.P20
{
    public enum HardwareInfoClient
    {
        BaseBoard = 0,
        UserPanelBoard
    }

    public enum HardwareInfoField
    {
        HardwareIdent = 0,
        ArticleNumber,
        HardwareVersion,
        TraceIdent,
        ProductionDate
    }
}
