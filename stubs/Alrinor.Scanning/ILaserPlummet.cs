// Stand-in for the framework's laser-plummet contract.
namespace Alrinor.Scanning
{
    public interface ILaserPlummet
    {
        bool PlummetActive { get; set; }

        int PlummetIntensity { get; set; }

        void SetPlummet(bool isOn, int theIntensity);
    }
}
