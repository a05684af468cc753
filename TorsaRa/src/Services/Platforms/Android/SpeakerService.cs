namespace TorsaRa.Services.Platforms.Android;

using global::Android.App;
using global::Android.Media;
using TorsaRa.Services;


/// <summary>
/// Each call fetches the audio service afresh and keeps no state between calls.
/// </summary>
public class SpeakerService: ISpeakerService
{
	public bool TurnOFF()
	{
		bool _isSpeakerEnable = false;
		try
		{
			AudioManager audioManager = (AudioManager)Application.Context.GetSystemService(global::Android.Content.Context.AudioService);
			// In-communication mode is set before routing so the speaker switch applies to call
			// audio.
			audioManager.Mode = Mode.InCommunication;
			audioManager.SpeakerphoneOn = false;
			// True only means no exception was thrown, not that the speaker state changed.
			_isSpeakerEnable = true;
		}
		catch (Exception ex)
		{
		}

		return _isSpeakerEnable;
	}

	public bool TurnON()
	{
		bool _isSpeakerEnable = false;
		try
		{
			AudioManager audioManager = (AudioManager)Application.Context.GetSystemService(global::Android.Content.Context.AudioService);
			audioManager.Mode = Mode.InCommunication;
			audioManager.SpeakerphoneOn = true;
			_isSpeakerEnable = true;
		}
		catch (Exception ex)
		{
		}

		return _isSpeakerEnable;
	}
}
