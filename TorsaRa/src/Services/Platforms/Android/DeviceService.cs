/*
 * Reports the screen size in device-independent units, and a bottom safe-area inset that is always
 * zero.
 */
namespace TorsaRa.Services.Platforms.Android;

using global::Android.Content;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using TorsaRa.Services;

public class DeviceService: IDeviceService
{
	public Size GetDeviceSize()
	{
		var context = Platform.AppContext;

		var displayMetrics = context.Resources.DisplayMetrics;

		// Dividing pixels by density gives device-independent units; for example, 1080 px wide at
		// density 2.625 gives about 411.
		return new Size
		{
			Width = displayMetrics.WidthPixels / displayMetrics.Density,
			Height = displayMetrics.HeightPixels / displayMetrics.Density
		};
	}

	public int GetSafeAreaBottom()
	{
		return 0;
	}
}
