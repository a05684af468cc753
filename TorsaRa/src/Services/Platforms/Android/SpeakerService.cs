/*
 * Turns the Android speakerphone on or off through the system audio manager. Both methods set
 * communication mode before setting the speakerphone flag, and they swallow any exception, so
 * callers see only a boolean.
 */
namespace TorsaRa.Services.Platforms.Android;

using global::Android.App;
using global::Android.Media;
using TorsaRa.Services;


public class SpeakerService: ISpeakerService
{
	public bool TurnOFF()
	{
		bool switched = false;
		try
		{
			AudioManager audioManager = (AudioManager)Application.Context.GetSystemService(global::Android.Content.Context.AudioService);
			audioManager.Mode = Mode.InCommunication;
			audioManager.SpeakerphoneOn = false;
			switched = true;
		}
		catch (Exception ex)
		{
		}

		// False means the audio service lookup or one of the settings threw.
		return switched;
	}

	public bool TurnON()
	{
		bool switched = false;
		try
		{
			AudioManager audioManager = (AudioManager)Application.Context.GetSystemService(global::Android.Content.Context.AudioService);
			audioManager.Mode = Mode.InCommunication;
			audioManager.SpeakerphoneOn = true;
			switched = true;
		}
		catch (Exception ex)
		{
		}

		// True only if both the mode and the speakerphone flag were set without an exception.
		return switched;
	}
}
