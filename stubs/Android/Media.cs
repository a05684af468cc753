// Stand-in for the Android API's Android.Media, which can't be had off a device: the audio service keeps the mode and
// speakerphone switch that it is given.
namespace Android.Media;

public enum Mode
{
	InCommunication = 3
}

public class AudioManager
{
	public Mode Mode { get; set; }

	public bool SpeakerphoneOn { get; set; }
}
