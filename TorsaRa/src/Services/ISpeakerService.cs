/*
 * Contract for turning the speakerphone on or off, each reporting whether it worked.
 */
namespace TorsaRa.Services
{
    public interface ISpeakerService
    {
        bool TurnON();

        bool TurnOFF();
    }
}
