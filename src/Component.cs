/*
 * Numbers the updatable components from 0; WfdMainboard and WfdMainboardFl alias Wfd and WfdFl.
 */
using Alrinor.Scanning.Control;

namespace Alrinor.Scanning.P20
{
    public enum Component : int
    {
        Application = 0,
        BaseboardLoader,
        BaseboardRunware,
        Extras,
        Sensorboard,
        Updater,
        Wfd,
        WfdFl,
        WfdMainboard = Wfd,
        WfdMainboardFl = WfdFl
    }
}
